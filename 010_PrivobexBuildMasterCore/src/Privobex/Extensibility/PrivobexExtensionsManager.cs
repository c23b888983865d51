using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Privobex.Extensibility
{
    /// <summary>Finds types by name in the core and in the extension assemblies loaded now.</summary>
    public static class PrivobexExtensionsManager
    {
        private static volatile Assembly[] extensionAssemblies = [];

        /// <summary>Set by the loader each time the extensions are (re)loaded.</summary>
        internal static void SetExtensionAssemblies(IEnumerable<Assembly> assemblies)
        {
            extensionAssemblies = [.. assemblies];
            Privobex.Serialization.Persistence.FindLoadedType = GetPossiblyExtensibleType;
        }

        /// <summary>
        /// The type of a name as stored ("Full.Type.Name,AssemblyName" or an assembly-qualified name), looked up in
        /// the loaded extensions first and then in the program's own assemblies; null when there is none.
        /// </summary>
        public static Type GetPossiblyExtensibleType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return null;

            try
            {
                return Type.GetType(typeName.Trim(), FindAssembly, null, false);
            }
            catch (Exception ex) when (ex is ArgumentException or TypeLoadException or System.IO.IOException or BadImageFormatException)
            {
                return null;
            }
        }

        private static Assembly FindAssembly(AssemblyName name)
        {
            // An extension loaded again shadows its earlier load; the program's assemblies come after the extensions.
            return extensionAssemblies.LastOrDefault(a => a.GetName().Name == name.Name)
                ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name && !a.IsCollectible)
                ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
        }
    }
}
