/*
 * Lets a user reorder an application's releases by dragging rows of a table.
 * ReleaseResequenceTable fills a SortableStyledTable with one row per release and uses the release
 * number as each row's identifier. When the table renders, it writes a jQuery document-ready call
 * to the inedobm_sortableex plugin. That call passes the Ajax URL of ResequenceRelease, the row
 * identifiers, the application id, the selector for draggable rows and the drag handle. After a
 * drop, the plugin posts id, swappedId, idx and applicationId. SortableStyledTableArgs reads these
 * fields, and ResequenceRelease gives the moved release the sequence of the release it swapped
 * with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases
{
    [CanonicalUrl("/releases/resequence")]
    [PageTitle("Resequence Releases")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class ResequenceReleasesPage : BuildMasterSimplePage, IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(int applicationId)
        {
            // The URL carries only the application id; the release list is loaded again on each
            // render.
            return BuildUrlBase<ResequenceReleasesPage>((ApplicationId)applicationId);
        }

        protected override void CreateChildControls()
        {
            // The banner links back to the release list for the same application.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId.Id, this.Title)
                    { { "Releases", ListReleasesPage.BuildUrl(this.ApplicationId, null, null) } },
                new ContentContainer(
                    InfoBox.Warning(
                        new P(
                            new B("Resequence Warning:"),
                            " In addition to changing the display ordering, resequencing releases can " +
                            "alter the behavior of configuration file deployments and change script " +
                            "execution order. If this application has had existing configuration file " +
                            "or change script deployments, use caution when resequencing releases."
                        )
                    ),
                    new ReleaseResequenceTable(
                        this.ApplicationId.Id,
                        ResequenceRelease
                    )
                )
            );
        }

        /// <summary>
        /// The Ajax call requires the manage-release task, and WriteExceptionsAsText sends failures
        /// back as text for the client to show.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
        [WriteExceptionsAsText]
        private static void ResequenceRelease(AhHttpContext context)
        {
            var x = SortableStyledTableArgs.Parse(context);

            try
            {
                var id = x.Id;
                var swappedId = x.SwappedId;
                // The moved release takes the swapped release's current sequence. For example,
                // dropping release A onto release B, whose sequence is 3, asks the database to put
                // A at sequence 3.
                var swappedSeq = DB.Releases_GetReleaseSlim(x.ApplicationId, swappedId).Release_Sequence;
                DB.Releases_ResequenceRelease(x.ApplicationId, id, swappedSeq);
            }
            catch (Exception ex)
            {
                // Any failure from the lookup or the update is wrapped with the two release ids
                // and the slot index, and the original exception is kept as the inner exception.
                throw new Exception(string.Format("An unexpected error occurred while trying to resequence Release {0} to Release {1} (in slot {2}): {3}.", x.Id, x.SwappedId, x.Index, ex.Message), ex);
            }
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/releases/resequencereleasespage.cs.css"));
        }

        private sealed class ReleaseResequenceTable : SimplePageControl
        {
            /// <summary>
            /// The resequence action becomes the table's Ajax target, so a null action is rejected
            /// at once.
            /// </summary>
            public ReleaseResequenceTable(int applicationId, Action<AhHttpContext> resequence)
            {
                if (resequence == null)
                    throw new InvalidOperationException("A resequence action is required.");

                // AjaxData is inserted as raw JavaScript inside the ajaxData object, so
                // applicationId 5 becomes "applicationId: 5" and comes back in the request as
                // applicationId. The handle selector matches the paragraph with class "handle" in
                // the last column.
                var table = new SortableStyledTable
                {
                    MakeSortableDelegate = resequence,
                    HandleSelector = "p.handle",
                    AjaxData = "applicationId: " + applicationId
                };

                // The last, unnamed header column holds the drag handle.
                table.Rows.Add(new StyledTableHeaderRow("Release Number", "Release Name", "Status", "Created Date", string.Empty));

                var releases = DB.Releases_GetReleases(applicationId, null, null, null);
                // With no releases, one cell spans all five columns and no row identifiers are
                // registered, so the identifiers option is left out.
                if (releases.Count == 0)
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell("There are no releases of this application.") { ColumnSpan = 5 }
                        )
                    );
                }
                else
                {
                    foreach (var release in releases)
                    {
                        // The first argument is the row identifier, the release number, which the
                        // plugin returns as id or swappedId; the remaining arguments are the five
                        // cells.
                        table.AddRow(
                            release.Release_Number,
                            new SecuredLink
                            {
                                InnerText = release.Release_Number,
                                Href = ReleaseOverviewPage.BuildUrl(release.Application_Id, release.Release_Id),
                                Tasks = [BuildMasterSecuredTask.Releases_ViewRelease],
                                ApplicationId = release.Application_Id
                            },
                            release.Release_Name,
                            new InfoBlock(release.ReleaseStatus_Name)
                            {
                                BlockType = release.ReleaseStatus_Name.Switch()
                                    .Case("Active", InfoBlockType.InProgress)
                                    .Case("Deployed", InfoBlockType.Success)
                                    .Case("Cancelled", InfoBlockType.Error)
                                    .Default(InfoBlockType.Common)
                                    .End(),
                                Solid = false
                            },
                            WUtil.FormatUtcDateTime(release.CreatedOn_Date),
                            new ActionButtonContainer(new P(new Img("/resources/images/icons/move.svg")) { Class = "handle", IsIdRequired = false })
                        );
                    }
                }

                this.Controls.Add(table);
            }
        }

        private class SortableStyledTable : StyledTable
        {
            /// <summary>
            /// Maps each row object to its identifier; only rows added through AddRow get an entry.
            /// </summary>
            private Dictionary<StyledTableRow, string> rowIdentifiers = [];

            public SortableStyledTable()
            {
                // A rendered ID is needed because the startup script finds the table with
                // $('#ID').
                this.IsIdRequired = true;
            }

            protected override IEnumerable<ClientResource> GetClientResources()
            {
                return [ControlResources.inedobm_sortableex];
            }

            public void AddRow(string rowId, params object[] cells)
            {
                var row = new StyledTableRow(cells);
                this.Rows.Add(row);
                this.rowIdentifiers.Add(row, rowId);
            }

            /// <summary>
            /// Runs a configuration delegate on the table and returns the same table, so calls can
            /// be chained.
            /// </summary>
            public SortableStyledTable Set(Action<SortableStyledTable> del)
            {
                del(this);
                return this;
            }

            public Action<AhHttpContext> MakeSortableDelegate { get; set; }
            public string AjaxData { get; set; }
            public bool ExcludeLastRow { get; set; }
            public string HandleSelector { get; set; }
            /// <summary>
            /// This is the last row of the whole table; in a table holding only a header it is the
            /// header row.
            /// </summary>
            private StyledTableRow LastRow => (StyledTableRow)this.Rows.LastOrDefault();
            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                // Without a delegate there would be no Ajax URL to give the plugin, so rendering
                // fails early.
                if (this.MakeSortableDelegate == null)
                    throw new InvalidOperationException("MakeSortableDelegate must be set.");

                base.WriteHtml(writer);

                // Builds the body of a JavaScript object literal; the braces are added by the
                // format string below.
                string options = @"";

                // test if any row has parameters to identify the rows
                var rowsWithIdentifiersAvailable = this.rowIdentifiers.Count > 0;
                if (rowsWithIdentifiersAvailable)
                {
                    options += "identifiers: [";
                    var rows = new List<StyledTableRow>();

                    // Header rows are skipped, and the last row is also skipped when
                    // ExcludeLastRow is set, so the list matches the rows the plugin can drag.
                    foreach (var row in this.Rows)
                    {
                        if ((row is StyledTableHeaderRow) == false && (ExcludeLastRow == false || (row.Equals(this.LastRow) == false)))
                            rows.Add((StyledTableRow)row);
                    }

                    foreach (var row in rows)
                    {
                        // A row without an identifier writes null, so each identifier stays in the
                        // same position as its row.
                        if (this.rowIdentifiers.ContainsKey(row))
                        {
                            options += "'" + Privobex.PrivobexLib.Util.JavaScript.JsonEncode(this.rowIdentifiers[row]) + "'";
                        }
                        else
                        {
                            options += @"null";
                        }
                        // No comma is written after the table's last row, so rows A, B and C
                        // produce 'A','B','C'.
                        if (row.Equals(this.LastRow) == false)
                        {
                            options += @",";
                        }
                    }
                    options += @"]";
                }

                // test if any ajax data is included
                var ajaxIsRequired = (string.IsNullOrEmpty(this.AjaxData) == false);
                if (ajaxIsRequired)
                {
                    // ConcatNE joins a comma before each further option so that the options stay
                    // comma-separated.
                    options = PrivobexLib.Util.ConcatNE(options, ",");
                    options += "ajaxData: {" + this.AjaxData + "}";
                }

                options = PrivobexLib.Util.ConcatNE(options, ",");
                // "tr:has(td)" leaves out header rows, which hold no td cells, and
                // ":not(:last-child)" is added only when ExcludeLastRow is set.
                options += "items: 'tbody tr:has(td)" + (this.ExcludeLastRow ? ":not(:last-child)" : "") + "'";

                if (this.HandleSelector != null)
                {
                    options = PrivobexLib.Util.ConcatNE(options, ",");
                    options += string.Format("handle: '{0}'", this.HandleSelector);
                }

                // The double braces in the format string write literal braces around the options.
                // The Ajax URL is followed by the current page's query string and then
                // JSON-encoded. The call runs when the document is ready, after the table markup
                // written above.
                ISimpleControl controller = new RenderJQueryDocReadyDelegator(w => w.Write("$('#{0}').inedobm_sortableex('{1}',{{{2}}});", this.ID, Privobex.PrivobexLib.Util.JavaScript.JsonEncode(this.ResolveUrl(Ajax.GetUrl(this.MakeSortableDelegate)) + this.Context.Request.Url.Query), options));
                controller.WriteHtml(writer);
            }

            /// <summary>
            /// URLs are passed through unchanged.
            /// </summary>
            protected string ResolveUrl(string url) => url;
            protected AhHttpContext Context => this.Page.Context;
            protected void RenderControl(SlimHtmlTextWriter writer) => this.WriteHtml(writer);
        }

        /// <summary>
        /// Each property reads the posted form or query field when it is accessed, so nothing is
        /// parsed until a property is used.
        /// </summary>
        internal sealed class SortableStyledTableArgs
        {
            private AhHttpContext context;

            public static SortableStyledTableArgs Parse(AhHttpContext context)
            {
                return new SortableStyledTableArgs(context);
            }

            private SortableStyledTableArgs(AhHttpContext context)
            {
                this.context = context;
            }

            public AhHttpContext Context => this.context;
            public string Id => this.Context.Request["id"];
            public string SwappedId => this.Context.Request["swappedId"];
            /// <summary>
            /// int.Parse throws when idx is missing or not a number.
            /// </summary>
            public int Index => int.Parse(this.Context.Request["idx"]);
            /// <summary>
            /// applicationId comes from the ajaxData option set when the table is built.
            /// </summary>
            public int? ApplicationId => AH.ParseInt(this.Context.Request["applicationId"]);
        }
    }
}
