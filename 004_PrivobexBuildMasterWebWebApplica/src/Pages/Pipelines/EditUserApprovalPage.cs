/*
 * Provides a modal form that adds or edits one user approval in a stage's promotion gate. The form
 * holds a user picker and a description. When Index is set, the existing approval at that position
 * prefills both fields. On save, a new UserApproval is built from the inputs and either overwrites
 * that position or is appended. The working pipeline is then saved and the window closes.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.BuildMaster.Web;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/edit-manual-approval-user")]
    [PageTitle("Create User Approval")]
    internal sealed class EditUserApprovalPage : PipelineEditorPage
    {
        /// <summary>
        /// Stage name used to find the stage both when the form is built and again when it is
        /// saved.
        /// </summary>
        [QueryStringArgument]
        public string StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null)
        {
            return HttpArgumentProvider.BuildUrl<EditUserApprovalPage>(
                Arg("PipelineId", pipelineId),
                Arg(nameof(StageName), stageName),
                Arg(nameof(Index), index)
            );
        }

        protected override void CreateChildControls()
        {
            // A missing working pipeline or an unknown stage closes the modal before any controls
            // are created.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }
            // These remain null in create mode, so the picker and the description box start empty.
            string principal = null;
            string description = null;

            if (this.Index != null)
            {
                this.Title = "Edit User Approval";
                // An approval's Name holds the principal, and it is used to preselect the user in
                // the picker.
                var group = stage.Gate.UserApprovals[this.Index.Value];
                principal = group.Name;
                description = group.Description;
            }

            // The filter restricts the picker to users.
            var txtPrincipal = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.Users,
                SelectedPrincipal = principal
            };

            var txtDescription = new AhTextInput
            {
                Placeholder = "e.g. test engineer double-check, SOX executive sign-off, public release notes verified",
                Value = description
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = delegate
                {
                    // The stage is looked up again from WorkingPipeline when the button is clicked
                    // instead of reusing the earlier stage variable.
                    var currentStage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);

                    // A new object is always built, so an edit replaces the whole entry rather
                    // than changing the old one.
                    var approval = new UserApproval
                    {
                        Name = txtPrincipal.SelectedPrincipal,
                        Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtPrincipal.SelectedPrincipal + " before it is promoted.")
                    };

                    // When Index is set, it must still point inside UserApprovals, because that
                    // slot is overwritten.
                    if (this.Index != null)
                        currentStage.Gate.UserApprovals[this.Index.Value] = approval;
                    else
                        currentStage.Gate.UserApprovals.Add(approval);

                    this.SaveWorkingPipelineAndClose();
                }
            };

            this.MainContent.Add(
                new SlimFormField("User:", txtPrincipal),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
