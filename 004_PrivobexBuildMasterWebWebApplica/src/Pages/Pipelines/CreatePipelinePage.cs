/*
 * Renders a modal that creates a pipeline in two steps. With no TemplateName argument it lists
 * templates whose links reload the page with a template method's name. With one, it finds a static
 * method on Templates by reflection and calls it to build a Pipeline. It then shows a form for
 * name, description, raft and optional placeholder scripts. GetTemplates chooses which templates
 * to offer from the application's target and sources configuration, unless ShowAll is set.
 * Creating the pipeline saves it through PipelineEditorPage, can write generated OtterScript for
 * script ids that don't exist yet, and closes the modal to the pipeline overview.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Extensions.PackageSources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

/// <summary>
/// The same page serves both steps; the query string arguments below decide which one runs on each
/// request.
/// </summary>
[ModalPage]
[CanonicalUrl("/pipelines/create")]
[Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
[PageTitle("Create New Pipeline")]
internal sealed class CreatePipelinePage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Optional; when it is the global application id, CreateChildControlsAsync forces CreateGlobal
    /// to true.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }
    /// <summary>
    /// When true the pipeline is saved under the global application id, and GetTemplates offers
    /// only the copy and blank entries.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public bool CreateGlobal { get; set; }
    /// <summary>
    /// Lists every template whatever the application's configuration; the "Show all..." button is
    /// hidden once this is set.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public bool ShowAll { get; set; }
    /// <summary>
    /// Name of a public method on Templates; null means the template-selection step is shown.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public string? TemplateName { get; set; }

    /// <summary>
    /// URL that opens the selection step with no application or template arguments.
    /// </summary>
    public static string BuildUrl() => BuildUrlBase<CreatePipelinePage>();
    /// <summary>
    /// Used by callers to open the page for an application, or to start a shared pipeline.
    /// </summary>
    public static string BuildUrl(Privobex.BuildMaster.ApplicationId applicationId, bool createGlobal) => BuildUrlBase<CreatePipelinePage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(CreateGlobal), createGlobal));
    /// <summary>
    /// Carries the current ApplicationId and CreateGlobal forward, so following a template link
    /// keeps the same application context.
    /// </summary>
    private string BuildUrl(bool? showAll = default, string? templateName = null) => BuildUrlBase<CreatePipelinePage>(
        Arg(nameof(ApplicationId), ApplicationId), 
        Arg(nameof(CreateGlobal), CreateGlobal),
        Arg(nameof(ShowAll), showAll),
        Arg(nameof(TemplateName), templateName)
    );

    /// <summary>
    /// Picks the step from TemplateName after settling CreateGlobal.
    /// </summary>
    protected override Task CreateChildControlsAsync()
    {
        // This must run before either step, because GetTemplates, the name validator and the save
        // all read CreateGlobal; a global ApplicationId with CreateGlobal false ends up true.
        CreateGlobal = CreateGlobal || ApplicationId.IsGlobal;
        if (CreateGlobal)
            this.Title = "Create Global (Shared) Pipeline";

        return this.TemplateName == null ? CreateChildControls_SelectTemplateAsync() : CreateChildControls_CreateTemplateAsync();
    }

    /// <summary>
    /// Template-selection step: an info box, the pick list from GetTemplates, and the buttons.
    /// </summary>
    private Task CreateChildControls_SelectTemplateAsync()
    {
        this.MainContent.Add(
            InfoBox.Info("A pipeline is used to model your existing build and deploy processes, and we've created a few templates to help you get started."),
            new PickList2(this.GetTemplates()),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BuildUrl(showAll: true), "Show all...") { Visible = !CreateGlobal && !ShowAll, Color = ButtonColor.CappedBlue, Solid = false }
                ),
                new CloseModalButtonLink()
            )
        );
        return Task.CompletedTask;
    }
    /// <summary>
    /// Matches the parameterless Pipeline-returning methods on Templates; used for CreateDelegate
    /// on reflected methods and for method-group conversion in GetTemplates.
    /// </summary>
    private delegate Pipeline CreatePipelineTemplate();
    /// <summary>
    /// Form step. It builds the template pipeline, works out the missing scripts, and either
    /// creates the pipeline at once or renders the form with a postback button bound to the local
    /// CreatePipeline.
    /// </summary>
    private async Task CreateChildControls_CreateTemplateAsync()
    {
        // GetMethod finds a public method by exact name, so an unknown TemplateName throws
        // ArgumentException instead of falling back.
        var method = typeof(Templates).GetMethod(this.TemplateName ?? nameof(Templates.NoTemplate)) ?? throw new ArgumentException("Unknown template: " + this.TemplateName, nameof(this.TemplateName));
        // The attribute supplies the form's template label and the default description.
        var desc = method.GetCustomAttribute<ExtendedDescriptionAttribute>() ?? throw new InvalidOperationException("Missing ExtendedDescriptionAttribute");

        var template = method.CreateDelegate<CreatePipelineTemplate>();
        var pipeline = template.Invoke();
        // Delegate equality compares target and method, so this is true only when the chosen
        // template is ProGetPackage, which turns on the package fields and repackage scripts.
        var isPackage = template == (CreatePipelineTemplate)Templates.ProGetPackage;

        // Collects script ids from every stage target whose OtterScript item does not exist in
        // this application; unparsable ids are skipped. The set drops duplicates, so MainBranch's
        // three Deploy stages yield at most {Build, Deploy}.
        var missingScripts = pipeline.Stages
            .SelectMany(s => s.Targets)
            .Select(t => (t, id: RaftItemId.TryParse(RaftItemType.OtterScript, this.ApplicationId, t.ScriptId)))
            .Where(a => a.id != null && !BuildMaster.Rafts.RaftItems.GetItem(a.id).Exists)
            .Select(a => a.t.ScriptId)
            .ToHashSet();

        // Every raft becomes an option whose value is the raft id as text; CreatePipeline parses
        // it back.
        var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));
        var txtName = new AhTextInput
        {
            Value = pipeline.Name,
            Required = true,
            ServerValidate = val =>
            {
                // A null value fails immediately as "required".
                if (val == null)
                    return new ValidationResults(false, "required");

                // Name syntax is checked first, so an existence lookup is only tried for a
                // well-formed name.
                var result = CommonNameValidator.Pipeline(val);
                if (!result.IsValid)
                    return result;

                // Global pipelines are looked up under a "global::" prefix, so the existence check
                // must use that prefixed name or a clash with an existing global pipeline would go
                // undetected. It looks in the raft that the pipeline is saved to.
                if (this.CreateGlobal)
                    val = "global::" + val;

                // Joins the selected raft value and the name with "::"; for raft value "1", name
                // "Release" and global creation this parses "1::global::Release".
                var newId = RaftItemId.TryParse(RaftItemType.Pipeline, this.ApplicationId, ddlRafts.SelectedValue + "::" + val);
                // A null parse result is reported as an invalid name instead of throwing.
                if (newId == null)
                    return new ValidationResults(false, "invalid pipeline name");
                // A name already in PipelineCache is rejected, so validation fails before an
                // existing pipeline could be overwritten.
                if (PipelineCache.GetPipeline(newId).Exists)
                    return new ValidationResults(false, val + " already exists");

                return Privobex.Web.ValidationResults.Valid;
            }
        };
        // None of the templates here set Description, so this starts as the template's long
        // description.
        var txtDescription = new AhTextArea
        {
            Value = pipeline.Description ?? desc.LongDescription,
            Rows = 5
        };

        // The label lists the missing ids, for example "Create missing scripts (Build, Deploy)";
        // it is checked by default.
        var chkCreateMissingScripts = new AhCheckboxInput("Create missing scripts (" + string.Join(", ", missingScripts) + ")") { Checked = true };

        var txtPackageSource = new AhTextInput();
        var txtPackageName = new AhTextInput();
        // Package source and name are required only for the ProGet template, whose Deploy and
        // Deploy-RC scripts embed them.
        if (isPackage)
        {
            txtPackageSource.Required = true;
            try
            {
                // Package sources for this application become autocomplete suggestions; the empty
                // catch below lets the form render without them if the lookup fails.
                txtPackageSource.AutoCompleteValues = await AhPackages.GetPackageSourcesAsync(new CredentialResolutionContext(ApplicationId), this.Context.CancellationToken).Select(p => p.SourceId.ToString()).ToListAsync(this.Context.CancellationToken);
            }
            catch { }
            txtPackageName.Required = true;
        }

        // Creates at once, with no form, when nothing needs input: no missing scripts, first
        // request, one raft, and a default name that passes validation (a ValidationResults cast
        // to bool). Postbacks skip this so the button handler runs; NoTemplate never qualifies,
        // because its null name fails as "required".
        if (missingScripts.Count == 0 && !this.IsPostBack && ddlRafts.Items.Count == 1 && (bool)txtName.ServerValidate!(pipeline.Name))
        {
            CreatePipeline();
            return;
        }

        this.MainContent.Add(
            new SlimFormField("Template:", desc.ShortDescription),
            new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal },
            new SlimFormField("Pipeline Name:", txtName),
            new SlimFormField("Description:", txtDescription)
        );
        // The scripts option appears only when something is missing; the package fields inside
        // Hideable show only while the checkbox is checked.
        if (missingScripts.Count > 0)
        {
            this.MainContent.Add(new SlimFormField("Scripts:", chkCreateMissingScripts) { HelpText = "This will generate placeholder scripts for the pipeline to use. You can modify or delete them as needed" });
            if (isPackage)
                this.MainContent.Add(new Hideable(
                    new Div(new SlimFormField("Package source:", txtPackageSource), new SlimFormField("Package name:", txtPackageName))
                    ) { Hideable.ShowIfChecked(chkCreateMissingScripts) });
        }

        // The button posts back and runs CreatePipeline with the posted values.
        this.MainContent.Add(new ActionButtonContainer(new PostBackButtonLink("Create Pipeline", CreatePipeline), new CloseModalButtonLink()));

        // Copies the form values into the template pipeline, saves it, optionally writes
        // placeholder scripts, and closes the modal.
        void CreatePipeline()
        {
            pipeline.Name = txtName.Value;
            pipeline.Description = txtDescription.Value;
            // A non-numeric raft value falls back to the default raft's id.
            var raftId = AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id;
            // Uses the global application id when CreateGlobal is set, otherwise the page's
            // application.
            var id = new RaftItemId(new RaftId(raftId), this.CreateGlobal ? Privobex.BuildMaster.ApplicationId.Global : this.ApplicationId, RaftItemType.Pipeline, pipeline.Name);
            // Saved as the editor's working pipeline for this raft item id.
            PipelineEditorPage.SaveWorkingPipeline(id, pipeline);

            if (chkCreateMissingScripts.Checked)
            {
                // Scripts are written under the pipeline's own application id, so a global
                // pipeline gets global scripts.
                foreach (var missingScript in missingScripts)
                    BuildMaster.Rafts.RaftItems.WriteItem(RaftItemType.OtterScript, id.ApplicationId, missingScript, GenerateScript(missingScript));
            }

            // The modal closes to the overview of the new pipeline.
            this.CloseModalWindow(PipelineOverviewPage.BuildUrl(id, this.ApplicationId));
        }

        // Every generated script starts with a log line; the body is chosen by script name. Names
        // with no case here, such as "Tag" or "BuildDockerImage", get only the log line.
        string GenerateScript(string scriptName)
        {
            using var sw = new StringWriter();
            var writer = new ScriptWriter(sw);
            new LogStatement(LogLevel.Information, $"This script was auto-generated on {DateTime.Now}; you may visit the Scripts page to modify it.").Write(writer);
            if (scriptName == "Import")
                WritedImportArtifacts(writer);
            else if (scriptName == "Build")
                WriteBuild(writer);
            else if (scriptName == "Deploy")
            {
                // In the package template, Deploy promotes the rc build to a stable version.
                if (isPackage)
                    WriteDeployPackageCi(writer, txtPackageSource.Value, txtPackageName.Value, "rc");
                else
                    WriteDeploy(writer);
            }
            else if (scriptName == "Deploy-RC")
                WriteDeployPackageCi(writer, txtPackageSource.Value, txtPackageName.Value, "ci", "rc");
            else if (scriptName == "Create-Pull-Request")
                WriteCreatePullRequest(writer, this.ApplicationId);
            return sw.ToString();
        }

        // One placeholder block describing the CI server's import-artifacts step.
        static void WritedImportArtifacts(ScriptWriter writer) => WriteStatement(writer, "Import Artifacts", "Run the import artifacts operation for the CI server you're connected to");
        // Four empty placeholder blocks laid out as a build sequence.
        static void WriteBuild(ScriptWriter writer)
        {
            WriteStatement(writer, "Get Source", "Fetch code changes from your source control system in order to build and run tests against them.");
            WriteStatement(writer, "Compile Project", "Run a familiar build tool such as MSBuild, Maven, make, etc., pull packages & libraries, lint your code, and/or set version numbers.");
            WriteStatement(writer, "Run Tests", "Execute unit tests, static analysis tools, or capture reports.");
            WriteStatement(writer, "Capture Artifact", "Create a build artifact from the build output once all tests pass.");
        }
        // Four empty placeholder blocks laid out as a deployment sequence.
        static void WriteDeploy(ScriptWriter writer)
        {
            WriteStatement(writer, "Stop Services", "Ensure that existing services, websites, containers, or clusters are stopped before deployment.");
            WriteStatement(writer, "Deploy Artifact", "Deploy the captured artifact from the build plan to a target directory, server, container, cloud service, etc.");
            WriteStatement(writer, "Deploy Configuration Files", "Deploy application configuration files that pertain to the target server, stage, or environment.");
            WriteStatement(writer, "Start Services", "Start the services that were stopped at the beginning of this deployment plan.");
        }
        // Writes one ProGet::Repackage action. With ver "ci" and newVer "rc", Version is
        // "$ReleaseNumber-ci.$BuildNumber" and NewVersion "$ReleaseNumber-rc.$BuildNumber"; with
        // newVer null, NewVersion is plain "$ReleaseNumber".
        static void WriteDeployPackageCi(ScriptWriter writer, string? source, string? package, string ver, string? newVer = null)
        {
            if (newVer != null)
                newVer = "-" + newVer + ".$BuildNumber";
            var actionStatement = new ActionStatement("ProGet::Repackage", new Dictionary<string, string>
            {
                ["PackageSource"] = source!,
                ["Name"] = package!,
                ["Version"] = "$ReleaseNumber-" + ver + ".$BuildNumber",
                ["NewVersion"] = "$ReleaseNumber" + newVer
            });
            var statementBlock = new ScopedStatementBlock(new Statement[] { actionStatement });
            statementBlock.Write(writer);
        }
        // The target branch defaults to "master". For non-global applications the first Git
        // connection's cached default branch replaces it, and any exception keeps "master".
        static void WriteCreatePullRequest(ScriptWriter writer, Privobex.BuildMaster.ApplicationId applicationId)
        {
            var targetBranch = "master";
            if (!applicationId.IsGlobal)
            {
                try
                {
                    var gitConnection = GitConnection.GetConnections(applicationId)?.FirstOrDefault();
                    targetBranch = gitConnection?.AhCache.DefaultBranch ?? targetBranch;
                }
                catch { }
            }

            // The title and source branch are the $PullRequestTitle and $Branch variables;
            // FeatureBranch declares PullRequestTitle as a required execution parameter.
            var actionStatement = new ActionStatement("Git::Create-PullRequest", new Dictionary<string, string>
            {
                ["Title"] = "$PullRequestTitle",
                ["Source"] = "$Branch",
                ["Target"] = targetBranch
            });
            ScopedStatementBlock statementBlock = new ScopedStatementBlock(new Statement[] { actionStatement });
            statementBlock.Write(writer);
        }
        // Writes an empty scoped block whose description is the title and the explanation on
        // separate lines, as a placeholder to fill in later.
        static void WriteStatement(ScriptWriter writer, string title, string description)
        {
            var statement = new AnonymousBlockStatement(new ScopedStatementBlock(Array.Empty<Statement>())) { Description = title + Environment.NewLine + description };
            statement.Write(writer);
        }
    }

    /// <summary>
    /// Yields pick-list entries lazily. Global or shared creation skips the application-specific
    /// block, leaving only copy and blank.
    /// </summary>
    private IEnumerable<PickListItem2> GetTemplates()
    {
        if (!this.ApplicationId.IsGlobal && !this.CreateGlobal)
        {
            var app = ApplicationCache.GetApplication(this.ApplicationId);
            // A missing application leaves both flags false, because the null-conditional
            // comparisons yield false.
            var isImport = app?.ApplicationConfiguration.Target == ApplicationTarget.Imported;
            var isDocker = app?.ApplicationConfiguration.Target?.HasFlag(ApplicationTarget.AnyDocker) == true;

            if (this.ShowAll || isImport)
                yield return GetTemplate(Templates.ProGetPackage);

            if (this.ShowAll || isDocker)
                yield return GetTemplate(Templates.DockerImage);

            // Branch templates appear for non-imported, non-Docker applications whose sources
            // include a Git repository; a null app gives null != true, which hides them.
            if (this.ShowAll || !(isImport || isDocker || app?.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository) != true))
            {
                yield return GetTemplate(Templates.MainBranch);
                yield return GetTemplate(Templates.HotfixBranch);
                yield return GetTemplate(Templates.FeatureBranch);
                yield return GetTemplate(Templates.DevelopBranch);
            }

            // Import & Deploy Artifacts is offered when the application's sources include
            // continuous integration.
            if (this.ShowAll || app?.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.ContinuousIntegration) == true)
                yield return GetTemplate(Templates.ImportArtifacts);
        }

        // Copying is always offered and links to CopyPipelinePage instead of this page.
        yield return new PickListItem2(CopyPipelinePage.BuildUrl(this.ApplicationId, this.CreateGlobal), "Copy Existing Pipeline", "Create a copy of an existing pipeline with a new name.");
        yield return GetTemplate(Templates.NoTemplate);
    }
    /// <summary>
    /// Uses the delegate's method name as TemplateName, so the link names exactly the method that
    /// the form step looks up; a template without ExtendedDescription throws.
    /// </summary>
    private PickListItem2 GetTemplate(CreatePipelineTemplate template)
    {
        var mi = template.GetMethodInfo();
        var desc = mi.GetCustomAttribute<Privobex.Documentation.ExtendedDescriptionAttribute>() ?? throw new InvalidOperationException();
        var name = mi.Name;
        return new PickListItem2(this.BuildUrl(templateName: name), desc.ShortDescription, desc.LongDescription);
    }

    /// <summary>
    /// Each public method returns a new Pipeline; its name is the TemplateName value, and its
    /// ExtendedDescription gives the pick-list title and text.
    /// </summary>
    public static class Templates
    {
        [ExtendedDescription("ProGet Package Pipeline", "Builds a pre-release package (such NuGet, PyPI, or npm), publishes it to a ProGet feed, and later Repackages/Promotes into a stable package.")]
        public static Pipeline ProGetPackage()
        {
            // All three stages run on localhost; the script ids Build, Deploy-RC and Deploy select
            // the generated repackage scripts.
            var pipeline = newPipeline("Release",
                newStage("Build", "Build", "localhost"),  // uses local agent
                newStage("RC", "Deploy-RC", "localhost"),  // uses local agent
                newStage("Release", "Deploy", "localhost")    // uses local agent
            );
            pipeline.EventListeners.Add(new DeployReleaseEventListener() { Event = PipelineEvent.PipelineComplete });
            pipeline.EventListeners.Add(new CreateReleaseEventListener() { Event = PipelineEvent.PipelineComplete });

            return pipeline;
        }
        /// <summary>
        /// Models release branch
        /// </summary>
        [ExtendedDescription("Main/Release Branch", "Builds an application from a main or release branch, deploys it to an Integration stage, then a Test, and finally a Production stage.")]
        public static Pipeline MainBranch()
        {
            // Build runs on localhost; the three Deploy stages target all active servers in each
            // stage's environment.
            var pipeline = newPipeline("Release",
                newStage("Build", "Build", "localhost"),  // uses local agent
                newStage("Integration", "Deploy"),
                newStage("Testing", "Deploy"),
                newStage("Production", "Deploy")
            );
            // On completion, the Git tag and release-deploy listeners both fire.
            pipeline.EventListeners.Add(new GitTagEventListener() { Event = PipelineEvent.PipelineComplete });
            pipeline.EventListeners.Add(new DeployReleaseEventListener() { Event = PipelineEvent.PipelineComplete });

            return pipeline;
        }

        /// <summary>
        /// Models hotfix branches.
        /// </summary>
        [ExtendedDescription("Hotfix Branch", "Builds an application from a hotfix branch, then provides options to deploy to Integration, Testing, or Production stages.")]
        public static Pipeline HotfixBranch()
        {
            // Hotfix has no Testing stage between Integration and Production.
            var pipeline = newPipeline("Hotfix",
                newStage("Build", "Build", "localhost"),  // uses local agent
                newStage("Integration", "Deploy"),
                newStage("Production", "Deploy")
            );

            // Turning off sequence enforcement lets Production follow Build directly; the approval
            // below is then its gate.
            pipeline.EnforceStageSequence = false;
            pipeline.EventListeners.Add(new GitTagEventListener() { Event = PipelineEvent.PipelineComplete });
            // Last() is the Production stage, given the stage order above.
            pipeline.Stages.Last().Gate.UserApprovals.Add(new UserApproval() { Name = "Administrator", Description = "Approved for Production" });
            // The release is marked deployed when Production succeeds, not when the pipeline
            // completes.
            pipeline.EventListeners.Add(new DeployReleaseEventListener()
            {
                Event = PipelineEvent.StageDeploySuccess,
                PipelineStageNames = ["Production"]
            });

            return pipeline;
        }

        /// <summary>
        /// Models feature branches.
        /// </summary>
        [ExtendedDescription("Feature Branch", "Builds an application from a Git feature branch, deploys it to an Integration stage, and later creates a pull request and rejects the build to prevent further deployment.")]
        public static Pipeline FeatureBranch()
        {
            // Integration deploys to $TargetServer, which the TargetServer template variable below
            // supplies at run time.
            var pipeline = newPipeline("Feature",
                newStage("Build", "Build", "localhost"),  // uses local agent
                newStage("Integration", "Deploy", "$TargetServer"),
                newStage("Pull Request", "Create-Pull-Request", "localhost")  // uses local agent
            );

            // On completion the build is rejected with a comment, so a feature build can't be
            // deployed further.
            pipeline.EventListeners.Add(new DeployReleaseEventListener
            {
                Event = PipelineEvent.PipelineComplete,
                Reject = true,
                Comments = "Submitted for pull request"
            });

            // A required server picker, asked for only when running the Integration stage.
            pipeline.TemplateVariables.Add(new()
            {
                Name = "TargetServer",
                Description = "Server to execute the Deploy script against",
                Required = true,
                Type = new ServerListVariableSource(),
                Usage = TemplateVariableUsage.ExecutionParameter,
                PipelineStageNames = ["Integration"]
            });
            // A required text value for the Pull Request stage, used by the generated
            // Create-Pull-Request script.
            pipeline.TemplateVariables.Add(new()
            {
                Name = "PullRequestTitle",
                Type = VariableTemplateType.Text,
                Description = "Title of the Pull Request to create",
                Required = true,
                Usage = TemplateVariableUsage.ExecutionParameter,
                PipelineStageNames = ["Pull Request"]
            });

            return pipeline;
        }

        /// <summary>
        /// Models development branches.
        /// </summary>
        [ExtendedDescription("Develop Branch", "Builds from a development branch, deploys to an Integration environment, and later rejects the build to prevent further deployment.")]
        public static Pipeline DevelopBranch()
        {
            // Two stages; on completion the build is rejected, so it goes no further.
            var pipeline = newPipeline("Develop",
                newStage("Build", "Build", "localhost"),  // uses local agent
                newStage("Integration", "Deploy")
            );
            pipeline.EventListeners.Add(new DeployReleaseEventListener()
            {
                Event = PipelineEvent.PipelineComplete,
                Reject = true
            });

            return pipeline;
        }

        /// <summary>
        /// Picks up artifacts from a CI server.
        /// </summary>
        [ExtendedDescription("Import & Deploy Artifacts", "Imports artifacts from a CI server, and later deploys them to an Integration stage, then a Test, and finally a Production stage.")]
        public static Pipeline ImportArtifacts()
        {
            // The first stage imports artifacts on localhost in place of a build.
            var pipeline = newPipeline("Release",
                newStage("Import", "Import", "localhost"),  // uses local agent
                newStage("Integration", "Deploy"),
                newStage("Testing", "Deploy"),
                newStage("Production", "Deploy")
            );
            pipeline.EventListeners.Add(new DeployReleaseEventListener() { Event = PipelineEvent.PipelineComplete });

            return pipeline;
        }

        /// <summary>
        /// Blank template.
        /// </summary>
        [ExtendedDescription("Blank Pipeline", "Just creates a blank pipeline where that can add stages, approvals, etc., to as you need.")]
        public static Pipeline NoTemplate()
        {
            // No name and no stages: the name field starts empty and no scripts are ever missing.
            return new Pipeline()
            {
                EnforceStageSequence = true,
                EventListeners = new List<PipelineEventListener>
                {
                    new DeployReleaseEventListener() { Event = PipelineEvent.PipelineComplete },
                    new CreateReleaseEventListener() { Event = PipelineEvent.PipelineComplete }
                }
            };
        }
        [ExtendedDescription("Docker Image Pipeline", "Builds a Docker Image, publishes it to a ProGet Docker registry, Repackages the image, and deploys it to a Docker host.")]
        public static Pipeline DockerImage()
        {
            // No stage names a server, so every target runs on all active servers in its
            // environment.
            var pipeline = newPipeline("Release",
                newStage("Build", "Build"),
                newStage("Containerize", "BuildDockerImage"),
                newStage("Integration", "Deploy"),
                newStage("Testing", "Deploy"),
                newStage("Production", TargetExecutionMode.Parallel, newTarget("Tag"), newTarget("Deploy"))
            );
            pipeline.EventListeners.Add(new DeployReleaseEventListener() { Event = PipelineEvent.PipelineComplete });
            pipeline.EventListeners.Add(new CreateReleaseEventListener() { Event = PipelineEvent.PipelineComplete });

            return pipeline;
        }

        /// <summary>
        /// A target bound to all active servers in the stage's environment.
        /// </summary>
        private static PipelineStageTarget newTarget(string scriptId)
        {
            return new PipelineStageTarget()
            {
                ScriptId = scriptId,
                DefaultServerContext = DefaultTargetServerContext.AllActiveServersInEnvironment
            };
        }

        /// <summary>
        /// A target bound to one named server.
        /// </summary>
        private static PipelineStageTarget newTarget(string scriptId, string serverName)
        {
            return new PipelineStageTarget()
            {
                ScriptId = scriptId,
                ServerNames = [serverName],
                DefaultServerContext = DefaultTargetServerContext.SpecificServersByName
            };
        }

        /// <summary>
        /// A single-target stage pinned to the named server.
        /// </summary>
        private static PipelineStage newStage(string stageName, string scriptId, string serverName)
        {
            return new PipelineStage
            {
                Name = stageName,
                Targets = [newTarget(scriptId, serverName)]
            };
        }

        /// <summary>
        /// A single-target stage using the environment's active servers.
        /// </summary>
        private static PipelineStage newStage(string stageName, string scriptId)
        {
            return new PipelineStage
            {
                Name = stageName,
                Targets = [newTarget(scriptId: scriptId)]
            };
        }

        /// <summary>
        /// A stage with the given targets and execution mode.
        /// </summary>
        private static PipelineStage newStage(string stageName, TargetExecutionMode executionMode, params PipelineStageTarget[] targets)
        {
            return new PipelineStage
            {
                Name = stageName,
                Targets = [.. targets],
                TargetExecutionMode = executionMode
            };
        }

        /// <summary>
        /// A named pipeline holding the stages in the order given.
        /// </summary>
        private static Pipeline newPipeline(string name, params PipelineStage[] stages)
        {
            return new Pipeline
            {
                Name = name,
                Stages = [.. stages]
            };
        }
    }
}
