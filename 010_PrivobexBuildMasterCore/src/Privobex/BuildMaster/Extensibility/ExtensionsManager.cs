using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// Loads the extensions: BuildMaster's own built-in components and every extension assembly found in
    /// the configured folders. Loading runs in the background once the folders are set; callers that
    /// need the components wait for it with <see cref="WaitForInitializationAsync"/>.
    /// </summary>
    public static class ExtensionsManager
    {
        private static readonly object syncLock = new();
        private static string extensionsPath;
        private static string builtInExtensionsPath;
        private static Task<Catalog> initialization;

        /// <summary>The major version of the extension SDK; only extensions of this major version load.</summary>
        public static int SdkMajorVersion => typeof(ScriptAliasAttribute).Assembly.GetName().Version.Major;

        /// <summary>
        /// Sets the folders that extensions are loaded from and starts loading them. The common cache
        /// path is where extension packages are unpacked; the assemblies are read from the two others.
        /// </summary>
        public static void SetEnvironmentConfiguration(string extensionsPath, string commonCachePath, string builtInExtensionsPath)
        {
            lock (syncLock)
            {
                ExtensionsManager.extensionsPath = extensionsPath;
                ExtensionsManager.builtInExtensionsPath = builtInExtensionsPath;
                initialization = Task.Run(Load);
            }
        }

        /// <summary>Completes once the extensions are loaded; throws when no folders were configured.</summary>
        public static Task WaitForInitializationAsync()
        {
            lock (syncLock)
            {
                return initialization ?? throw new InvalidOperationException("Extensions have not been configured; call SetEnvironmentConfiguration first.");
            }
        }

        /// <summary>Loads the extensions again from the configured folders, picking up added and updated files.</summary>
        public static void Reload()
        {
            lock (syncLock)
            {
                if (initialization == null)
                    throw new InvalidOperationException("Extensions have not been configured; call SetEnvironmentConfiguration first.");
                initialization = Task.Run(Load);
            }
        }

        /// <summary>
        /// The operation that OtterScript names <paramref name="name"/> in <paramref name="namespace"/>, or null
        /// when none is loaded. Names ignore case; without a namespace, an alias that several namespaces use
        /// resolves only to the one whose namespace prefers unqualified names.
        /// </summary>
        public static Type TryGetOperation(string @namespace, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var matches = GetCatalog().Operations
                .Where(o => o.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase))
                .Where(o => string.IsNullOrEmpty(@namespace) || string.Equals(o.Namespace, @namespace, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count > 1 && string.IsNullOrEmpty(@namespace))
                matches = matches.Where(o => o.PreferUnqualified).ToList();

            return matches.Count == 1 ? matches[0].Type : null;
        }

        /// <summary>
        /// The variable function that OtterScript calls <paramref name="name"/> (ignoring case) with the sigil of
        /// <paramref name="type"/>: a scalar function for $, a vector function for @; null when none is loaded.
        /// </summary>
        public static Type TryGetVariableFunction(string name, RuntimeValueType type)
        {
            var baseType = type switch
            {
                RuntimeValueType.Scalar => typeof(ScalarVariableFunction),
                RuntimeValueType.Vector => typeof(VectorVariableFunction),
                _ => null
            };
            if (string.IsNullOrEmpty(name) || baseType == null)
                return null;

            // an extension loaded later shadows a function of the same name loaded before it
            return GetCatalog().Functions.LastOrDefault(f => baseType.IsAssignableFrom(f.Type) && f.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase))?.Type;
        }

        /// <summary>The git hosting services (one instance of each) that the loaded extensions offer.</summary>
        public static IEnumerable<GitService> GetGitServices() => GetCatalog().Instances<GitService>();
        /// <summary>The CI servers (one instance of each) that the loaded extensions offer.</summary>
        public static IEnumerable<CIService> GetCIServerServices() => GetCatalog().Instances<CIService>();
        /// <summary>The issue trackers (one instance of each) that the loaded extensions offer.</summary>
        public static IEnumerable<IssueTrackerService> GetIssueTrackerServices() => GetCatalog().Instances<IssueTrackerService>();

        /// <summary>
        /// The concrete component types deriving from <typeparamref name="TBase"/>: the core's built-in ones and those
        /// of the loaded extensions, or with <see cref="ExtensionComponentFilterOptions.Installed"/> only the latter.
        /// </summary>
        public static IEnumerable<ExtensionComponent> GetComponentsByBaseClass<TBase>(ExtensionComponentFilterOptions options = ExtensionComponentFilterOptions.None)
        {
            var catalog = GetCatalog();
            var assemblies = options.HasFlag(ExtensionComponentFilterOptions.Installed) ? catalog.Assemblies.Skip(1) : catalog.Assemblies;
            return Catalog.FindTypes<TBase>(assemblies).Select(t => new ExtensionComponent(t)).ToList();
        }
        /// <summary>The component of a type (its display name and description).</summary>
        public static ExtensionComponent GetComponent(Type componentType) => new(componentType);
        /// <summary>The extensions found in the extension folders, loaded or not.</summary>
        public static IReadOnlyList<PrivobexExtension> GetExtensions() => GetCatalog().Extensions;
        /// <summary>The script languages that the core and the loaded extensions offer.</summary>
        public static IEnumerable<ScriptLanguageInfo> GetScriptLanguages() => GetCatalog().Instances<ScriptLanguage>().Select(l => l.LanguageInfo).Where(l => l != null);
        private static Catalog GetCatalog()
        {
            Task<Catalog> init;
            lock (syncLock)
            {
                init = initialization ??= Task.Run(Load);
            }

            return init.GetAwaiter().GetResult();
        }

        private static Catalog Load()
        {
            var assemblies = new List<Assembly> { typeof(ExtensionsManager).Assembly };
            var extensions = new List<PrivobexExtension>();
            var sdkName = typeof(ScriptAliasAttribute).Assembly.GetName().Name;
            // Each load has its own context, so a reload sees the files as they are now.
            var context = new AssemblyLoadContext("Extensions " + DateTime.UtcNow.ToString("O"), true);
            var folders = new[] { builtInExtensionsPath, extensionsPath }.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p));
            var loadedNames = new HashSet<string>(AssemblyLoadContext.Default.Assemblies.Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
            foreach (var file in folders.SelectMany(f => Directory.EnumerateFiles(f, "*.dll", SearchOption.AllDirectories)))
            {
                if (!loadedNames.Add(Path.GetFileNameWithoutExtension(file)))
                    continue;

                AssemblyName fileName;
                try
                {
                    fileName = AssemblyName.GetAssemblyName(file);
                }
                catch (BadImageFormatException)
                {
                    // a native library beside an extension
                    continue;
                }
                catch (Exception ex) when (ex is FileLoadException or IOException)
                {
                    fileName = null;
                }

                try
                {
                    var assembly = context.LoadFromStream(new MemoryStream(File.ReadAllBytes(file)));
                    var sdk = assembly.GetReferencedAssemblies().FirstOrDefault(r => r.Name == sdkName);
                    if (sdk == null)
                    {
                        // a library that extensions use, not an extension
                        assemblies.Add(assembly);
                    }
                    else if (sdk.Version != null && sdk.Version.Major != SdkMajorVersion)
                    {
                        extensions.Add(new PrivobexExtension(file, null, fileName?.Version, new ExtensionLoadResult([new NotSupportedException($"The extension was built for SDK version {sdk.Version.Major}; this version of BuildMaster loads extensions of SDK version {SdkMajorVersion}.")])));
                    }
                    else
                    {
                        assemblies.Add(assembly);
                        extensions.Add(new PrivobexExtension(file, assembly, assembly.GetName().Version, new ExtensionLoadResult([])));
                    }
                }
                catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or IOException)
                {
                    Logger.Warning($"The extension file {file} could not be loaded: {ex.Message}");
                    extensions.Add(new PrivobexExtension(file, null, fileName?.Version, new ExtensionLoadResult([ex])));
                }
            }

            PrivobexExtensionsManager.SetExtensionAssemblies(assemblies.Skip(1));
            return new Catalog(assemblies, extensions);
        }

        private sealed class Catalog(IReadOnlyList<Assembly> assemblies, IReadOnlyList<PrivobexExtension> extensions)
        {
            /// <summary>The core's own assembly first, then those loaded from the extension folders.</summary>
            public IReadOnlyList<Assembly> Assemblies => assemblies;
            public IReadOnlyList<PrivobexExtension> Extensions => extensions;
            private readonly Lazy<IReadOnlyList<OperationInfo>> operations = new(() => FindTypes<Operation>(assemblies).Select(t => new OperationInfo(t)).Where(o => o.Aliases.Length > 0).ToList());
            private readonly Lazy<IReadOnlyList<OperationInfo>> functions = new(() => FindTypes<VariableFunction>(assemblies).Select(t => new OperationInfo(t)).Where(f => f.Aliases.Length > 0).ToList());
            private readonly ConcurrentDictionary<Type, object> instances = new();

            public IReadOnlyList<OperationInfo> Operations => this.operations.Value;
            /// <summary>The variable functions, named by their script aliases as operations are.</summary>
            public IReadOnlyList<OperationInfo> Functions => this.functions.Value;

            /// <summary>One instance of each concrete <typeparamref name="TBase"/>, made once for this load; a type that cannot be made is left out.</summary>
            public IReadOnlyList<TBase> Instances<TBase>() => (IReadOnlyList<TBase>)this.instances.GetOrAdd(typeof(TBase), _ =>
            {
                var list = new List<TBase>();
                foreach (var type in FindTypes<TBase>(assemblies))
                {
                    try
                    {
                        list.Add((TBase)Activator.CreateInstance(type));
                    }
                    catch (Exception ex) when (ex is MissingMethodException or TargetInvocationException or MemberAccessException)
                    {
                        Logger.Warning($"The extension component {type.FullName} could not be created: {ex.Message}");
                    }
                }
                return list;
            });

            public static IEnumerable<Type> FindTypes<TBase>(IEnumerable<Assembly> assemblies)
            {
                foreach (var assembly in assemblies)
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // An extension built against types that are not here still offers the rest.
                        types = ex.Types.Where(t => t != null).ToArray();
                    }

                    foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(TBase).IsAssignableFrom(t)))
                        yield return type;
                }
            }
        }

        private sealed class OperationInfo(Type type)
        {
            public Type Type { get; } = type;
            public string[] Aliases { get; } = type.GetCustomAttributes<ScriptAliasAttribute>().Select(a => a.Alias).ToArray();
            public string Namespace { get; } = ScriptNamespaceAttribute.GetScriptNamespace(type);
            public bool PreferUnqualified { get; } = (type.GetCustomAttribute<ScriptNamespaceAttribute>() ?? type.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>())?.PreferUnqualified ?? false;
        }
    }
}
