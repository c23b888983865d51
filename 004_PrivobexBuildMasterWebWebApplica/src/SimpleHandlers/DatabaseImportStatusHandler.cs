/*
 * Serves a plain HTML page that shows the current database import log, HTML-encoded inside a pre
 * block, and reloads itself every five seconds through a meta refresh. All output is written
 * synchronously, so a completed task is returned.
 */
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Web;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;

internal sealed class DatabaseImportStatusHandler : IHttpAsyncHandler
{
    public Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.Output.WriteLine(
            """
            <!DOCTYPE html>
            <html>
                <head>
                    <meta http-equiv="refresh" content="5">
                </head>
                <body>
                    <pre>
            """
        );
        HtmlEncoder.Default.Encode(context.Response.Output, DatabaseImporter.GetLog());
        context.Response.Output.WriteLine(
            """
                    </pre>
                </body>
            </html>
            """
        );

        return Task.CompletedTask;
    }
}
