using System;
using System.Linq;

namespace Privobex.Web
{
    public static class TypeResourceExtensions
    {
        /// <summary>
        /// The path at which the files beside a type's source file are embedded ("/Controls/Foo.cs" for the
        /// files "/Controls/Foo.cs.js", "/Controls/Foo.cs.html"): found among the assembly's embedded files by
        /// the type's name; without one, the namespace below the last part of the assembly's name gives the folders.
        /// </summary>
        public static string GetResourcePath(this Type type)
        {
            var suffix = "/" + type.Name + ".cs.";
            var embedded = type.Assembly.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith('/') && n.Contains(suffix, StringComparison.OrdinalIgnoreCase));
            if (embedded != null)
                return embedded[..(embedded.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) + suffix.Length - 1)];

            var ns = (type.Namespace ?? string.Empty).Split('.');
            var last = type.Assembly.GetName().Name.Split('.').Last();
            var folders = ns.Skip(Array.LastIndexOf(ns, last) + 1);
            return "/" + string.Join("/", folders.Append(type.Name + ".cs"));
        }
    }
}
