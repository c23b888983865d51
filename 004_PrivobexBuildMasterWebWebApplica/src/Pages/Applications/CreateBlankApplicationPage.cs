/*
 * Shows a modal form that creates a new application from a name, an optional group, a raft choice
 * and three option checkboxes. On submit it creates the application record and writes starter
 * plans, a release template and a pipeline into the selected raft. The database writes run in one
 * transaction. A non-database raft is first swapped for a repository scoped to the new application
 * and is committed separately after the database commit. BuildAutoGeneratedPlan and its helpers
 * turn skeleton build or deployment scripts into UTF-8 bytes that are stored as plan items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [CanonicalUrl("/administration/applications/create-blank")]
    [PageTitle("Create Blank Application")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class CreateBlankApplicationPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateBlankApplicationPage>();
        /// <summary>
        /// The Create click handler is a closure over the local controls declared here, so on
        /// postback it reads their submitted values directly instead of looking them up.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            var txtName = new AhTextInput { Required = true };
            var chkCreatePipeline = new AhCheckboxInput { Checked = true, LabelText = "Create initial pipeline" };
            var chkCreateReleaseTemplate = new AhCheckboxInput { Checked = true, LabelText = "Create release template" };
            var chkCreatePlans = new AhCheckboxInput { Checked = true, LabelText = "Create initial build/deploy scripts" };

            // Each raft name is used as both the option text and its value, and that value later
            // becomes the RaftId. The field is hidden unless more than one raft is listed.
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

            bool showGroupPicker;
            ApplicationGroupPicker txtGroup;

            // The context is disposed as soon as the groups are loaded; the picker keeps the
            // returned list.
            using (var db = new DB.Context())
            {
                var groups = await db.ApplicationGroups_GetApplicationGroupsAsync();
                txtGroup = new ApplicationGroupPicker(groups);
                // With no existing groups the membership field stays hidden, but the picker is
                // still consulted when the application is saved.
                showGroupPicker = groups.Count > 0;
            }

            // The box starts hidden. Each failed attempt makes it visible and appends another
            // paragraph, so messages build up across repeated clicks.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Name:", txtName),
                new SlimFormField("Group membership:", txtGroup) { Visible = showGroupPicker },
                new SlimFormField(
                    "Options:",
                    new Div(chkCreatePipeline),
                    new Div(chkCreateReleaseTemplate),
                    new Div(chkCreatePlans)
                ),
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 },
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Create",
                        ClickAsync = async () =>
                        {
                            // The name is trimmed before both the uniqueness check and creation,
                            // so " App " and "App" count as the same name.
                            var appName = txtName.Value.Trim();
                            // The lookup goes through the application cache and runs before any
                            // transaction. A match blocks the name whether that application is
                            // active or inactive.
                            var existing = ApplicationCache.GetApplication(appName);
                            if (existing != null)
                            {
                                ctlError.Visible = true;
                                // The word "inactive" is only inserted for inactive matches. The
                                // link uses target _top so the overview opens outside the modal
                                // frame.
                                ctlError.Controls.Add(
                                    new P(
                                        "Application names must be unique, and there is already an ",
                                        existing.Active_Indicator ? "" : "inactive",
                                        " application named ",
                                        new A(ApplicationOverviewPage.BuildUrl(existing.Application_Id), existing.Application_Name)
                                        {
                                            Target = "_top"
                                        },
                                        "."
                                    )
                                );

                                return;
                            }

                            using (var db = new DB.Context())
                            {
                                // An empty selection falls back to RaftId.DefaultRaftId; any other
                                // value is treated as a raft name.
                                var raft = Factory.CreateRaft(string.IsNullOrEmpty(ddlRafts.SelectedValue) ? RaftId.DefaultRaftId : new RaftId(ddlRafts.SelectedValue));
                                // A non-database raft is replaced by a repository scoped to the
                                // new application name. The unscoped instance is disposed right
                                // after the swap, and the scoped one is disposed in the finally
                                // block.
                                if (!(raft is Extensibility.RaftRepositories.DatabaseRaftRepository2))
                                {
                                    var rubbishRaft = raft;
                                    raft = await raft.GetProjectScopedRaftRepositoryAsync(appName);
                                    rubbishRaft.Dispose();
                                }

                                // The transaction begins only after the raft has been resolved, so
                                // failures while resolving the raft are not handled by the catch
                                // below.
                                db.BeginTransaction();

                                try
                                {
                                    // The versioning scheme strings are passed as literals, and
                                    // .Value unwraps the returned id.
                                    var applicationId = (await db.Applications_CreateApplicationAsync(appName, "MajorMinorRevision", "Sequential")).Value;
                                    // An empty raft selection is stored as null rather than as an
                                    // empty string.
                                    await db.Applications_EditApplicationAsync(applicationId, appName, null, txtGroup.GetOrCreateApplicationGroup(null), null, null, null, AH.NullIf(ddlRafts.SelectedValue, string.Empty));

                                    // A database raft gets the new application id and this same
                                    // context, so its item writes join the open transaction and
                                    // are rolled back with it on failure.
                                    if (raft is Extensibility.RaftRepositories.DatabaseRaftRepository2 dbRepo)
                                    {
                                        dbRepo.ApplicationId = applicationId;
                                        dbRepo.DbContext = db;
                                    }

                                    if (chkCreatePlans.Checked)
                                    {
                                        // The names Build and Deploy matter: the pipeline stages
                                        // created below point at these names.
                                        await raft.WriteRaftItemAsync(RaftItemType.Plan, "Build", BuildAutoGeneratedPlan(true));
                                        await raft.WriteRaftItemAsync(RaftItemType.Plan, "Deploy", BuildAutoGeneratedPlan(false));
                                    }

                                    if (chkCreateReleaseTemplate.Checked)
                                    {
                                        // The template only names the "Release" pipeline when that
                                        // pipeline is also being created; otherwise Pipeline stays
                                        // null.
                                        var template = new ReleaseTemplate
                                        {
                                            Name = "Default",
                                            Pipeline = chkCreatePipeline.Checked ? "Release" : null,
                                            RestrictOverridePipeline = true
                                        };

                                        await raft.WriteRaftItemAsync(RaftItemType.ReleaseTemplate, "Default", template.ToJson());
                                    }

                                    if (chkCreatePipeline.Checked)
                                    {
                                        // The finished pipeline has four ordered stages: Build,
                                        // then Integration, Testing and Production, and stage
                                        // order is enforced.
                                        var pipeline = new Pipeline
                                        {
                                            Name = "Release",
                                            EnforceStageSequence = true,
                                            PostDeploymentOptions = new PipelinePostDeploymentOptions
                                            {
                                                CreateRelease = true,
                                                DeployRelease = true
                                            }
                                        };

                                        var buildStage = new PipelineStage
                                        {
                                            Name = "Build",
                                        };

                                        // The build stage targets its plan through PlanName, while
                                        // the later stages set ScriptId instead.
                                        buildStage.Targets.Add(new PipelineStageTarget
                                        {
                                            PlanName = "Build"
                                        });
                                        pipeline.Stages.Add(buildStage);

                                        foreach (var name in new[] { "Integration", "Testing", "Production" })
                                        {
                                            var stage = new PipelineStage { Name = name };
                                            stage.Targets.Add(new PipelineStageTarget { ScriptId = "Deploy" });
                                            pipeline.Stages.Add(stage);
                                        }

                                        await raft.WriteRaftItemAsync(RaftItemType.Pipeline, pipeline.Name, pipeline.ToJson());
                                    }

                                    // The database commit comes first. Only a non-database raft
                                    // needs its own commit, which is made under the current user's
                                    // identity.
                                    db.CommitTransaction();
                                    if (!(raft is Extensibility.RaftRepositories.DatabaseRaftRepository2))
                                        await raft.CommitAsync(this.User.UserInfo);
                                    // On success the modal closes and the parent window goes to
                                    // the new application's overview.
                                    this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(applicationId));
                                }
                                catch (Exception ex)
                                {
                                    // Any exception thrown inside the try undoes the database work
                                    // and shows its message in the error box, leaving the form
                                    // open for another attempt.
                                    db.RollbackTransaction();
                                    ctlError.Visible = true;
                                    ctlError.Controls.Add(new P(ex.Message));
                                }
                                finally
                                {
                                    // Runs on both success and failure, so whichever raft instance
                                    // is current at that point is always released.
                                    raft?.Dispose();
                                }
                            }
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
        /// <summary>
        /// Produces a script made of a header block, which logs a note stamped with local
        /// DateTime.Now and sleeps for 3 seconds, followed by four empty titled blocks. The blocks
        /// follow build steps when buildPlan is true and deployment steps when it is false.
        /// </summary>
        private static byte[] BuildAutoGeneratedPlan(bool buildPlan)
        {
            using (var ms = new MemoryStream(1024))
            using (var tw = new StreamWriter(ms, PrivobexLib.UTF8Encoding))
            {
                var writer = new ScriptWriter(tw);

                new AnonymousBlockStatement(
                    new ScopedStatementBlock(
                        new LogStatement(LogLevel.Information, $"This script was auto-generated on {DateTime.Now}; you may visit the Scripts page to modify it."),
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
                    // The same flag picks "build" or "deployment" in both places it appears in the
                    // header description.
                    Description = "This is a sample " + (buildPlan ? "build" : "deployment") + " script; you can add operations directly to this example plan or delete the whole plan to start from scratch to match your existing " + (buildPlan ? "build" : "deployment") + " process."
                }.Write(writer);

                if (buildPlan)
                    WriteSkeletonBuildPlan(writer);
                else
                    WriteSkeletonDeploymentPlan(writer);

                // StreamWriter buffers its text, so without this flush ToArray could return an
                // incomplete or empty script.
                tw.Flush();
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Writes four placeholder blocks in pipeline order: get source, compile, test, capture
        /// artifact.
        /// </summary>
        private static void WriteSkeletonBuildPlan(ScriptWriter writer)
        {
            AddBlock(writer, "Get Source", "Fetch code changes from your source control system in order to build and run tests against them.");
            AddBlock(writer, "Compile Project", "Run a familiar build tool such as MSBuild, Maven, make, etc., pull packages & libraries, lint your code, and/or set version numbers.");
            AddBlock(writer, "Run Tests", "Execute unit tests, static analysis tools, or capture reports.");
            AddBlock(writer, "Capture Artifact", "Create a build artifact from the build output once all tests pass.");
        }
        /// <summary>
        /// The deployment counterpart: stop services, deploy the artifact, deploy configuration,
        /// start services.
        /// </summary>
        private static void WriteSkeletonDeploymentPlan(ScriptWriter writer)
        {
            AddBlock(writer, "Stop Services", "Ensure that existing services, websites, containers, or clusters are stopped before deployment.");
            AddBlock(writer, "Deploy Artifact", "Deploy the captured artifact from the build plan to a target directory, server, container, cloud service, etc.");
            AddBlock(writer, "Deploy Configuration Files", "Deploy application configuration files that pertain to the target server, stage, or environment.");
            AddBlock(writer, "Start Services", "Start the services that were stopped at the beginning of this deployment plan.");
        }
        /// <summary>
        /// Each placeholder is an empty scoped block. Its description carries the title on the
        /// first line and the explanation on the next.
        /// </summary>
        private static void AddBlock(ScriptWriter writer, string title, string description)
        {
            new AnonymousBlockStatement(new ScopedStatementBlock())
            {
                Description = title + Environment.NewLine + description
            }.Write(writer);
        }
    }
}
