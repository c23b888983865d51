// Stands in for the product-update server (BuildMasterConfig.ServiceUrls.ProductUpdates), which these machines can't
// reach. The service's update checker POSTs to it (?key=…&ver=…) and reads <buildmaster currentVersion="…"/>; this
// stand-in answers every POST with the version it was started with, and refuses other methods.
//   ProductUpdateServerStandIn --version 99.0.1 [--urls http://127.0.0.1:5056]
//   point the server at it with the setting ServiceUrls.ProductUpdates = http://127.0.0.1:5056/ (the Configuration table)
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ProductUpdateServerStandIn;

public static class ProductUpdateServer
{
    public static Task Main(string[] args)
    {
        var at = Array.IndexOf(args, "--version");
        if (at < 0 || at + 1 >= args.Length || !Version.TryParse(args[at + 1], out var version))
        {
            Console.Error.WriteLine("usage: ProductUpdateServerStandIn --version <major.minor.build> [--urls http://127.0.0.1:5056]");
            return Task.CompletedTask;
        }

        return Create(version, args).RunAsync();
    }

    /// <summary>The stand-in's web application, answering with <paramref name="version"/>; not yet started.</summary>
    public static WebApplication Create(Version version, params string[] args)
    {
        var app = WebApplication.Create(args);
        app.Run(context =>
        {
            if (!HttpMethods.IsPost(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return Task.CompletedTask;
            }

            context.Response.ContentType = "text/xml";
            return context.Response.WriteAsync(new XElement("buildmaster", new XAttribute("currentVersion", version)).ToString());
        });
        return app;
    }
}
