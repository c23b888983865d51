using TordeLin.Data;

namespace TordeLin.Configuration
{
    /// <summary>
    /// What the user chose in the installer.
    /// </summary>
    public sealed class InstallSettings
    {
        private InstallSettings()
        {
        }

        public static InstallSettings Instance { get; } = new InstallSettings();

        public RegistrationMode RegistrationMode { get; set; }
        public ProductInstallation ProductToInstall { get; set; }
    }
}
