/*
 * Renders a modal form for editing one release and saves it on postback. The form covers the
 * release's pipeline, display name, Git branch, CI project and scope, and target dates, and can
 * restore a Deployed release to Active. CreateChildControlsAsync loads the release and checks that
 * it belongs to the application in the query string. It then fills the branch and CI dropdowns
 * from the application's usable connections. The Save handler splits those dropdown values back
 * apart and writes each setting through its own DB call before closing the modal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    /// <summary>
    /// Shown as a modal and reachable only by users allowed the Releases_ManageRelease task.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/releases/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [PageTitle("Edit Release Details")]
    internal sealed class EditReleasePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [QueryStringArgument]
        public int ApplicationId { get; set; }
        [QueryStringArgument]
        public int ReleaseId { get; set; }

        /// <summary>
        /// Explicit interface member that lets the application-scoped security check see the
        /// query-string application id as a nullable int.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        /// <summary>
        /// Produces the page URL carrying both query-string arguments, so callers need not know the
        /// argument names.
        /// </summary>
        public static string BuildUrl(int applicationId, int releaseId)
        {
            return HttpArgumentProvider.BuildUrl<EditReleasePage>(
                Arg(nameof(ApplicationId), applicationId),
                Arg(nameof(ReleaseId), releaseId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            var releaseModel = new ReleaseModel(this.ReleaseId);
            var release = releaseModel?.Release;

            // Lifted comparison: when the release is null the result is false, so a missing
            // release or one from another application renders an empty page.
            if (release?.Application_Id == this.ApplicationId)
            {
                var application = DB.Applications_GetApplication(this.ApplicationId);

                var model = new ReleaseModel(this.ReleaseId);
                var releaseVariables = model.Variables.ToDictionary(v => v.Variable_Name, StringComparer.OrdinalIgnoreCase);

                // The "(none)" entry has an empty value, which the Save handler treats as clearing
                // the release's Git info.
                var ddlBranch = new Select
                {
                    new Option("(none)", "")
                };
                // Only connections whose cached status is OK contribute branches.
                var gitConnections = GitConnection.GetConnections(release.Application_Id).Where(c => c.AhCache.ConnectionStatus == GitConnectionStatus.OK).ToList();
                foreach (var connection in gitConnections)
                {
                    await foreach (var branch in connection.GetBranchesAsync())
                    {
                        var option = new Option(branch.Name, branch.Name);
                        // With several connections, the value carries the connection name so the
                        // Save handler can tell same-named branches apart; for example, branch
                        // "main" on "repoA" becomes "main::repoA".
                        if (gitConnections.Count > 1)
                        {
                            option.Value += "::" + connection.ConnectionName;
                            option.OptGroup = connection.ConnectionName;
                        }
                        ddlBranch.Items.Add(option);
                    }
                }

                // Preselection uses the same value format the options were built with: a bare
                // branch name for one connection, otherwise branch::repository.
                if (ddlBranch.Items.Count > 1)
                {
                    if (gitConnections.Count == 1)
                        ddlBranch.SelectedValue = release.GitBranch_Name;
                    else
                        ddlBranch.SelectedValue = release.GitBranch_Name + "::" + release.GitRepository_Name;
                }

                var ddlCIProject = new Select
                {
                    new Option("(none)", "")
                };
                // Connections whose project reported a last sync error are left out.
                var ciConnections = CIServerConnection.GetConnections(release.Application_Id).Where(c => c.Project.LastSyncError == null).ToList();
                foreach (var connection in ciConnections)
                {
                    var addedAny = 0;
                    await foreach (var scope in connection.Project.GetScopesAsync(new CredentialResolutionContext(this.ApplicationId), this.Context.CancellationToken))
                    {
                        addedAny++;
                        // The value is always "connection::scope"; for example, scope "web" on
                        // connection "ci1" gives "ci1::web", while an empty scope shows just the
                        // connection name.
                        var option = new Option(
                            string.IsNullOrEmpty(scope) ? connection.ConnectionName : scope + " " + connection.Service.ScopeDisplayName,
                            connection.ConnectionName + "::" + scope
                        );
                        if (ciConnections.Count > 1)
                            option.OptGroup = connection.ConnectionName;
                        ddlCIProject.Items.Add(option);
                    }

                    // A connection with no scopes still gets one option, and one with scopes gets
                    // a trailing "(all …s)" option; both use the value "connection::", meaning no
                    // specific scope.
                    if (addedAny == 0)
                    {
                        ddlCIProject.Items.Add(new Option(connection.ConnectionName, connection.ConnectionName + "::"));
                    }
                    else
                    {
                        ddlCIProject.Items.Add(new Option("(all " + connection.Service.ScopeDisplayName + "s)", connection.ConnectionName + "::"));
                    }
                }

                if (ddlCIProject.Items.Count > 1)
                {
                    // A null scope concatenates as empty, producing "project::", which matches the
                    // whole-connection option added above.
                    ddlCIProject.SelectedValue = release.CIProject_Name + "::" + release.CIScope_Name;
                }

                object buttons = null;

                // The box is left empty when the name merely repeats the release number, so the
                // placeholder shows; saving it blank stores null.
                var txtReleaseName = new AhTextInput
                {
                    Placeholder = "Use release number",
                    Value = release.Release_Name.Equals(release.Release_Number) ? string.Empty : release.Release_Name
                };

                var txtPipeline = new PipelinePicker(this.ApplicationId, RaftItemId.TryParse(RaftItemType.Pipeline, this.ApplicationId, release.Pipeline_Name));

                var chkRestoreActive = new AhCheckboxInput()
                {
                    LabelText = "Restore this release to Active status"
                };

                // Seeded with the pipeline currently on the release and its stored target dates,
                // not any pipeline newly picked in the form.
                var ctlReleaseDates = new ReleaseDateEditor(
                    Privobex.BuildMaster.Pipelines.PipelineCache.GetPipeline(this.ApplicationId, release.Pipeline_Name).Pipeline,
                    DB.Releases_GetReleaseTargetDates(release.Release_Id),
                    "Release Dates"
                );

                // Rejects every active build, then redirects to the same URL so the page rebuilds
                // without the warning.
                async Task RejectActiveBuilds()
                {
                    foreach (var build in releaseModel.ActiveBuilds)
                    {
                        await build.RejectAsync(null, null);
                    }
                    this.Context.Response.Redirect(this.Context.Request.Url.ToString());
                }

                // The warning shows only while builds are active. Branch and CI fields are hidden
                // when no usable connection exists. The restore checkbox needs the manage
                // permission checked with no scope, plus Deployed status.
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning, "There are active builds for this release, and changing the release's pipeline will change the pipeline that those active builds are using. You may want to reject all active builds first.", new ActionButtonContainer(new PostBackButtonLink("Reject Active Builds", RejectActiveBuilds))) { Visible = releaseModel.ActiveBuilds.Any() },
                    new SlimFormField("Pipeline:", txtPipeline),
                    new SlimFormField("Branch:", ddlBranch) { Visible = gitConnections.Count > 0 },
                    new SlimFormField("CI Project:", ddlCIProject) { Visible = ciConnections.Count > 0 },
                    new SlimFormField("Release name:", txtReleaseName),
                    new SlimFormField("Restore active:", chkRestoreActive) { HelpText = "Administrators may restore release status of Deployed releases.", Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, null, null, null, null) && release?.ReleaseStatus_Name == "Deployed" },
                    buttons,
                    ctlReleaseDates,
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Save Release",
                            () =>
                            {
                                // Updates the release identified by application and release
                                // number; the trimmed name becomes null when blank.
                                DB.Releases_CreateOrUpdateRelease(
                                    ApplicationId: this.ApplicationId,
                                    Release_Number: release.Release_Number,
                                    Pipeline_Name: txtPipeline.SelectedValue,
                                    Release_Name: txtReleaseName.Value.Trim().NullIf(string.Empty)
                                );

                                if (!string.IsNullOrEmpty(ddlBranch.SelectedValue))
                                {
                                    string gitConnectionName;
                                    string branchName;
                                    // The value is split at the first "::" only, so "main::repoA"
                                    // yields branch "main" and connection "repoA".
                                    if (gitConnections.Count > 1)
                                    {
                                        var split = ddlBranch.SelectedValue.Split("::", 2);
                                        branchName = split[0];
                                        gitConnectionName = split[1];
                                    }
                                    else
                                    {
                                        // With one connection the value is the bare branch name,
                                        // and the connection is the only entry in the list.
                                        gitConnectionName = gitConnections[0].ConnectionName;
                                        branchName = ddlBranch.SelectedValue;
                                    }

                                    DB.Releases_SetGitInfo(release.Release_Id, gitConnectionName, branchName);
                                }
                                else
                                {
                                    DB.Releases_SetGitInfo(release.Release_Id, null, null);
                                }

                                if (!string.IsNullOrEmpty(ddlCIProject.SelectedValue))
                                {
                                    // An empty part after "::" becomes a null scope; for example,
                                    // "ci1::" saves connection "ci1" with no scope.
                                    var split = ddlCIProject.SelectedValue.Split("::", 2);
                                    var ciConnectionName = split[0];
                                    var scope = split[1].NullIf("");
                                    DB.Releases_SetCIInfo(release.Release_Id, ciConnectionName, scope);
                                }
                                else
                                {
                                    DB.Releases_SetCIInfo(release.Release_Id, null, null);
                                }

                                // Only runs when the checkbox was ticked, which requires it to
                                // have been visible.
                                if (chkRestoreActive.Checked)
                                {
                                    DB.AdminEdit_UpdateReleaseStatus(this.ApplicationId, release.Release_Number, "Active");
                                }

                                foreach (var date in ctlReleaseDates.GetValues())
                                {
                                    // When a date has no second value, the first is used for both,
                                    // so a single date becomes a zero-length range.
                                    DB.Releases_CreateOrUpdateReleaseTargetDate(release.Release_Id, date.Key, date.Value.Item1, date.Value.Item2 ?? date.Value.Item1, null);
                                }

                                // Closes the modal with true after all updates have run.
                                this.CloseModalWindow(true);
                            }
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
