using System;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials
{
    /// <summary>
    /// Credentials stored by name (the Credentials table) as persisted-object XML; extensions derive their kinds from this.
    /// </summary>
    public abstract class SecureCredentials
    {
        /// <summary>
        /// A name qualified with "global::" is looked up among the global credentials only.
        /// </summary>
        internal const string GlobalPrefix = "global::";

        public virtual RichDescription GetDescription() => new(this.GetType().Name);

        /// <summary>
        /// The credentials of that name for the context, or null when there is none or it does not read.
        /// </summary>
        public static SecureCredentials TryCreate(string name, ICredentialResolutionContext context)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            int? applicationId = context?.ApplicationId;
            if (name.StartsWith(GlobalPrefix, StringComparison.OrdinalIgnoreCase))
            {
                name = name[GlobalPrefix.Length..];
                applicationId = null;
            }

            var row = DB.Credentials_GetCredentialByName(name, applicationId, context?.EnvironmentId);
            return row != null && Persistence.TryDeserializeFromPersistedObjectXml<SecureCredentials>(row.Configuration_Xml, out var credentials, true) ? credentials : null;
        }
        public static SecureCredentials Create(string name, ICredentialResolutionContext context)
            => TryCreate(name, context) ?? throw new InvalidOperationException($"Credentials \"{name}\" were not found.");
    }
}
