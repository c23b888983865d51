/*
 * Lets a user choose how a new application starts. The Git and CI choices each create an inactive
 * draft application through CreateDraftApplication, then redirect to a connection-selection page
 * that carries the draft's id. The clone, blank and sample choices are plain links to other pages.
 * The nested blank-application page collects a name, description, group and raft, and rejects a
 * name already held in ApplicationCache. It then creates and edits the application inside one
 * database transaction and can also write Build and Deploy scripts and a Release pipeline to the
 * chosen raft. A file-based raft is committed before the database, and ApplicationCache is
 * invalidated after the commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

[CanonicalUrl("/administration/applications/new/select-source")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[ModalPage(MinimumHeight = 500)]
internal sealed class CreateApplicationPage : BuildMasterSimplePage
{
    /// <summary>
    /// Builds the URL of this page from its CanonicalUrl attribute through HttpArgumentProvider,
    /// with no arguments.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateApplicationPage>();
    protected override void CreateChildControls()
    {
        // The first two pick items run a callback on click that creates a draft and redirects; the
        // last two only navigate to URLs built when the page renders, so nothing is created until
        // the user acts on those pages.
        this.MainContent.Add(
            new CuteInfoBox(
                "Let's Create a New Application",
                "First, select the source for your new application. After that, we'll configure a connection to that source, then pipelines and scripts.",
                "welcome.svg"
            ),
            new PickList2(
                new PickListItem2(
                    "Git Repository",
                    "Connect to a service like GitLab, AzureDevOps, BitBucket, etc. to build and monitor branches, as well as tag releases after deployment.",
                    () => Context.Response.Redirect(Pages.Connections.Git.SelectGitConnectionPage.BuildUrl(CreateDraftApplication(ApplicationSources.GitRepository)))
                ),
                new PickListItem2(
                    "CI Project",
                    "Connect to a CI tool like Jenkins or TeamCity to import build artifacts, monitor new builds, and deploy those artifacts to different environments.",
                    () => Context.Response.Redirect(Pages.Connections.CI.SelectCIConnectionPage.BuildUrl(CreateDraftApplication(ApplicationSources.ContinuousIntegration)))
                ),
                new PickListItem2(
                    CloneApplicationPage.BuildUrl(),
                    "Clone an Application",
                    "Create a clone of an existing an application."
                ),
                new PickListItem2(
                    CreateBlankApplicationPage.BuildUrl(),
                    "No Source (Blank Application)",
                    "This will create a blank application; you can add connections/sources later."
                )
            ),
            new LeftAlignedButtonContainer(new ButtonLink(CreateApplicationFromSamplePage.BuildUrl(), "Create from Sample...")
            {
                Color = ButtonColor.Purple,
                Solid = false,
                Target = "_top"
            }),
            new ActionButtonContainer(
                new CloseModalButtonLink("Cancel")
            )
        );
    }
    /// <summary>
    /// Creates an application named "draft-ah" followed by a new Guid's 32 hex digits with the
    /// hyphens removed, so two drafts never share a name. It returns the new id, which the Git and
    /// CI connection pages receive as their argument.
    /// </summary>
    internal static int CreateDraftApplication(ApplicationSources sources)
    {
        using (var db = new Context())
        {
            // Creation and deactivation share one transaction, so the draft is never committed in
            // an active state.
            db.BeginTransaction();

            // Starts from the default configuration and overrides only the sources and the release
            // usage.
            var config = ApplicationConfiguration.CreateDefaultNew();
            config.Sources = sources;
            config.ReleaseUsage = ReleaseUsageSettings.Optional; // always enable releases

            // create the app w/ sources
            var draftApp = db.Applications_CreateApplication(
                "draft-ah" + Guid.NewGuid().ToString().Replace("-", ""),
                "MajorMinor",
                "Sequential",
                taskConfigurationXml: config.SerializeToPersistedObjectXml(),
                notes: "You can safely delete this application; it was created as a draft application, but the setup was never completed."
            ).Value;

            // but mark it inactive until the flow completes
            db.Applications_DeactivateApplication(draftApp);

            // The cache is invalidated only after the commit, so a reload sees the committed draft
            // and not a half-written row.
            db.CommitTransaction();
            ApplicationCache.Invalidate();

            return draftApp;
        }
    }
    [PageTitle("Create Blank Application")]
    [CanonicalUrl("/administration/applications/create-blank")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [ModalPage]
    public sealed class CreateBlankApplicationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Builds the URL of the blank-application page, with no arguments.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateBlankApplicationPage>();

        protected override async Task CreateChildControlsAsync()
        {
            ApplicationGroupPicker txtGroup;
            var txtName = new AhTextInput { Required = true };
            var txtApplicationDescription = new AhTextArea { Placeholder = "Optional" };
            // Offers one option per raft, using the raft name as both text and value; the field is
            // shown only when there is more than one raft, and an empty selection is later treated
            // as the default raft.
            var ddlRafts = new Select(
                Privobex.BuildMaster.Data.DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name))
            );
            var chkCreatePipeline = new AhCheckboxInput
            {
                Checked = true,
                LabelText = "Create initial pipeline"
            };
            var chkCreatePlans = new AhCheckboxInput
            {
                Checked = true,
                LabelText = "Create initial build/deploy scripts"
            };
            // Set inside the data context below so that the group field can be hidden when no
            // application groups exist.
            bool hasGroups;

            using (var db = new Context())
            {
                var groups = await db.ApplicationGroups_GetApplicationGroupsAsync();
                txtGroup = new ApplicationGroupPicker(groups);
                hasGroups = groups.Count > 0;
            }

            // Hidden until a check fails; each failure appends another paragraph to it rather than
            // replacing earlier text.
            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Name:", txtName),
                new SlimFormField("Application description:", txtApplicationDescription)
                {
                    HelpText = "Application description is rendered using Markdown."
                },
                new SlimFormField("Group membership:", txtGroup)
                {
                    Visible = hasGroups
                },
                new SlimFormField(
                    "Options:",
                    new Div(chkCreatePipeline),
                    new Div(chkCreatePlans)
                    ),
                new SlimFormField("Raft:", ddlRafts)
                {
                    Visible = ddlRafts.Items.Count > 1
                },
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Create",
                        ClickAsync = async () =>
                        {
                            // The name is trimmed before both the uniqueness check and creation,
                            // so "App " and "App" count as the same name.
                            string appName = txtName.Value.Trim();
                            // The lookup also finds inactive applications, including unfinished
                            // drafts; the message then links to the existing application's
                            // overview in the top frame.
                            var app = ApplicationCache.GetApplication(appName);
                            if (app != null)
                            {
                                ctlError.Visible = true;

                                ctlError.Controls.Add(
                                    new P(
                                        "Application names must be unique, and there is already an " + (app.Active_Indicator ? "" : "inactive") + " application named ",
                                        new A(ApplicationOverviewPage.BuildUrl(app.Application_Id), app.Application_Name) { Target = "_top" },
                                        "."
                                    )
                                );

                                // Returns before any context or raft exists, so the finally block
                                // below has nothing to dispose on this path.
                                return;
                            }

                            // This context and the raft are disposed in the finally block whether
                            // creation succeeds, fails or throws before the transaction starts.
                            var db = new Context();
                            // Starts as null so that the finally block can tell whether a raft was
                            // created before an exception.
                            RaftRepository2 raft = null;
                            try
                            {
                                // An empty selection, for example when the raft field was hidden,
                                // falls back to RaftId.DefaultRaftId; otherwise the raft is looked
                                // up by its name.
                                raft = Factory.CreateRaft(string.IsNullOrEmpty(ddlRafts.SelectedValue) ? RaftId.DefaultRaftId : new RaftId(ddlRafts.SelectedValue));
                                // A raft that is not database-backed is swapped for a repository
                                // scoped to the new application's name. The using declaration
                                // disposes the original repository when this block ends, and the
                                // scoped one is left for the finally block.
                                if (raft is not DatabaseRaftRepository2)
                                {
                                    using var rubbishRaft = raft;
                                    raft = await raft.GetProjectScopedRaftRepositoryAsync(appName);
                                }

                                // The transaction begins only after the raft is resolved, so only
                                // the steps below are covered by the rollback in the catch.
                                db.BeginTransaction();
                                try
                                {
                                    var newConfig = ApplicationConfiguration.CreateDefaultNew();
                                    // The slug is derived from the trimmed name and stored in the
                                    // configuration XML passed to the create call.
                                    newConfig.Slug = ApplicationConfiguration.GenerateSlug(appName);

                                    int applicationId = (await db.Applications_CreateApplicationAsync(
                                        appName,
                                        "MajorMinor",
                                        "Sequential",
                                        taskConfigurationXml: newConfig.SerializeToPersistedObjectXml()
                                    )).Value;

                                    // Sets the description, the group (which
                                    // GetOrCreateApplicationGroup may create) and the raft name;
                                    // an empty raft selection is stored as null rather than "".
                                    await db.Applications_EditApplicationAsync(
                                        applicationId,
                                        appName,
                                        txtApplicationDescription.Value,
                                        txtGroup.GetOrCreateApplicationGroup(),
                                        null,
                                        null,
                                        null,
                                        ddlRafts.SelectedValue.NullIf(string.Empty)
                                    );

                                    // A database raft gets the new id and this same context, so
                                    // its writes below go through the transaction that is still
                                    // open.
                                    if (raft is DatabaseRaftRepository2 drr)
                                    {
                                        drr.ApplicationId = applicationId;
                                        drr.DbContext = db;
                                    }

                                    // Writes two OtterScript items named "Build" and "Deploy",
                                    // which are the ScriptId values the pipeline targets below
                                    // refer to.
                                    if (chkCreatePlans.Checked)
                                    {
                                        await raft.WriteRaftItemAsync(
                                            RaftItemType.OtterScript,
                                            "Build",
                                            BuildAutoGeneratedPlan(buildPlan: true)
                                        );

                                        await raft.WriteRaftItemAsync(
                                            RaftItemType.OtterScript,
                                            "Deploy",
                                            BuildAutoGeneratedPlan(buildPlan: false)
                                        );
                                    }

                                    if (chkCreatePipeline.Checked)
                                    {
                                        // Builds a pipeline named "Release" with four stages in
                                        // order: Build runs the Build script, then Integration,
                                        // Testing and Production each run the Deploy script
                                        // against all active servers in their environment.
                                        var pipeline = Pages.Pipelines.CreatePipelinePage.Templates.NoTemplate();
                                        pipeline.Name = "Release";
                                        
                                        var buildStage = new PipelineStage { Name = "Build" };
                                        buildStage.Targets.Add(new PipelineStageTarget
                                        {
                                            ScriptId = "Build",
                                            DefaultServerContext = DefaultTargetServerContext.AllActiveServersInEnvironment
                                        });
                                        pipeline.Stages.Add(buildStage);

                                        foreach (var envName in new[] { "Integration", "Testing", "Production" })
                                        {
                                            var deployStage = new PipelineStage { Name = envName };
                                            deployStage.Targets.Add(new PipelineStageTarget
                                            {
                                                ScriptId = "Deploy",
                                                DefaultServerContext = DefaultTargetServerContext.AllActiveServersInEnvironment
                                            });
                                            pipeline.Stages.Add(deployStage);
                                        }

                                        // Stored as JSON under the pipeline's name, "Release".
                                        await raft.WriteRaftItemAsync(
                                            RaftItemType.Pipeline,
                                            pipeline.Name,
                                            pipeline.ToJson()
                                        );
                                    }

                                    // A file-based raft is committed before the database, so a
                                    // failed raft commit rolls the application back too. If any
                                    // earlier step throws, nothing is pushed to the raft.
                                    if (raft is not DatabaseRaftRepository2)
                                        await raft.CommitAsync(User.UserInfo); // wait until the end for file-based rafts
                                    // Reached only after every raft write and any raft commit have
                                    // succeeded.
                                    db.CommitTransaction();
                                    ApplicationCache.Invalidate();

                                    // Closes the modal and sends the parent window to the new
                                    // application's overview.
                                    CloseModalWindow(ApplicationOverviewPage.BuildUrl(applicationId));
                                }
                                catch (Exception ex)
                                {
                                    // Any failure after BeginTransaction undoes the application
                                    // row and its edit, then shows the exception message while the
                                    // modal stays open for another try.
                                    db.RollbackTransaction();
                                    ctlError.Visible = true;
                                    ctlError.Controls.Add(new P(ex.Message));
                                }
                            }
                            finally
                            {
                                // Runs on every path, including success and exceptions thrown
                                // while resolving the raft.
                                db?.Dispose();
                                raft?.Dispose();
                            }
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Renders a script as UTF-8 bytes. It first writes a block that logs a debug line stamped
        /// with the local time and runs Sleep with Seconds set to 3. That block's description names
        /// the build or deployment plan, and four empty titled blocks follow it.
        /// </summary>
        private static byte[] BuildAutoGeneratedPlan(bool buildPlan)
        {
            // 1024 bytes is only the starting capacity; the stream grows as the script is written.
            using var stream = new MemoryStream(1024);
            using var textWriter = new StreamWriter(stream, PrivobexLib.UTF8Encoding);
            var writer = new ScriptWriter(textWriter);

            var metaBlock = new AnonymousBlockStatement(
                new ScopedStatementBlock(
                    new LogStatement(LogLevel.Debug, $"This script was auto-generated on {DateTime.Now}; you may visit the Scripts page to modify it."),
                    new ActionStatement(
                        "Sleep",
                        new Dictionary<string, string>
                        {
                            ["Seconds"] = "3"
                        }
                    )
                )
            )
            {
                Description = $"This is a sample {(buildPlan ? "build" : "deployment")} script; you can add operations directly to this example plan or delete the whole plan to start from scratch to match your existing {(buildPlan ? "build" : "deployment")} process."
            };
            metaBlock.Write(writer);

            if (buildPlan)
            {
                WriteSkeletonBuildPlan(writer);
            }
            else
            {
                WriteSkeletonDeploymentPlan(writer);
            }

            // StreamWriter buffers its text, so without this flush ToArray could miss the end of
            // the script; ToArray also runs before the using declarations dispose the writer and
            // stream.
            textWriter.Flush();
            return stream.ToArray();
        }
        /// <summary>
        /// Writes four empty blocks in build order: source, compile, test, artifact.
        /// </summary>
        private static void WriteSkeletonBuildPlan(ScriptWriter writer)
        {
            AddBlock(writer, "Get Source", "Fetch code changes from your source control system in order to build and run tests against them.");
            AddBlock(writer, "Compile Project", "Run a familiar build tool such as MSBuild, Maven, make, etc., pull packages & libraries, lint your code, and/or set version numbers.");
            AddBlock(writer, "Run Tests", "Execute unit tests, static analysis tools, or capture reports.");
            AddBlock(writer, "Capture Artifact", "Create a build artifact from the build output once all tests pass.");
        }
        /// <summary>
        /// Writes four empty blocks in deployment order: stop, deploy artifact, deploy
        /// configuration, start.
        /// </summary>
        private static void WriteSkeletonDeploymentPlan(ScriptWriter writer)
        {
            AddBlock(writer, "Stop Services", "Ensure that existing services, websites, containers, or clusters are stopped before deployment.");
            AddBlock(writer, "Deploy Artifact", "Deploy the captured artifact from the build plan to a target directory, server, container, cloud service, etc.");
            AddBlock(writer, "Deploy Configuration Files", "Deploy application configuration files that pertain to the target server, stage, or environment.");
            AddBlock(writer, "Start Services", "Start the services that were stopped at the beginning of this deployment plan.");
        }
        /// <summary>
        /// Writes an empty block whose description puts the title on its first line and the
        /// explanation on the next line.
        /// </summary>
        private static void AddBlock(ScriptWriter writer, string title, string description)
        {
            var block = new AnonymousBlockStatement(new ScopedStatementBlock())
            {
                Description = title + Environment.NewLine + description
            };
            block.Write(writer);
        }
    }
}
