using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.BuildMaster.Licensing
{
    /// <summary>
    /// Verifies licence keys and activation codes. Both are signed by the licence server; this build holds no
    /// key to check that signature with, so no licence key and no activation code verifies, and the product
    /// stays unlicensed.
    /// </summary>
    public static class LicenseValidator
    {
        private static readonly Lazy<string> machineUID = new(ComputeMachineUID);

        /// <summary>Identifies this machine to the licence server when a key is activated.</summary>
        public static string MachineUID => machineUID.Value;

        /// <summary>The key that <paramref name="rawKey"/> grants, or null with the reason in <paramref name="error"/>.</summary>
        public static BuildMasterLicenseKey TryReadKey(string rawKey, out string error)
        {
            error = string.IsNullOrWhiteSpace(rawKey)
                ? "No license key is set."
                : "The license key is not valid: its signature cannot be verified.";
            return null;
        }

        /// <summary>Whether <paramref name="activationCode"/> activates <paramref name="rawKey"/> on this machine.</summary>
        public static bool IsActivationCodeValid(string rawKey, string activationCode) => false;

        private static string ComputeMachineUID()
        {
            var id = Environment.MachineName;
            if (File.Exists("/etc/machine-id"))
                id += "|" + File.ReadAllText("/etc/machine-id").Trim();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0, 16);
        }
    }
}
