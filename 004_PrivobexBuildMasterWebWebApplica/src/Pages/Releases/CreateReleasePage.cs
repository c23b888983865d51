/*
 * Shows a modal form that creates a release for one application. The release number comes from the
 * query string or from the number after the first release returned. The pipeline comes from the
 * query string, the application's default pipeline or the first pipeline offered. Changing the
 * pipeline reloads the page, so the release variable prompts and the date editor are built for
 * that pipeline. Branch and CI project dropdowns are filled from the application's Git and CI
 * connections, and their option values carry the connection name. The Create Release handler
 * splits those values apart to store Git and CI info on the new release, then follows a local
 * return URL or opens the release overview.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases;

[ModalPage(MinimumWidth = 750, MinimumHeight = 500), CanonicalUrl("/releases/create"), PageTitle("Create New Release")]
[SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
internal sealed class CreateReleasePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PipelineName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? NewReleaseNumber { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// The security shim reads the application id from the query string, so the Releases_ManageRelease
    /// check applies to that application.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

    /// <summary>
    /// Each argument is named after the matching query-string property with nameof, so a renamed
    /// property still matches its URL argument.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, string? returnUrl = null, string? pipelineName = null, string? newReleaseNumber = null) => HttpArgumentProvider.BuildUrl<CreateReleasePage>(
        Arg(nameof(ApplicationId), applicationId),
        Arg(nameof(PipelineName), pipelineName),
        Arg(nameof(ReturnUrl), returnUrl),
        Arg(nameof(NewReleaseNumber), newReleaseNumber)
    );

    protected async override Task CreateChildControlsAsync()
    {
        var app = ApplicationCache.GetApplication(this.ApplicationId);

        // Fetches one release with no status filter. It is the base for the next release number
        // and for the date editor.
        var latestRelease = DB.Releases_GetReleasesSlim(this.ApplicationId, null, 1).FirstOrDefault();
        // An explicit NewReleaseNumber wins. Otherwise the next number is derived from that
        // release's number under the application's numbering scheme, and null is passed when the
        // application has no releases.
        var newReleaseNumber = AH.CoalesceString(this.NewReleaseNumber, Privobex.BuildMaster.API.Releases.GetNextReleaseNumber(latestRelease?.Release_Number, app.ReleaseNumber_Scheme_Name));
        // Used only to show the warning box about an existing active release.
        var activeRelease = DB.Releases_GetReleasesSlim(this.ApplicationId, "Active", 1).FirstOrDefault();
        var txtReleaseNumber = new AhTextInput { Value = newReleaseNumber, Required = true };
        var txtReleaseName = new AhTextInput { Placeholder = "Use release number" };
        var txtPipeline = new PipelinePicker(this.ApplicationId) { AutoPostBack = true };
        // Picking another pipeline redirects to this page with that pipeline name, so every
        // control below is rebuilt for it. The redirect carries only the application, the return
        // URL and the pipeline.
        txtPipeline.SelectedValueChangedAsync = async () =>
        {
            Context.Response.Redirect(BuildUrl(this.ApplicationId, this.ReturnUrl, txtPipeline.SelectedValue));
            await Task.CompletedTask;
        };
        // Fallback order: the query-string pipeline, then the application's default, then the
        // first picker item. With no query value, no default and items A and B, A is selected.
        txtPipeline.SelectedValue = AH.CoalesceString(this.PipelineName, app.ApplicationConfiguration.DefaultPipelineName, txtPipeline.Items.FirstOrDefault()?.Value);
        ReleaseDateEditor? ctlDatePromptContainer = null;

        var releaseVariables = new List<TemplateVariable>();
        // The literal "Default" is the last fallback when neither the query string nor the picker
        // yields a name.
        var pipelineNameForVars = AH.CoalesceString(this.PipelineName, txtPipeline.SelectedValue, "Default");
        if (!string.IsNullOrWhiteSpace(pipelineNameForVars))
        {
            var pipeline = PipelineCache.GetPipeline(this.ApplicationId, pipelineNameForVars);
            // A pipeline entry with no Pipeline adds no variables, and the date editor then
            // receives a null pipeline.
            releaseVariables.AddRange(pipeline.Pipeline?.GetReleaseVariables() ?? []);
            ctlDatePromptContainer = new ReleaseDateEditor(pipeline.Pipeline, latestRelease, null);
        }

        var ctlVariables = new VariablePrompts(releaseVariables, new VariableTemplateContext(this.ApplicationId));

        var ddlBranch = new Select(new Option("(none)", ""));
        // Only connections whose cached status is OK are asked for branches.
        var gitConnections = GitConnection.GetConnections(this.ApplicationId).Where(c => c.AhCache.ConnectionStatus == GitConnectionStatus.OK).ToList();
        string? defaultBranch = null;
        foreach (var connection in gitConnections)
        {
            await foreach (var branch in connection.GetBranchesAsync())
            {
                var option = new Option(branch.Name, branch.Name);
                // With several connections each value becomes "branch::connection", for example
                // "main::origin", and options are grouped by connection. With one connection the
                // value is just "main".
                if (gitConnections.Count > 1)
                {
                    option.Value += "::" + connection.ConnectionName;
                    option.OptGroup = connection.ConnectionName;
                }
                ddlBranch.Items.Add(option);

                // The first branch flagged as default wins, scanning connections in order.
                if (branch.IsDefault && defaultBranch == null)
                    defaultBranch = branch.Name;
            }
        }
        // The "(none)" option is always present, so a count above one means at least one branch
        // was listed. defaultBranch stays null when no branch is flagged as default.
        if (ddlBranch.Items.Count > 1)
            ddlBranch.SelectedValue = defaultBranch;

        var ddlCIProject = new Select(new Option("(none)", ""));
        // Connections whose project has a recorded sync error are left out of the list.
        var ciConnections = CIServerConnection.GetConnections(this.ApplicationId).Where(c => c.Project.LastSyncError == null).ToList();
        foreach (var connection in ciConnections)
        {
            var scopeCount = 0;
            await foreach (var scope in connection.Project.GetScopesAsync(new CredentialResolutionContext(this.ApplicationId), this.Context.CancellationToken))
            {
                scopeCount++;
                // The value is "connection::scope". An empty scope is labelled with the connection
                // name alone.
                var option = new Option(String.IsNullOrEmpty(scope) ? connection.ConnectionName : scope + " " + connection.Service.ScopeDisplayName, $"{connection.ConnectionName}::{scope}");
                if (ciConnections.Count > 1) //only show optgroup labels if we have options for more than one CI system connection
                {
                    // This second "::connection" is appended to a value that already holds "::",
                    // so with several CI connections the save handler strips it from the part
                    // after the first "::" to get the project name.
                    option.Value += $"::{connection.ConnectionName}";
                    option.OptGroup = connection.ConnectionName;
                }
                ddlCIProject.Items.Add(option);
            }

            // After the scopes, each connection gets a catch-all option with an empty scope,
            // "connection::". It never gets the extra "::connection" suffix, even with several
            // connections.
            if (scopeCount == 0)
                ddlCIProject.Items.Add(new Option(connection.ConnectionName, $"{connection.ConnectionName}::"));
            else
                ddlCIProject.Items.Add(new Option($"(all {connection.Service.ScopeDisplayName}s)", $"{connection.ConnectionName}::"));
        }
        // Index 1 is the first real option after "(none)", so a CI project is preselected whenever
        // any connection is shown.
        if (ddlCIProject.Items.Count > 1)
            ddlCIProject.SelectedValue = ddlCIProject.Items[1].Value;


        // The active-release warning shows only when an active release exists and no release
        // number was supplied in the URL.
        this.MainContent.AddRange(
            new InfoBox(InfoBoxType.Information, new P($"There is already an active release ({activeRelease?.Release_Name}) for this application. To create a ", "build for that release, visit the ", new A(CreateBuildPage.BuildUrl(this.ApplicationId.Id, activeRelease?.Release_Number), "Create Build"), " page.")) { Visible = activeRelease != null && string.IsNullOrEmpty(this.NewReleaseNumber) },
            new SlimFormField("Branch:", ddlBranch) { Visible = gitConnections.Count > 0 },
            new SlimFormField("CI Project:", ddlCIProject) { Visible = ciConnections.Count > 0 },
            new SlimFormField("Pipeline:", txtPipeline),
            new SlimFormField("Release number:", txtReleaseNumber),
            new SlimFormField("Release name:", txtReleaseName) { HelpText = "A release name is optional and if entered, it will replace all instances of the Release Number in the UI." },
            ctlVariables,
            ctlDatePromptContainer,
            new ActionButtonContainer(
                new PostBackButtonLink("Create Release", () =>
                {
                    // The number and name are trimmed before the release is created. The returned
                    // id is used to reload the release.
                    var relId = Privobex.BuildMaster.API.Releases.CreateRelease(
                        this.ApplicationId.Id,
                        txtPipeline.SelectedValue,
                        txtReleaseNumber.Value.Trim(),
                        txtReleaseName.Value.Trim(),
                        ctlVariables?.GetVariableValues(),
                        ctlDatePromptContainer.GetValues());
                    var releaseInfo = DB.Releases_GetReleaseSlim(this.ApplicationId, relId);

                    if(!string.IsNullOrEmpty(ddlBranch.SelectedValue))
                    {
                        string connectionName, branchName;
                        if (gitConnections.Count > 1)
                        {
                            // Splits at the first "::" into at most two parts, so "main::origin"
                            // gives branch "main" and connection "origin".
                            var ddlParts = ddlBranch.SelectedValue.Split("::", 2);
                            connectionName = ddlParts[1];
                            branchName = ddlParts[0];
                        }
                        else
                        {
                            // With a single connection the value is the bare branch name, and the
                            // connection is the only one listed.
                            connectionName = gitConnections[0].ConnectionName;
                            branchName = ddlBranch.SelectedValue;
                        }
                        DB.Releases_SetGitInfo(releaseInfo.Release_Id, connectionName, branchName);
                    }

                    if(!string.IsNullOrEmpty(ddlCIProject.SelectedValue))
                    {
                        // The part before the first "::" is always the connection name. Example
                        // with several connections: "build-srv::web::build-srv" gives connection
                        // "build-srv" and scopePart "web::build-srv".
                        var ddlParts = ddlCIProject.SelectedValue.Split("::", 2);
                        var connectionName = ddlParts[0];
                        var scopePart = ddlParts[1];
                        if (ciConnections.Count > 1 && scopePart.EndsWith("::" + connectionName))
                            scopePart = scopePart[..^(connectionName.Length + 2)];
                        // An empty scope becomes null, which stores the connection with no
                        // specific project.
                        var projectName = AH.NullIf(scopePart, "");
                        DB.Releases_SetCIInfo(releaseInfo.Release_Id, connectionName, projectName);
                    }

                    // Only a local ReturnUrl starting with a single "/" is followed. Anything else
                    // closes the modal and opens the new release's overview instead.
                    if (WUtil.IsLocalUrl(this.ReturnUrl))
                    {
                        Context.Response.Redirect(this.ReturnUrl);
                        return ;
                    }

                    // Without a usable return URL, the modal closes and the new release's overview
                    // opens.
                    this.CloseModalWindow(ReleaseOverviewPage.BuildUrl(this.ApplicationId, releaseInfo.Release_Id));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
