/*
 * Turns stored SSH login details into an SSH.NET authentication method. Each subclass holds a user
 * name and its secrets as SecureString, and CreateAuthenticationMethod turns them into plain
 * strings only when it builds a method.
 */
using System;
using System.Net;
using System.Security;

namespace Privobex.Agents.Ssh
{
    /// <summary>How to log in to an SSH server.</summary>
    public abstract class SshCredentials
    {
        protected SshCredentials(string userName) => this.UserName = userName;

        public string UserName { get; }

        /// <summary>
        /// Each call builds a new SSH.NET method from the stored secrets.
        /// </summary>
        internal abstract Renci.SshNet.AuthenticationMethod CreateAuthenticationMethod();
    }

    /// <summary>A user name and password.</summary>
    public sealed class SshPasswordCredentials(string userName, SecureString password) : SshCredentials(userName)
    {
        public SecureString Password { get; } = password;

        /// <summary>
        /// NetworkCredential is used only to read the SecureString back as a plain string. A null
        /// result becomes an empty password, not a null argument.
        /// </summary>
        internal override Renci.SshNet.AuthenticationMethod CreateAuthenticationMethod() =>
            new Renci.SshNet.PasswordAuthenticationMethod(this.UserName, new NetworkCredential(string.Empty, this.Password).Password ?? string.Empty);
    }

    /// <summary>A user name and private key (the key file's text), with the key's passphrase when it has one.</summary>
    public sealed class SshPrivateKeyCredentials(string userName, SecureString privateKey, SecureString passphrase) : SshCredentials(userName)
    {
        public SecureString PrivateKey { get; } = privateKey;
        public SecureString Passphrase { get; } = passphrase;

        internal override Renci.SshNet.AuthenticationMethod CreateAuthenticationMethod()
        {
            var keyText = new NetworkCredential(string.Empty, this.PrivateKey).Password ?? throw new ArgumentException("The private key is empty.");
            // A missing passphrase stays null. An empty one is also passed as null below, so a
            // blank passphrase means the key has no passphrase.
            var passphrase = this.Passphrase == null ? null : new NetworkCredential(string.Empty, this.Passphrase).Password;
            // PrivateKeyFile reads the key from a stream, so the text is wrapped as UTF-8 bytes.
            // The stream is disposed only when the method returns, after the key has been built
            // from it.
            using var keyStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(keyText));
            return new Renci.SshNet.PrivateKeyAuthenticationMethod(this.UserName, new Renci.SshNet.PrivateKeyFile(keyStream, string.IsNullOrEmpty(passphrase) ? null : passphrase));
        }
    }
}
