using System;

namespace Privobex.Agents.Ssh
{
    /// <summary>An SFTP request that the server refused, with the SFTP status code (2 no such file, 3 permission denied, 4 failure).</summary>
    public sealed class SftpException : Exception
    {
        public SftpException(int sftpErrorCode, string message, Exception innerException = null) : base(message, innerException) => this.SftpErrorCode = sftpErrorCode;

        public int SftpErrorCode { get; }

        /// <summary>The SftpException for an error that SSH.NET raised.</summary>
        internal static Exception From(Exception ex) => ex switch
        {
            Renci.SshNet.Common.SftpPathNotFoundException => new SftpException(2, ex.Message, ex),
            Renci.SshNet.Common.SftpPermissionDeniedException => new SftpException(3, ex.Message, ex),
            Renci.SshNet.Common.SshException => new SftpException(4, ex.Message, ex),
            _ => ex
        };
    }
}
