/*
 * Serves a zip of all change scripts for one application. The handler takes the application id
 * from the request path, confirms the application exists and that the user may view change
 * scripts, and then loads the scripts. Each script is written as a .sql entry in a folder named
 * after its release, with unsafe file name characters replaced. The archive is built in a
 * temporary stream and sent to the client as an attachment named after the application.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility.SecureResources;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Handlers
{
    [CanonicalUrl("/change-scripts/download-all")]
    internal sealed class DownloadChangeScriptsHandler : SimpleAsyncHandler
    {
        public static string BuildUrl(int applicationId) => $"/applications/{applicationId}/change-scripts/download-all";

        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            // Takes the path segment after "/applications/", so
            // "/applications/12/change-scripts/download-all" gives "12".
            var idMatch = Regex.Match(context.Request.Url.AbsolutePath, "/applications/([^/]+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!idMatch.Success)
                throw new ArgumentException("Application ID not specified.");

            if (!int.TryParse(idMatch.Groups[1].Value, out var applicationId))
                throw new ArgumentException("Invalid application ID.");

            var application = ApplicationCache.GetApplication(applicationId);
            if (application == null)
                throw new ArgumentException("Invalid application ID.");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: applicationId);
            // Builds a regex character class of characters not allowed in file names. Each match
            // is replaced with "-".
            string invalidFileRegex = $"[{Regex.Escape(new string(Path.GetInvalidFileNameChars()))}]";
            var scripts = await DB.DatabaseChangeScripts_GetChangeScriptsAsync(applicationId, null, (YNIndicator)false, null);

            using var ms = new TemporaryStream();
            // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes the
            // zip directory, which must happen before rewinding.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var script in scripts)
                {
                    var scriptFilePath = Regex.Replace(script.Release_Number, invalidFileRegex, "-") + "/" + Regex.Replace(script.Script_Name, invalidFileRegex, "-");
                    // The extension is stripped before de-duplication so suffixes go before it:
                    // two "1.0/init.sql" scripts become "1.0/init.sql" and "1.0/init-.sql",
                    // compared case-insensitively.
                    if (scriptFilePath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                        scriptFilePath = scriptFilePath[..^4];

                    while (!paths.Add(scriptFilePath))
                        scriptFilePath += "-";
                    scriptFilePath += ".sql";

                    var entry = archive.CreateEntry(scriptFilePath);
                    // The stored modification date is treated as UTC.
                    entry.LastWriteTime = new DateTimeOffset(script.ModifiedOn_Date, TimeSpan.Zero);
                    using (var entryStream = entry.Open())
                    using (var writer = new StreamWriter(entryStream, PrivobexLib.UTF8Encoding))
                    {
                        // The header line records the script's GUID and id ahead of its text. A
                        // null text writes only the header.
                        writer.Write($"--AH:ScriptId={script.Script_Guid};{script.Script_Id}\n\n");
                        writer.Write(script.Script_Text ?? string.Empty);
                    }
                }
            }
            // Rewinds so the whole archive is transmitted from the start.
            ms.Position = 0;

            var filename = Regex.Replace(application.Application_Name, invalidFileRegex, "-") + "-ChangeScripts.zip";
            await context.Response.TransmitStreamAsync(ms, filename, "application/zip");
        }
    }
}
