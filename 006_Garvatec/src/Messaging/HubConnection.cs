/*
 * Checks in the background whether a session server can be reached over HTTP or HTTPS.
 * CanConnectAsync queues the check on the thread pool. CanConnect builds the address, either from
 * the configured hosted service format or from server, port and path, then sends one request and
 * turns the outcome into a HubConnectionCanConnectEventArgs. A bad address, a missing setting or a
 * WebException becomes a failed result with a message, raised through the static
 * CanConnectCompleted event.
 */
using System;
using System.Configuration;
using System.Net;
using System.Threading;

namespace Garvatec.Messaging
{
    /// <summary>
    /// Tests whether a session server answers: the hosted service for a customer (its address comes
    /// from the HostedServiceUrl appSetting, with {0} for the customer name) or a server of one's
    /// own. The test runs in the background and ends with CanConnectCompleted.
    /// </summary>
    public static class HubConnection
    {
        private const int TimeoutMilliseconds = 15000;

        public static event HubConnectionCanConnectEventHandler CanConnectCompleted;

        public static void CanConnectAsync(bool useGarvatecService, string customerName, string server, int port, bool useSsl, string applicationBaseDirectory)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                HubConnectionCanConnectEventArgs result = CanConnect(useGarvatecService, customerName, server, port, useSsl, applicationBaseDirectory);
                // Handlers run on the thread-pool thread, not the caller's. Copying the event
                // first keeps a handler removed meanwhile from leaving a null to call; the sender
                // is null because the class is static.
                HubConnectionCanConnectEventHandler handler = CanConnectCompleted;
                if (handler != null)
                    handler(null, result);
            });
        }

        private static HubConnectionCanConnectEventArgs CanConnect(bool useGarvatecService, string customerName, string server, int port, bool useSsl, string applicationBaseDirectory)
        {
            Uri uri;
            try
            {
                uri = useGarvatecService ? GetServiceUri(customerName) : GetServerUri(server, port, useSsl, applicationBaseDirectory);
            }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return new HubConnectionCanConnectEventArgs(false, ex.Message);
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = TimeoutMilliseconds;
                // Any response without an error status counts as reachable; it is disposed unread.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return new HubConnectionCanConnectEventArgs(true, null);
                }
            }
            catch (WebException ex)
            {
                // An error status still carries a response, giving a message such as "The server
                // at … answered 404 Not Found."; timeouts and name failures have none and use the
                // exception's message.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                string message = response == null ? ex.Message : string.Format("The server at {0} answered {1} {2}.", uri, (int)response.StatusCode, response.StatusDescription);
                return new HubConnectionCanConnectEventArgs(false, message);
            }
        }

        private static Uri GetServiceUri(string customerName)
        {
            string format = ConfigurationManager.AppSettings["HostedServiceUrl"];
            if (string.IsNullOrEmpty(format))
                throw new InvalidOperationException("No address of the hosted service is configured (HostedServiceUrl).");

            // The customer name is trimmed and escaped before it replaces {0}, so " north shop "
            // becomes north%20shop.
            return new Uri(string.Format(format, Uri.EscapeDataString(customerName.Trim())));
        }

        private static Uri GetServerUri(string server, int port, bool useSsl, string applicationBaseDirectory)
        {
            UriBuilder builder = new UriBuilder(useSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, server.Trim());
            // A port of 0 keeps the scheme's default of 80 or 443, and a base directory of "/hub/"
            // becomes the path "hub/".
            if (port != 0)
                builder.Port = port;
            if (!string.IsNullOrEmpty(applicationBaseDirectory))
                builder.Path = applicationBaseDirectory.Trim('/') + "/";
            return builder.Uri;
        }
    }
}
