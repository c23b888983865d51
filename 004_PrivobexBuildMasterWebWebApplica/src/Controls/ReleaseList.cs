/*
 * Renders a sortable table of releases, fetched once through a Lazy on the first read of Releases
 * using the filter properties. Those properties must therefore be set before Releases is read or
 * InitializeAsync runs. InitializeAsync keeps only releases the current user may view and builds
 * one row each, with links to the application, release, latest build, pipeline and latest
 * execution. Its heading shows resequence and create actions only for a single application the
 * user may manage. A jQuery script binds the stupidtable sorter to the table and binds it again
 * after each successful AJAX request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ReleaseList : Div
    {
        private Lazy<IList<Releases_Extended>> getReleases;

        public ReleaseList()
        {
            // An id is required because the script in InitializeAsync finds the table through this
            // control's id.
            this.IsIdRequired = true;
            // The lambda reads ApplicationId, ReleaseStatus, PipelineName, DeployableName and
            // Count when Releases is first read, not now. Changes made after the list is loaded
            // have no effect on it.
            this.getReleases = new Lazy<IList<Releases_Extended>>(() => DB.Releases_GetReleases(this.ApplicationId, this.ReleaseStatus, this.PipelineName, this.DeployableName, this.Count));
        }

        /// <summary>
        /// Defaults to 25. A null value is passed to the query as is and switches the title to its
        /// 'All' form.
        /// </summary>
        public int? Count { get; set; } = 25;
        public IList<Releases_Extended> Releases => this.getReleases.Value;
        public string ReleaseStatus { get; set; }
        public string PipelineName { get; set; }
        public string DeployableName { get; set; }
        public int? ApplicationId { get; set; }
        public int? ApplicationGroupId { get; set; }
        public bool ShowApplicationName { get; set; }

        /// <summary>
        /// Supplies the stupidtable script that the sorting code written in InitializeAsync calls.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new[]
            {
                WebResources.stupidtable
            };
        }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Releases the user may not view are dropped before any row is built. Each row's
            // Latest Deployment cell sorts by the execution start date in the "s" format, which
            // orders correctly as a string. Releases without an execution use DateTime.MinValue,
            // so they come first in ascending order.
            var rows = Releases.Where(
                r => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ViewRelease, applicationId: r.Application_Id)
                ).Select(
                r => new StyledTableRow(
                new StyledTableCell(
                        new SecuredLink
                        {
                            InnerText = r.Application_Name,
                            Href = ApplicationOverviewPage.BuildUrl(r.Application_Id),
                            Tasks = new[]
                            {
                            BuildMasterSecuredTask.Releases_ViewRelease
                        },
                            ApplicationId = r.Application_Id
                        }
                    )
                    {
                        // The application cell is always created but is hidden unless
                        // ShowApplicationName is set, matching the hidden header cell.
                        Visible = this.ShowApplicationName
                    },
                    new StyledTableCell(
                        new InfoBlock(
                            new SecuredLink
                            {
                                InnerText = r.Release_Name,
                                Href = ReleaseOverviewPage.BuildUrl(r.Application_Id, r.Release_Id),
                                Tasks = new[]
                                {
                                BuildMasterSecuredTask.Releases_ViewRelease
                            },
                                ApplicationId = r.Application_Id
                            }
                        )
                        {
                            // The release status picks the block colour: Active is Primary,
                            // Deployed is Success, Cancelled is Error, and any other status is
                            // Information. The cell's data-sort-value is Release_Sequence, so
                            // sorting this column orders by sequence rather than by name.
                            BlockType =
                                r.ReleaseStatus_Name == "Active" ? InfoBlockType.Primary :
                                r.ReleaseStatus_Name == "Deployed" ? InfoBlockType.Success :
                                r.ReleaseStatus_Name == "Cancelled" ? InfoBlockType.Error :
                                InfoBlockType.Information,
                            Solid = false
                        }
                    ) { Attributes = {
                        { "data-sort-value", r.Release_Sequence.ToString() }
                    } },
                    new StyledTableCell(
                        r.Latest_Build_Id == null ?
                            (IHtmlElement)new I("(none)") :
                            new SecuredLink
                            {
                                InnerText = "#" + r.Latest_Build_Number,
                                Href = BuildOverviewPage.BuildUrl(r.Application_Id, r.Latest_Build_Id.Value),
                                Tasks = new[]
                                {
                                BuildMasterSecuredTask.Releases_ViewRelease
                            },
                                ApplicationId = r.Application_Id
                            }
                    ),
                    new PipelineHyperlink(r.Application_Id, r.Pipeline_Name),
                    r.Furthest_PipelineStage_Name == null ?
                        (IHtmlElement)new I("(none)") :
                        new Span(r.Furthest_PipelineStage_Name),
                    new StyledTableCell(GetConflatedExecutionLink(r)) { Attributes = {
                        { "data-sort-value", (r.Latest_Execution_Start_Date ?? DateTime.MinValue).ToString("s") }
                    } }
                )
            );

            // For example, Count 25 and ReleaseStatus 'Active' give 'Latest 25 Active Releases',
            // and a null Count gives 'All Active Releases'.
            var title = this.Count == null ?
                $"All {this.ReleaseStatus} Releases" :
                $"Latest {this.Count} {this.ReleaseStatus} Releases";

            // The action links fall back to application id 0 through GetValueOrDefault. The
            // container holding them is visible only when ApplicationId is set and the user may
            // manage releases for it.
            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        title,
                        new ActionButtonContainer(
                            new A(ResequenceReleasesPage.BuildUrl(this.ApplicationId.GetValueOrDefault()), "resequence"),
                            " | ",
                            new ModalHyperLink(CreateReleasePage.BuildUrl(this.ApplicationId.GetValueOrDefault()), "create")
                        )
                        {
                            Visible = this.ApplicationId != null && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.ApplicationId),
                        }
                    ),
                    new StyledTable(
                        new StyledTableHeaderRow(
                            new StyledTableHeaderCell("Application") { Attributes = { { "data-sort", "string" } }, Visible = ShowApplicationName },
                            new StyledTableHeaderCell("Release") { Attributes = { { "data-sort", this.ApplicationId != null ? "int" : null } } },
                            new StyledTableHeaderCell("Latest Build"),
                            new StyledTableHeaderCell("Pipeline") { Attributes = { { "data-sort", "string" } } },
                            new StyledTableHeaderCell("Furthest Stage") { Attributes = { { "data-sort", "string" } } },
                            new StyledTableHeaderCell("Latest Deployment") { Attributes = { { "data-sort", "string" } } }
                        ),
                        rows,
                        new StyledTableRow(
                            new StyledTableCell("There are no releases matching the specified criteria.")
                            {
                                ColumnSpan = this.ShowApplicationName ? 6 : 5,
                            }
                        )
                        {
                            // The empty-state row is shown only when the query returned no
                            // releases. Its span of 6 or 5 covers the columns with or without the
                            // application column.
                            Visible = this.Releases.Count == 0,
                        }
                    )
                ),
                new RenderJQueryDocReadyDelegator(
                    w => w.Write(
                        @"
function bindTable() {
    $('#" + this.ID + @" table').stupidtable();
}

// when PartialRender replaces the table, the stupidtable binding is lost; 
// rebind whenever there is a successful ajax request
$(document).ajaxSuccess(function(){
    bindTable();
});

bindTable();
"
                    )
                )
            );
        }

        /// <summary>
        /// Returns '(none)' unless the release has both a latest execution id and a start date.
        /// Otherwise it returns an outlined block with the formatted start date, coloured by
        /// GetBlockTypeFromConflatedExecutionStatus. The date links to the execution details only
        /// when the user may view executions for that application and the execution's environment.
        /// </summary>
        private static object GetConflatedExecutionLink(Releases_Extended r)
        {
            if (r.Latest_Execution_Id == null || r.Latest_Execution_Start_Date == null)
                return new I("(none)");

            bool canDrillDown = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: r.Application_Id, environmentId: r.Latest_Execution_Environment_Id);
            var blockType = GetBlockTypeFromConflatedExecutionStatus(r);
            string formattedDate = WUtil.FormatUtcDateTime(r.Latest_Execution_Start_Date, DateTimeFormat.DateTimeWithoutQuotes);
            if (canDrillDown)
            {
                return
                    new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(r.Latest_Execution_Id.Value), formattedDate))
                    {
                        BlockType = blockType,
                        Solid = false
                    };
            }
            else
            {
                return
                    new InfoBlock(formattedDate)
                    {
                        BlockType = blockType,
                        Solid = false
                    };
            }
        }
        /// <summary>
        /// The run state is tested before the status, so a run state of 'X' gives Danger even when
        /// the status code is 'S'. The status codes S, W and E decide only when the run state is
        /// not null, 'P' or 'X', and any other combination gives Information.
        /// </summary>
        private static InfoBlockType GetBlockTypeFromConflatedExecutionStatus(Releases_Extended r)
        {
            if (r.Latest_Execution_RunState_Code == null)
                // queued
                return InfoBlockType.Primary;
            else if (r.Latest_Execution_RunState_Code == "P")
                return InfoBlockType.Primary;
            else if (r.Latest_Execution_RunState_Code == "X")
                return InfoBlockType.Danger;
            else if (r.Latest_Execution_Status_Code == "S")
                return InfoBlockType.Success;
            else if (r.Latest_Execution_Status_Code == "W")
                return InfoBlockType.Warning;
            else if (r.Latest_Execution_Status_Code == "E")
                return InfoBlockType.Error;
            else
                return InfoBlockType.Information;
        }
    }
}
