/*
 * Holds where a NetworkClient connects. ToString gives "host:port", with " (SSL)" appended when
 * UseSsl is set, as in "localhost:4000 (SSL)".
 */
namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Where a network client connects to.
    /// </summary>
    public class NetworkConnectionOptions
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }

        public override string ToString()
        {
            return string.Format("{0}:{1}{2}", HostName, Port, UseSsl ? " (SSL)" : string.Empty);
        }
    }
}
