using System;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a secure resource type.</summary>
    public class SecureResourceEditor : ExtensionEditor
    {
        protected SecureResourceEditor(Type resourceType, Func<string> getCredentialName) : base(resourceType)
            => this.GetCredentialName = getCredentialName;

        /// <summary>The name of the credentials currently chosen for the resource on the page.</summary>
        public Func<string> GetCredentialName { get; }

        public static SecureResourceEditor GetEditor(Type resourceType, Func<string> getCredentialName)
        {
            ArgumentNullException.ThrowIfNull(resourceType);
            if (!typeof(SecureResource).IsAssignableFrom(resourceType))
                throw new ArgumentException($"{resourceType.Name} is not a secure resource.", nameof(resourceType));

            return new SecureResourceEditor(resourceType, getCredentialName);
        }
    }
}
