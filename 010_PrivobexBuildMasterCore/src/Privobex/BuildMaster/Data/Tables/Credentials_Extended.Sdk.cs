using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed partial class Credentials_Extended
    {
        private SecureCredentials secureCredentials;

        /// <summary>
        /// The stored credentials, read once from <see cref="Configuration_Xml"/>; null when they do not read.
        /// </summary>
        public SecureCredentials SecureCredentials => this.secureCredentials ??= Persistence.TryDeserializeFromPersistedObjectXml<SecureCredentials>(this.Configuration_Xml, out var value, true) ? value : null;

        /// <summary>
        /// The name qualified with "global::" for a global credential.
        /// </summary>
        public string QualifiedName => SDK.Qualify(this.Credential_Name, this.Application_Id);
    }
}
