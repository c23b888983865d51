namespace Garvatec.Monitor
{
    /// <summary>
    /// How a live monitor server listens: its two ports and, for SSL, the certificate's thumbprint.
    /// </summary>
    public class LiveStreamConfiguration
    {
        public int AgentPort { get; set; }
        public int ClientPort { get; set; }
        public bool UseSsl { get; set; }
        public string CertificateName { get; set; }
    }
}
