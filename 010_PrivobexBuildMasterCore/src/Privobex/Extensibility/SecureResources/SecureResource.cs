using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensibility.SecureResources
{
    /// <summary>
    /// The kind of resource a lookup asks for; <see cref="Any"/> takes whatever the name finds.
    /// </summary>
    public enum SecureResourceType
    {
        Any,
        DockerRepository
    }

    /// <summary>
    /// Something outside the server that is reached by name (the SecureResources table, as persisted-object XML),
    /// with the credentials named by <see cref="CredentialName"/>.
    /// </summary>
    public abstract class SecureResource
    {
        /// <summary>
        /// The name of the credentials used with this resource, resolved in the resource's context; kept in the
        /// SecureResources table's Credential_Name column, not in the resource's XML.
        /// </summary>
        public string CredentialName { get; set; }

        /// <summary>
        /// The credential classes this resource can use; none by default.
        /// </summary>
        public virtual IReadOnlyCollection<Type> CompatibleCredentials => [];

        public virtual RichDescription GetDescription() => new(this.GetType().Name);

        public SecureCredentials GetCredentials(ICredentialResolutionContext context) => SecureCredentials.TryCreate(this.CredentialName, context);

        /// <summary>
        /// The resource of that name for the context, or null when there is none, it is not of the kind asked for,
        /// or it does not read.
        /// </summary>
        public static SecureResource TryCreate(SecureResourceType type, string name, IResourceResolutionContext context)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            int? applicationId = context?.ApplicationId;
            if (name.StartsWith(SecureCredentials.GlobalPrefix, StringComparison.OrdinalIgnoreCase))
            {
                name = name[SecureCredentials.GlobalPrefix.Length..];
                applicationId = null;
            }

            var row = DB.SecureResources_GetSecureResourceByName(name, applicationId);
            if (row == null || !Persistence.TryDeserializeFromPersistedObjectXml<SecureResource>(row.Configuration_Xml, out var resource, true))
                return null;

            resource.CredentialName = row.Credential_Name;
            return type switch
            {
                SecureResourceType.DockerRepository => resource is Extensions.SecureResources.DockerRepository ? resource : null,
                _ => resource
            };
        }
        public static SecureResource Create(string name, IResourceResolutionContext context)
            => TryCreate(SecureResourceType.Any, name, context) ?? throw new InvalidOperationException($"Secure resource \"{name}\" was not found.");
    }
}
