/*
 * Packages the settings for a remote PowerShell session over WS-Management: the endpoint and
 * credentials, a temp path and a timeout. Every Create overload funnels into the Uri-based one,
 * which is the only place a WSManConnectionInfo is built. Host-name overloads first turn the name
 * into an HTTP endpoint URI. Overloads without a timeout use 30 minutes.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace Privobex.Agents.PowerShell
{
    public sealed class PowerShellConnectionInfo
    {
        /// <summary>
        /// Private, so instances come only from Create; every property is get-only, so the object
        /// cannot change after creation.
        /// </summary>
        private PowerShellConnectionInfo(WSManConnectionInfo wsman, string tempPath, TimeSpan timeout)
        {
            this.WSManConnectionInfo = wsman;
            this.TempPath = tempPath;
            this.Timeout = timeout;
        }

        public string EndpointUrl => this.WSManConnectionInfo.ConnectionUri.ToString();
        internal WSManConnectionInfo WSManConnectionInfo { get; }
        internal string TempPath { get; }
        internal TimeSpan Timeout { get; }

        public static PowerShellConnectionInfo Create(string hostName, string tempPath)
        {
            return Create(hostName, null, null, tempPath);
        }
        public static PowerShellConnectionInfo Create(string hostName, string userName, SecureString password, string tempPath)
        {
            // The default timeout is 30 minutes, the same as in the Uri-based overload without a
            // timeout.
            return Create(hostName, userName, password, tempPath, new TimeSpan(0, 30, 0));
        }
        public static PowerShellConnectionInfo Create(string hostName, string userName, SecureString password, string tempPath, TimeSpan timeout)
        {
            // An empty host name also throws ArgumentNullException rather than ArgumentException.
            if (string.IsNullOrEmpty(hostName))
                throw new ArgumentNullException(nameof(hostName));

            // Always uses plain HTTP on port 5985. The host name is inserted without escaping, so
            // it must form a valid URI or the Uri constructor throws.
            return Create(new Uri("http://" + hostName + ":5985/wsman"), userName, password, tempPath, timeout);
        }
        public static PowerShellConnectionInfo Create(Uri uri, string tempPath)
        {
            return Create(uri, null, null, tempPath);
        }
        public static PowerShellConnectionInfo Create(Uri uri, string tempPath, TimeSpan timeout)
        {
            return Create(uri, null, null, tempPath, timeout);
        }
        public static PowerShellConnectionInfo Create(Uri uri, string userName, SecureString password, string tempPath)
        {
            return Create(uri, userName, password, tempPath, new TimeSpan(0, 30, 0));
        }
        public static PowerShellConnectionInfo Create(Uri uri, string userName, SecureString password, string tempPath, TimeSpan timeout)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // A credential is built only when userName is non-empty, and the password is passed on
            // as given; otherwise PSCredential.Empty is used. tempPath and timeout are stored
            // without checks.
            return new PowerShellConnectionInfo(
                new WSManConnectionInfo(uri, "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", !string.IsNullOrEmpty(userName) ? new PSCredential(userName, password) : PSCredential.Empty),
                tempPath,
                timeout
            );
        }
    }
}
