/*
 * Renders a modal page for pulling issues on demand from one of an application's issue tracker
 * connections into chosen releases. CreateChildControls loads the application's secure resources
 * and keeps only issue tracker projects. If there are none, it shows a notice and a close button.
 * Otherwise it builds a source dropdown, a checkbox for all active releases, and a tag box of
 * release numbers that is shown only while the checkbox is cleared. The Sync button calls
 * IssuesUtil.PullIssuesAsync once per selected release and then closes the modal.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.IssueTracking;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;

[ModalPage, PageTitle("Manually Sync Issues"), CanonicalUrl("/connections/issues/sync"), SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
internal sealed class PullIssuesPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Bound from the id query string argument, which BuildUrl fills in.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<PullIssuesPage>(
        Arg(nameof(ApplicationId), applicationId)
    );

    protected override void CreateChildControls()
    {
        // Stops page building before any resource or release query runs without an application.
        if (this.ApplicationId == null)
            throw new ArgumentNullException(nameof(this.ApplicationId));

        // The runtime type check drops every secure resource that is not an issue tracker project,
        // so only those projects reach the dropdown and the Sync handler.
        var projectInfos = DB.SecureResources_GetSecureResources(this.ApplicationId)
            .Where(p => p.Resource is IssueTrackerProject)
            .ToList();

        if (projectInfos.Count == 0)
        {
            this.MainContent.Add
            (
                InfoBox.Info("No connections to an Issue Tracker Project have been configured; you can connect to an Issue Tracker Project by navigating to Settings > Connections > Add."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // These active releases only seed the tag box suggestions; the all-active branch of the
        // Sync handler queries again when clicked.
        var releases = DB.Releases_GetReleases(this.ApplicationId, "Active", null, null);

        // Each option displays the project's full name and carries its secure resource id as the
        // value, which both buttons turn back into an int with int.Parse.
        var ddlIssueSources = new Select(
            projectInfos
            .Select(projectInfo => new { projectInfo, project = (IssueTrackerProject)projectInfo.Resource! })
            .Select(a => new { a, projectName = a.project.FullProjectName() })
            .Select(a => new Option(a.projectName, a.a.projectInfo.SecureResource_Id.ToString()))
        );

        var chkSyncAllActive = new AhCheckboxInput("Sync All active Releases") { Checked = true };
        // With tag creation allowed, the user can type release numbers missing from the active
        // list, such as inactive releases.
        var ctlReleases = new TagTextBox2(releases.Select(r => r.Release_Number)) { AllowTagCreation = true };

        this.MainContent.Add(
            InfoBox.Info("Issues should automatically/periodically synchronize with active releases in BuildMaster. This page is intended primarily for debugging/troubleshooting purposes, but may also be used to synchronize issues with an inactive release."),
            new SlimFormField("Source:", ddlIssueSources),
            new SlimFormField("Option:", chkSyncAllActive),
            new Hideable(
                new SlimFormField("Releases to sync:", ctlReleases)
            ) { Hideable.HideIfChecked(chkSyncAllActive) },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new PostBackButtonLink("Troubleshoot...", () => this.Context.Response.Redirect(TroubleshootIssueTrackerPage.BuildUrl(int.Parse(ddlIssueSources.SelectedValue)))) { Color = ButtonColor.Gray, Solid = false }
                ),
                new PostBackButtonLink("Sync Issues", async () =>
                {
                    // Single throws unless exactly one listed project has the posted id.
                    var secureResource = projectInfos.Single(s => s.SecureResource_Id == int.Parse(ddlIssueSources.SelectedValue));

                    if (chkSyncAllActive.Checked)
                    {
                        // Because releases are read at click time, a release that became active
                        // after the page rendered is still synced.
                        foreach (var release in await DB.Releases_GetReleasesAsync(this.ApplicationId, "Active", null, null))
                        {
                            // The context sets only the application and the release id; every
                            // other argument is null.
                            var pullContext = new SimpleBuildMasterContext(null, this.ApplicationId, null, null, null, null, null, release.Release_Id, null);
                            await IssuesUtil.PullIssuesAsync(secureResource, pullContext, this.Context.CancellationToken);
                        }
                    }
                    else
                    {
                        foreach (var label in ctlReleases.SelectedTags)
                        {
                            // The release is looked up under this page's application, so a
                            // number must belong to that application.
                            var release = DB.Releases_GetReleaseSlim(this.ApplicationId, label);
                            var context = new SimpleBuildMasterContext(null, this.ApplicationId, null, null, null, null, null, release.Release_Id, null);
                            await IssuesUtil.PullIssuesAsync(secureResource, context, this.Context.CancellationToken);
                        }
                    }

                    // Runs only after every pull in either branch has been awaited.
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
