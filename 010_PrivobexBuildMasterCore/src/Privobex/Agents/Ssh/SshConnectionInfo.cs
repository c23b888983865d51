using System;

namespace Privobex.Agents.Ssh
{
    /// <summary>Where an SSH agent is (host and port), how to log in, and the folder there for the agent's files.</summary>
    public sealed class SshConnectionInfo
    {
        /// <summary>The folder for the agent's files when none is configured.</summary>
        public const string DefaultTempPath = "/tmp/buildmaster";

        public SshConnectionInfo(string hostName, string tempPath, SshCredentials credentials, int port = 22)
        {
            if (string.IsNullOrWhiteSpace(hostName))
                throw new ArgumentNullException(nameof(hostName));

            this.HostName = hostName;
            this.TempPath = string.IsNullOrWhiteSpace(tempPath) ? DefaultTempPath : tempPath;
            this.Credentials = credentials;
            this.Port = port;
        }

        public string HostName { get; }
        public int Port { get; }
        public string TempPath { get; }
        /// <summary>Null to log in as the current user with no password or key.</summary>
        public SshCredentials Credentials { get; }
    }
}
