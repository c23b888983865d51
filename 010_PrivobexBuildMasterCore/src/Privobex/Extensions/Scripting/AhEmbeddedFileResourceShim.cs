/*
 * Serves a file embedded as a manifest resource in whichever loaded assembly first carries it,
 * searching the app domain again on every Modified or OpenRead call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Privobex.Extensions.Scripting
{
    /// <summary>
    /// A file embedded in one of the program's assemblies (a manifest resource whose name ends with the file name),
    /// served as a <see cref="FileResource"/>.
    /// </summary>
    public sealed class AhEmbeddedFileResourceShim(string fileName, string contentType) : FileResource
    {
        public override string ContentType => contentType;
        public override string ETag => fileName;
        /// <summary>
        /// Null when no assembly embeds the file or the embedding one was loaded without a file
        /// path (empty Location).
        /// </summary>
        public override DateTimeOffset? Modified => this.Find().assembly is { } a && !string.IsNullOrEmpty(a.Location) ? File.GetLastWriteTimeUtc(a.Location) : null;

        public override Stream OpenRead()
        {
            var (assembly, name) = this.Find();
            return assembly?.GetManifestResourceStream(name) ?? throw new FileNotFoundException($"No assembly embeds {fileName}.", fileName);
        }

        private (Assembly assembly, string name) Find()
        {
            // Dynamic assemblies are skipped, since they cannot list manifest resources.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                // Case-insensitive; for "logo.png", "Privobex.Web.logo.png" matches but
                // "biglogo.png" does not, because the name must follow a dot or slash.
                var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Equals(fileName, StringComparison.OrdinalIgnoreCase) || n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase) || n.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase));
                if (name != null)
                    return (assembly, name);
            }

            // (null, null): OpenRead then throws FileNotFoundException.
            return default;
        }
    }
}
