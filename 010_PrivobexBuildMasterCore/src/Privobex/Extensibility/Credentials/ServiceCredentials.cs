using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials
{
    /// <summary>
    /// Credentials for a service at a URL; <see cref="ValidateAsync"/> tries them against the service and logs
    /// what it does through <see cref="MessageLogged"/>.
    /// </summary>
    public abstract class ServiceCredentials : SecureCredentials, ILogger
    {
        [Persistent]
        public string ServiceUrl { get; set; }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(MessageLevel logLevel, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));

        /// <summary>
        /// How these credentials identify themselves to the service (a user name, an API key, ...).
        /// </summary>
        public virtual RichDescription GetCredentialDescription() => this.GetDescription();

        /// <summary>
        /// True when the service accepts these credentials.
        /// </summary>
        public abstract ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default);
    }
}
