/*
 * Shows a preview of one Git blob in a popup, or streams it as a file download when the Download
 * argument is set. The blob is read from the connection's local repository, located by the
 * application id, connection name and object id in the query string. ProcessRequestAsync chooses
 * the path: downloads skip building the page, while previews go through CreateChildControlsAsync.
 * That method loads the blob, checks its opening characters for text, and shows either a code
 * viewer or a binary-file warning with a download button.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git
{
    [PageTitle("View File")]
    [CanonicalUrl("/git/item")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ViewConnections)]
    internal sealed class ViewFilePage : BuildMasterSimplePage, ISecuredByApplication
    {
        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument]
        public string ConnectionName { get; set; }

        [QueryStringArgument]
        public string ObjectId { get; set; }

        [QueryStringArgument]
        public string FileName { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool Download { get; set; }

        /// <summary>
        /// Rebuilds this page's own URL with the same arguments, changing only the download flag;
        /// the download buttons use it.
        /// </summary>
        private static string BuildUrl(ViewFilePage me, bool downloaf)
        {
            return BuildUrlBase<ViewFilePage>(
                Arg(nameof(ApplicationId), me.ApplicationId),
                Arg(nameof(ConnectionName), me.ConnectionName),
                Arg(nameof(ObjectId), me.ObjectId),
                Arg(nameof(FileName), me.FileName),
                Arg(nameof(Download), downloaf)
            );
        }

        /// <summary>
        /// The application id comes from the connection's resource, and the object id and file name
        /// pass through unchanged.
        /// </summary>
        public static string BuildUrl(GitConnection connection, string objectId, string fileName, bool downloaf = false)
        {
            return BuildUrlBase<ViewFilePage>(
                Arg(nameof(ApplicationId), (ApplicationId)connection.ResourceInfo.Application_Id),
                Arg(nameof(ConnectionName), connection.ConnectionName),
                Arg(nameof(ObjectId), objectId),
                Arg(nameof(FileName), fileName),
                Arg(nameof(Download), downloaf)
            );
        }
        /// <summary>
        /// Opens the local repository on every call and passes it into the returned stream together
        /// with the blob, instead of disposing it here.
        /// </summary>
        private async Task<Stream> GetContentStreamAsync(CancellationToken cancellationToken)
        {
            var connection = GitConnection.FromSecureResourceName(ApplicationId, this.ConnectionName);
            var repo = await connection.GetLocalRepositoryAsync(cancellationToken);
            return new Privobex.IO.DisposingStream(repo.OpenBlob(this.ObjectId), repo);
        }
        public override async Task ProcessRequestAsync(AhHttpContext context)
        {
            // The sent file is the whole response, so the page itself is not built.
            if (this.Download)
            {
                // The using disposes the stream once the transmit completes, and also when it
                // throws.
                using var stream = await GetContentStreamAsync(context.CancellationToken);
                await context.Response.TransmitStreamAsync(stream, this.FileName);
                return;
            }
            
            await base.ProcessRequestAsync(context);
        }

        protected override async Task CreateChildControlsAsync()
        {
            this.Title = "Preview " + this.FileName;

            // ContentContainsText reads the stream to its end, and the using disposes it when this
            // method finishes.
            using var stream = await GetContentStreamAsync(this.Context.CancellationToken);
            
            // Binary content gets a warning plus a button linking back to this page with the
            // download flag set.
            if (!ContentContainsText(stream, out var text))
            {
                this.MainContent.Add(
                    new FlexPopupEditor(
                        new ContentContainer(
                            InfoBox.Warning(
                                    new P($"Cannot show preview for {this.FileName}.  Preview is not supported for binary files."),
                                    new FlexActionButtonContainer(
                                        new ButtonLink(BuildUrl(this, true), "Download") { Color = ButtonColor.Blue }
                                    )
                            )
                        ),
                        new FlexActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    )
                );
            }
            else
            {
                // The dark-mode flag keeps the viewer consistent with the stylesheets chosen in
                // AddSideBySideResources.
                var viewer = new MonacoFileViewer(text, this.FileName) { DarkMode = IsDarkModeEnabled };
                var editor = new FlexPopupEditor(
                    new Div(viewer) { Class="flex-content" },
                    new FlexActionButtonContainer(
                        new ButtonLink(BuildUrl(this, true), "Download File"),
                        new CloseModalButtonLink()
                    )
                ) { ID = "compare-raft-items-modal" };

                this.MainContent.Add(editor);
            }
        }
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new StylesheetResource("/pages/git/viewfilepage.cs.css"));

            if (IsDarkModeEnabled)
            {
                // Added after the base stylesheet so it can override it.
                base.IncludeClientResource(new StylesheetResource("/pages/git/viewfilepage.cs.darkmode.css"));
            }
        }

        /// <summary>
        /// Reads up to the first 100 characters one at a time, and any null character among them
        /// returns false with text left null. Otherwise the remainder is read in one go and the
        /// entire content is returned as text. Example: a file whose fourth character is null
        /// returns false at that step, while a 5000-character file with no nulls in its first 100
        /// returns true with all 5000 characters.
        /// </summary>
        internal static bool ContentContainsText(Stream contents, out string text)
        {
            int consecutiveNulls = 0;
            text = null;

            var sb = new StringBuilder();
            // Disposing the reader also closes the stream passed in, so callers cannot read it
            // afterwards.
            using (var sr = new StreamReader(contents))
            {
                // Arbitrary 100 char size
                for (int i = 0; i < 100; i++) 
                {
                    if (sr.EndOfStream)
                        break;

                    // Characters are decoded by the reader's default encoding, so the null check
                    // counts decoded characters, not raw bytes.
                    char b = (char)sr.Read();                            

                    if (b == 0)
                        consecutiveNulls += 1;
                    else
                        consecutiveNulls = 0;

                    // With a threshold of one, a single null character is enough to return false.
                    if (consecutiveNulls >= 1)
                        return false;

                    sb.Append(b);
                }

                if(!sr.EndOfStream)
                    sb.Append(sr.ReadToEnd());

                text = sb.ToString();
                return true;
            }
        }
    }
}
