using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.StaticFiles;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Serves files embedded in assemblies: a resource whose logical name is a path (<c>/Resources/x.js</c>) is served at that path,
    /// matched without regard to case. The framework's own files are always served.
    /// </summary>
    public sealed class AhStaticResourceHandler : Handler
    {
        private static readonly FileExtensionContentTypeProvider contentTypes = new();
        private static readonly DateTime started = DateTime.UtcNow;
        private readonly Dictionary<string, (Assembly assembly, string name)> resources = new(StringComparer.OrdinalIgnoreCase);

        public AhStaticResourceHandler(params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies.Append(typeof(AhStaticResourceHandler).Assembly).Distinct())
            {
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith('/')))
                    this.resources.TryAdd(name, (assembly, name));
            }
        }

        /// <summary>A handler of the files embedded in the assembly of <typeparamref name="T"/> and in the framework.</summary>
        public static AhStaticResourceHandler CreateDefault<T>() => new(typeof(T).Assembly);

        public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
        {
            return args.Url != null && this.resources.TryGetValue(args.Url, out var r) ? new ResourceHandler(r.assembly, r.name) : null;
        }

        internal static Stream Open(Assembly assembly, string path)
        {
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : assembly.GetManifestResourceStream(name);
        }

        private sealed class ResourceHandler(Assembly assembly, string name) : IHttpResourceHandler
        {
            public async Task ProcessRequestAsync(AhHttpContext context)
            {
                if (context.EnableCaching(started, assembly.ManifestModule.ModuleVersionId.ToString("N")))
                    return;
                context.Response.ContentType = contentTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream";
                using var stream = assembly.GetManifestResourceStream(name);
                await stream.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
            }
        }
    }
}
