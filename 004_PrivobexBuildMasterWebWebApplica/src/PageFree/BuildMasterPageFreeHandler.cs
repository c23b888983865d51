/*
 * Wraps an inner handler to serve application pages under /applications/{id or slug}/. Requests
 * that the inner handler maps to a handler not tied to an application, or to a global one, pass
 * straight through. Otherwise, build pages are created by reflection from a type table, and other
 * pages are resolved by asking the inner handler again with the prefix removed. The resulting
 * handler is given its application id, and numeric URLs for applications that have a slug redirect
 * to the slug form.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    internal sealed partial class BuildMasterPageFreeHandler(Handler pageFree) : Handler
    {
        private readonly Handler pageFree = pageFree;
        /// <summary>
        /// Each direct subclass of BuildPageBase is keyed by its attribute's relative URL, or by
        /// its type name if it has none, ignoring case; two types with the same key make
        /// construction throw.
        /// </summary>
        private readonly Dictionary<string, Type> buildPageTypes = typeof(BuildPageBase).Assembly.GetTypes()
            .Where(t => t.BaseType == typeof(BuildPageBase))
            .ToDictionary(
                t => t.GetCustomAttribute<BuildPageUrlAttribute>()?.RelativeUrl ?? t.Name,
                t => t,
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the prefix is case-insensitive. Group 1 is a numeric id, group 2 is a slug starting
        /// with a letter, and group 3 is the rest of the path: "/applications/web/builds/x" gives
        /// slug "web" and rest "/builds/x".
        /// </summary>
        [GeneratedRegex(@"(?i)^/applications/(?-i)((?<1>[0-9]+)|(?<2>[a-zA-Z][a-zA-Z0-9-]*))(?<3>.*)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex AppSlugRegex();

        public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
        {
            var handler = this.pageFree.GetHttpHandler(args);
            var appHandler = handler as IApplicationHandler;

            // A build's tab of an application without a slug ("/applications/5/builds/unit-tests?buildId=9") has the
            // path of an application's page; its buildId names the build's page, found below.
            if (handler != null && appHandler == null && !(handler is Pages.Applications.ApplicationSimplePageBase && args.Context.Request.QueryString["buildId"] != null))
            {
                // not an application handler (often static file or other generic handler), so just redirect to original PageFree implementation
                return handler;
            }
            else if (appHandler != null && Attribute.IsDefined(appHandler.GetType(), typeof(AllowGlobalAccessAttribute)))
            {
                // it's a global handler, redirect to original PageFree implementation
                return handler;
            }

            // No match, such as a path outside /applications/, means this handler serves nothing.
            var match = AppSlugRegex().Match(args.Url);
            if (!match.Success)
                return null;

            var urlRest = match.Groups[3].Value;

            if (urlRest.StartsWith("/builds/"))
            {
                // The leading empty entry is dropped and at most four parts are kept:
                // "/builds/1.0/7/details" gives builds, 1.0, 7, details, while "/builds/x" gives
                // two parts.
                var split = urlRest.Split('/', 4, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 4)
                {
                    // detailed build pages handled specifically
                    if (!this.buildPageTypes.TryGetValue(split[3], out var pageType))
                        return null;

                    var buildPage = (BuildPageBase)Activator.CreateInstance(pageType)!;
                    buildPage.ReleaseNumber = split[1];
                    buildPage.BuildNumber = split[2];
                    appHandler = buildPage;
                }
                else if (split.Length == 1)
                {
                    // URL is /applications/name/builds, handled by another PageFree Page
                    return null;
                }
                else
                {
                    // build-specific (but not build-number-specific)
                    if (!this.buildPageTypes.TryGetValue(split[1], out var pageType))
                        return null;

                    appHandler = (BuildPageBase)Activator.CreateInstance(pageType)!;
                }
            }
            else
            {
                // The inner handler resolves the path without the prefix, so
                // "/applications/web/settings" is looked up as "/settings".
                args = new GetHandlerParams(
                    args.Context,
                    args.RequestType,
                    urlRest,
                    args.PathTranslated
                );

                var inner = this.pageFree.GetHttpHandler(args);
                // a plain handler under the prefix reads the application from the path itself (the change script downloads)
                if (inner != null && inner is not IApplicationHandler)
                    return inner;
                appHandler = (IApplicationHandler?)inner;
            }

            if (appHandler == null)
                return null;

            // The id is assigned before the slug redirect is checked, and a missing application
            // yields no handler.
            var capture = match.Groups[1];
            if (capture.Success)
            {
                var applicationId = new ApplicationId(int.Parse(capture.ValueSpan, System.Globalization.NumberStyles.Integer));
                appHandler.ApplicationId = applicationId;

                var application = ApplicationCache.GetApplication(applicationId);
                if (application == null)
                    return null;

                // The redirect keeps the rest of the path and the query:
                // "/applications/5/builds/x?buildId=9" with slug "web" becomes
                // "/applications/web/builds/x?buildId=9".
                if (!string.IsNullOrEmpty(application.ApplicationConfiguration.Slug))
                    return new RedirectHandler($"/applications/{application.ApplicationConfiguration.Slug}{urlRest}{args.Context.Request.Url.Query}");
            }
            else
            {
                var applicationSlug = match.Groups[2].Value;
                var application = ApplicationCache.GetApplicationBySlug(applicationSlug);
                if (application == null)
                    return null;

                // The slug form sets the name as well as the id.
                appHandler.ApplicationId = new ApplicationId(
                    application.Application_Id,
                    application.Application_Name
                );
            }

            return appHandler;
        }
    }
}
