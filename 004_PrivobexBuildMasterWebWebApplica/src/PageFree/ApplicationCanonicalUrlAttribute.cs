/*
 * Maps a path written relative to one application onto a regular expression under
 * /applications/{id}, capturing the numeric id as the ApplicationId group. The constructor stores
 * the relative path, and FullExpression builds the anchored pattern from it.
 */
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.PageFree
{
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    internal sealed class ApplicationCanonicalUrlAttribute : RegexUrlAttribute
    {
        private const string ApplicationRootPath = @"^/applications/(?<ApplicationId>[0-9]+)";

        public ApplicationCanonicalUrlAttribute(string canonicalUrl)
        {
            this.RootUrl = canonicalUrl;
        }

        public override string FullExpression
        {
            get
            {
                // Escaping makes characters such as '.' or '?' in the path match literally. For
                // example, "settings" becomes ^/applications/(?<ApplicationId>[0-9]+)/settings$,
                // and an empty path yields a pattern that ends right after the id.
                var cleanUrl = System.Text.RegularExpressions.Regex.Escape(this.RootUrl);

                if (!cleanUrl.StartsWith("/") && cleanUrl != "")
                {
                    cleanUrl = "/" + cleanUrl;
                }

                return ApplicationRootPath + cleanUrl + "$";
            }
        }
    }
}
