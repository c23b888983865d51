/*
 * Builds a timeline for a release's pipeline. For an active release, and a user who holds the
 * deploy-build task, it first adds a "Create Build" item. It then adds one item per pipeline
 * stage, listing the active builds whose furthest stage name equals that stage's name, newest
 * first. Each stage item takes its status from the newest build in it, and each build is shown as
 * a linked info block typed by its own latest execution codes. A release without a pipeline
 * produces an empty timeline.
 */
using System.Linq;
using System.Net;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ReleaseStagesTimeline : Timeline4
{
    public ReleaseStagesTimeline(ReleaseModel model)
    {
        this.CustomClass = "release-stage-timeline";

        // Only the CSS class is set on this path; no items are added.
        if (model.Pipeline == null)
            return;

        // if it can still create builds, add the create-build module
        if (model.Release.ReleaseStatus_Name == "Active")
        {
            var perms = UserContext.Current;
            if (perms.CanPerformTask(BuildMasterSecuredTask.Builds_DeployBuild, applicationId: model.Release.Application_Id))
            {
                string createBuildUrl = CreateBuildPage.BuildUrl(model.Release.Application_Id, releaseNumber: model.Release.Release_Number);
                // A release with a Git branch links to the Git create-build page, but only when
                // its repository name resolves to a connection. Otherwise the plain create page
                // URL set above is used.
                if (model.Release.GitBranch_Name != null)
                {
                    var repoResource = GitConnection.FromSecureResourceName(model.Release.Application_Id, model.Release.GitRepository_Name);
                    if (repoResource != null)
                        createBuildUrl = CreateGitBuildPage.BuildUrl(model.Release.Application_Id, model.Release.GitBranch_Name, secureResourceId: repoResource.ResourceInfo.SecureResource_Id, releaseId: model.ReleaseId);
                }
                this.Add(
                    new Timeline4Item(
                        new ModalHyperLink(createBuildUrl, "Create Build")
                    )
                    {
                        CustomClass = "create-build"
                    }
                );
            }
        }


        foreach (var stage in model.Pipeline.Stages)
        {
            // Matching uses exact string equality, so a build whose furthest stage name matches no
            // stage appears in no item.
            var buildsInStage = model.ActiveBuilds
                .Where(b => b.Furthest_PipelineStage_Name == stage.Name)
                .OrderByDescending(b => b.CreatedOn_Date)
                .ToList();

            // The stage name is HTML-encoded because LiteralHtml receives markup rather than text.
            var module = new Timeline4Item(new LiteralHtml(WebUtility.HtmlEncode(stage.Name)));
            foreach (var build in buildsInStage)
            {
                module.Add(
                    new BuildInfoBlock(build)
                );
            }

            // Because of the descending sort, this is the most recently created build in the
            // stage, not necessarily the most recently executed one.
            var latestExecution = buildsInStage.FirstOrDefault();

            if (latestExecution != null)
            {
                // Run state is checked before status, so a build with run state "X" and status "E"
                // shows Loading. A stage with no builds keeps its default status.
                if (latestExecution.Latest_Execution_RunState_Code == "P")
                    module.Status = StatusType.Pending;
                else if (latestExecution.Latest_Execution_RunState_Code == "X")
                    module.Status = StatusType.Loading;
                else if (latestExecution.Latest_Execution_Status_Code == "E")
                    module.Status = StatusType.Failed;
                else if (latestExecution.Latest_Execution_Status_Code == "S")
                    module.Status = StatusType.Success;
                else if (latestExecution.Latest_Execution_Status_Code == "W")
                    module.Status = StatusType.Warning;
                else
                    module.Status = StatusType.NotApplicable;
            }

            this.Add(module);
        }
    }
    private sealed class BuildInfoBlock : Li
    {
        public BuildInfoBlock(Builds_Extended build)
        {
            var infoDiv = new A("Bld " + build.Build_Number)
            {
                Href = BuildOverviewPage.BuildUrl(build)
            };
            // The hover title shows the build's latest execution time.
            infoDiv.Attributes.Add("title", WUtil.FormatUtcDateTime(build.Latest_Execution_Date));

            this.Controls.Add(
                new InfoBlock(infoDiv)
                { BlockType = GetConflatedBlockType(build) }
            );
        }

        /// <summary>
        /// Unlike the stage status, a null run state gives Pending here, and an unmatched status
        /// gives Inconclusive rather than NotApplicable.
        /// </summary>
        private static Privobex.Web.Controls.InfoBlockType GetConflatedBlockType(Builds_Extended build)
        {
            if (build.Latest_Execution_RunState_Code == "X")
                return Privobex.Web.Controls.InfoBlockType.InProgress;
            if (build.Latest_Execution_RunState_Code == "P")
                return Privobex.Web.Controls.InfoBlockType.Pending;
            if (build.Latest_Execution_RunState_Code == null)
                return Privobex.Web.Controls.InfoBlockType.Pending;
            if (build.Latest_Execution_Status_Code == "E")
                return Privobex.Web.Controls.InfoBlockType.Error;
            if (build.Latest_Execution_Status_Code == "W")
                return Privobex.Web.Controls.InfoBlockType.Warning;
            if (build.Latest_Execution_Status_Code == "S")
                return Privobex.Web.Controls.InfoBlockType.Success;

            return Privobex.Web.Controls.InfoBlockType.Inconclusive;
        }
    }
}
