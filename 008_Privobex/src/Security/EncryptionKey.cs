using System;
using System.IO;

namespace Privobex.Security
{
    /// <summary>
    /// Where the key that encrypts persisted secrets is kept: the running user's own key, or, when
    /// <see cref="PreferMachineKey"/> is set before the first use, one key for every user of the machine.
    /// </summary>
    public static class EncryptionKey
    {
        public static bool PreferMachineKey { get; set; }

        internal static string KeyFilePath => Path.Combine(
            Environment.GetFolderPath(PreferMachineKey ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Privobex",
            "persistence.key");
    }
}
