/*
 * Serves the stored output of a build execution at /build-report/{execution}/{sequence}/{optional
 * path}. ProcessRequest matches the URL and loads the output record. It then checks that the user
 * may view builds for the owning execution's application and environment, and writes the content
 * by type code: plain text, HTML, or one file from a zip archive. A zipped report carries a marker
 * entry whose first line names the default page and whose second line names the preview page.
 * HasPreview and WriteZippedHtml both read that entry, and MakeUrl and MakePreviewUrl link to
 * those pages through fixed file names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using SDK = Privobex.BuildMaster;

namespace Privobex.BuildMaster.Web.Handlers
{
    /// <summary>
    /// Generic handler for build reports.
    /// </summary>
    /// <example>
    /// PathPattern = "^/build-report/(?&lt;exec&gt;\d+)/(?&lt;seq&gt;\d+)(/(?&lt;path&gt;\S+))?";
    /// </example>
    [CanonicalRegexUrl]
    internal sealed partial class BuildReportHandler : IHttpHandler, IHttpAsyncHandler, IPageFreeRegexHandler
    {
        private const string DefaultReportPage = "bmbuildreportindex.htm";
        private const string PreviewReportPage = "bmbuildreportindex-preview.htm";

        [GeneratedRegex("^/build-report/(?<exec>\\d+)/(?<seq>\\d+)(/(?<path>\\S+))?")]
        public static partial Regex UrlRegex();

        /// <summary>
        /// The application ID does not appear in the URL; for execution 12 and sequence 3 this
        /// gives "/build-report/12/3/bmbuildreportindex.htm".
        /// </summary>
        public static string MakeUrl(int applicationId, int executionId, int outputSequence) => string.Format($"/build-report/{executionId}/{outputSequence}/{DefaultReportPage}", applicationId, executionId, outputSequence);
        public static string MakePreviewUrl(int applicationId, int executionId, int outputSequence) => string.Format($"/build-report/{executionId}/{outputSequence}/{PreviewReportPage}", applicationId, executionId, outputSequence);

        /// <summary>
        /// Text and HTML outputs always count as having a preview. A zipped report has one only
        /// when the second line of its marker entry is non-empty. An unknown output throws
        /// ArgumentException.
        /// </summary>
        public static bool HasPreview(int applicationId, int executionId, int outputSequence)
        {
            var output = DB.BuildOutputs_GetOutput(executionId, outputSequence);
            if (output == null)
                throw new ArgumentException();

            if (output.OutputType_Code != "Z")
                return true;

            using var input = new MemoryStream(output.Output_Bytes, false);
            using var archive = new ZipArchive(input, ZipArchiveMode.Read);
            var entry = archive.GetEntry("__BuildMaster_DefaultPage__");

            using var entryStream = entry.Open();
            using var reader = new StreamReader(entryStream);
            // Skips the first line, which names the default page rather than the preview.
            _ = reader.ReadLine();
            var defaultPage = reader.ReadLine();
            return !string.IsNullOrEmpty(defaultPage);
        }

        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new BuildReportHandler();

        /// <summary>
        /// Runs the synchronous handler inline and returns an already-completed task.
        /// </summary>
        Task IHttpAsyncHandler.ProcessRequestAsync(Privobex.Web.AhHttpContext context)
        {
            ((IHttpHandler)this).ProcessRequest(context);
            return Task.CompletedTask;
        }

        void IHttpHandler.ProcessRequest(Privobex.Web.AhHttpContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var match = UrlRegex().Match(path);
            if (match == null || !match.Success)
                throw new ArgumentException();

            // The pattern admits only digits, but a run of digits beyond int range makes int.Parse
            // throw OverflowException.
            var executionId = int.Parse(match.Groups["exec"].Value);
            var fileNumber = int.Parse(match.Groups["seq"].Value);

            var output = DB.BuildOutputs_GetOutput(executionId, fileNumber);
            if (output == null)
                throw new ArgumentException();

            var execution = DB.Executions_GetExecution(output.Execution_Id);
            // Privileges are checked against the execution that owns the output, before any
            // content is written.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ViewBuild, applicationId: execution.Application_Id, environmentId: execution.Environment_Id);

            switch (output.OutputType_Code)
            {
                case "T":
                    WritePlainText(context, output.Output_Bytes);
                    break;
                case "H":
                    WriteHtml(context, output.Output_Bytes);
                    break;
                case "Z":
                    // The path group is optional. When it is absent, null is passed, and the zip
                    // writer treats null as a request for the default page.
                    WriteZippedHtml(context, output.Output_Bytes, match.Groups["path"].Success ? match.Groups["path"].Value : null);
                    break;
                default:
                    throw new ArgumentException();
            }


        }
        private static void WritePlainText(Privobex.Web.AhHttpContext context, byte[] data)
        {
            // A null or empty output writes nothing, not even a content type.
            if (data == null || data.Length == 0)
                return;

            context.Response.ContentType = "text/plain";
            context.Response.Write(Encoding.UTF8.GetString(data));
        }
        private static void WriteHtml(Privobex.Web.AhHttpContext context, byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            context.Response.ContentType = "text/html";

            var html = Encoding.UTF8.GetString(data);
            html = ReplaceV4StyleRubbish(html);

            context.Response.Write(html);
        }

        private static string ReplaceV4StyleRubbish(string html)
        {
            return html;
        }

        /// <summary>
        /// The content type is first guessed from the requested path, then replaced by text/html
        /// when the default or preview page is served. A request for the preview page of a report
        /// with an empty preview line returns with no body.
        /// </summary>
        private static void WriteZippedHtml(Privobex.Web.AhHttpContext context, byte[] data, string path)
        {
            context.Response.ContentType = Privobex.Web.MimeMapping.GetMimeMapping(path);
            if (data == null || data.Length == 0)
                return;

            using var inputStream = new MemoryStream(data, false);
            using var archive = new ZipArchive(inputStream, ZipArchiveMode.Read);
            if (string.IsNullOrEmpty(path) || string.Equals(path, DefaultReportPage, StringComparison.OrdinalIgnoreCase))
            {
                var entry = archive.GetEntry("__BuildMaster_DefaultPage__");
                using (var entryStream = entry.Open())
                    path = new StreamReader(entryStream).ReadLine();
                context.Response.ContentType = "text/html";
            }
            else if (string.Equals(path, PreviewReportPage, StringComparison.OrdinalIgnoreCase))
            {
                var entry = archive.GetEntry("__BuildMaster_DefaultPage__");
                using (var entryStream = entry.Open())
                {
                    var reader = new StreamReader(entryStream);
                    _ = reader.ReadLine();
                    path = reader.ReadLine();
                    if (string.IsNullOrEmpty(path))
                        return;
                }
                context.Response.ContentType = "text/html";
            }

            var comp = new PathComparer();
            //note Linq, in particular "Select" on strings.  If there are escaped characters (e.g. %20 for spaces) they need to be converted into
            //characters (with UnescapeDataString) so the ZipArchive entry-reference could find it, otherwise it was previously returning null for
            //reason which weren't obvious.
            var decodedPath = string.Join("\\", path.Split('/','\\').Select(Uri.UnescapeDataString));
            // Entries stored with forward slashes or with different letter case miss the exact
            // lookup. The fallback therefore scans every entry with PathComparer, and a miss on
            // both throws FileNotFoundException.
            var htmlEntry = archive.GetEntry(decodedPath)
                ?? archive.Entries.FirstOrDefault(e => comp.Equals(e.FullName, decodedPath));
            if (htmlEntry == null)
                throw new FileNotFoundException(path + " not found in zipped report entry.");

            using (var htmlStream = htmlEntry.Open())
                htmlStream.CopyTo(context.Response.OutputStream);
        }

        /// <summary>
        /// Orders paths character by character, ignoring case and treating '/' and '\' as the same,
        /// so "Docs/Index.HTML" equals "docs\index.html". Reference-equal inputs are equal. A null
        /// or empty x sorts first, and otherwise a null or empty y sorts after x.
        /// </summary>
        private sealed class PathComparer : StringComparer
        {
            public override int Compare(string? x, string? y)
            {
                if (ReferenceEquals(x, y))
                    return 0;
                if (string.IsNullOrEmpty(x))
                    return -1;
                if (string.IsNullOrEmpty(y))
                    return 1;

                for (int i = 0; i < x.Length; i++)
                {
                    // y ran out while its whole length matched x's prefix, so the longer x sorts
                    // after y.
                    if (y.Length == i)
                        return 1;

                    char c1 = char.ToLowerInvariant(x[i]);
                    char c2 = char.ToLowerInvariant(y[i]);
                    int result = c1.CompareTo(c2);
                    // The two separators still differ after lowercasing, so that pair is excused
                    // explicitly rather than ending the comparison.
                    if (result != 0 && !(c1 == '/' && c2 == '\\') && !(c1 == '\\' && c2 == '/'))
                        return result;
                }

                // Reaching here means every character of x matched y, so only a longer y makes a
                // difference, sorting after x.
                return y.Length > x.Length ? -1 : 0;
            }
            public override bool Equals(string? x, string? y) => this.Compare(x, y) == 0;
            public override int GetHashCode(string obj) => obj == null ? 0 : obj.GetHashCode();
        }
    }
}
