/*
 * Lists active builds whose next pipeline stage still needs an approval from the current user,
 * either by user name or through group membership. CreateChildControlsAsync adds a breadcrumb and
 * then streams rows from GetOpenApprovalsAsync into a six-column table. Each row links to the
 * application, pipeline, release and build, with an approve link that opens the build page.
 * GetOpenApprovalsAsync keeps one data context open for the whole enumeration and yields an
 * OpenApproval only when something is pending for this user. ValidatePrivileges performs no check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Users;

[PageTitle("My Approvals")]
[CanonicalUrl("/users/open-approvals")]
internal sealed class OpenApprovalsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OpenApprovalsPage>();

    protected override async Task CreateChildControlsAsync()
    {
        this.MainContent.Add(new BreadcrumbBanner
        {
            { "System Overview", BuildMasterOverviewPage.BuildUrl() },
            "My Approvals"
        });

        // The header row is counted in Rows, which is why the empty-result test compares against
        // 1; the blank last header cell sits over the approve links.
        var tblApprovals = new StyledTable(new StyledTableHeaderRow("Application", "Pipeline", "Next Stage", "Build", "Description", new StyledTableHeaderCell()));

        // Rows appear in the order Builds_GetBuilds returns the builds, one row per yielded
        // approval.
        await foreach (var row in GetOpenApprovalsAsync())
        {
            // A row without Application_Id shows a dash instead of the application link. A row
            // without Release_Id hides the release link, whose URL is still built with release id
            // 0.
            tblApprovals.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new SecuredLink
                        {
                            InnerText = row.Build.Application_Name,
                            Href = ApplicationOverviewPage.BuildUrl(row.Build.Application_Id),
                            HideIfUnauthorized = false,
                            ApplicationId = row.Build.Application_Id,
                            Tasks = [BuildMasterSecuredTask.Builds_ViewBuild],
                            Visible = row.Build.Application_Id != null
                        },
                        new LiteralHtml("-", isEncoded: true)
                        {
                            Visible = row.Build.Application_Id == null
                        }
                    ),
                    new PipelineHyperlink(row.PipelineData),
                    row.NextStage.Name,
                    new Div(
                        new SecuredLink
                        {
                            InnerText = row.Build.Release_Name,
                            Href = ReleaseOverviewPage.BuildUrl(row.Build.Application_Id, row.Build.Release_Id.GetValueOrDefault()),
                            HideIfUnauthorized = false,
                            ApplicationId = row.Build.Application_Id,
                            Tasks = [BuildMasterSecuredTask.Builds_ViewBuild],
                            Visible = row.Build.Release_Id != null
                        },
                        new SecuredLink
                        {
                            InnerText = "#" + row.Build.Build_Number,
                            Href = BuildOverviewPage.BuildUrl(row.Build),
                            HideIfUnauthorized = false,
                            ApplicationId = row.Build.Application_Id,
                            Tasks = [BuildMasterSecuredTask.Builds_ViewBuild]
                        }
                    ),
                    row.Description,
                    new A
                    {
                        InnerText = "approve",
                        Href = BuildOverviewPage.BuildUrl(row.Build)
                    }
                )
            );
        }

        // The table is added before the placeholder check, but it is the same instance, so a row
        // added afterwards still renders.
        this.MainContent.Add(new ContentContainer(new BorderBox(tblApprovals)));

        // A count of exactly 1 means only the header exists. For example, zero yielded approvals
        // give a count of 1, and the message then spans all six columns.
        if (tblApprovals.Rows.Count <= 1)
        {
            tblApprovals.Rows.Add(new StyledTableRow(new StyledTableCell("There are no approvals required by you at this time.") { ColumnSpan = 6 }));
        }
    }

    private static async IAsyncEnumerable<OpenApproval> GetOpenApprovalsAsync()
    {
        // The context lives across the awaits below because each BuildModel reads through it, and
        // it is disposed when enumeration ends.
        using var db = new Context();
        // ToList reads the whole build list before per-build queries reuse the same context.
        var builds = db.Builds_GetBuilds(buildStatus: "Active").ToList();
        foreach (var b in builds)
        {
            if (b.Pipeline_Name == null)
                continue;

            // Builds whose pipeline loads without a Pipeline object are skipped next.
            var pipelineData = PipelineCache.GetPipeline((ApplicationId)b.Application_Id, b.Pipeline_Name);
            if (pipelineData.Pipeline is not { } p)
                continue;

            // furthestStage is null when no stage name matches, and it is passed on as is; a null
            // next stage skips the build.
            var furthestStage = p.Stages.FirstOrDefault(s => s.Name == b.Furthest_PipelineStage_Name);
            if (p.TryGetNextStage(furthestStage) is not { } nextStage)
                continue;

            var buildModel = new BuildModel(b.Build_Id, db);
            var approvalStatus = await buildModel.GetApprovalStatusAsync(nextStage);
            // A user approval counts only if it has not been received and names the current user,
            // compared case-insensitively.
            var uThisUser = approvalStatus.UserApprovals.Where(u => u.Received == null && string.Equals(u.Approval.Name, WebUserContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            // A group approval counts while it is short of its required count, for example 1 of 2
            // received. It also requires that the current user has not already given one of them
            // and is a member of the group.
            var gThisUser = approvalStatus.GroupApprovals.Where(g => g.Received.Count < g.Approval.Count
                && !g.Received.Any(r => string.Equals(r.UserName, WebUserContext.UserInfo.Name, StringComparison.OrdinalIgnoreCase))
                && WebUserContext.UserInfo.IsMemberOfGroup(g.Approval.Name)).ToList();

            if (uThisUser.Count + gThisUser.Count == 0)
                continue;

            // The first pending user approval supplies the description, and the first group
            // approval is used only when no user approval is pending.
            string? description = uThisUser.FirstOrDefault()?.Approval.Description ?? gThisUser.FirstOrDefault()?.Approval.Description;

            yield return new OpenApproval(b, pipelineData, nextStage, description);
        }
    }

    void IPrivilegesValidator.ValidatePrivileges() { }

    /// <summary>
    /// Immutable data for one table row, built only by GetOpenApprovalsAsync.
    /// </summary>
    private sealed class OpenApproval
    {
        public OpenApproval(Builds_Extended build, PipelineLoadResults pipelineData, PipelineStage nextStage, string? description)
        {
            this.Build = build;
            this.PipelineData = pipelineData;
            this.NextStage = nextStage;
            // A null description becomes empty so the table cell always receives a string.
            this.Description = description ?? string.Empty;
        }

        public PipelineLoadResults PipelineData { get; }
        public Builds_Extended Build { get; }
        public PipelineStage NextStage { get; }
        public string Description { get; }
    }
}
