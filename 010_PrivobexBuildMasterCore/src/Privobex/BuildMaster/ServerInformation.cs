using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// What the server checker last learned of a server (its ServerInformation_Xml): the operating system,
    /// and the Docker versions found on it, natively and under WSL.
    /// </summary>
    public sealed class ServerInformation
    {
        [Persistent]
        public string OperatingSystem { get; set; }
        [Persistent]
        public string DockerVersion { get; set; }
        [Persistent]
        public string WslDockerVersion { get; set; }
    }
}
