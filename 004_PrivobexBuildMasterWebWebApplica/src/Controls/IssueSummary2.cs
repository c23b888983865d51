/*
 * Renders the issues panel for a release. The constructor builds a titled container whose body is
 * loaded by a later AJAX call to ProcessRequestAsync, which gets the application id and release
 * number as query-string arguments. That handler asks BuildContentAsync for the content and writes
 * its HTML to the response. For an active release, BuildContentAsync first requests an issue pull
 * and polls the issue sources for up to about ten seconds, adding a warning when a source reported
 * an error or did not finish. It then lists the release's issues through CreateIssuesTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class IssueSummary2 : Div
    {
        public IssueSummary2(ReleaseModel model)
        {
            var application = model.ApplicationModel.Application;
            var appConfig = model.ApplicationModel.ApplicationConfiguration;

            // When the application doesn't display issues, the constructor stops here and the div
            // gets no children.
            if (!appConfig.DisplayIssues)
                return;

            bool canManageIssues = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: application.Application_Id);
            // The add-issue link needs both the manage permission for this application and a
            // configuration that allows BuildMaster issues.
            bool canAddIssues = canManageIssues && appConfig.AllowBuildMasterIssues;

            var heading = new TitledContainerHeading("Issues");
            if (canAddIssues)
            {
                heading.Controls.Add(new ActionButtonContainer(
                    new ModalHyperLink
                    {
                        InnerText = "add issue",
                        Href = CreateOrEditIssuePage.BuildUrl(application.Application_Id, model.Release.Release_Number),
                    })
                );
            }

            // The body comes from a separate request: the renderer calls ProcessRequestAsync with
            // these two query-string values, and LoadingContent is the placeholder text.
            var container = new AjaxDelegateRenderer(ProcessRequestAsync)
            {
                LoadingContent = new P("Refreshing external issues..."),
                QueryStringArguments =
                {
                    { "ApplicationId", model.Release.Application_Id.ToString() },
                    { "ReleaseNumber", model.Release.Release_Number },
                }
            };

            // A fixed client id is assigned only when the control already belongs to a page.
            if (this.Page != null)
                container.ID = "divIssueSummaryContent";

            this.Controls.Add(new TitledContainer(heading, container));
        }
        /// <summary>
        /// Supplies jQuery and the side-by-side tab script from SimpleTabs as client resources for
        /// this control.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return PrivobexLibCR.jquery;
            yield return new SimpleTabs().GetSideBySideJavaScriptResource();
        }

        [AjaxMethod]
        private static async Task ProcessRequestAsync(AhHttpContext context)
        {
            // int.Parse throws if ApplicationId is missing or not a number, so this handler
            // depends on the query string built in the constructor.
            int applicationId = int.Parse(context.Request.QueryString["ApplicationId"]);
            string releaseNumber = context.Request.QueryString["ReleaseNumber"];

            using (var writer = new SlimHtmlTextWriter(context.Response.Output))
            {
                var cr = await BuildContentAsync(context, applicationId, releaseNumber);
                cr.WriteHtml(writer);
            }

        }
        /// <summary>
        /// Content is built on each AJAX request, so permissions and configuration are read again
        /// here rather than taken from the constructor.
        /// </summary>
        private static async Task<ISimpleControl> BuildContentAsync(AhHttpContext context, int applicationId, string releaseNumber)
        {
            try
            {
                var container = new SimplePageControl();

                // Captured before the pull is requested; a source counts as refreshed only once
                // its Last_Pull_Date is later than this moment.
                var now = DateTime.UtcNow;

                var release = await DB.Releases_GetReleaseSlimAsync(applicationId, releaseNumber);
                if (release.ReleaseStatus_Name == "Active")
                {
                    // The loop below detects completion by polling each source's last pull date
                    // rather than by anything this call returns.
                    BuildMasterServiceMessenger.RunIssuePullExecuter(releaseId: release.Release_Id);

                    var issueSources = await DB.IssueSources_GetIssueSourcesAsync(applicationId);

                    // Holds the ids of sources still waiting for a fresh pull. singleIssueSource
                    // is recorded now because the set shrinks as sources finish.
                    var pendingIssuesSources = new SortedSet<int>(issueSources.Select(s => s.IssueSource_Id));
                    bool singleIssueSource = pendingIssuesSources.Count == 1;

                    string lastError = null;
                    // Runs at most ten rounds, each after a one-second delay, and stops early once
                    // every source has a new pull date. With no sources the loop never runs.
                    for (int i = 0; i < 10 && pendingIssuesSources.Any(); i++)
                    {
                        await Task.Delay(1000);

                        // Ids are removed from pendingIssuesSources inside this loop, so it
                        // enumerates the set returned by ToSortedSet instead of the set being
                        // changed.
                        foreach (var id in pendingIssuesSources.ToSortedSet())
                        {
                            var source = await DB.IssueSources_GetIssueSourceAsync(id);
                            if (source.Last_Pull_Date > now)
                            {
                                // lastError keeps the error text of the most recently finished
                                // source, which is null when that pull succeeded.
                                lastError = source.Last_Error_Text;
                                pendingIssuesSources.Remove(id);
                            }
                        }
                    }

                    // The error text is shown only when there is exactly one source, so lastError
                    // belongs to that source. With several sources, only unfinished pulls produce
                    // a warning.
                    if (singleIssueSource && lastError != null)
                    {
                        container.Controls.Add(
                            InfoBox.Warning(
                                new P(
                                    "There was an error refreshing issues:",
                                    lastError,
                                    "Check the ",
                                    new A(IssueSourcesOverviewPage.BuildUrl(), "issue sources page"),
                                    " for more information."
                                )
                            )
                        );
                    }
                    else if (pendingIssuesSources.Any())
                    {
                        container.Controls.Add(
                            InfoBox.Warning(
                                new P(
                                    "External issues could not be refreshed after ten seconds; these issues may be out of date. ",
                                    "Check the ",
                                    new A(IssueSourcesOverviewPage.BuildUrl(), "issue sources page"),
                                    " for more information."
                                )
                            )
                        );
                    }
                }

                var userContext = UserContext.Current;
                // Falls back to a default configuration when TryCreate yields null.
                var appConfig = ApplicationConfiguration.TryCreate(ApplicationCache.GetApplication(applicationId)) ?? new ApplicationConfiguration();
                bool canManage = userContext.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: applicationId);
                bool canAddIssues = canManage && appConfig.AllowBuildMasterIssues;

                var issues = await DB.Issues_GetIssuesAsync(applicationId, releaseNumber);
                // With no issues, an info box is returned and no table is built.
                if (issues.Count == 0)
                {
                    container.Controls.Add(
                        InfoBox.Info(
                            new P("There are no issues associated with this release.")
                        )
                    );

                    return container;
                }

                var tableContainer = new Div
                {
                    IsIdRequired = false,
                    Class = "issue-table-container",
                };
                container.Controls.Add(tableContainer);

                var table = CreateIssuesTable(canManage, issues);
                tableContainer.Controls.Add(table);

                return container;
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException from any awaited call above replaces the whole content
                // with this error block.
                return InfoBlock.Error("Request cancelled.");
            }
        }
        /// <summary>
        /// Builds a four-column table with two rows per issue: a summary row of link, type, status
        /// and title, then a row spanning all four columns with the description.
        /// </summary>
        private static StyledTable CreateIssuesTable(bool canManage, IEnumerable<Issues_Extended> issues)
        {
            var table = new StyledTable { Class = "issues-table" };

            foreach (var i in issues)
            {
                // Closed issues get a success block and open ones a warning block. The label is
                // the tracker's status text or, when that is null, 'Closed' or 'Open'.
                var status = i.Closed_Indicator.Value ?
                    InfoBlock.Success(i.IssueTracker_IssueStatus_Text ?? "Closed") :
                    InfoBlock.Warning(i.IssueTracker_IssueStatus_Text ?? "Open");

                A issueName;
                // Issues without an external URL link to the modal view page; those with one open
                // the tracker URL in a new tab. Either link shows the tracker id, or '#' plus
                // Issue_Id when that is null, so issue 42 shows '#42'.
                if (String.IsNullOrEmpty(i.IssueTracker_IssueUrl_Text))
                {
                    issueName = new ModalHyperLink(ViewIssuePage.BuildUrl(i.Application_Id, i.Issue_Id), i.IssueTracker_IssueId_Text ?? $"#{i.Issue_Id}");
                }
                else
                {
                    issueName = new A(i.IssueTracker_IssueUrl_Text, i.IssueTracker_IssueId_Text ?? $"#{i.Issue_Id}") { Target = "_blank" };
                }

                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(issueName) { Class = "content-width" },
                        new StyledTableCell(i.Type_Text),
                        new StyledTableCell(status) { Class = "content-width" },
                        new StyledTableCell(i.Title_Text) { Width = CssUnit.Percentage(80) }
                    )
                );

                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new LiteralHtml(i.Description_Text, isEncoded: true)
                        ) { ColumnSpan = 4, Style = "font-size: 90%" }
                    )
                );
            }

            return table;
        }
    }
}
