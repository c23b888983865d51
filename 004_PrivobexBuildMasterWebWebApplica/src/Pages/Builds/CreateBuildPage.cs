/*
 * Shows a modal form for creating a build of the application given in the query string, and
 * creates the build when the form is submitted. On load it may first redirect to the Git build
 * page. It then resolves the release and the pipeline, and stops early with a warning when a
 * required release or any valid pipeline is missing. Picking another release or pipeline redirects
 * back to this page with new query arguments, so the form is rebuilt from scratch. The controls
 * kept in fields are read on a later postback by the Create Build handler, which creates the build
 * in one transaction and may also promote and deploy it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Diagnostics;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

/// <summary>
/// The page opens as a modal of at least 640 by 480 and needs the create-build task; through the
/// interface it also exposes the queried ApplicationId (see the explicit property below).
/// </summary>
[ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
[CanonicalUrl("/builds/create")]
internal sealed class CreateBuildPage(): BuildMasterSimplePage, ISecuredByApplicationShim
{
    [QueryStringArgument]
    public int ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ReleaseNumber { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PipelineName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? DockerRepository { get; set; }
    /// <summary>
    /// The release and pipeline pickers set this to true when they redirect, so a reload after a
    /// selection skips the Git redirect check.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool DoNotRedirect { get; set; }

    int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

    /// <summary>
    /// Reads every environment when Value is used; it maps a stage target's environment name to an
    /// id for the deploy permission check.
    /// </summary>
    private Lazy<IEnumerable<Environments_Extended>> environments => new(() =>  DB.Environments_GetEnvironments());

    private ApplicationConfiguration appConfiguration = null!;
    /// <summary>
    /// The pipeline the build will use; CreateChildControls sets it, and the click handler reads it
    /// again for the pipeline id and the first stage name.
    /// </summary>
    private PipelineLoadResults selectedPipeline;
    private InfoBox ctlError = null!;
    private ReleasePicker txtReleaseNumber = null!;
    private AhTextInput txtBuildNumber = null!;
    private PipelinePicker ddlPipeline = null!;
    private InfoBlock ctlPreventDeployToFirstStage = null!;
    private AhCheckboxInput chkDeployToFirstStage = null!;
    private VariablePrompts ctlVariables = null!;
    /// <summary>
    /// Null unless the application has Docker connections; the click handler tests it with ?.
    /// before saving Docker info.
    /// </summary>
    private Select? ddlDockerRepositories;

    /// <summary>
    /// The public URL never carries a pipeline name; only the internal builder below adds one, and
    /// it is used by the pipeline picker.
    /// </summary>
    public static string BuildUrl(int applicationId, string? releaseNumber = null, bool doNotRedirect = false) => BuildUrlInternal(applicationId, releaseNumber, null, doNotRedirect);

    private static string BuildUrlInternal(int applicationId, string? releaseNumber, string? pipelineName, bool doNotRedirect) => HttpArgumentProvider.BuildUrl<CreateBuildPage>(
        Arg(nameof(ApplicationId), applicationId),
        Arg(nameof(ReleaseNumber), releaseNumber),
        Arg(nameof(PipelineName), pipelineName),
        Arg(nameof(DoNotRedirect), doNotRedirect)
    );


    protected override void CreateChildControls()
    {
        // Any Git connection that syncs locally sends the user to the Git build page. A release
        // number that matches no release gives a null releaseId, so the redirect then carries no
        // release.
        if (!this.DoNotRedirect && GitConnection.GetConnections(this.ApplicationId).Any(c => c.Repository.SyncLocal))
        {
            var releaseId = this.ReleaseNumber == null ? null : DB.Releases_GetReleaseSlim(this.ApplicationId, this.ReleaseNumber)?.Release_Id;

            this.Context.Response.Redirect(CreateGitBuildPage.BuildUrl(this.ApplicationId, releaseId: releaseId));
            return;
        }

        // This context is disposed when CreateChildControls ends, so the click handler opens its
        // own context on the later postback.
        using var context = new DB.Context();

        var app = new ApplicationModel(this.ApplicationId, context);
        var appEntity = ApplicationCache.GetApplication(this.ApplicationId);
        this.appConfiguration = appEntity.ApplicationConfiguration;

        this.Title = $"Create {appEntity.Application_Name} Build";

        // The create-release link passes this page's raw URL as the return URL, so the user can
        // come back here after creating a release.
        if (appConfiguration.ReleaseUsage == ReleaseUsageSettings.Required && app.ActiveReleases.Count == 0)
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new B("There are no active releases."),
                    new P("You need to ", new A(CreateReleasePage.BuildUrl(this.ApplicationId, returnUrl: this.Context.Request.RawUrl), "create a release"), " before you can create a build.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );

            return;
        }

        ReleaseModel? release = null;
        if (app.ActiveReleases.Count > 0)
        {
            // With no release number, the first active release is used. An unknown number
            // (compared ignoring case) redirects to a URL without a release, and that request then
            // falls back to the first release.
            if (string.IsNullOrEmpty(this.ReleaseNumber))
            {
                release = new ReleaseModel(app.ActiveReleases.First(), context);
            }
            else
            {
                var matching = app.ActiveReleases.FirstOrDefault(r => string.Equals(this.ReleaseNumber, r.Release_Number, StringComparison.OrdinalIgnoreCase));

                if (matching == null)
                {
                    this.Context.Response.Redirect(BuildUrl(this.ApplicationId));
                    return;
                }

                release = new ReleaseModel(matching, context);
            }
        }



        // Starts from GetPipeline(null) so the Exists check below has a result to test when the
        // application has no builds.
        this.selectedPipeline = PipelineCache.GetPipeline(null);
        if (release == null)
        {
            if (string.IsNullOrEmpty(this.PipelineName))
            {
                var pipelines = PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId)
                    .Where(v => v.Valid)
                    .ToList();

                if (!pipelines.Any())
                {
                    this.MainContent.Add(
                        InfoBox.Warning(
                            new B("There are no active pipelines."),
                            new P("You need to ", new A(ListPipelinesPage.BuildUrl(this.ApplicationId), "create a pipeline") { Target = "_blank" }, " before you can create a build.")
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                // Reuses the pipeline of the most recent build (page size 1). If that pipeline no
                // longer exists, it falls back to the first valid pipeline the application can
                // use.
                var mostRecentBuild = DB.Builds_GetBuilds(this.ApplicationId, releaseNumber: null, buildStatus: null, 1).FirstOrDefault();
                if (mostRecentBuild != null)
                {
                    this.selectedPipeline = PipelineCache.GetPipeline(this.ApplicationId, mostRecentBuild.Pipeline_Name!);
                }
                if (!this.selectedPipeline.Exists)
                {
                    this.selectedPipeline = pipelines.FirstOrDefault();
                }
            }
            else
            {
                // A pipeline name in the query comes from the pipeline picker's redirect; an
                // invalid pipeline throws here instead of rendering the form.
                selectedPipeline = PipelineCache.GetPipeline(this.ApplicationId, this.PipelineName);
                if (!selectedPipeline.Valid)
                    throw new ArgumentNullException(nameof(this.PipelineName));
            }
        }
        else
        {
            // With a release, the release's own pipeline is used, and the form shows it as a
            // disabled link instead of a picker.
            selectedPipeline = release.PipelineLoadResults;
            if (!selectedPipeline.Valid)
            {
                this.MainContent.Add(InfoBox.Error("Invalid Release Pipeline: ", selectedPipeline.Error));
                return;
            }
        }

        this.ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
        this.txtReleaseNumber = new ReleasePicker(app.ActiveReleases)
        {
            ApplicationId = this.ApplicationId,
            OnlyActiveReleases = true,
            ShowCreateOption = true,
            ShowNoReleaseOption = this.appConfiguration.ReleaseUsage == ReleaseUsageSettings.Optional,
            SelectedReleaseNumber = release?.Release.Release_Number
        };
        this.txtReleaseNumber.AutoPostBack = true;
        // An empty selection (the no-release option) becomes a null release number. The pipeline
        // name is dropped, so the reloaded page resolves the pipeline from the new release or from
        // build history.
        this.txtReleaseNumber.SelectedValueChangedAsync = () =>
        {
            this.Context.Response.Redirect(BuildUrlInternal(this.ApplicationId, this.txtReleaseNumber.SelectedValue.NullIf(string.Empty), null, true));
            return Task.CompletedTask;
        };

        this.txtBuildNumber = new AhTextInput { Placeholder = "auto", MaxLength = 50 };
        this.ddlPipeline = new PipelinePicker(this.ApplicationId, this.selectedPipeline.PipelineId);
        this.ddlPipeline.AutoPostBack = true;
        // Changing the pipeline drops the release number, so the reloaded page uses the first
        // active release again when any exist.
        this.ddlPipeline.SelectedValueChangedAsync = () =>
        {
            this.Context.Response.Redirect(BuildUrlInternal(this.ApplicationId, null, this.ddlPipeline.SelectedValue.NullIf(string.Empty), true));
            return Task.CompletedTask;
        };

        // The checks below run in order and the first one that matches sets the warning text; only
        // when none match is the warning hidden. Its visibility then sets the checkbox's default,
        // the checkbox's visibility, and whether the click handler advances the build.
        var firstStage = this.selectedPipeline.Pipeline?.Stages?.FirstOrDefault();
        this.ctlPreventDeployToFirstStage = InfoBlock.Warning();
        if (firstStage == null)
        {
            this.ctlPreventDeployToFirstStage.InnerText = "The pipeline has no first stage to advance to.";
        }
        else if (firstStage.Gate.HasApprovals)
        {
            this.ctlPreventDeployToFirstStage.InnerText = "Approvals are required before advancing to the first pipeline stage; you can deploy or force the build after creating it.";
        }
        else if (this.selectedPipeline.Pipeline?.GetDeployVariables(firstStage?.Name)?.Where(v => v.Type != VariableTemplateType.Constant).Any() == true)
        {
            this.ctlPreventDeployToFirstStage.InnerText = "Deployment variable input is required before advancing to the first pipeline stage; you can deploy after creating the build.";
        }
        else if (firstStage.Targets.Any(t => !WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_DeployBuild, applicationId: this.ApplicationId, environmentId: this.environments.Value.SingleOrDefault(e => e.Environment_Name.Equals(t.EnvironmentName, StringComparison.OrdinalIgnoreCase))?.Environment_Id)))
        {
            this.ctlPreventDeployToFirstStage.InnerText = "The \"Builds_Deploy\" task is required for all environments to advanced to the first pipeline stage; you can deploy after creating the build.";
        }
        else
        {
            this.ctlPreventDeployToFirstStage.Visible = false;
        }

        // The label uses the first stage's name, and the box is ticked by default only when
        // nothing blocks advancing.
        this.chkDeployToFirstStage = new AhCheckboxInput
        {
            LabelText = $"Automatically advance to {firstStage?.Name} stage",
            Checked = !this.ctlPreventDeployToFirstStage.Visible
        };

        // Only the pipeline's build variables are prompted, scoped to the application and the
        // release id, which is null when there is no release.
        var variables = new List<TemplateVariable>();
        variables.AddRange(this.selectedPipeline.Pipeline?.GetBuildVariables() ?? []);
        this.ctlVariables = new VariablePrompts(variables, new(this.ApplicationId, release?.ReleaseId));

        // AddDockerRepositories assigns this only when connections exist. It runs before the main
        // form fields are added, so the Docker field appears above them.
        this.ddlDockerRepositories = null;
        this.AddDockerRepositories();

        var createButton = new PostBackButtonLink
        {
            InnerText = "Create Build",
            ClickAsync = async () =>
            {
                using var context = new DB.Context();

                try
                {
                    context.BeginTransaction();

                    // When releases are disabled, any picker value is ignored and the build gets
                    // no release.
                    var releaseNumber = this.appConfiguration.ReleaseUsage == ReleaseUsageSettings.Disabled ? null : this.txtReleaseNumber.SelectedValue.NullIf(string.Empty);
                    // A blank or whitespace-only build number becomes null, matching the "auto"
                    // placeholder.
                    var buildNumber = this.txtBuildNumber.Value?.Trim().NullIf(string.Empty);
                    var pipelineId = this.selectedPipeline.ToAppRelativeId(this.ApplicationId);

                    var result = await BuildModel.CreateBuildAsync(
                        this.ApplicationId,
                        releaseNumber,
                        buildNumber,
                        pipelineId,
                        this.ctlVariables.GetVariableValues(),
                        context
                    ).ConfigureAwait(false);

                    // The Docker repository is saved with the same context, so it is part of the
                    // transaction.
                    if (!string.IsNullOrWhiteSpace(this.ddlDockerRepositories?.SelectedValue))
                        context.Builds_SetDockerInfo(result.BuildId, this.ddlDockerRepositories.SelectedValue);

                    // Promotion targets Stages[0], the same first stage checked when the warning
                    // was set up. The stage id returned by the promotion is what DeployBuildAsync
                    // deploys.
                    if (!this.ctlPreventDeployToFirstStage.Visible && this.chkDeployToFirstStage.Checked)
                    {
                        var stageId = await result.PromoteBuildAsync(this.selectedPipeline.Pipeline.Stages[0].Name).ConfigureAwait(false);
                        var executionId = await result.DeployBuildAsync(stageId).ConfigureAwait(false);
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                    else
                    {
                        this.CloseModalWindow(BuildOverviewPage.BuildUrl(result.Build));
                    }

                    // The commit happens after the modal's target page has been chosen.
                    context.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // Any failure rolls back the whole transaction. It then shows the message in
                    // the hidden error box and logs the full exception under the HTTP category.
                    context.RollbackTransaction();

                    AhControls.Add(this.ctlError.Controls,
                        new P("Could not create build: " + ex.Message),
                        new P { InnerText = "See the error log for details." }
                    );

                    this.ctlError.Visible = true;
                    Logger.Log(MessageLevel.Error, "Could not create build: " + ex.Message, category: "HTTP", details: ex.ToString(), exception: ex);
                }
            }
        };

        this.MainContent.Add(
            this.ctlError,
            new SlimFormField("Release:", this.txtReleaseNumber) { Visible = this.appConfiguration.ReleaseUsage != ReleaseUsageSettings.Disabled },
            new SlimFormField("Build number:", this.txtBuildNumber)
            {
                HelpText = "By default, BuildMaster will automatically increment the build number based on the application's build number scheme."
            },
            release == null
                ? new SlimFormField("Pipeline:", this.ddlPipeline)
                : new SlimFormField("Pipeline:", new PipelineHyperlink(this.selectedPipeline) { Enabled = false }),
            new SlimFormField("Options:",
                new Div(this.chkDeployToFirstStage) { Visible = !this.ctlPreventDeployToFirstStage.Visible },
                this.ctlPreventDeployToFirstStage
            )
        );
        AhControls.Add(this.MainContent, this.ctlVariables,
            new ActionButtonContainer(
                createButton,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Each option shows the repository, or the connection name when the repository is null, and
    /// uses the connection name as its value; the first option is preselected. With a single
    /// connection the select is hidden and only that name is shown as text, but its value is still
    /// saved on create.
    /// </summary>
    private void AddDockerRepositories()
    {
        var dockerConnections = DockerRepositoryConnection.GetConnections(this.ApplicationId).ToList();
        if (dockerConnections.Count > 0)
        {
            this.ddlDockerRepositories = new Select(dockerConnections.Select(r => new Option(r.Repository ?? r.ConnectionName, r.ConnectionName)));

            this.ddlDockerRepositories.SelectedValue = this.ddlDockerRepositories.Items[0].Value;

            if (dockerConnections.Count > 1)
            {
                this.MainContent.Add(new SlimFormField("Docker Repository:", this.ddlDockerRepositories));
            }
            else
            {
                this.ddlDockerRepositories.Visible = false;
                this.MainContent.Add(new SlimFormField("Docker Repository:", this.ddlDockerRepositories, dockerConnections[0].Repository ?? dockerConnections[0].ConnectionName));
            }
        }
    }
}
