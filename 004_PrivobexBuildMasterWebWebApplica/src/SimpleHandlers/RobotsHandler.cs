/*
 * Serves a fixed robots text that tells every crawler to stay out of two path prefixes.
 */
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/robots.txt")]
    internal sealed class RobotsHandler : IHttpHandler
    {
        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // Public cacheability lets shared caches keep this unchanging response.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Output.WriteLine("User-agent: *");
            // do not allow raw access to 0x44
            context.Response.Output.WriteLine("Disallow: /0x44/");
            // do not allow indexing of API
            context.Response.Output.WriteLine("Disallow: /api/");
        }
    }
}
