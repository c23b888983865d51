/*
 * Renders the overview page for one build: a summary table, build variables, a pipeline progress
 * timeline, pre-deployment checks and manual approvals for the next stage, release notes, and a
 * reject or purge action. AddPageContentAsync fills seven private Div fields through the Create*
 * methods in a fixed order. It registers all seven as one partial-render set and then arranges
 * them in two-column containers on the page. Data comes from the page's BuildModel (Model), whose
 * Build, Pipeline, BuildPromotions and execution lists are read by both the page methods and the
 * nested controls. The nested artifact list can hold back its artifact rows until an Ajax partial
 * render when artifacts are stored in the database.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.PackageSources;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    /// <summary>
    /// Build overview page, reachable under the "build" URL segment, requiring Builds_ViewBuild and
    /// listed under the Builds navigation category.
    /// </summary>
    [BuildPageUrl("build")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
    [ApplicationNavigationCategory(Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout.PrimaryApplicationNavigationCategory.Builds)]
    internal sealed class BuildOverviewPage : BuildPageBase
    {
        /// <summary>
        /// Each Div is filled by exactly one Create* method, or left empty when that method returns
        /// early. All seven are registered together as a partial-render set and placed in the
        /// layout.
        /// </summary>
        private readonly Div divBuildOverview = new();
        private readonly Div divBuildVariables = new();
        private readonly Div divPipelineProgress = new();
        private readonly Div divPreDeploymentChecks = new();
        private readonly Div divBuildApprovals = new();
        private readonly Div divNotes = new();
        private readonly Div divReject = new();

        /// <summary>
        /// Unpacks the application id and name, build id, release number and build number from the
        /// data row, then delegates to the four-part overload.
        /// </summary>
        public static string BuildUrl(IBuildData buildData) => BuildUrl(new ApplicationId(buildData.Application_Id, buildData.Application_Name), buildData.Build_Id, buildData.Release_Number, buildData.Build_Number);
        public static string BuildUrl(ApplicationId applicationId, int buildId, string releaseNumber, string buildNumber) => BuildPageBuildUrl<BuildOverviewPage>(applicationId, buildId, releaseNumber, buildNumber);
        /// <summary>
        /// Shorter form that builds the page URL from the application and build id alone, without
        /// release and build numbers.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int buildId) => BuildPageBuildUrl<BuildOverviewPage>(applicationId, buildId);

        /// <summary>
        /// Sections are created in a fixed order before they are laid out. The pre-deployment
        /// checks are the only awaited step, because the approval status is fetched asynchronously.
        /// </summary>
        protected override async Task AddPageContentAsync(SimpleControlCollection pageContent)
        {
            var model = this.Model;
            var build = model.Build;
            var application = ApplicationCache.GetApplication(build.Application_Id);
            // For example, application "Web", release name "2.1" and build number "7" give the
            // title "Web 2.1 Build 7".
            this.Title = $"{build.Application_Name} {build.Release_Name} Build {build.Build_Number}";

            // Each Create* method either adds controls to its Div or returns early. Empty Divs are
            // still registered and placed below, so the layout is the same for every build.
            this.CreateBuildOverview();
            this.CreateBuildVariables();
            this.CreatePipelineProgress();
            await this.CreatePreDeploymentChecksAsync();
            this.CreateBuildApprovals();
            this.CreateNotes();
            this.CreateReject();

            // All seven Divs go into one registration. BuildArtifactAndPackagesList checks
            // IsPartialRender to decide whether to load its artifacts.
            this.HeadContent.Add(
                new PartialRenderSetRegistration(
                    this.divBuildOverview,
                    this.divBuildVariables,
                    this.divPipelineProgress,
                    this.divPreDeploymentChecks,
                    this.divBuildApprovals,
                    this.divNotes,
                    this.divReject
                )
            );
            // Layout order: overview beside variables, full-width pipeline progress, checks beside
            // approvals, then notes and the reject/purge box. The fields are wrapped in new Divs
            // inside the two-column containers.
            pageContent.Add(
                new TwoColumnContainer(
                    new Div(divBuildOverview),
                    new Div(divBuildVariables)
                ),

                divPipelineProgress,

                new TwoColumnContainer(
                    new Div(divPreDeploymentChecks),
                    new Div(divBuildApprovals)
                ),

                divNotes,
                divReject
            );
        }

        /// <summary>
        /// Builds the key/value summary table: creation or import, status, commit, release,
        /// artifacts and dependency scan result. It sits under a heading whose edit link is secured
        /// to Builds_ManageBuild for this application.
        /// </summary>
        private void CreateBuildOverview()
        {
            var buildStatusTable = new AhTable();

            // The friendly text is shown inline and the full UTC timestamp goes in the tooltip.
            // The same span is reused by both branches below.
            var createdOn = new Span(WUtil.FormatFriendlyUserActionTime(this.Build.CreatedBy_User_Name, this.Build.CreatedOn_Date, DateTimeFormat.Friendly))
            {
                Title = WUtil.FormatUtcDateTime(this.Build.CreatedOn_Date, DateTimeFormat.Full)
            };
            // A build with no CI build id gets a Created row. Otherwise it counts as imported, and
            // the row tries to link back to the CI build.
            if (this.Build.CIBuild_Id == null)
            {
                buildStatusTable.AddRow(
                    "Created",
                    createdOn
                );
            }
            else
            {
                SimplePageControl titleBlock;
                // Looks up the CI project by name as a secure resource of this application with
                // type code "C". Either lookup can return null. Each null case falls back to a
                // warning block reading "project #id", whose tooltip says which lookup failed.
                var secureResource = Data.DB.SecureResources_GetSecureResourceByName(this.Build.CIProject_Name, this.ApplicationId, "C");
                if (secureResource == null)
                {
                    titleBlock = new InfoBlock(this.Build.CIProject_Name + " #" + this.Build.CIBuild_Id) { Title = $"CI Project \"{this.Build.CIProject_Name}\" not found in this application.", BlockType = InfoBlockType.Warning };
                }
                else
                {
                    var ciServerBuild = Data.DB.CIServerBuilds_GetBuild(secureResource.SecureResource_Id, this.Build.CIBuild_Id);
                    if (ciServerBuild == null)
                    {
                        titleBlock = new InfoBlock(this.Build.CIProject_Name + " #" + this.Build.CIBuild_Id) { Title = $"CI Build not found in this application.", BlockType = InfoBlockType.Warning };
                    }
                    else
                    {
                        // Both lookups succeeded, so the row links to the CI server build through
                        // a connection created from that build's secure resource id.
                        titleBlock = new CIServerBuildHyperlink(ciServerBuild, CIServerConnection.FromSecureResourceId(ciServerBuild.SecureResource_Id));
                    }
                }

                buildStatusTable.AddRow(
                    "Imported",
                    new AhTableCell(titleBlock, " at ", createdOn)
                );
            }

            InfoBlock status;
            // Status is chosen in priority order: Rejected first, then Active when there is no
            // execution yet, then a summary of the latest execution.
            if (this.Build.BuildStatus_Name == "Rejected")
            {
                // An empty rejecter name is replaced by SYSTEM through CoalesceString. The tooltip
                // joins a full timestamp and the rejection notes.
                status = new(
                    "Rejected " + WUtil.FormatFriendlyUserActionTime(AH.CoalesceString(this.Build.RejectedBy_User_Name, "SYSTEM"), this.Build.Rejected_Date, DateTimeFormat.Friendly)
                )
                {
                    Solid = false,
                    Title = WUtil.FormatUtcDateTime(this.Build.Latest_Execution_Date, DateTimeFormat.Full) + " " + this.Build.Rejection_Notes,
                    BlockType = InfoBlockType.Error
                };
            }
            else if (this.Build.Latest_Execution_Id == null)
            {
                status = new(
                    "Active"
                )
                {
                    Solid = false,
                    BlockType = InfoBlockType.Information
                };
            }
            else
            {
                // The first matching case sets the text. Each stage phrase is passed to NullIf
                // together with its bare prefix, which is what the phrase becomes when the stage
                // name is null. Examples: status Deployed with stage "Prod" gives "Released to
                // Prod"; stage "Build" gives "Built"; stage "QA" with a non-error status gives
                // "Deployed to QA"; no stage and no error gives "Executed".
                var type = this.Build.GetConflatedExecutionStatus();
                var stageName = this.Build.Furthest_PipelineStage_Name;
                var text = this.Build.BuildStatus_Name == "Deployed" ? "Released " + AH.NullIf("to " + stageName, "to ")
                    : type == InfoBlockType.Error ? "Failed " + AH.NullIf("in " + stageName, "in ")
                    : stageName == "Build" ? "Built"
                    : stageName == "Import" ? "Imported"
                    : stageName != null ? "Deployed to " + stageName
                    : "Executed";

                // The block holds the text plus a link to the latest execution's details, labelled
                // with its friendly time. Latest_Execution_Id is known to be non-null in this
                // branch.
                status = new(
                    [text + " ", new A(ExecutionDetailsPage.BuildUrl(this.Build.Latest_Execution_Id.Value), WUtil.FormatUtcDateTime(this.Build.Latest_Execution_Date, DateTimeFormat.Friendly))]
                )
                {
                    Solid = false,
                    Title = WUtil.FormatUtcDateTime(this.Build.Latest_Execution_Date, DateTimeFormat.Full),
                    BlockType = type
                };
            }

            buildStatusTable.AddRow(new AhTableRow("Status", status));

            // The Commit row appears only for builds with a Git commit and shows the commit link
            // followed by the branch link.
            if (this.Build.GitCommit != null)
            {
                buildStatusTable.AddRow(
                    "Commit",
                    new AhTableCell(new GitCommitHyperlink(this.Build), " on ", new GitBranchHyperlink(this.Build))
                );
            }

            // The release link is taken from Model.ReleaseModel and is added only when the build
            // has a release id.
            if (this.Build.Release_Id != null)
            {
                buildStatusTable.AddRow("Release", new ReleaseHyperlink(this.Model.ReleaseModel.Release));
            }

            // Any artifact, package or container produces the list control. With none at all, a
            // warning block appears instead, and its tooltip points to a build or import script
            // error.
            if (this.Model.BuildArtifacts.Count > 0 || this.Model.Packages.Count > 0 || this.Model.Containers.Count > 0)
            {
                buildStatusTable.AddRow("Artifacts", new BuildArtifactAndPackagesList(this));
            }
            else
            {
                buildStatusTable.AddRow("Artifacts", new InfoBlock("None")
                {
                    Title = "This generally means there was an error during the build or import script",
                    BlockType = InfoBlockType.Warning,
                    Solid = false
                });
            }

            // The Dependencies row needs a prior package scan (PGLastScan set); without one the
            // row is omitted. Unstable packages take precedence. For example, 12 packages with 3
            // unstable give a warning link "12 packages (3 unstable)". 12 packages with 0 unstable
            // give a plain link. 0 packages give a "No packages found" warning.
            if (this.Model.Build.BuildConfiguration.PGLastScan != null)
            {
                if (this.Model.Build.BuildConfiguration.PGLastUnstable > 0)
                {
                    buildStatusTable.AddRow(
                        "Dependencies",
                        new InfoBlock(InfoBlockType.Warning, new A(PackagesAndDependenciesPage.BuildUrl(this.Model.Build), $"{this.Model.Build.BuildConfiguration.PGLastCount} packages ({this.Model.Build.BuildConfiguration.PGLastUnstable} unstable)"))
                        {
                            Solid = false
                        }
                    );
                }
                else if (this.Model.Build.BuildConfiguration.PGLastCount > 0)
                {
                    buildStatusTable.AddRow(
                        "Dependencies",
                        new A(PackagesAndDependenciesPage.BuildUrl(this.Model.Build), $"{this.Model.Build.BuildConfiguration.PGLastCount} packages")
                    );
                }
                else
                {
                    buildStatusTable.AddRow("Dependencies", new InfoBlock("No packages found")
                    {
                        Title = "This generally means there was an error during the build or import script",
                        BlockType = InfoBlockType.Warning,
                        Solid = false
                    });
                }
            }

            // The table is wrapped in a titled container headed "Build #N Overview". Its edit link
            // opens as a modal.
            this.divBuildOverview.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Build #" + this.Build.Build_Number + " Overview", new A(EditBuildPage.BuildUrl(this.Build.Build_Id), "edit").ToModalLink().ToSecuredLink(BuildMasterSecuredTask.Builds_ManageBuild, this.Build.Application_Id)),
                    buildStatusTable
                )
            );
        }
        /// <summary>
        /// Fills the pipeline section in one of four ways: a deploy prompt for an active build with
        /// no pipeline, nothing for other builds with no pipeline, an error box when an active
        /// build's pipeline failed to load, or a titled timeline.
        /// </summary>
        private void CreatePipelineProgress()
        {
            // An active build without a pipeline gets the deploy prompt only when the
            // application's raft items suggest it can deploy.
            if (this.Build.Pipeline_Name == null && this.Build.BuildStatus_Name == "Active")
            {
                var app = new ApplicationModel(this.ApplicationId);
                // For Docker container applications, the method returns only when there is neither
                // a Dockerfile-type item whose name contains Dockerfile nor a script item whose
                // name contains BuildDockerImage. Having either lets the check continue.
                if (app.ApplicationConfiguration.Target == ApplicationTarget.DockerContainer)
                {
                    if (!app.AllRaftItems.Any(i => i.RaftItemId.ItemType == RaftItemType.Dockerfile && i.ItemName.Contains("Dockerfile", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!app.AllRaftItems.Any(i => (i.RaftItemId.ItemType == RaftItemType.Script || i.RaftItemId.ItemType == RaftItemType.OtterScript) && i.ItemName.Contains("BuildDockerImage", StringComparison.OrdinalIgnoreCase)))
                        {
                            return;
                        }
                    }
                }

                // Every application then needs a Script or OtterScript item whose name starts with
                // "Deploy", ignoring case. Without one, no prompt is shown.
                if (!app.AllRaftItems.Any(i => (i.RaftItemId.ItemType == RaftItemType.Script || i.RaftItemId.ItemType == RaftItemType.OtterScript) && i.ItemName.StartsWith("Deploy", StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // The button label comes from the application target read through
                // ApplicationCache: "Build Image" for Docker container apps, "Deploy Build"
                // otherwise.
                this.divPipelineProgress.Controls.Add(
                    InfoBox.Info(
                        new P("Build #" + this.Build.Build_Number + " is active and eligible for deployment. You can also ", new A(EditBuildStatusPage.BuildUrl(this.Build.Build_Id), "change the status").ToModalLink(), " to Deployed or Rejected to prevent further deployments on the build."),
                        new ActionButtonContainer(new ButtonLink(Deploy.DeployBuildPage.BuildUrl(this.Model.Build), ApplicationCache.GetApplication(this.ApplicationId).ApplicationConfiguration.Target == ApplicationTarget.DockerContainer ? "Build Image" : "Deploy Build").ToModalLink())
                    )
                );
                // Returns so the timeline below is never rendered for a pipeline-less active
                // build.
                return;
            }

            if (this.Build.Pipeline_Name == null)
                return; // no pipeline, so no stage history

            // The title is made to end with "Pipeline". "Release" becomes "Release Pipeline",
            // while "Release pipeline" is left as is because the check ignores case.
            string title = this.Model.PipelineLoadResults.Name;
            if (!title.EndsWith("Pipeline", StringComparison.OrdinalIgnoreCase))
            {
                title += " Pipeline";
            }

            TitledContainerHeading heading;
            // An active build needs a valid pipeline to show progress. A non-active build shows
            // stage history without that check, because its timeline reads only recorded
            // promotions and the build row.
            if (this.Build.BuildStatus_Name == "Active")
            {
                if (!this.Model.PipelineLoadResults.Valid)
                {
                    this.divPipelineProgress.Controls.Add(
                        InfoBox.Error("There was an error loading the " + this.Model.PipelineLoadResults.Name + " Pipeline: " + this.Model.PipelineLoadResults.Error)
                    );
                    return;
                }

                // The progress heading also links to the pipeline's overview page.
                heading = new TitledContainerHeading(title + " Progress", new A(PipelineOverviewPage.BuildUrl(this.Model.PipelineLoadResults.PipelineId, this.Build.Application_Id), "view pipeline"));
            }
            else
            {
                heading = new TitledContainerHeading(title + " Stage History");
            }

            // The pipeline-progress CSS class is set only when the timeline is actually shown.
            this.divPipelineProgress.Class = "pipeline-progress";
            this.divPipelineProgress.Controls.Add(
                new TitledContainer(heading, new BuildPromotionStatusTimeline3(this.Model))
            );
        }
        /// <summary>
        /// Lists the checks that gate the next stage: deployment window, manual approvals,
        /// automated checks and automatic approvals, one row each in tblChecks.
        /// </summary>
        private async Task CreatePreDeploymentChecksAsync()
        {
            // The same preconditions as CreateBuildApprovals: a named pipeline, Active status, and
            // a pipeline that loaded.
            if (string.IsNullOrEmpty(this.Build.Pipeline_Name) || this.Build.BuildStatus_Name != "Active" || !this.Model.PipelineLoadResults.Valid)
                return;

            // The next stage is the first pipeline stage when nothing has been promoted yet,
            // otherwise the stage after the last promotion's stage. At the end of the pipeline it
            // is null and the section stays empty. thisStage is used only for the auto-deploy
            // sentence at the bottom.
            var lastPromotion = this.Model.BuildPromotions.LastOrDefault();
            var thisStage = lastPromotion == null ? null : this.Model.Pipeline.TryGetStage(lastPromotion.PipelineStage_Name);
            var nextStage = lastPromotion == null ? this.Model.Pipeline.Stages.FirstOrDefault() : this.Model.Pipeline.TryGetNextStage(lastPromotion.PipelineStage_Name);
            if (nextStage == null)
                return;

            var tblChecks = new StyledTable();

            // Local helper that appends one non-solid InfoBlock row with the given severity, text
            // and tooltip. Every row except the automated-check and automatic-approval rows goes
            // through it.
            void clw(InfoBlockType type, string text, string details)
            {
                tblChecks.Rows.Add(new StyledTableRow(new InfoBlock(text)
                {
                    BlockType = type,
                    Solid = false,
                    Title = details
                }));
            }

            if (nextStage.Gate.DeploymentWindows.Any())
            {
                // word carries its own spaces, so the sentence reads correctly either way. For
                // example, an eligible build's tooltip reads "The current time (…) is within the
                // deployment window: " followed by each window's description, comma-separated. The
                // shown time is the server's local time from DateTime.Now.
                var status = this.Model.GetDeploymentWindowStatus(nextStage);
                var word = status.IsEligible ? " " : " not ";
                var text = $"The current time ({DateTime.Now.ToShortTimeString()}) is{word}within the deployment window: " + string.Join(", ", status.Windows.Select(w => w.GetDescription()));
                if (status.IsEligible)
                {
                    clw(InfoBlockType.Success, "In deployment window", text);
                }
                else
                {
                    clw(InfoBlockType.Warning, "Not in deployment window", text);
                }
            }
            else
            {
                clw(InfoBlockType.Information, "No deployment window restrictions", "");
            }

            // Approval status is fetched only when the gate has approvals. A fetch failure becomes
            // an error row carrying the full exception text in its tooltip, and all
            // approval-related rows are skipped. The window row above is kept.
            ApprovalStatus approvalStatus = null;
            bool approvalsLoaded = true;
            try
            {
                approvalStatus = nextStage.Gate.HasApprovals ? await this.Model.GetApprovalStatusAsync(nextStage) : null;
            }
            catch (Exception ex)
            {
                clw(InfoBlockType.Error, "Error reading approvals: " + ex.Message, ex.ToString());
                approvalsLoaded = false;
            }

            if (approvalsLoaded)
            {
                // A received count equal to the required count is a success. Any other pair, such
                // as 1/2, is a warning.
                if (nextStage.Gate.HasManualApprovals)
                {
                    var received = approvalStatus.ManualApprovalsReceivedCount;
                    var required = approvalStatus.ManualApprovalsRequiredCount;
                    clw(received == required ? InfoBlockType.Success : InfoBlockType.Warning, $"{received}/{required} manual approvals received", "");
                }
                else
                {
                    clw(InfoBlockType.Information, "No manual approvals are configured", "");
                }

                // Each automated check maps Met to Success, NotMet to Warning, and any other state
                // to Information.
                if (nextStage.Gate.AutomatedChecks.HasAutomatedChecks)
                {
                    foreach (var check in approvalStatus.AutomatedChecks)
                    {
                        var checkType = check.State == PromotionRequirementState.Met ? InfoBlockType.Success : check.State == PromotionRequirementState.NotMet ? InfoBlockType.Warning : InfoBlockType.Information;
                        tblChecks.Rows.Add(new StyledTableRow(new InfoBlock(check.Description)
                        {
                            BlockType = checkType,
                            Solid = false
                        }));
                    }
                }
                else
                {
                    clw(InfoBlockType.Information, "No issue status, test status, or variable requirements", "");
                }

                // The null-conditional Count comparison treats a null AutomaticApprovals list as
                // empty. Automatic approvals use the same state-to-severity mapping as automated
                // checks, and nothing is added when there are none.
                if (nextStage.Gate.AutomaticApprovals?.Count > 0)
                {
                    foreach (var approval in approvalStatus.AutomaticApprovals)
                    {
                        var checkType = approval.State == PromotionRequirementState.Met ? InfoBlockType.Success : approval.State == PromotionRequirementState.NotMet ? InfoBlockType.Warning : InfoBlockType.Information;
                        tblChecks.Rows.Add(new StyledTableRow(new InfoBlock(approval.Description)
                        {
                            BlockType = checkType,
                            Solid = false
                        }));
                    }
                }
            }

            // When thisStage exists, exactly one explanatory sentence is visible: automatic when
            // that stage auto-promotes, manual otherwise. With no prior promotion thisStage is
            // null, so `?? false` and `== false` both give false and both sentences are hidden.
            this.divPreDeploymentChecks.Controls.Add(
                new TitledContainer($"Pre-deployment Checks for {nextStage.Name}",
                    new Div("When all pre-deployment checks have been met, this build will ", new I("automatically deploy"), " to ", nextStage.Name, ".") { Visible = thisStage?.AutoPromote ?? false },
                    new Div("When all pre-deployment checks have been met, this build can be ", new I("manually deployed"), " to ", nextStage.Name, ".") { Visible = thisStage?.AutoPromote == false },
                    tblChecks
                )
            );
        }
        /// <summary>
        /// Shows the manual approval checklist for the same next stage the pre-deployment checks
        /// use, under the same preconditions. The stage is recomputed here rather than shared
        /// between the two methods.
        /// </summary>
        private void CreateBuildApprovals()
        {
            if (string.IsNullOrEmpty(this.Build.Pipeline_Name) || this.Build.BuildStatus_Name != "Active" || !this.Model.PipelineLoadResults.Valid)
                return;

            var lastPromotion = this.Model.BuildPromotions.LastOrDefault();
            var nextStage = lastPromotion == null ? this.Model.Pipeline.Stages.FirstOrDefault() : this.Model.Pipeline.TryGetNextStage(lastPromotion.PipelineStage_Name);
            if (nextStage == null)
                return;

            var approvalStatus = new ManualApprovalChecklist(this.Model, nextStage);

            this.divBuildApprovals.Controls.Add(
                new TitledContainer(
                    $"Manual Approvals for {nextStage.Name}",
                    approvalStatus
                )
            );
        }
        /// <summary>
        /// The variables and notes sections are always rendered and delegate entirely to their
        /// controls.
        /// </summary>
        private void CreateBuildVariables() => this.divBuildVariables.Controls.Add(new BuildVariables2(this.Model));
        private void CreateNotes() => this.divNotes.Controls.Add(new ReleaseNotes(this.Model));
        /// <summary>
        /// Only users who may manage builds for this application see this section. Active builds
        /// get a reject button; any other status gets a purge button.
        /// </summary>
        private void CreateReject()
        {
            var build = this.Model.Build;
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: build.Application_Id))
                return;

            if (build.BuildStatus_Name == "Active")
            {
                // active
                this.divReject.Controls.Add(
                    new TitledContainer(
                        "Reject Build",
                        InfoBox.Info(
                            "Rejecting this build will prevent deployment to further stages in the pipeline.",
                            new ActionButtonContainer(
                                new ButtonLink(RejectBuildPage.BuildUrl(this.BuildId), $"Reject Build #{build.Build_Number}") { Color = ButtonColor.Red }.ToModalLink(true)
                            )
                        )
                    )
                );
            }
            else if (build.BuildStatus_Name != "Active")
            {
                // Every non-active status offers purge instead, as a non-solid magenta button in a
                // modal.
                this.divReject.Controls.Add(
                    new TitledContainer(
                        "Purge Build",
                        InfoBox.Info(
                            "Purging a build will remove all data related to the build.",
                            new ActionButtonContainer(
                                new ButtonLink(PurgeBuildPage.BuildUrl(this.BuildId), $"Purge Build #{build.Build_Number}") { Color = ButtonColor.Magenta, Solid = false }.ToModalLink(true)
                            )
                        )
                    )
                );
            }
        }

        /// <summary>
        /// Adds the page's side-by-side JavaScript resource.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("~/pages/builds/buildoverviewpage.cs.js"));
        }

        /// <summary>
        /// Renders the Artifacts row: one line per artifact, then the newest active version of each
        /// package name and of each container resource. In database storage mode, artifact lines
        /// are built only during a partial render, and the full page emits a script that requests
        /// that render.
        /// </summary>
        private sealed class BuildArtifactAndPackagesList : Div
        {
            public BuildArtifactAndPackagesList(BuildOverviewPage page)
            {
                // Throws HttpArgumentException when the page's application is not in the cache,
                // because the storage mode comes from its configuration.
                this.Page = page;
                var application = ApplicationCache.GetApplication(this.Page.ApplicationId);
                if (application == null)
                    throw new HttpArgumentException("ApplicationId", $"Application ID={this.Page.ApplicationId} does not exist");

                // An application-level storage mode overrides the global artifacts mode. Database
                // mode turns on Ajax rendering and requires an element id, which the WriteHtml
                // script uses to target this Div.
                this.mode = application.ApplicationConfiguration.ArtifactStorageMode ?? BuildMasterConfig.Artifacts.Mode;
                this.IsIdRequired = this.RenderAjax;
            }

            private BuildOverviewPage Page { get; }
            private readonly ArtifactStorageMode mode;
            private bool RenderAjax => this.mode == ArtifactStorageMode.Database;

            /// <summary>
            /// Artifacts load when not in Ajax mode or during the partial render itself. Packages
            /// and containers are added every time, after any artifacts.
            /// </summary>
            protected override async Task InitializeAsync()
            {
                if (!this.RenderAjax || this.Page.IsPartialRender())
                {
                    await this.InitializeArtifactsAsync();
                }

                // Keeps active packages only, newest Package_Id first, then takes the first of
                // each name group, so the highest id per name wins. For example, ids 5 (v1.0) and
                // 9 (v1.1) of "lib" yield only "lib 1.1".
                foreach (var p in this.Page.Model.Packages.Where(p => p.Active_Indicator).OrderByDescending(p => p.Package_Id).GroupBy(p => p.Package_Name).Select(g => g.First()))
                {
                    // packageName starts as plain text and is replaced by a link when the source
                    // offers a view URL. The catch block still has this value to show in its error
                    // block.
                    object packageName = " " + p.Package_Name + " " + p.Version_Text;
                    try
                    {
                        // Maps the package type code to the icon file suffix. Any code not listed
                        // falls back to upack.
                        string packageType = p.PackageType_Code switch
                        {
                            "N" => "nuget",
                            "J" => "npm",
                            "M" => "maven",
                            "P" => "pypi",
                            _ => "upack"
                        };

                        // The source is resolved with this application's credential context and
                        // the request's cancellation token. A null source or null view URL leaves
                        // plain text. Any exception turns the row into an error block with the
                        // message as its tooltip.
                        var packageSource = await AhPackages.GetPackageSourceAsync(new PackageSourceId(p.PackageSource_Name), new CredentialResolutionContext(this.Page.ApplicationId, null), this.Page.Context.CancellationToken);
                        string viewUrl = packageSource?.GetViewPackageUrl(p.Package_Name, p.Version_Text);
                        if (viewUrl != null)
                        {
                            packageName = new A(packageName!) { Target = "_blank", Href = viewUrl };
                        }

                        this.Controls.Add(new Div(new Img("/Resources/Images/Icons/package-" + packageType + ".svg", Data.Domains.PackageTypes.GetName(p.PackageType_Code)) { Style = "height: 14px;" }, packageName));
                    }
                    catch (Exception ex)
                    {
                        this.Controls.Add(new Div(new InfoBlock(packageName) { Title = ex.Message, BlockType = InfoBlockType.Error }));
                    }
                }

                // Containers are filtered and ordered like packages but grouped by secure resource
                // name, so each repository resource shows only its newest active container.
                foreach (var c in this.Page.Model.Containers.Where(c => c.Active_Indicator).OrderByDescending(p => p.Container_Id).GroupBy(c => c.SecureResource_Name).Select(g => g.First()))
                {
                    // The fallback text uses the tag, or a 12-character hash string of the image
                    // digest when there is no tag. It stays in place if creating the connection
                    // throws.
                    object containerName = " " + c.Repository_Name + ":" + (c.Tag_Name ?? DockerRepositoryConnection.ToHashString(c.Image_Digest, 12));
                    try
                    {
                        var rConn = DockerRepositoryConnection.FromSecureResourceName(this.Page.Model.Build.Application_Id, c.SecureResource_Name);
                        // The displayed name depends on the connection. No connection shows
                        // repository:tag. The specifically matched repository type with a service
                        // gives a link to its container tag overview, built from the service URL
                        // and feed name with trailing slashes trimmed. Anything else shows the
                        // connection's repository with the tag.
                        containerName = rConn switch
                        {
                            null => c.Repository_Name + ":" + c.Tag_Name,
                            { DockerRepository: ProGetDockerRepository proget, ProGetService: { } service } => new A($"{service.ServiceUrl?.TrimEnd('/')}/containers/tags/{proget.FeedName?.TrimEnd('/')}/{proget.RepositoryName}/{c.Tag_Name}/overview", proget.RepositoryName + ":" + c.Tag_Name)
                            {
                                Target = "_blank"
                            },
                            _ => rConn.Repository + ":" + c.Tag_Name
                        };

                        this.Controls.Add(new Div(new Img("/Resources/Images/Icons/package-docker.svg", "Docker") { Style = "height: 14px;" }, containerName));
                    }
                    catch (Exception ex)
                    {
                        this.Controls.Add(new Div(new InfoBlock(containerName) { Title = ex.Message, BlockType = InfoBlockType.Error }));
                    }
                }
            }
            /// <summary>
            /// Adds one line per build artifact. A name prefix is added only when there is more
            /// than one artifact, so two artifacts show "site: 12 files (size)" while a single one
            /// shows "12 files (size)".
            /// </summary>
            private async Task InitializeArtifactsAsync()
            {
                foreach (var buildArtifact in this.Page.Model.BuildArtifacts)
                {
                    object child;
                    string name = this.Page.Model.BuildArtifacts.Count > 1 ? buildArtifact.Artifact_Name + ": " : "";
                    var artifact = new Artifact(buildArtifact);
                    var execDetails = new SimplePageControl();
                    // The execution details link is attached only to the No Files, Missing and
                    // Error blocks.
                    if (buildArtifact.Execution_Id != null)
                    {
                        execDetails.Controls.Add(" [", new A(ExecutionDetailsPage.BuildUrl(buildArtifact.Execution_Id.Value), "details"), "]");
                    }

                    try
                    {
                        // A missing file shows a warning. In database mode, an existing artifact
                        // links to the browse page with its size. Other modes open the zip and
                        // count its entries. Any exception shows an Error block whose tooltip
                        // carries the message.
                        bool exists = await artifact.FileExistsAsync();

                        if (exists)
                        {
                            // A null size falls back to its default of zero before formatting.
                            var size = (await artifact.GetFileSizeAsync()).GetValueOrDefault().FormatSize();
                            if (this.mode == ArtifactStorageMode.Database)
                            {
                                child = new A(BrowseArtifactPage.BuildUrl(this.Page.Build, artifact.Name), name + " " + size);
                            }
                            else
                            {
                                using ZipArchive zip = await artifact.OpenZipAsync(this.Page.Context.CancellationToken);
                                // Directory entries are excluded, so an archive holding only
                                // folders counts as empty and shows No Files.
                                int count = zip.Entries.Count(t => !t.IsDirectory());
                                if (count > 0)
                                {
                                    child = new A(BrowseArtifactPage.BuildUrl(this.Page.Build, artifact.Name), $"{name}{count} files ({size})");
                                }
                                else
                                {
                                    child = new InfoBlock(name + "No Files", execDetails) { BlockType = InfoBlockType.Warning, Solid = false };
                                }
                            }
                        }
                        else
                        {
                            child = new InfoBlock(name + "Missing", execDetails) { BlockType = InfoBlockType.Warning, Solid = false, Title = "File no longer accessible or deleted" };
                        }
                    }
                    catch (Exception ex)
                    {
                        child = new InfoBlock("Error", execDetails) { BlockType = InfoBlockType.Error, Solid = false, Title = "Error: " + ex.Message };
                    }

                    // Each artifact, whatever its outcome, is wrapped in its own Div line.
                    this.Controls.Add(new Div(child));
                }
            }

            /// <summary>
            /// Writes the Div. Then, only on a full render in Ajax mode, appends a page-ready
            /// script asking the client to partially render this control by its ID. The doubled
            /// braces are escaped braces in the interpolated string.
            /// </summary>
            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                base.WriteHtml(writer);

                if (!this.RenderAjax || this.Page.IsPartialRender())
                    return;

                writer.Write(new JavascriptBlock($"$(function(){{AhWeb.PartialRender('{this.ID}');}})"));
            }
        }
        /// <summary>
        /// Timeline of the build's pipeline stages. Non-active builds show recorded promotions
        /// followed by a rejected or deployed marker. Active builds show every pipeline stage with
        /// its promotion, schedule or available action, plus a separator icon describing the step
        /// to the next stage.
        /// </summary>
        private sealed class BuildPromotionStatusTimeline3 : Timeline4
        {
            private readonly BuildModel model;

            public BuildPromotionStatusTimeline3(BuildModel model)
            {
                this.model = model;
            }

            /// <summary>
            /// Shortcuts onto the shared BuildModel; nothing is cached here.
            /// </summary>
            private Pipeline Pipeline => this.model.Pipeline;
            private Data.Tables.Builds_Extended Build => this.model.Build;
            private IReadOnlyList<Data.Tables.BuildPromotions_Extended> Promotions => this.model.BuildPromotions;
            private IReadOnlyList<Data.Tables.BuildPromotionsScheduled_Extended> ScheduledPromotions => this.model.ScheduledBuildPromotions;

            /// <summary>
            /// All items are added before the base initialization runs.
            /// </summary>
            protected override async Task InitializeAsync()
            {
                if (this.Build.BuildStatus_Name != "Active")
                {
                    this.AddItemsForNonActiveBuilds();
                }
                else
                {
                    await this.AddItemsForActiveBuildAsync();
                }

                await base.InitializeAsync();
            }

            /// <summary>
            /// prevItem tracks the last added promotion so a rejection can replace its separator
            /// with a no-entry icon. With no promotions, the rejected item is still added.
            /// </summary>
            private void AddItemsForNonActiveBuilds()
            {
                Timeline4Item prevItem = null;

                for (int i = 0; i < this.Promotions.Count; i++)
                {
                    var item = this.CreateItemForPromotion(this.Promotions[i]);
                    // Only completed promotions get a check separator. No stage object is passed,
                    // so these items show just the stage name.
                    if (this.Promotions[i].PromotionStatus_Name == "Completed")
                    {
                        item.SeparatorImageSrc = "/Resources/Images/pipelines/check.svg";
                    }

                    prevItem = item;
                    this.Add(prevItem);
                }

                if (this.Build.BuildStatus_Name == "Rejected")
                {
                    if (prevItem != null)
                    {
                        prevItem.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";
                    }

                    // The rejected item shows the friendly date with the full date in its tooltip,
                    // the rejecter, and a "Rejected" status-edit link secured to
                    // Builds_ManageBuild.
                    var on = new Li(WUtil.FormatUtcDateTime(this.Build.Rejected_Date, DateTimeFormat.Friendly))
                    {
                        Attributes = { ["title"] = WUtil.FormatUtcDateTime(this.Build.Rejected_Date, DateTimeFormat.Full) }
                    };

                    var by = new Li("by " + this.Build.RejectedBy_User_Name)
                    {
                        Attributes = { ["title"] = this.Build.CreatedBy_User_Name }
                    };

                    // Rejection notes are appended to the "by" tooltip only when present.
                    if (!string.IsNullOrEmpty(this.Build.Rejection_Notes))
                    {
                        by.Attributes["title"] += ": " + this.Build.Rejection_Notes;
                    }

                    var link = new ModalHyperLink(EditBuildStatusPage.BuildUrl(this.Build.Build_Id), "Rejected").ToSecuredLink(BuildMasterSecuredTask.Builds_ManageBuild, this.Build.Application_Id);
                    this.Add(new Timeline4Item(link, on, by) { Status = StatusType.Failed });
                }

                // A Deployed build ends with a single secured status-edit link item labelled
                // "deployed".
                if (this.Build.BuildStatus_Name == "Deployed")
                {
                    var releasedLink = new ModalHyperLink(EditBuildStatusPage.BuildUrl(this.Build.Build_Id), "deployed").ToSecuredLink(BuildMasterSecuredTask.Builds_ManageBuild, this.Build.Application_Id);
                    this.Add(new Timeline4Item(releasedLink));
                }
            }
            /// <summary>
            /// First pairs each stage with its neighbours and with the first promotion and
            /// scheduled promotion matching its name, ignoring case. Then asks the model whether
            /// each stage, and the stage after it, can be promoted. Finally builds one timeline
            /// item per stage.
            /// </summary>
            private async Task AddItemsForActiveBuildAsync()
            {
                var promotionScheduleItems = this.Pipeline.Stages.Select(
                        (stage, i) =>
                        {
                            // The first stage has no previous stage and the last has no next one.
                            // Their matching promotion lookups are then null as well.
                            var nextStage = i + 1 < this.Pipeline.Stages.Count ? this.Pipeline.Stages[i + 1] : null;
                            var prevStage = i > 0 ? this.Pipeline.Stages[i - 1] : null;
                            var promotion = this.Promotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, stage.Name, StringComparison.OrdinalIgnoreCase));
                            var nextPromotion = nextStage == null ? null : this.Promotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, nextStage.Name, StringComparison.OrdinalIgnoreCase));
                            var prevPromotion = prevStage == null ? null : this.Promotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, prevStage.Name, StringComparison.OrdinalIgnoreCase));
                            var scheduled = this.ScheduledPromotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, stage.Name, StringComparison.OrdinalIgnoreCase));
                            var nextScheduled = nextStage == null ? null : this.ScheduledPromotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, nextStage.Name, StringComparison.OrdinalIgnoreCase));

                            return new { stage, nextStage, prevStage, promotion, nextPromotion, prevPromotion, scheduled, nextScheduled };
                        }
                    )
                    .ToList();

                // CanPromoteAsync is called only when stage sequence is enforced. A stage is
                // checked when it has no promotion and is either the first stage or follows a
                // completed one. The next stage is checked when this stage completed and the next
                // has no promotion yet.
                var promotionState = (await promotionScheduleItems.ToAsyncEnumerable().Select(async (sp, i, c) =>
                {
                    // Both flags default to false, so stages skipped by the checks below count as
                    // neither promotable nor followed by a promotable stage.
                    AnnotatedBool canPromote = false;
                    AnnotatedBool canPromoteNext = false;
                    if (sp.promotion == null && this.Pipeline.EnforceStageSequence && (i == 0 || sp.prevPromotion?.PromotionStatus_Name == "Completed"))
                    {
                        canPromote = await this.model.CanPromoteAsync(sp.stage.Name);
                    }

                    if (sp.nextPromotion == null && this.Pipeline.EnforceStageSequence && sp.promotion?.PromotionStatus_Name == "Completed" && sp.nextStage?.Name != null)
                    {
                        canPromoteNext = await this.model.CanPromoteAsync(sp.nextStage.Name);
                    }

                    return new
                    {
                        sp.stage,
                        sp.prevStage,
                        sp.nextStage,
                        sp.promotion,
                        sp.prevPromotion,
                        sp.nextPromotion,
                        sp.scheduled,
                        sp.nextScheduled,
                        canPromote = canPromote.Success,
                        reasonCannotPromote = canPromote.FailureReason,
                        canPromoteNext = canPromoteNext.Success,
                        reasonCannotPromoteNext = canPromoteNext.FailureReason
                    };
                }).ToListAsync());


                foreach (var item in promotionState)
                {
                    Timeline4Item timelineItem;
                    // A stage with a promotion reuses the promotion item. Otherwise the first case
                    // that fits applies: scheduled, promotable, previous stage completed (force),
                    // or finally a linked title for users who can deploy.
                    if (item.promotion != null)
                    {
                        timelineItem = this.CreateItemForPromotion(item.promotion, item.stage);
                    }
                    else
                    {
                        // Default stage item from the pipeline, used when nothing has been
                        // promoted to this stage.
                        timelineItem = new Timeline4Item(this.Pipeline, item.stage);

                        if (item.scheduled != null)
                        {
                            // Users who can deploy to the stage get a modal link to the promote
                            // page; others see the same label as plain text.
                            var a = this.model.CanPerformDeploy(item.stage.Name)
                                ? InfoBlock.Pending(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.Build.Build_Id, item.stage.Name), "automatic"))
                                : InfoBlock.Pending("automatic");
                            timelineItem.Status = StatusType.Pending;

                            var liOn = new Li();
                            // A scheduled time already in the past is shown as blocked, since the
                            // promotion is waiting on approvals. A future time shows the scheduled
                            // date. Both times are compared in UTC.
                            if (DateTime.UtcNow > item.scheduled.PromoteOn_Date)
                            {
                                liOn.InnerHtml = "<i>blocked</i>";
                                liOn.Attributes["title"] = "will automatically deploy once all approvals are met";
                            }
                            else
                            {
                                liOn.InnerText = WUtil.FormatUtcDateTime(item.scheduled.PromoteOn_Date, DateTimeFormat.Friendly);
                                liOn.Attributes["title"] = "will automatically deploy once all approvals are met and time has passed";
                            }

                            timelineItem.Add(liOn);
                            timelineItem.Add(new Li(a));
                        }
                        else if (item.canPromote)
                        {
                            var a = this.model.CanPerformDeploy(item.stage.Name)
                                ? InfoBlock.Pending(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.Build.Build_Id, item.stage.Name), "deploy"))
                                : InfoBlock.Pending("deploy");
                            timelineItem.Status = StatusType.Pending;
                            timelineItem.Add(new Li(a));
                        }
                        else if (item.prevPromotion?.PromotionStatus_Name == "Completed")
                        {
                            // Reached when canPromote is false but the previous stage completed.
                            // This includes every such stage when EnforceStageSequence is off,
                            // because canPromote is never computed then.
                            var a = this.model.CanPerformForce(item.stage.Name)
                                ? InfoBlock.Warning(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.Build.Build_Id, item.stage.Name), "force"))
                                : InfoBlock.Warning("force");
                            timelineItem.Status = StatusType.Warning;
                            timelineItem.Add(new Li(a));
                        }
                        else if (this.model.CanPerformDeploy(item.stage.Name))
                        {
                            // Replaces the stage title with a promote link, so users with deploy
                            // rights can open the promote page from the stage name.
                            timelineItem.Title.Controls.Clear();
                            timelineItem.Title.Controls.Add(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.Build.Build_Id, item.stage.Name), item.stage.Name));
                        }
                    }

                    // Separator icon, first match wins: check when the next stage has a promotion,
                    // clock when it is scheduled, spinner while this stage executes, no-entry when
                    // this stage failed or completed without the next being promotable, then a
                    // play or spinner icon when it is promotable.
                    if (item.nextPromotion != null)
                    {
                        timelineItem.SeparatorImageSrc = "/Resources/Images/pipelines/check.svg";
                    }
                    else if (item.nextScheduled != null || item.nextPromotion?.PromotionStatus_Name == "AwaitingExecution")
                    {
                        timelineItem.SeparatorImageSrc = "/Resources/Images/pipelines/purple-clock.svg";
                    }
                    else if (item.promotion?.PromotionStatus_Name == "Executing")
                    {
                        timelineItem.SeparatorImageSrc = "/Resources/Images/pipelines/status-loading.gif";
                    }
                    else if (item.promotion?.PromotionStatus_Name == "Failed")
                    {
                        timelineItem.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";
                    }
                    else if (item.promotion?.PromotionStatus_Name == "Completed" && !item.canPromoteNext)
                    {
                        timelineItem.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";
                    }
                    else if (item.canPromoteNext)
                    {
                        // Auto-promoting stages show a spinner because the next step starts on its
                        // own; manual stages show a play button.
                        timelineItem.SeparatorImageSrc = item.stage.AutoPromote ? "/Resources/Images/pipelines/status-loading.gif" : "/Resources/Images/pipelines/green-play-button.svg";
                    }

                    this.Add(timelineItem);
                }

                // Without enforced sequence, a final "set deployed" item is appended, secured to
                // Builds_DeployBuild. It is marked successful when the last stage's promotion
                // completed.
                if (!this.Pipeline.EnforceStageSequence)
                {
                    var lastPromotion = new Timeline4Item(new ModalHyperLink(DeployBuildPage.BuildUrl(this.Build.Build_Id), "set deployed").ToSecuredLink(BuildMasterSecuredTask.Builds_DeployBuild, this.Build.Application_Id));

                    if (promotionState.LastOrDefault()?.promotion?.PromotionStatus_Name == "Completed")
                    {
                        lastPromotion.Status = StatusType.Success;
                    }

                    this.Add(lastPromotion);
                }
            }

            /// <summary>
            /// Builds an item for a recorded promotion. With a stage and AwaitingExecution status,
            /// it defers to CreateItemForExecutingPromotion. The status starts from the promotion
            /// status, ignoring case: Completed gives Success, Failed gives Failed, anything else
            /// gives Pending. The latest execution's code may then override it.
            /// </summary>
            private Timeline4Item CreateItemForPromotion(Data.Tables.BuildPromotions_Extended promotion, PipelineStage stage = null)
            {
                if (stage != null && promotion.PromotionStatus_Name == "AwaitingExecution")
                {
                    return this.CreateItemForExecutingPromotion(promotion, stage);
                }

                var item = stage == null ? new Timeline4Item(new Span(promotion.PipelineStage_Name)) : new Timeline4Item(this.Pipeline, stage);

                var promotionStatus = string.Equals(promotion.PromotionStatus_Name, "Completed", StringComparison.OrdinalIgnoreCase) ? StatusType.Success
                    : string.Equals(promotion.PromotionStatus_Name, "Failed", StringComparison.OrdinalIgnoreCase) ? StatusType.Failed
                    : StatusType.Pending;
                item.Status = promotionStatus;

                // Time and run code come from the newest stage execution of this promotion, then
                // the newest target execution, then the promotion date with code "S". A default
                // start date means no match, since FirstOrDefault on an empty tuple sequence
                // returns default values.
                var (promotionTime, promotionRunState) = (from e in this.model.StageExecutions where e.Promotion_Id == promotion.Promotion_Id orderby e.ExecutionStart_Date descending select (e.ExecutionStart_Date, e.ExecutionStatus_Code)).FirstOrDefault();

                if (promotionTime == default)
                {
                    (promotionTime, promotionRunState) = (from t in this.model.TargetExecutions where t.Promotion_Id == promotion.Promotion_Id orderby t.ExecutionStart_Date descending select (t.ExecutionStart_Date, t.ExecutionStatus_Code)).FirstOrDefault();
                }

                if (promotionTime == default)
                {
                    (promotionTime, promotionRunState) = (promotion.Promoted_Date, "S");
                }

                // Run code "W" turns the item into a warning and "E" marks it failed, even over a
                // completed promotion. Any other code keeps the promotion-based status.
                if (promotionRunState == "W")
                {
                    item.Status = StatusType.Warning;
                }
                else if (promotionRunState == "E")
                {
                    item.Status = StatusType.Failed;
                }

                var on = new Li()
                {
                    InnerText = WUtil.FormatUtcDateTime(promotionTime, DateTimeFormat.Friendly),
                    Attributes = { ["title"] = WUtil.FormatFriendlyUserActionTime(promotion.PromotedBy_Name, promotionTime, DateTimeFormat.Full) }
                };

                // The link text follows the promotion status, not the overridden item status. So
                // an "E" run on a completed promotion still reads "details", while the block
                // colour follows the item status and shows an error.
                var txt = new ModalHyperLink
                {
                    Href = Applications.Builds.Promotions.PromotionDetailsPage.BuildUrl(promotion.Promotion_Id),
                    InnerText = promotionStatus == StatusType.Failed ? "resolve" : "details"
                };

                var info = new InfoBlock(txt)
                {
                    BlockType = item.Status == StatusType.Failed ? InfoBlockType.Error
                        : item.Status == StatusType.Success ? InfoBlockType.Success
                        : item.Status == StatusType.Warning ? InfoBlockType.Warning
                        : InfoBlockType.Information
                };

                item.Add(on);
                item.Add(new Li(info));

                return item;
            }

            /// <summary>
            /// For a promotion awaiting execution: with no matching stage execution it shows
            /// "pending". With run state "X", or a start time earlier than one minute from now, it
            /// shows "executing". Otherwise it shows the scheduled start time.
            /// </summary>
            private Timeline4Item CreateItemForExecutingPromotion(Data.Tables.BuildPromotions_Extended promotion, PipelineStage stage)
            {
                var item = new Timeline4Item(this.Pipeline, stage);
                item.Status = StatusType.Pending;
                // The first stage execution for this stage whose run state code is not "C" decides
                // which of the three displays is used.
                var exec = this.model.StageExecutions.FirstOrDefault(e => e.PipelineStage_Name == promotion.PipelineStage_Name && e.ExecutionRunState_Code != "C");
                if (exec == null)
                {
                    item.Add(new Li(InfoBlock.Pending(new ModalHyperLink(Applications.Builds.Promotions.PromotionDetailsPage.BuildUrl(promotion.Promotion_Id), "pending"))));
                    return item;
                }

                if (exec.ExecutionRunState_Code == "X" || exec.ExecutionStart_Date < DateTime.UtcNow.AddMinutes(1))
                {
                    item.Add(new Li(new InfoBlock(new ModalHyperLink(Applications.Builds.Promotions.PromotionDetailsPage.BuildUrl(promotion.Promotion_Id), "executing"))
                    {
                        BlockType = InfoBlockType.Information
                    }));
                    return item;
                }

                // Scheduled case: the friendly start time is shown with a tooltip, and the comment
                // block gets the "scheduled" class.
                item.Add(new Li()
                {
                    InnerText = WUtil.FormatUtcDateTime(exec.ExecutionStart_Date, DateTimeFormat.Friendly),
                    Attributes = { ["title"] = "will automatically execute at the scheduled time" }
                });

                item.Add(new Li(new InfoBlock(new ModalHyperLink(Applications.Builds.Promotions.PromotionDetailsPage.BuildUrl(promotion.Promotion_Id), "scheduled"))
                {
                    BlockType = InfoBlockType.Comment,
                    Classes = { "scheduled" }
                }));

                return item;
            }
        }
        /// <summary>
        /// Table of build variables. Editing and deleting are offered only for an Active build when
        /// the user can manage builds and the pipeline defines no template variables. With
        /// templates, the header link switches to setting values from the template.
        /// </summary>
        private sealed class BuildVariables2 : Div
        {
            public BuildVariables2(BuildModel model)
            {
                var build = model.Build;
                bool canMakeChanges = build.BuildStatus_Name == "Active" && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: build.Application_Id);
                bool usingTemplates = false;
                if (model.Pipeline != null && model.Pipeline.TemplateVariables.Count > 0)
                    usingTemplates = true;

                this.Classes.Add("variable-value-container");

                var tblVars = new StyledTable();

                var renderFactory = new VariableValueRendererFactory(model);
                foreach (var v in model.BuildVariables)
                {
                    // The sigil comes from the value type code: "S" gives $, "V" gives @, any
                    // other code gives %. For example, type "V" named Servers shows as @Servers.
                    char varType = v.ValueType_Code == "S" ? '$' : (v.ValueType_Code == "V" ? '@' : '%');

                    var valueCtrl = default(ISimpleControl);
                    // If the renderer throws, the raw bytes are decoded as UTF-8 text, or shown as
                    // hyphenated hex through BitConverter when decoding throws. The result goes in
                    // an error block whose tooltip holds the rendering error.
                    try
                    {
                        valueCtrl = renderFactory.CreateRenderer(v);
                    }
                    catch (Exception ex)
                    {
                        string valueStr;
                        try
                        {
                            valueStr = PrivobexLib.UTF8Encoding.GetString(v.Variable_Value);
                        }
                        catch
                        {
                            valueStr = BitConverter.ToString(v.Variable_Value);
                        }

                        valueCtrl = new InfoBlock(InfoBlockType.Error, valueStr) { Title = "Error displaying value: " + ex.Message };
                    }

                    // The name cell is a modal edit link only when editable, and closing that
                    // modal refreshes tblVars. The delete button is built for every row but is
                    // visible only when editable, and it also refreshes tblVars.
                    tblVars.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell(!canMakeChanges || usingTemplates ? new Span(varType + v.Variable_Name) : new ModalHyperLink()
                            {
                                InnerText = varType + v.Variable_Name,
                                Href = CreateOrEditBuildVariablePage.BuildUrl(build.Build_Id, v.Variable_Name),
                                UpdateOnClose = tblVars
                            }),
                            new StyledTableCell(valueCtrl) { Class = "fixed-width" },
                            new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(DeleteBuildVariable, v.Build_Id, v.Variable_Name), "Deleting a variable may affect script executions. Are you sure you want to delete this variable?")
                            {
                                UpdateOnClose = tblVars,
                                Visible = canMakeChanges && !usingTemplates
                            })
                        )
                    );
                }

                // The header's add or set link is visible only when canMakeChanges. The
                // empty-state paragraph appears when the model has no build variables.
                var container = new TitledContainer(
                    new TitledContainerHeading(
                        "Build Variables",
                        new ActionButtonContainer(
                            usingTemplates ? new A(EditBuildVariablesFromTemplatePage.BuildUrl(build.Build_Id), "set").ToModalLink() : new A(CreateOrEditBuildVariablePage.BuildUrl(build.Build_Id), "add").ToModalLink()
                        )
                        {
                            Visible = canMakeChanges
                        }
                    ),
                    tblVars,
                    new P("There are no variables to display.") { Visible = model.BuildVariables.Count == 0 }
                );

                this.Controls.Add(container);
            }

            /// <summary>
            /// Ajax endpoint behind each delete button. Privileges are validated manually against
            /// the build's application before the delete call. An unknown build id passes a null
            /// application id to that check.
            /// </summary>
            [AjaxMethod]
            [ForceManualTaskValidation]
            private static void DeleteBuildVariable(int buildId, string variableName)
            {
                int? appId = Data.DB.Builds_GetBuildById(buildId)?.Application_Id;
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: appId);
                Data.DB.Variables_DeleteBuildVariable(buildId, variableName);
            }
        }
    }
}
