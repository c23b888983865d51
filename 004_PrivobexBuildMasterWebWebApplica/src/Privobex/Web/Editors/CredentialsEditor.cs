/*
 * Creates the property form for a credentials type; GetEditor rejects null and any type not
 * assignable to SecureCredentials before building the editor.
 */
using System;
using Privobex.Extensibility.Credentials;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a credentials type.</summary>
    public class CredentialsEditor : ExtensionEditor
    {
        protected CredentialsEditor(Type type) : base(type)
        {
        }

        public static CredentialsEditor GetEditor(Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            // The null check above runs first, so the message can safely read type.Name.
            if (!typeof(SecureCredentials).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} is not credentials.", nameof(type));

            return new CredentialsEditor(type);
        }
    }
}
