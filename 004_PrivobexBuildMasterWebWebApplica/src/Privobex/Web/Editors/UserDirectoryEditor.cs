/*
 * Builds the property form for a user directory type. The protected constructor leaves GetEditor
 * as the public entry point.
 */
using System;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a user directory type.</summary>
    public class UserDirectoryEditor : ExtensionEditor
    {
        protected UserDirectoryEditor(Type type) : base(type)
        {
        }

        public static UserDirectoryEditor GetEditor(Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            // UserDirectory and its subclasses pass; a null type throws ArgumentNullException, and
            // any other type throws ArgumentException.
            if (!typeof(UserDirectory).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} is not a user directory.", nameof(type));

            return new UserDirectoryEditor(type);
        }
    }
}
