using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Privobex.Extensibility
{
    /// <summary>
    /// An extension file found in the extension folders: the assembly it loaded as, or why it did not load.
    /// An extension declares its icon with [assembly: AssemblyMetadata("IconUrl", "…")].
    /// </summary>
    public sealed class PrivobexExtension
    {
        internal PrivobexExtension(string path, Assembly assembly, Version version, ExtensionLoadResult loadResult)
        {
            this.Path = path;
            this.Assembly = assembly;
            this.Name = assembly?.GetName().Name ?? System.IO.Path.GetFileNameWithoutExtension(path);
            this.Version = version;
            this.LoadResult = loadResult;
            this.Description = assembly?.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
            if (assembly != null)
            {
                foreach (var metadata in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                {
                    if (string.Equals(metadata.Key, "IconUrl", StringComparison.OrdinalIgnoreCase))
                        this.IconUrl = metadata.Value;
                }
            }
        }

        public string Name { get; }
        /// <summary>The extension's file.</summary>
        public string Path { get; }
        /// <summary>The assembly's version, read from the file even when it did not load; null when the file is no assembly.</summary>
        public Version Version { get; }
        public string Description { get; }
        public string IconUrl { get; }
        /// <summary>The loaded assembly; null when the extension did not load.</summary>
        public Assembly Assembly { get; }
        public ExtensionLoadResult LoadResult { get; }
        /// <summary>
        /// The components the extension offers: its public classes that derive from a class of another assembly (the SDK's
        /// operations, resources, credentials, services...); none when it did not load.
        /// </summary>
        public IEnumerable<ExtensionComponent> AllComponents =>
            this.Assembly == null ? [] :
            from t in this.Assembly.GetExportedTypes()
            where t.IsClass && !t.IsAbstract && t.BaseType != null && t.BaseType != typeof(object) && new ExtensionComponent(t).ComponentBaseType.Assembly != this.Assembly
            select new ExtensionComponent(t);
    }

    /// <summary>Whether an extension loaded, and what kept it from loading.</summary>
    public sealed class ExtensionLoadResult(IEnumerable<Exception> loadExceptions)
    {
        public IReadOnlyList<Exception> LoadExceptions { get; } = [.. loadExceptions ?? []];
        public bool Loaded => this.LoadExceptions.Count == 0;
    }
}
