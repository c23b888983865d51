using System;
using System.Security.Cryptography;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster.Messaging
{
    /// <summary>
    /// Where the service listens for the web application's messages when the two run in separate
    /// processes, and the key both ends share; the key is kept in the database, so every node of a
    /// cluster reads the same one.
    /// </summary>
    public static class MessengerConfig
    {
        private static readonly object keyLock = new();

        /// <summary>The configured endpoint (pipe://name or tcp://address:port), else a named pipe on this machine.</summary>
        public static string Endpoint => AH.CoalesceString(BuildMasterConfig.Service.MessengerEndpoint, "pipe://BuildMasterServiceMessenger");

        public static EncryptionKey GetKey()
        {
            lock (keyLock)
            {
                var text = BuildMasterConfig.Service.MessengerEncryptionKey;
                if (string.IsNullOrEmpty(text))
                {
                    text = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                    BuildMasterConfig.Service.MessengerEncryptionKey = text;
                }

                return new EncryptionKey(Convert.FromBase64String(text));
            }
        }
    }
}
