/*
 * Renders a modal form that adds a group approval to the gate of a named stage in the working
 * pipeline, or edits one already there. The query string names the stage. When Index is present,
 * it also picks the existing GroupApprovals entry whose name, description and count fill the form.
 * Save builds a new GroupApproval from the form, replaces that entry or appends the new one, and
 * then saves the working pipeline.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [CanonicalUrl("/pipelines/edit-manual-approval-group")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    [PageTitle("Create Group Approval")]
    internal sealed class EditGroupApprovalPage : PipelineEditorPage
    {
        [QueryStringArgument]
        public string StageName { get; set; }
        /// <summary>
        /// When present, the page is in edit mode: Index selects the entry in the stage's
        /// GroupApprovals and the title changes. When absent, the new approval is appended.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null) => HttpArgumentProvider.BuildUrl<EditGroupApprovalPage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(StageName), stageName),
            Arg(nameof(Index), index)
        );

        protected override void CreateChildControls()
        {
            // If there is no working pipeline, or no stage has that name, the modal closes without
            // building any controls.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            var pipeline = this.WorkingPipeline;
            string name = null;
            string description = null;
            // A new approval starts with a quorum of one approving member.
            int quorum = 1;
            if (this.Index != null)
            {
                this.Title = "Edit Group Approval";
                var approval = stage.Gate.GroupApprovals[this.Index.Value];
                name = approval.Name;
                description = approval.Description;
                quorum = approval.Count;
            }
            var txtPrincipal = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.Groups,
                SelectedPrincipal = name
            };
            var txtUserCount = new AhTextInput
            {
                Required = true,
                Type = ValidationType.Number,
                Value = quorum.ToString()
            };
            var txtDescription = new AhTextInput
            {
                Placeholder = "e.g. test engineer double-check, SOX executive sign-off, public release notes verified",
                Value = description
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            btnSave.Click = () =>
            {
                // Looks the stage up again by name when the button is clicked, rather than reusing
                // the one found above; this path has no null check, so the stage is assumed to
                // still exist.
                var s = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                var approvals = s.Gate.GroupApprovals;
                // With an empty description, a count of "2" and the group Testers, the fallback
                // text reads "Build must be approved by 2 member(s) of the Testers group."; Count
                // comes from int.Parse of the count field, so "2" gives 2.
                var newApproval = new GroupApproval()
                {
                    Name = txtPrincipal.SelectedPrincipal,
                    Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtUserCount.Value + " member(s) of the " + txtPrincipal.SelectedPrincipal + " group."),
                    Count = int.Parse(txtUserCount.Value)
                };
                // Replacing in place keeps the edited approval at the same position in the list.
                if (this.Index != null)
                    approvals[this.Index.Value] = newApproval;
                else
                    approvals.Add(newApproval);
                this.SaveWorkingPipelineAndClose();
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Group:", txtPrincipal),
                new SlimFormField("User approvals required:", txtUserCount),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                  btnSave,
                  new CloseModalButtonLink()
                )
            );
        }
    }
}
