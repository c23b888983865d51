/*
 * Serves the SVG icon for a script language chosen by file extension, falling back to an embedded
 * generic file icon, with two minutes of public caching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Extensions.Scripting;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/handlers/script-icon")]
    internal sealed class ScriptIconHandler : SimpleAsyncHandler, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public string ScriptExtension { get; set; }

        /// <summary>
        /// Produces the handler URL with ScriptExtension as its query argument.
        /// </summary>
        public static string BuildUrl(string scriptExtension) => 
            HttpArgumentProvider.BuildUrl<ScriptIconHandler>(new KeyValuePair<string, object>(nameof(ScriptExtension), scriptExtension));

        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            FileResource icon;
            string filename = "asset-file.svg";

            if (string.IsNullOrWhiteSpace(this.ScriptExtension))
            {
                icon = new AhEmbeddedFileResourceShim("asset-file.svg", "image/svg+xml");
            }
            else
            {
                // An unknown extension yields the generic icon and the name "asset-file.svg". A
                // known language with no Icon gets the generic icon but still uses its SyntaxName
                // as the file name.
                var language = Scripting.GetLanguageInfo(this.ScriptExtension);
                icon = language?.Icon;
                if (icon == null)
                    icon = new AhEmbeddedFileResourceShim("asset-file.svg", "image/svg+xml");

                filename = (language?.SyntaxName ?? "asset-file") + ".svg";
            }

            context.Response.Clear();
            // Last-modified uses the date part of the icon's local time, or now when it has none,
            // together with the icon's ETag.
            context.EnableCaching(icon.Modified?.LocalDateTime.Date ?? DateTime.Now, icon.ETag);
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            // Both lines express the same two minutes: max-age=120 seconds and Expires of 2
            // minutes.
            context.Response.Cache.AppendCacheExtension($"max-age={(int)System.TimeSpan.FromMinutes(2).TotalSeconds}");
            context.Response.Expires = (int)System.TimeSpan.FromMinutes(2).TotalMinutes;

            using (var stream = icon.OpenRead())
            {
                await context.Response.TransmitStreamAsync(stream, filename, icon.ContentType);
            }
        }

        /// <summary>
        /// Performs no check, so the icon is served to any caller.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            
        }
    }
}
