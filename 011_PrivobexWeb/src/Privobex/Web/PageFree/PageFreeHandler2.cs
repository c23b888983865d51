/*
 * Routes a URL path to a new handler instance. Both tables are built once in the constructor from
 * the concrete handler types of an assembly. The exact table maps normalized canonical and
 * alternate paths, compared with case ignored, either to the handler type or to a redirect. The
 * expression list is tried in type order only when no exact path matches, and the first match
 * wins. The protected constructor has no assembly and so starts with empty tables unless a
 * subclass overrides the two builders; those overrides run from this constructor, before the
 * subclass's own constructor body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree
{
    /// <summary>
    /// Finds the handler of a URL path: exact paths first (case ignored, trailing slash ignored), then URL expressions.
    /// The table is read from the attributes of the pages of an assembly.
    /// </summary>
    public class PageFreeHandler2 : Handler
    {
        /// <summary>
        /// Keys are normalized paths with case ignored.
        /// </summary>
        private readonly Dictionary<string, HandlerFactory> simple;
        /// <summary>
        /// Tried in order; the first successful match creates the handler.
        /// </summary>
        private readonly List<(Regex regex, Func<Match, IHttpAsyncHandler> create)> conditional;
        private readonly Assembly assembly;

        protected PageFreeHandler2()
            : this(null)
        {
        }
        private PageFreeHandler2(Assembly assembly)
        {
            // The assembly must be set before the two builders run, since both read it through
            // HandlerTypes.
            this.assembly = assembly;
            this.simple = this.GetSimpleHandlers();
            this.conditional = this.GetConditionalUrls().ToList();
        }

        /// <summary>The route table of the pages and handlers in the assembly, from their attributes.</summary>
        public static PageFreeHandler2 FromAssembly(Assembly assembly) => new(assembly ?? throw new ArgumentNullException(nameof(assembly)));

        protected virtual Dictionary<string, HandlerFactory> GetSimpleHandlers()
        {
            var map = new Dictionary<string, HandlerFactory>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in this.HandlerTypes())
            {
                var canonical = GetCanonicalUrl(type);
                if (canonical == null)
                    continue;
                // Later entries overwrite earlier ones, so two types or alternates with the same
                // normalized path leave only the last one enumerated. A RegexUrl type's root path
                // lands here too, since GetCanonicalUrl falls back to it.
                map[Normalize(canonical)] = new TypeHandlerFactory(type);
                foreach (var alt in type.GetCustomAttributes<AlternateUrlAttribute>(false))
                    map[Normalize(alt.Url)] = alt.RedirectType == RedirectType.None ? new TypeHandlerFactory(type) : new RedirectFactory(canonical, alt);
            }
            return map;
        }

        protected virtual IEnumerable<(Regex regex, Func<Match, IHttpAsyncHandler> create)> GetConditionalUrls()
        {
            foreach (var type in this.HandlerTypes())
            {
                if (type.IsDefined(typeof(CanonicalRegexUrlAttribute), false) && typeof(IPageFreeRegexHandler).IsAssignableFrom(type))
                {
                    // Requires a static parameterless UrlRegex returning a Regex. Because the
                    // constructor enumerates this list with ToList, a missing one throws while the
                    // route table is being built.
                    var regex = (Regex)type.GetMethod("UrlRegex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null)
                        ?? throw new InvalidOperationException(type.FullName + " has [CanonicalRegexUrl] but no static UrlRegex().");
                    var map = type.GetInterfaceMap(typeof(IPageFreeRegexHandler));
                    // The interface has a single member, so the first target method is the type's
                    // own static Create, invoked with no instance.
                    var create = map.TargetMethods[0];
                    yield return (regex, m => (IHttpAsyncHandler)create.Invoke(null, [m]));
                }
                else if (type.GetCustomAttribute<RegexUrlAttribute>(true) is { } rx)
                {
                    var t = type;
                    // The default FullExpression anchors the escaped root, so "/a/b" matches
                    // "/A/B" but not "/a/b/". Expressions are matched against the raw URL, which
                    // is not normalized as exact paths are.
                    yield return (new Regex(rx.FullExpression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), _ => (IHttpAsyncHandler)Activator.CreateInstance(t, true));
                }
            }
        }

        public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
        {
            if (args.Url == null)
                return null;
            // An exact path always wins over any expression.
            if (this.simple.TryGetValue(Normalize(args.Url), out var factory))
                return factory.Create();
            foreach (var (regex, create) in this.conditional)
            {
                var match = regex.Match(args.Url);
                if (match.Success)
                    return create(match);
            }
            // Null means the path has no route here.
            return null;
        }

        /// <summary>The URL path of a page: its <see cref="CanonicalUrlAttribute"/>, else the root of its <see cref="RegexUrlAttribute"/>.</summary>
        public static string GetCanonicalUrl(Type type)
        {
            // CanonicalUrl is read only from the type itself, while RegexUrl may come from a base
            // class.
            var url = type.GetCustomAttribute<CanonicalUrlAttribute>(false)?.Url ?? type.GetCustomAttribute<RegexUrlAttribute>(true)?.RootUrl;
            if (url == null)
                return null;
            // For example "orders" becomes "/orders".
            return url.StartsWith('/') ? url : "/" + url;
        }

        private IEnumerable<Type> HandlerTypes()
        {
            if (this.assembly == null)
                return [];
            Type[] types;
            try
            {
                types = this.assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are still routed.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            // Abstract types are skipped; a type qualifies by implementing either handler
            // interface.
            return types.Where(t => !t.IsAbstract && (typeof(IHttpAsyncHandler).IsAssignableFrom(t) || typeof(IHttpHandler).IsAssignableFrom(t)));
        }

        private static string Normalize(string url)
        {
            url = url.StartsWith('/') ? url : "/" + url;
            // Only a trailing slash is dropped: "orders/" becomes "/orders", and "/" stays as it
            // is.
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        public abstract class HandlerFactory
        {
            public abstract IHttpAsyncHandler Create();
        }
        /// <summary>
        /// Lets a subclass add its own entries in GetSimpleHandlers without reflection.
        /// </summary>
        public sealed class HandlerFactory<THandler> : HandlerFactory where THandler : IHttpAsyncHandler, new()
        {
            public override IHttpAsyncHandler Create() => new THandler();
        }
        private sealed class TypeHandlerFactory(Type type) : HandlerFactory
        {
            /// <summary>
            /// Non-public constructors are allowed; a type that is only an IHttpHandler is wrapped
            /// so that every route yields an IHttpAsyncHandler.
            /// </summary>
            public override IHttpAsyncHandler Create() => Activator.CreateInstance(type, true) switch
            {
                IHttpAsyncHandler handler => handler,
                var handler => new SynchronousHandler((IHttpHandler)handler)
            };
        }
        /// <summary>A handler that writes its response synchronously (<see cref="IHttpHandler"/>), run as the others are.</summary>
        private sealed class SynchronousHandler(IHttpHandler handler) : IHttpAsyncHandler
        {
            public Task ProcessRequestAsync(AhHttpContext context)
            {
                // The work runs on the calling thread, and an exception escapes from this call
                // rather than through the returned task.
                handler.ProcessRequest(context);
                return Task.CompletedTask;
            }
        }
        private sealed class RedirectFactory(string url, AlternateUrlAttribute alternate) : HandlerFactory
        {
            /// <summary>
            /// The status code is the enum's number, 301 or 308.
            /// </summary>
            public override IHttpAsyncHandler Create() => new RedirectHandler(url, true, alternate.CopyQueryString) { StatusCode = (int)alternate.RedirectType };
        }
    }
}
