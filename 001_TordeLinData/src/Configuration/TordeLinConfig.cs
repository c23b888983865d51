using System;

namespace TordeLin.Configuration
{
    /// <summary>
    /// The installer's settings; the integration URL is taken from the TORDELIN_INTEGRATION_URL environment variable when it is set.
    /// </summary>
    public sealed class TordeLinConfig
    {
        private TordeLinConfig()
        {
        }

        public static TordeLinConfig Instance { get; } = new TordeLinConfig();

        /// <summary>
        /// Base URL of the server that hands out license keys (the dialog posts to its /request-keys).
        /// </summary>
        public string IntegrationUrl { get; set; } = Environment.GetEnvironmentVariable("TORDELIN_INTEGRATION_URL") ?? "https://my.licensing.example";
    }
}
