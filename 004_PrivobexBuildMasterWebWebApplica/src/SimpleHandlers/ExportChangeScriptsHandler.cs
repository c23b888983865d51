/*
 * Exports an application's change scripts, excluding out-of-band ones, as a downloadable zip. The
 * application ID is read from a request URL of the form BuildUrl produces. Once the application
 * and the user's view privilege are checked, scripts are written in release order, one folder per
 * release, into a temporary stream. That stream is rewound and sent as "<application
 * name>-ChangeScripts.zip".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;

[CanonicalUrl("/change-scripts/export")]
internal sealed class ExportChangeScriptsHandler : SimpleAsyncHandler
{
    public static string BuildUrl(int applicationId) => $"/applications/{applicationId}/change-scripts/export";

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // Captures the first path segment after "/applications/", e.g. "42" from
        // "/applications/42/change-scripts/export".
        var applicationIdMatch = Regex.Match(context.Request.Url.AbsolutePath, "/applications/([^/]+)/", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        if (!applicationIdMatch.Success)
        {
            throw new ArgumentException("Application ID not specified.");
        }

        if (!int.TryParse(applicationIdMatch.Groups[1].Value, out var applicationId))
        {
            throw new ArgumentException("Invalid application ID.");
        }

        var application = ApplicationCache.GetApplication(applicationId);
        if (application == null)
        {
            throw new ArgumentException("Invalid application ID.");
        }

        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: applicationId);

        var scripts = await DB.DatabaseChangeScripts_GetChangeScriptsAsync(applicationId, isOutOfBand: false);
        // Ordering by the numeric release number, then by script name, fixes the entry order
        // inside the zip.
        var orderedScripts = scripts.OrderBy(s => s.Numeric_Release_Number).ThenBy(s => s.Script_Name);

        using var buffer = new TemporaryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // at the end of this block finishes writing the zip, which has to happen before the buffer
        // is rewound and sent.
        using (var zipFile = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var script in orderedScripts)
            {
                // Release number 3 gives a "0003. " prefix, so folders sort by release. Script
                // names keep "/" and so may create subfolders, and ".sql" is appended when
                // missing.
                var entryName = $"{script.Numeric_Release_Number:D4}. {Escape(script.Release_Name)}/{EscapePath(script.Script_Name)}";
                if (!entryName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                {
                    entryName += ".sql";
                }

                var entry = zipFile.CreateEntry(entryName);
                entry.LastWriteTime = script.ModifiedOn_Date.ToLocalTime();

                using var writer = new StreamWriter(entry.Open(), PrivobexLib.UTF8Encoding);

                // The first line records the script's GUID and numeric ID ahead of the script
                // text.
                writer.WriteLine($"--AH:ScriptId={script.Script_Guid};{script.Script_Id}");
                writer.Write(script.Script_Text);
            }
        }

        buffer.Position = 0;

        await context.Response.TransmitStreamAsync(buffer, Escape(application.Application_Name) + "-ChangeScripts.zip");
    }

    /// <summary>
    /// Escape replaces each character that is invalid in a file name with "_". EscapePath does the
    /// same but leaves "/" unchanged.
    /// </summary>
    private static string Escape(string fileName) => Regex.Replace(fileName, '[' + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + ']', "_");
    private static string EscapePath(string fileName) => Regex.Replace(fileName, '[' + Regex.Escape(new string(Path.GetInvalidFileNameChars()).Replace("/", string.Empty)) + ']', "_");
}
