using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed partial class SecureResources
    {
        private SecureResource resource;

        /// <summary>
        /// The stored resource with the row's credential name, read once from <see cref="Configuration_Xml"/>
        /// (so changes made to it are kept for saving); null when it does not read.
        /// </summary>
        public SecureResource Resource
        {
            get
            {
                if (this.resource == null && Persistence.TryDeserializeFromPersistedObjectXml<SecureResource>(this.Configuration_Xml, out var value, true))
                {
                    value.CredentialName = this.Credential_Name;
                    this.resource = value;
                }

                return this.resource;
            }
        }

        /// <summary>
        /// The name qualified with "global::" for a global resource.
        /// </summary>
        public string QualifiedName => SDK.Qualify(this.SecureResource_Name, this.Application_Id);
    }
}
