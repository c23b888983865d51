/*
 * Builds the property form for a repository monitor type. Outside code goes through GetEditor,
 * because the constructor is protected.
 */
using System;
using Privobex.Extensibility.RepositoryMonitors;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a repository monitor type.</summary>
    public class RepositoryMonitorEditor : ExtensionEditor
    {
        protected RepositoryMonitorEditor(Type type) : base(type)
        {
        }

        public static RepositoryMonitorEditor GetEditor(Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            // Accepts RepositoryMonitor or anything derived from it; other types are refused with
            // an ArgumentException that carries the type's name.
            if (!typeof(RepositoryMonitor).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} is not a repository monitor.", nameof(type));

            return new RepositoryMonitorEditor(type);
        }
    }
}
