using System;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    /// <summary>
    /// Permanently redirects requests under /resources/mapped/ to the same path without that prefix.
    /// </summary>
    internal sealed class MappedResourceHandler : Handler
    {
        public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
        {
            if (args.Url.StartsWith("/resources/mapped/", StringComparison.OrdinalIgnoreCase))
            {
                // Length - 1 keeps the leading slash, so "/resources/mapped/x.js" redirects to
                // "/x.js".
                return new RedirectHandler(args.Url.Substring("/resources/mapped/".Length - 1), permanent: true, isLocalUrl: true).GetHttpHandler(args);
            }

            // Null means this handler does not serve URLs outside the prefix.
            return null;
        }
    }
}
