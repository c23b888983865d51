/*
 * Builds the onboarding guidance that BuildMaster pages show for an application still being set
 * up. CalculateStage reads the application's configuration, recent builds and executions, raft
 * items, releases, credentials and servers, and returns the first ApplicationSetupStage not yet
 * met. GetNextStep turns that stage into one OnboardingInfoBox made by a step helper.
 * CreateOnboardingControls is the public entry point: it returns an empty control for a global or
 * already completed application, and otherwise uses a page-specific overload found by reflection,
 * falling back to the single next step. Skip and Continue buttons write flags into the latest
 * build's configuration, then redirect to the same URL so a new request recalculates the stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.Extensibility.Azure;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Azure;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.Extensions.Credentials;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Web.WebApplication.Onboarding;

/// <summary>
/// Holds one application's model and the page being rendered. The Git connection, the CI connection
/// and the stage are each computed at most once per instance through Lazy fields, so a change saved
/// during a request is not seen by this instance.
/// </summary>
internal sealed class OnboardingUtil
{
    /// <summary>
    /// Setup milestones in the order an application reaches them. The overview overload ticks
    /// checklist entries by comparing stages with &gt;, so the declaration order is the progress
    /// order; inserting or moving a member changes which entries count as done. Complete means no
    /// step is left.
    /// </summary>
    private enum ApplicationSetupStage
    {
        /// <summary>
        /// Returned only for package-pattern Git applications when no ProGet service credential
        /// exists at all.
        /// </summary>
        NoProGet,
        NoBuildScript,
        NoBuilds,
        NoSuccessfulBuilds,
        NoImports,
        NoSuccessfulImports,
        NoArtifactInspection,
        NoConfigFiles,
        NoServers,
        NoDockerfile,
        NoBuildPackages,
        NoSuccessfulBuildPackages,
        NoDockerRun,
        NoDeployScripts,
        NoDeploys,
        NoSuccessfulDeploys,
        NoPipelines,
        NoReleases,
        Complete
    }

    /// <summary>
    /// Info box for one onboarding step. It holds two alternative hint paragraphs: action text, for
    /// when the user is already on the page where the step is done, and guidance text, which tells
    /// them how to get there.
    /// </summary>
    internal sealed class OnboardingInfoBox : CuteInfoBox
    {
        public bool ShowGuidanceInsteadOfActionText
        {
            get { return this.ctlAction.Visible; }
            // Makes the two containers mutually exclusive. Each inner paragraph keeps the
            // visibility set in the constructor, so a paragraph hidden there (completed step or
            // empty text) stays hidden whichever container is shown.
            set
            {
                this.ctlAction.Visible = !value;
                this.ctlGuidance.Visible = value;
            }
        }

        public string ActionText
        {
            get { return this.ctlActionHtml.Text; }
            set { this.ctlActionHtml.Text = value; }
        }

        public string GuidanceText
        {
            get { return this.ctlGuidanceHtml.Text; }
            set { this.ctlGuidanceHtml.Text = value; }
        }

        private readonly SimplePageControl ctlAction = new();
        /// <summary>
        /// Starts with the action container visible and guidance hidden; GetNextStep sets the real
        /// choice after construction through ShowGuidanceInsteadOfActionText.
        /// </summary>
        private readonly SimplePageControl ctlGuidance = new() { Visible = false };
        private readonly LiteralHtml ctlActionHtml = new();
        private readonly LiteralHtml ctlGuidanceHtml = new();
        /// <summary>
        /// When complete is true, the box uses Information styling and a ticked heading, and only
        /// the heading is visible: the body, both hint paragraphs and the image are hidden or left
        /// out. Otherwise it uses Warning styling with an unticked heading. For example,
        /// Create_Build passes a null actionText, so its action paragraph is never visible and only
        /// guidance can appear.
        /// </summary>
        public OnboardingInfoBox(bool complete, string headingText, string bodyText, string? actionText = null, string? guidanceText = null, string? imageName = null)
        {
            // The text controls receive their content before they are wrapped in spans, so the
            // ActionText and GuidanceText properties work on the same controls that are rendered.
            this.ctlActionHtml = actionText;
            this.ctlGuidanceHtml = guidanceText;
            this.ctlAction.Controls.Add(
                new P(new Span(this.ctlActionHtml) { Class = "todo action" }) { Visible = !complete && !string.IsNullOrEmpty(actionText) }
            );
            this.ctlGuidance.Controls.Add(
                new P(new Span(this.ctlGuidanceHtml) { Class = "todo nextstep" }) { Visible = !complete && !string.IsNullOrEmpty(guidanceText) }
            );

            // The box type and the checkbox glyph both follow the complete flag, so finished and
            // open steps differ in colour as well as in the tick.
            this.BoxType = complete ? InfoBoxType.Information : InfoBoxType.Warning;
            this.Controls.Add(
                new H2(new Span(complete ? "☑\uFE0E " : "☐\uFE0E ") { Style = "font-family: \"Segoe UI Symbol\";" }, headingText),
                new P(bodyText) { Visible = !complete },
                this.ctlAction,
                this.ctlGuidance
            );

            // The onboarding class is appended to any class the base box already has, not assigned
            // in its place.
            this.Class += " onboarding";
            // The illustration is added only for open steps that name an image; the extra
            // with-otters class lets the layout allow for it.
            if (!complete && !string.IsNullOrEmpty(imageName))
            {
                this.Controls.Add(new Img("/resources/images/otters/" + imageName));
                this.Class += " with-otters";
            }
        }
    }

    internal sealed class OnboardingModalInfoBox: InfoBox
    {
        /// <summary>
        /// Warning-styled box whose only content is the given instructions, shown as a heading.
        /// </summary>
        public OnboardingModalInfoBox(string instructions)
        {
            this.Controls.Add(new H2(instructions));
            this.BoxType = InfoBoxType.Warning;
        }
    }

    /// <summary>
    /// Null for global applications. CreateOnboardingControls returns early on null, while
    /// CalculateStage and most step helpers read the model without null checks, so those helpers
    /// must only be reached when a model exists.
    /// </summary>
    private readonly ApplicationModel model;
    private readonly BuildMasterSimplePage page;

    /// <summary>
    /// Connection made from the application's first Git resource. It is null when there is no such
    /// resource or no model, and it supplies only the service name in the Create Build Script text.
    /// </summary>
    private readonly Lazy<Git.GitConnection?> gitLazy;
    private Git.GitConnection? git => gitLazy.Value;

    /// <summary>
    /// Connection made from the first CI resource, in the same way as the Git one. Only
    /// Import_Build_Artifacts reads it, to name the CI service.
    /// </summary>
    private readonly Lazy<CIServerConnection?> ciLazy;
    private CIServerConnection? ci => ciLazy.Value;

    /// <summary>
    /// Computed on first access and then fixed, so GetNextStep and the overview overload agree on
    /// one stage even though CalculateStage may run several database queries.
    /// </summary>
    private readonly Lazy<ApplicationSetupStage> stageLazy;
    private ApplicationSetupStage stage => stageLazy.Value;



    /// <summary>
    /// A global application ID produces a null model, which makes CreateOnboardingControls and
    /// CreateOnboardingControlsOrDefault return an empty control.
    /// </summary>
    public OnboardingUtil(BuildMasterSimplePage pageinContext, ApplicationId applicationId)
        : this(pageinContext, applicationId.IsGlobal ? null : new ApplicationModel(applicationId, null!)) { }

    /// <summary>
    /// Only the delegates are set up here; no Git, CI or stage work happens until the matching
    /// property is first read.
    /// </summary>
    public OnboardingUtil(BuildMasterSimplePage pageinContext, ApplicationModel? model)
    {
        this.page = pageinContext;
        this.model = model;
        this.gitLazy = new(() =>
        {
            var gitResource = this.model?.GitResources.FirstOrDefault();
            return gitResource == null ? null : new Git.GitConnection(gitResource);
        });
        this.ciLazy = new(() =>
        {
            var ciResource = this.model?.CIResources.FirstOrDefault();
            return ciResource == null ? null : new CIServerConnection(ciResource);
        });
        // CalculateStage is passed as a method group, so it runs only when stage is first read,
        // and at most once.
        this.stageLazy = new(this.CalculateStage);
    }

    /// <summary>
    /// Picks an application for a page that may not belong to one. A page secured by an application
    /// uses that ID, a shim page has its ID cast to ApplicationId, and any other page falls back to
    /// the first draft application in ApplicationCache. Returns null when none of these applies, so
    /// callers must handle a missing util.
    /// </summary>
    public static OnboardingUtil? TryCreateForNonApplicationPage(BuildMasterSimplePage pageinContext)
    {
        if (pageinContext is ISecuredByApplication secured)
        {
            return new OnboardingUtil(pageinContext, secured.ApplicationId);
        }
        else if (pageinContext is ISecuredByApplicationShim shim)
        {
            return new OnboardingUtil(pageinContext, (ApplicationId)shim.ApplicationId);
        }
        else
        {
            // FirstOrDefault follows the order the cache returns, so when there are several draft
            // applications, the first one listed is the one guided.
            var application = ApplicationCache.GetApplications(true)
                .FirstOrDefault(a => a.IsDraft);
            if (application != null)
            {
                return new OnboardingUtil(pageinContext, application.Application_Id);
            }
        }

        return null;
    }
    /// <summary>
    /// Has no action or guidance text, so the modal button is the only call to action. A completed
    /// step leaves the button out.
    /// </summary>
    private OnboardingInfoBox Connect_To_ProGet(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Connect to ProGet",
                   $"This application pattern uses a connection to ProGet to make it easier to work with packages. You can connect to ProGet by navigating to \"Admin > ProGet \", or with the button below.",
                   imageName: "connect-proget.svg"
               );

        if (!completed)
        {
            info.Controls.Add(
                new ButtonLink(EditProGetConnectionPage.BuildUrl(), "Connect to ProGet").ToModalLink());
        }

        return info;
    }

    /// <summary>
    /// Replaces the separate script, pipeline and release steps with one modal that configures the
    /// whole NuGet pattern. It reads model.Application, so a model with its application loaded is
    /// required.
    /// </summary>
    private OnboardingInfoBox Configure_NuGet_Pattern(bool completed = false)
    {
        var info = new OnboardingInfoBox(
            completed,
            "Complete NuGet Package Configuration",
            $"Before using your application to build and deploy your NuGet package, you'll need to create a Build Script, Pipeline, and Release. The button below will guide you through the steps.",
            imageName: "nuget-hold.svg"
        );

        if (!completed)
        {
            info.Controls.Add(
                new ButtonLink(ConfigureNuGetPackagePattern.BuildUrl(new ApplicationId(this.model.Application.Application_Id)), "Complete Initial Configuration").ToModalLink());
        }

        return info;
    }
    /// <summary>
    /// Names the connected Git service when a Git resource exists and falls back to the word Git
    /// otherwise. Applications with the WebHook source flag get an extra note about the other
    /// scripts created with them.
    /// </summary>
    private OnboardingInfoBox Create_Build_Script(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create Build Script",
                   $"Now that you've connected your application to {git?.Service?.ServiceName ?? "Git"}, let's create a Build Script that will get your code, build it, and create artifacts for deployment.",
                   actionText: "click the \"Add Script\" button",
                   guidanceText: "navigate to Settings > Scripts to create a script",
                   imageName: "create-build-script.svg"
               );
        if (this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.WebHook))
        {
            info.Controls.Add(new P("Note: there are some other scripts that were created with the application; we'll use those later."));
        }
        return info;
    }
    /// <summary>
    /// Chosen for the NoDockerfile stage. GetNextStep shows the action text instead of the guidance
    /// on the Dockerfiles list page.
    /// </summary>
    private OnboardingInfoBox Create_Dockerfile(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create Dockerfile",
                   $"Now that you've successfully built your application and inspected its artifact, let's create a Dockerfile to containerize your application.",
                   actionText: "click the \"Create a Dockerfile\" button",
                   guidanceText: "navigate to Docker > Dockerfiles to create a Dockerfile",
                   imageName: "install-docker.svg"
               );

        return info;
    }
    /// <summary>
    /// Chosen for the NoDockerRun stage. CalculateStage moves past it once a configuration file
    /// whose path text is DockerRun exists.
    /// </summary>
    private OnboardingInfoBox Create_DockerRun(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create Docker Run Configs",
                   $"Now that you've successfully built your application's image, let's create a Docker Run Config to deploy your image to a Docker Host.",
                   actionText: "click the \"Create Docker Run Config\" button",
                   guidanceText: "navigate to Docker > Docker Run Configs",
                   imageName: "install-docker.svg"
               );

        return info;
    }
    /// <summary>
    /// Has no action text, because a build is created from the navigation menu rather than from a
    /// button on one page.
    /// </summary>
    private OnboardingInfoBox Create_Build(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create a Build",
                   $"To run your Build Script, you'll need to create a new build. There are a few ways to do that, but the easiest is to use the navigation menu above.",
                   actionText: null,
                   guidanceText: "click \"Builds > Create New Build\"",
                   imageName: "create-build.svg"
               );

        return info;
    }
    /// <summary>
    /// Shown for NoSuccessfulBuilds, which means a build was attempted but every recorded attempt
    /// has status E.
    /// </summary>
    private OnboardingInfoBox Fix_Build(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Fix Broken Build",
                   "It looks like there was an error running the build script. After inspecting the build logs, you can resolve this by adjusting the script or your source code. You can also try to Edit as OtterScript to get more advanced scripting options.",
                   actionText: null,
                   guidanceText: "fix the script (Settings > Scripts), then try again (Builds > Create New Build)",
                   imageName: "no-good.svg"
               );
        return info;
    }
    /// <summary>
    /// The build number comes from the first entry of Recent5ActiveBuilds. With no builds, the
    /// guidance ends in a bare # because the null-conditional gives an empty string.
    /// </summary>
    private OnboardingInfoBox Create_BuildPackage(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   completed,
                   "Build Your Image",
                   $"To build your image, you'll need to package your previous build using the BuildDockerImage script. Later, we'll put this in a pipeline.",
                   actionText: "click the \"Build Image\" button",
                   guidanceText: "navigate to Builds > View Builds > #" + latest?.Build_Number,
                   imageName: "create-build.svg"
               );

        return info;
    }
    /// <summary>
    /// Points back to the latest build's Build Image action, so the user retries on the same build
    /// after fixing the script or Dockerfile.
    /// </summary>
    private OnboardingInfoBox Fix_BuildPackage(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   completed,
                   "Fix Broken Build Image",
                   "It looks like there was an error running the BuildDockerImage script. After inspecting the build logs, you can resolve this by adjusting the script, the Dockerfile, the server you're targeting, or other server settings. You can also try to Edit as OtterScript to get more advanced scripting options.",
                   actionText: null,
                   guidanceText: $"fix the script (Settings > Scripts) or Dockerfile (Docker > Dockerfiles), then try again (Build #{latest?.Build_Number} > Build Image)",
                   imageName: "no-good.svg"
               );
        return info;
    }
    /// <summary>
    /// Uses the CI service name in two places and falls back to CI when the application has no CI
    /// resource.
    /// </summary>
    private OnboardingInfoBox Import_Build_Artifacts(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Import Build Artifacts",
                   $"Now that you've connected your application to {ci?.Service.ServiceName ?? "CI"}, " +
                   $"let's select a {ci?.Service.ServiceName ?? "CI"} build, and import those artifacts. " +
                   $"There are a few ways to do that, but the easiest is to use the navigation menu above.",
                   actionText: null,
                   guidanceText: "click on \"Builds > Import Build\"",
                   imageName: "create-build-script.svg"
               );

        return info;
    }
    private OnboardingInfoBox Fix_Import(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Fix Broken Import",
                   "It looks like there was an error importing the artifacts. The import logs will give some more details, but this is usually related to connection issues like permissions, or configuration of your project on the CI server. ",
                   actionText: null,
                   guidanceText: "review connections (Settings > All Settings > Connections), then try again (Builds > Import Build)",
                   imageName: "no-good.svg"
               );
        // The help link is added after the hint paragraphs and does not depend on the completed
        // flag, so it is shown whether or not the step is complete.
        info.Controls.Add("If you're stuck, check out the ", PrivobexDotComLinks.HelpatPrivobex("Help at Privobex.com"), " and contact us; we'd love to help and improve this guidance message.");
        return info;
    }
    /// <summary>
    /// Always built as an open step. When showButton is true, meaning the user is on an artifacts
    /// page, a postback button sets ArtifactsInspected on the latest build and saves that build's
    /// configuration. CalculateStage then treats any recent build carrying the flag as past
    /// inspection.
    /// </summary>
    private OnboardingInfoBox Inspect_Artifacts(bool showButton)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   false,
                   "Inspect Build Artifacts",
                   "Now that you have a successful build, let's make sure the captured artifacts are what you'd like to deploy. The files captured here are controlled by the Build script, under \"Settings > Scripts\". If there are too many files (and you want a subdirectory), then change the \"Capture artifacts from\" to be a subdirectory.",
                   actionText: "review files, then click the button below",
                   guidanceText: $"navigate to Builds > #{latest?.Build_Number} > Artifacts",
                   imageName: "drift.svg"
               );

        if (showButton)
        {
            info.Controls.Add(new ActionButtonContainer(new PostBackButtonLink(
                "Artifacts look Good, Continue to Next Step »",
                () =>
                {
                    // With no build, there is nowhere to store the flag, yet the redirect still
                    // happens, so the same step is shown again.
                    if (latest != null)
                    {
                        latest.BuildConfiguration.ArtifactsInspected = true;
                        // The whole build configuration is serialized and written back, so other
                        // flags on the same object, such as SkippedAddConfig, are saved along with
                        // it.
                        DB.Builds_SetBuildConfig(
                            latest.Build_Id,
                            Persistence.SerializeToPersistedObjectXml(latest.BuildConfiguration)
                        );
                    }

                    // Redirecting to the same URL makes the browser send a fresh request, where
                    // the stage is recalculated. This instance's Lazy stage would still report the
                    // step just finished.
                    this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
                }
            )));
        }

        return info;
    }
    /// <summary>
    /// Package-pattern counterpart of Inspect_Artifacts. It uses the first package recorded for the
    /// latest build to name the link in the action text, and its Continue button sets the same
    /// ArtifactsInspected flag.
    /// </summary>
    private OnboardingInfoBox Inspect_Package(bool showButton)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var package = DB.Packages_GetPackages(latest.Build_Id).FirstOrDefault();
        var info = new OnboardingInfoBox(
                   false,
                   "Inspect Package Contents",
                   "Now that you have a successful build, let's make sure the package looks correct. If they're not, you can configure how the package is built under \"Settings > Scripts\".",
                   actionText: $"navigate to ProGet by clicking on the \"{package?.Package_Name}\" link under Artifacts",
                   guidanceText: $"navigate to Builds > #{latest?.Build_Number}",
                   imageName: "drift.svg"
               );

        if (showButton)
        {
            info.Controls.Add(new ActionButtonContainer(new PostBackButtonLink(
                "Package looks Good, Continue to Next Step »",
                () =>
                {
                    if (latest != null)
                    {
                        latest.BuildConfiguration.ArtifactsInspected = true;
                        DB.Builds_SetBuildConfig(
                            latest.Build_Id,
                            Persistence.SerializeToPersistedObjectXml(latest.BuildConfiguration)
                        );
                    }

                    this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
                }
            )));
        }

        return info;
    }
    /// <summary>
    /// GetNextStep passes its showGuidance value here, so the Skip button is added only when
    /// showButton is false, which happens on the configuration file overview page, and only if a
    /// build exists to hold the flag. Skipping sets SkippedAddConfig, and CalculateStage checks
    /// that flag on every recent build.
    /// </summary>
    private OnboardingInfoBox Create_Config_File(bool showButton)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   false,
                   "Add a Configuration File",
                   "Before creating a Deploy Script, you should create a configuration file to deploy with your application.",
                   actionText: "click the \"Create New Configuration File\" button",
                   guidanceText: $"navigate to Settings > Configuration Files to create a configuration file",
                   imageName: "ninja.svg"
               );

        // The Skip link is styled as non-solid, so it looks secondary to the page's own create
        // action.
        if (!showButton && latest != null)
        {
            info.Controls.Add(new ActionButtonContainer(
                new PostBackButtonLink(
                    "Skip for Now, Continue to Next Step »",
                    () =>
                    {
                        latest.BuildConfiguration.SkippedAddConfig = true;
                        DB.Builds_SetBuildConfig(
                            latest.Build_Id,
                            Persistence.SerializeToPersistedObjectXml(latest.BuildConfiguration)
                        );

                        this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
                    }
                )
                { Solid = false }
                .ToModalLink(true)));
        }

        return info;
    }
    /// <summary>
    /// The skip button and the add-server modal are offered only while the step is open and a build
    /// exists to hold SkippedAddServer. CalculateStage stops asking for servers once any recent
    /// build carries that flag.
    /// </summary>
    private OnboardingInfoBox Connect_To_Server(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   completed,
                   "Connect to your Server(s)",
                   $"Before creating a Deploy Script, you should connect BuildMaster to the servers you wish to deploy. You add a server by navigating to \"Admin > Servers\", or with the button below.",
                   imageName: "add-server.svg"
               );

        if (!completed && latest != null)
        {
            info.Controls.Add(
                new P("A server isn't required, and you can skip this step if you'd prefer."),
                new ActionButtonContainer(new PostBackButtonLink(
                        "Skip for Now",
                        () =>
                    {
                        latest.BuildConfiguration.SkippedAddServer = true;
                        DB.Builds_SetBuildConfig(
                            latest.Build_Id,
                            Persistence.SerializeToPersistedObjectXml(latest.BuildConfiguration)
                        );

                        this.page.Context.Response.Redirect(this.page.Context.Request.RawUrl);
                    }
                    )
                    { Solid = false }
                    .ToModalLink(true),
                    new ButtonLink(SelectAgentTypePage.BuildUrl(false), "Add a Server to BuildMaster")
                        .ToModalLink()
                )
            );
        }

        return info;
    }
    /// <summary>
    /// Chosen by GetNextStep for NoServers when the target is Azure. For that target, the stage
    /// means no Azure credential is global or belongs to this application. The modal link is built
    /// from this application's ID.
    /// </summary>
    private OnboardingInfoBox Connect_To_Azure(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Connect to Azure",
                   $"This application pattern uses a connection Azure to make it easier to deploy applications. You can connect to ProGet by navigating to \"Admin > Service Credentials \", or with the button below.",
                   imageName: "connect-proget.svg"
               );

        if (!completed)
        {
            info.Controls.Add(
                new ButtonLink(CreateNewAzureConnectionPage.BuildUrl(this.model.ApplicationId, null), "Connect to Azure").ToModalLink());
        }

        return info;
    }
    /// <summary>
    /// Follows the server and configuration file steps. CalculateStage moves past it once an
    /// OtterScript raft item named Deploy exists.
    /// </summary>
    private OnboardingInfoBox Create_Deploy_Script(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create Deploy Script",
                   $"Now that you have build artifacts, let's create a Deploy Script that can deploy them to servers.",
                   actionText: "click the \"Add Script\" button",
                   guidanceText: "navigate to Settings > Scripts to create a script",
                    imageName: "create-deploy-script.svg"
               );

        return info;
    }
    /// <summary>
    /// Non-package counterpart of Repackage_Package for the NoDeploys stage. Both point to the
    /// latest build, because the deploy action is on that build's page.
    /// </summary>
    private OnboardingInfoBox Deploy_Build(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   completed,
                   "Deploy a Build",
                   $"Let's try out your Deploy Script by deploying the build to a server. Later, we'll put this in a pipeline.",
                   actionText: "click the Deploy Button",
                   guidanceText: "navigate to Builds > View Builds > #" + latest?.Build_Number,
                   imageName: "create-build.svg"
               );

        return info;
    }
    /// <summary>
    /// Package-pattern form of NoDeploys. CalculateStage moves past it once the RC pipeline stage
    /// has run.
    /// </summary>
    private OnboardingInfoBox Repackage_Package(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   completed,
                   "Repackage as Release Candidate",
                   $"Now that you have a successful prepackage, let's \"repackage\" this to a higher-quality, release-candidate.",
                   actionText: "click the \"deploy\" under RC",
                   guidanceText: "navigate to Builds > View Builds > #" + latest?.Build_Number,
                   imageName: "create-build.svg"
               );

        return info;
    }
    /// <summary>
    /// Package-pattern form of NoReleases. The step is finished only when a release reaches
    /// Deployed status.
    /// </summary>
    private OnboardingInfoBox Release_Package(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                       completed,
                       "Repackage to a Stable (Release) Package",
                       $"The final step in a package-based CI/CD pipeline is to create a stable, release-quality package. This involves \"repackaging\" again.",
                       actionText: "click the \"deploy\" under Release",
                       guidanceText: "navigate to Builds > View Builds > #" + latest?.Build_Number,
                       imageName: "create-build.svg"
                   );
        return info;
    }
    /// <summary>
    /// Shown when a deploy was attempted but every recorded attempt failed. For the package
    /// pattern, that means every recorded run of the RC stage has status E.
    /// </summary>
    private OnboardingInfoBox Fix_Deploy(bool completed = false)
    {
        var latest = this.model.Recent5ActiveBuilds.FirstOrDefault();
        var info = new OnboardingInfoBox(
                   completed,
                   "Fix Broken Deploy",
                   "It looks like there was an error running the deploy script. After inspecting the build logs, you can resolve this by adjusting the script, the server you're targeting, or other server settings. You can also try to Edit as OtterScript to get more advanced scripting options.",
                   actionText: null,
                   guidanceText: "fix the script (Settings > Scripts), then try again (Build #" + latest?.Build_Number + " > Deploy Build)",
                   imageName: "no-good.svg"
               );
        return info;
    }
    /// <summary>
    /// Offered once a deploy has succeeded, or, for container images, once a DockerRun
    /// configuration file exists.
    /// </summary>
    private OnboardingInfoBox Create_Pipeline(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create a Pipeline",
                   "A pipeline is used to build and deploy through a number of different stages, each with checks and optional approvals.",
                   actionText: "click the \"Create Pipeline\" button",
                   guidanceText: "navigate to Settings > Pipelines",
                   imageName: "create-pipeline.svg"
               );

        return info;
    }
    /// <summary>
    /// The last step for non-package applications: CalculateStage reports Complete as soon as any
    /// release exists.
    /// </summary>
    private OnboardingInfoBox Create_Release(bool completed = false)
    {
        var info = new OnboardingInfoBox(
                   completed,
                   "Create a Release",
                   "A \"Release\" is used to version and group the builds that related to an upcoming release of your application. Releases are an optional feature, and you can enable it or disable it under \"Settings\" > \"All Settings\".",
                   actionText: null,
                   guidanceText: "click Release > Create Release",
                   imageName: "create-release.svg"
               );

        return info;
    }
    /// <summary>
    /// Returns the onboarding controls, or, when they produced no child controls, the same
    /// container filled with the given content, so a page shows its usual content only when no step
    /// is pending.
    /// </summary>
    public SimplePageControl CreateOnboardingControlsOrDefault(params object[] content)
    {
        var result = this.CreateOnboardingControls();
        if (result.Controls.Count == 0)
        {
            result.Controls.Add(content);
        }
        return result;
    }
    /// <summary>
    /// Chooses how onboarding appears on the current page: nothing for a missing model or a stored
    /// completion flag, a page-specific overload when one exists, and otherwise the single
    /// next-step box.
    /// </summary>
    public SimplePageControl CreateOnboardingControls()
    {
        if (this.model == null)
        {
            return new SimplePageControl();
        }

        // Only the stored flag is checked here, so an application already marked complete never
        // triggers the database queries inside CalculateStage. A calculated Complete stage still
        // reaches the overview overload, which persists the flag.
        if (this.model.ApplicationConfiguration.OnboardingComplete)
        {
            return new SimplePageControl();
        }

        // Looks for a private instance overload of this method whose one parameter accepts the
        // page's runtime type. For example, an ApplicationOverviewPage matches the checklist
        // overload below. Any other page type finds none and falls through to GetNextStep.
        var custom = this.GetType().GetMethod(nameof(this.CreateOnboardingControls), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { this.page.GetType() }, null);
        if (custom != null)
        {
            // The overload is an iterator, so calling Invoke only creates the sequence. Its body,
            // including the database write at Complete, runs only when the wrapping control
            // enumerates that sequence.
            return new SimplePageControl(custom.Invoke(this, new object[] { this.page }));
        }

        return this.GetNextStep();
    }

    /// <summary>
    /// Walks from the most advanced milestone back toward the first and returns the first one that
    /// is missing. Package pattern, container image and other targets each get their own late-stage
    /// checks, and anything they don't settle falls through to the Git or Import checks. Example: a
    /// Git app with neither the package pattern nor a container target has no releases, pipelines,
    /// Deploy runs, Deploy script or inspected builds, and its only recorded run is a failed Build.
    /// The target checks return nothing, so the Git section finds a Build run but none with a
    /// status other than E, and returns NoSuccessfulBuilds.
    /// </summary>
    private ApplicationSetupStage CalculateStage()
    {
        // The stored flag short-circuits every later query.
        if (this.model.ApplicationConfiguration.OnboardingComplete)
        {
            return ApplicationSetupStage.Complete;
        }

        // With neither a Git nor an Import source, there is nothing to guide, so the application
        // counts as done.
        if (!this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository) &&
            !this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.Import))
        {
            return ApplicationSetupStage.Complete;
        }

        // general
        if (this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository) &&
            this.model.ApplicationConfiguration.DevelopmentPlatform == ApplicationDevelopmentPlatform.Other &&
            this.model.ApplicationConfiguration.Target == ApplicationTarget.General)
        {
            // Git applications on the Other platform with the General target get no guided steps.
            return ApplicationSetupStage.Complete;
        }

        // Package-pattern applications track progress through pipeline stage executions named RC,
        // not through script runs.
        if (this.model.ApplicationConfiguration.UsesPackagePattern)
        {
            // Only a release in Deployed status completes the package pattern, whereas the other
            // targets complete on a release in any status.
            if (DB.Releases_GetReleases(this.model.ApplicationId, releaseStatus_Code: "Deployed", maxCount: 1).Any())
            {
                return ApplicationSetupStage.Complete;
            }
            else if (this.model.Recent5StageExecutions.Any(e => e.PipelineStage_Name == "RC" && e.ExecutionStatus_Code != "E"))
            {
                // A run of the RC stage with any status other than E counts as a successful
                // repackage.
                return ApplicationSetupStage.NoReleases;
            }
            else if (this.model.Recent5StageExecutions.Any(e => e.PipelineStage_Name == "RC"))
            {
                // RC has been run, but every recorded RC run has status E.
                return ApplicationSetupStage.NoSuccessfulDeploys;
            }
            else if (this.model.Recent5ActiveBuilds.Any(b => b.BuildConfiguration.ArtifactsInspected))
            {
                // Artifacts have been approved but RC has not run, so repackaging comes next.
                // Without an inspected build, the checks fall through to the Git section.
                return ApplicationSetupStage.NoDeploys;
            }
        }
        else
        {
            // Container images add Dockerfile, image build and Docker Run milestones before
            // pipelines and releases.
            if (this.model.ApplicationConfiguration.Target == ApplicationTarget.ContainerImage)
            {
                // Any release, whatever its status, completes a container application.
                if (DB.Releases_GetReleases(this.model.ApplicationId, maxCount: 1).Any())
                {
                    return ApplicationSetupStage.Complete;
                }
                else if (this.model.AllRaftItems.Any(r => r.RaftItemId.ItemType == RaftItemType.Pipeline))
                {
                    // A pipeline raft item exists, so only the release is left.
                    return ApplicationSetupStage.NoReleases;
                }
                else if (this.model.ConfigurationFiles.Any(cf => cf.FilePath_Text == "DockerRun"))
                {
                    // A configuration file whose path text is exactly DockerRun counts as the
                    // Docker Run config.
                    return ApplicationSetupStage.NoPipelines;
                }
                else if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "BuildDockerImage" && e.ExecutionStatus_Code != "E"))
                {
                    // A BuildDockerImage run with a status other than E means the image was built.
                    return ApplicationSetupStage.NoDockerRun;
                }
                else if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "BuildDockerImage"))
                {
                    // BuildDockerImage has run, but every recorded run has status E.
                    return ApplicationSetupStage.NoSuccessfulBuildPackages;
                }
                else if (this.model.ApplicationConfiguration.BuildFeatures.HasFlag(ApplicationBuildFeatures.Docker))
                {
                    // before we create the build package, make sure we have a Dockerfile
                    if (this.model.AllRaftItems.Any(r => r.RaftItemId.ItemType == RaftItemType.Dockerfile && r.ItemName == "Dockerfile"))
                    {
                        // A Dockerfile raft item named exactly Dockerfile exists, so building the
                        // image comes next.
                        return ApplicationSetupStage.NoBuildPackages;
                    }
                }

                // Reached when none of the checks above returned. With inspected artifacts, the
                // next step is the Dockerfile; otherwise control falls through to the Git and
                // Import checks.
                if (this.model.Recent5ActiveBuilds.Any(b => b.BuildConfiguration.ArtifactsInspected))
                {
                    return ApplicationSetupStage.NoDockerfile;
                }
            }
            else
            {
                // All other targets follow the script-based route: Deploy script, servers and
                // config files, deploy, pipeline, release.
                if (DB.Releases_GetReleases(this.model.ApplicationId, maxCount: 1).Any())
                {
                    return ApplicationSetupStage.Complete;
                }
                else if (this.model.AllRaftItems.Any(r => r.RaftItemId.ItemType == RaftItemType.Pipeline))
                {
                    // A pipeline raft item exists, so only the release is left.
                    return ApplicationSetupStage.NoReleases;
                }
                else if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "Deploy" && e.ExecutionStatus_Code != "E"))
                {
                    // A Deploy script run with a status other than E means deploying works, so a
                    // pipeline comes next.
                    return ApplicationSetupStage.NoPipelines;
                }
                else if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "Deploy"))
                {
                    // Deploy has run, but every recorded run has status E.
                    return ApplicationSetupStage.NoSuccessfulDeploys;
                }
                else if (this.model.AllRaftItems.Any(r => r.RaftItemId.ItemType == RaftItemType.OtterScript && r.ItemName == "Deploy"))
                {
                    // A Deploy OtterScript raft item exists but has not run yet.
                    return ApplicationSetupStage.NoDeploys;
                }
                else if (this.model.Recent5ActiveBuilds.Any(b => b.BuildConfiguration.ArtifactsInspected))
                {
                    // Deploy prerequisites are checked only after artifacts have been inspected;
                    // without inspection, control falls through to the build checks.
                    if (this.model.ApplicationConfiguration.Target == ApplicationTarget.Azure)
                    {
                        // An Azure credential counts when it has no application ID, which makes it
                        // global, or when its application ID matches this application.
                        if (!DB.Credentials_GetCredentials().Any(c => (c.Application_Id == null || c.Application_Id == (int)this.model.ApplicationId) && c.SecureCredentials is AzureServiceCredentials))
                        {
                            return ApplicationSetupStage.NoServers;
                        }
                    }
                    else
                    {
                        // The configuration file step is asked for only when the application has
                        // no configuration files and no recent build records a skip.
                        if (!this.model.ApplicationConfiguration.UsesPackagePattern
                            && this.model.ConfigurationFiles.Count == 0)
                        {
                            if (!this.model.Recent5ActiveBuilds.Any(b => b.BuildConfiguration.SkippedAddConfig))
                            {
                                return ApplicationSetupStage.NoConfigFiles;
                            }
                        }

                        // A server named localhost, in any casing, does not count, so at least one
                        // other server is needed unless a recent build records SkippedAddServer.
                        if (!this.model.Recent5ActiveBuilds.Any(b => b.BuildConfiguration.SkippedAddServer))
                        {
                            if (!DB.Servers_GetServers().Any(s => !string.Equals(s.Server_Name, "localhost", StringComparison.OrdinalIgnoreCase)))
                            {
                                return ApplicationSetupStage.NoServers;
                            }
                        }
                        
                    }
                    // Configuration files and servers are present or skipped, so the Deploy script
                    // comes next.
                    return ApplicationSetupStage.NoDeployScripts;
                }
            }
        }

        // Checks run from most to least advanced: a successful build, an attempted build, a Build
        // script, ProGet credentials for the package pattern, and finally no build script.
        if (this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository))
        {
            if (this.model.ApplicationConfiguration.UsesPackagePattern)
            {
                // Package-pattern applications build through a pipeline stage named Build rather
                // than through a Build script run.
                if (this.model.Recent5StageExecutions.Any(e => e.PipelineStage_Name == "Build" && e.ExecutionStatus_Code != "E"))
                {
                    return ApplicationSetupStage.NoArtifactInspection;
                }
                else if (this.model.Recent5StageExecutions.Any(e => e.PipelineStage_Name == "Build"))
                {
                    return ApplicationSetupStage.NoSuccessfulBuilds;
                }
            }
            else
            {
                // A Build script run with any status other than E counts as success, and the
                // artifacts then need inspecting.
                if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "Build" && e.ExecutionStatus_Code != "E"))
                {
                    return ApplicationSetupStage.NoArtifactInspection;
                }
                else if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "Build"))
                {
                    return ApplicationSetupStage.NoSuccessfulBuilds;
                }
            }

            // A Build OtterScript raft item exists but has not run yet.
            if (this.model.AllRaftItems.Any(r => r.RaftItemId.ItemType == RaftItemType.OtterScript && r.ItemName == "Build"))
            {
                return ApplicationSetupStage.NoBuilds;
            }

            if (this.model.ApplicationConfiguration.UsesPackagePattern)
            {
                // Any ProGet credential counts here, whichever application it belongs to.
                if (!DB.Credentials_GetCredentials().Any(c => c.SecureCredentials is ProGetServiceCredentials))
                {
                    return ApplicationSetupStage.NoProGet;
                }
            }

            return ApplicationSetupStage.NoBuildScript;
        }

        // Import applications have no script step: an Import run, successful or failed, decides
        // the stage.
        if (this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.Import))
        {
            // An Import run with a status other than E brings the user to artifact inspection, the
            // same stage as a successful Git build.
            if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "Import" && e.ExecutionStatus_Code != "E"))
            {
                return ApplicationSetupStage.NoArtifactInspection;
            }
            else if (this.model.Recent5BuildExecutions.Any(e => e.Script_Name == "Import"))
            {
                return ApplicationSetupStage.NoSuccessfulImports;
            }

            return ApplicationSetupStage.NoImports;
        }

        return ApplicationSetupStage.Complete;
    }

    /// <summary>
    /// Maps the cached stage to one step box and chooses its hint. showGuidance stays true, showing
    /// the navigation hint, unless the current page is where the step is carried out; then the
    /// action text is shown instead. Complete reaches the default case and yields an empty control.
    /// </summary>
    private SimplePageControl GetNextStep()
    {
        bool showGuidance = true;
        OnboardingInfoBox? val = null;


        switch (this.stage)
        {
            case ApplicationSetupStage.NoProGet:
                val = this.Connect_To_ProGet();
                break;

            case ApplicationSetupStage.NoBuildScript:
                // NuGet targets replace the script step with the combined configuration modal. No
                // page check is made for them, so guidance shows.
                if (this.model?.ApplicationConfiguration.Target == ApplicationTarget.NuGetPackage)
                {
                    val = this.Configure_NuGet_Pattern();
                }
                else
                {
                    val = this.Create_Build_Script();
                    showGuidance = !(this.page is ListScriptsPage);
                }
                break;

            case ApplicationSetupStage.NoBuilds:
                val = this.Create_Build();
                break;

            case ApplicationSetupStage.NoSuccessfulBuilds:
                val = this.Fix_Build();
                break;

            case ApplicationSetupStage.NoImports:
                val = this.Import_Build_Artifacts();
                break;

            case ApplicationSetupStage.NoSuccessfulImports:
                val = this.Fix_Import();
                break;

            case ApplicationSetupStage.NoArtifactInspection:
                // The inspect helpers receive !showGuidance, so their Continue button appears only
                // on the page where the content can be reviewed.
                if (this.model?.ApplicationConfiguration.UsesPackagePattern ?? false)
                {
                    showGuidance = !(this.page is BuildOverviewPage);
                    val = this.Inspect_Package(!showGuidance);
                }
                else
                {
                    showGuidance = !(this.page is ListBuildArtifactsPage || this.page is BrowseArtifactPage);
                    val = this.Inspect_Artifacts(!showGuidance);
                }
                break;

            case ApplicationSetupStage.NoConfigFiles:
                showGuidance = !(this.page is ConfigurationFileOverviewPage);
                // This passes showGuidance itself, not its negation, so Create_Config_File adds
                // its Skip button only on the configuration file overview page.
                val = this.Create_Config_File(showGuidance);
                break;

            case ApplicationSetupStage.NoServers:
                // The NoServers stage covers Azure credentials as well as servers, so the target
                // decides which box is shown.
                val = (this.model?.ApplicationConfiguration.Target == ApplicationTarget.Azure) ? this.Connect_To_Azure() : this.Connect_To_Server();
                break;

            case ApplicationSetupStage.NoDockerfile:
                val = this.Create_Dockerfile();
                showGuidance = !(this.page is ListDockerfilesPage);
                break;

            case ApplicationSetupStage.NoBuildPackages:
                val = this.Create_BuildPackage();
                showGuidance = !(this.page is BuildOverviewPage);
                break;

            case ApplicationSetupStage.NoSuccessfulBuildPackages:
                val = this.Fix_BuildPackage();
                break;

            case ApplicationSetupStage.NoDockerRun:
                val = this.Create_DockerRun();
                showGuidance = !(this.page is ListDockerRunConfigurations);
                break;

            case ApplicationSetupStage.NoDeployScripts:
                val = this.Create_Deploy_Script();
                showGuidance = !(this.page is ListScriptsPage);
                break;

            case ApplicationSetupStage.NoDeploys:
                if (this.model?.ApplicationConfiguration.UsesPackagePattern ?? false)
                {
                    val = this.Repackage_Package();
                }
                else
                {
                    val = this.Deploy_Build();
                }
                // Both deploy variants are carried out from the build overview, so the action text
                // replaces the guidance there.
                showGuidance = !(this.page is BuildOverviewPage);
                break;

            case ApplicationSetupStage.NoSuccessfulDeploys:
                val = this.Fix_Deploy();
                break;

            case ApplicationSetupStage.NoPipelines:
                val = this.Create_Pipeline();
                // Either pipeline page counts as the place where the step is done.
                showGuidance = !(this.page is ListPipelinesPage || this.page is PipelineOverviewPage);
                break;

            case ApplicationSetupStage.NoReleases:
                // Package-pattern releases are made by repackaging from the build page; other
                // applications create a release through the menu, and no page check is made for
                // them.
                if (this.model?.ApplicationConfiguration.UsesPackagePattern ?? false)
                {
                    val = this.Release_Package();
                    showGuidance = !(this.page is BuildOverviewPage);
                }
                else
                {
                    val = this.Create_Release();
                }
                break;

            default:
                return new SimplePageControl();
        }

        if (val == null)
        {
            return new SimplePageControl();
        }

        (val).ShowGuidanceInsteadOfActionText = showGuidance;
        // OnboardingInfoBox derives from a page control, so the box itself is returned as the
        // container.
        return val;
    }

    /// <summary>
    /// Reached only through the reflection lookup in CreateOnboardingControls, for an
    /// ApplicationOverviewPage. It builds a checklist whose ticks come from comparing the cached
    /// stage with each entry's last stage. With stage NoDeployScripts (13), for example, Add Config
    /// File (&gt; NoConfigFiles, 7) is ticked and Create Deploy Script (&gt; NoDeployScripts) is
    /// not. It yields a welcome box, then either the next step or, at Complete, a congratulations
    /// box after saving OnboardingComplete.
    /// </summary>
    private IEnumerable<SimplePageControl> CreateOnboardingControls(ApplicationOverviewPage page)
    {
        var prettyList = new List<string>();

        if (this.model.ApplicationConfiguration.UsesPackagePattern)
        {
            // Listed only while ProGet is the missing step, and always unticked, so the entry
            // drops off the list once a ProGet credential exists.
            if (this.stage == ApplicationSetupStage.NoProGet)
                AddPretty("Connect to ProGet", completed: false);

            // The package-pattern list reuses the generic stages: configuration is done past
            // NoBuildScript, and the release is done only at Complete.
            AddPretty("Complete Configuration", completed: this.stage > ApplicationSetupStage.NoBuildScript);
            AddPretty("Build Prerelease", completed: this.stage > ApplicationSetupStage.NoSuccessfulBuilds);
            AddPretty("Repackage as Release Candidate", completed: this.stage > ApplicationSetupStage.NoSuccessfulDeploys);
            AddPretty("Release Package", completed: this.stage > ApplicationSetupStage.NoReleases);
        }
        else if (this.model.ApplicationConfiguration.Target == ApplicationTarget.ContainerImage
            && this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository))
        {
            if (this.stage == ApplicationSetupStage.NoProGet)
                AddPretty("Connect to ProGet", completed: false);

            AddPretty("Create Build Script", completed: this.stage > ApplicationSetupStage.NoBuildScript);
            AddPretty("Build", completed: this.stage > ApplicationSetupStage.NoSuccessfulBuilds);
            // The Dockerfile entry appears only when the Docker build feature is set, matching the
            // check in CalculateStage.
            if (this.model.ApplicationConfiguration.BuildFeatures.HasFlag(ApplicationBuildFeatures.Docker))
            {
                AddPretty("Create Dockerfile", completed: this.stage > ApplicationSetupStage.NoDockerfile);
            }
            AddPretty("Package", completed: this.stage > ApplicationSetupStage.NoSuccessfulBuildPackages);
            AddPretty("Create Docker Run", completed: this.stage > ApplicationSetupStage.NoDockerRun);
            AddPretty("Deploy", completed: this.stage > ApplicationSetupStage.NoSuccessfulDeploys);
            AddPretty("Create Pipeline", completed: this.stage > ApplicationSetupStage.NoPipelines);
        }
        else
        {
            // Git takes precedence when both source flags are set, so the Import entry is shown
            // only to Import-only applications.
            if (this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository))
            {
                AddPretty("Create Build Script", completed: this.stage > ApplicationSetupStage.NoBuildScript);
                AddPretty("Build", completed: this.stage > ApplicationSetupStage.NoSuccessfulBuilds);
            }
            else if (this.model.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.Import))
            {
                AddPretty("Import Artifacts", completed: this.stage > ApplicationSetupStage.NoImports);
            }

            AddPretty("Add Config File", completed: this.stage > ApplicationSetupStage.NoConfigFiles);
            AddPretty("Create Deploy Script", completed: this.stage > ApplicationSetupStage.NoDeployScripts);
            AddPretty("Deploy", completed: this.stage > ApplicationSetupStage.NoSuccessfulDeploys);
            AddPretty("Create Pipeline", completed: this.stage > ApplicationSetupStage.NoPipelines);
        }

        // A NuGetPackage target selects a packaging label for every listed platform; for example,
        // Python with that target gives PyPi Packaging App. Platforms not listed fall back to
        // Application.
        var thing = this.model.ApplicationConfiguration.DevelopmentPlatform switch
        {
            ApplicationDevelopmentPlatform.DotNetCore or
            ApplicationDevelopmentPlatform.DotNetFramework =>
                this.model.ApplicationConfiguration.Target == ApplicationTarget.NuGetPackage ? "NuGet Packaging App" : ".NET App",
            ApplicationDevelopmentPlatform.Python or
            ApplicationDevelopmentPlatform.PythonConda =>
                this.model.ApplicationConfiguration.Target == ApplicationTarget.NuGetPackage ? "PyPi Packaging App" : "Python Application",
            ApplicationDevelopmentPlatform.Java or
            ApplicationDevelopmentPlatform.Maven =>
                this.model.ApplicationConfiguration.Target == ApplicationTarget.NuGetPackage ? "Java Packaging App" : "Java Application",
            ApplicationDevelopmentPlatform.Npm =>
                this.model.ApplicationConfiguration.Target == ApplicationTarget.NuGetPackage ? "npm Packaging App" : "npm Application",
            _ => "Application",
        };

        if (this.model.ApplicationConfiguration.Target == ApplicationTarget.ContainerImage)
        {
            // For example, DotNetCore with a ContainerImage target becomes containerized .NET App.
            thing = "containerized " + thing;
        }

        // The list entries are joined with arrows, for example ☑ Create Build Script → ☐ Build,
        // and set in Segoe UI Symbol so the tick glyphs render.
        yield return new InfoBox(
            InfoBoxType.Information,
            new H2($"Welcome to your new {thing}!"),
            new P("To help you get started with configuring your application in BuildMaster, we'll guide you through these steps:"),
            new P(new LiteralHtml(string.Join(" → ", prettyList), false)) { Style = "font-family: 'Segoe UI Symbol'" },
            new P("This help will automatically be hidden once you've completed the last step, or you can disable it under Settings.")
        );

        // As this is an iterator, the step box and the database write below run only as the caller
        // enumerates the sequence.
        if (this.stage != ApplicationSetupStage.Complete)
        {
            yield return this.GetNextStep();
        }
        else
        {
            // Sets the flag on the in-memory configuration, then saves the whole configuration
            // along with the model's current name, description and group. The next
            // CreateOnboardingControls call stops at the stored flag before any stage queries run.
            this.model.ApplicationConfiguration.OnboardingComplete = true;
            DB.Applications_EditApplication(
                this.model.Application.Application_Id,
                this.model.Application.Application_Name,
                this.model.Application.Application_Description,
                this.model.Application.ApplicationGroup_Id,
                configuration_Xml: Persistence.SerializeToPersistedObjectXml(this.model.ApplicationConfiguration)
            );
            // The cache is cleared after the write so cached application data does not keep the
            // configuration from before completion.
            ApplicationCache.Invalidate();

            // false is passed for complete so the body text and the congratulations image still
            // render.
            yield return new OnboardingInfoBox(false, "Congratulations! Your Application is Now Configured", "There's a lot more BuildMaster features to explore, but this is a great start. From here, the Onboarding Help will be hidden, but you could walk through these steps by just creating a new application again.", imageName: "congrats.svg");
        }


        // Local helper that prefixes each step with a ticked or unticked box and appends it to the
        // checklist in call order.
        void AddPretty(string text, bool completed)
        {
            prettyList.Add((completed ? "☑ " : "☐ ") + text);
        }
    }
}
