/*
 * Renders a modal form that creates or edits one manual approval on a named stage's gate. The
 * approval can be a specific user, kept in UserApprovals, or a group, kept in GroupApprovals; "any
 * user" is stored as a group approval for the everyone group. Index and Group from the query
 * string locate an existing entry in one of the two lists, and that entry decides the dropdown's
 * initial choice. On save, if the chosen kind moves the approval to the other list, the old entry
 * is removed first, and Save<T> then replaces in place or appends.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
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
    [CanonicalUrl("/pipelines/edit-manual-approval")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    [PageTitle("Create User Approval")]
    internal sealed class EditManualApprovalPage : PipelineEditorPage
    {
        [QueryStringArgument]
        public string StageName { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }
        /// <summary>
        /// Tells which list Index refers to: true for GroupApprovals, false for UserApprovals; it
        /// is not read for the initial values when Index is absent.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Group { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null, bool group = false) => HttpArgumentProvider.BuildUrl<EditManualApprovalPage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(StageName), stageName),
            Arg(nameof(Index), index),
            Arg(nameof(Group), group)
        );

        protected override void CreateChildControls()
        {
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            string name = null;
            string description = null;
            UserApproval userApproval = null;
            GroupApproval groupApproval = null;
            if (this.Index != null)
            {
                this.Title = "Edit Manual Approval";
                if (this.Group)
                {
                    groupApproval = stage.Gate.GroupApprovals[this.Index.Value];
                    name = groupApproval.Name;
                    description = groupApproval.Description;
                }
                else
                {
                    userApproval = stage.Gate.UserApprovals[this.Index.Value];
                    name = userApproval.Name;
                    description = userApproval.Description;
                }
            }

            // The initial selection follows the loaded approval: a group approval naming the
            // everyone group shows as "any", any other group approval as "group", and a user
            // approval as "user"; with nothing loaded, no item is marked selected.
            var ddlType = new SelectList(
                new SelectListItem("Any user", "any", groupApproval?.Name == UserDirectory.EveryoneGroup.Name),
                new SelectListItem("Specific user...", "user", userApproval != null),
                new SelectListItem("Member of group...", "group", groupApproval != null && groupApproval.Name != UserDirectory.EveryoneGroup.Name)
            )
            {
                ID = "ddlType"
            };
            // Both pickers are seeded with the same loaded name, whichever kind of approval it
            // came from.
            var txtUsers = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.Users,
                SelectedPrincipal = name
            };
            var txtGroups = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.Groups,
                SelectedPrincipal = name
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
                var s = this.WorkingPipeline.Stages.TryGetStage(this.StageName);

                // Detects a change of list by comparing Group with whether the new choice is a
                // group kind ("any" or "group"). For example, editing user approval 1 and choosing
                // "group" gives false != true, so UserApprovals[1] is removed before the new group
                // approval is added.
                if (this.Index != null && this.Group != (ddlType.SelectedValue != "user"))
                {
                    if (this.Group)
                        s.Gate.GroupApprovals.RemoveAt(this.Index.Value);
                    else
                        s.Gate.UserApprovals.RemoveAt(this.Index.Value);
                }

                // Both group kinds are stored with Count 1.
                if (ddlType.SelectedValue == "any")
                    this.Save(s.Gate.GroupApprovals, new GroupApproval() { Name = UserDirectory.EveryoneGroup.Name, Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtUsers.SelectedPrincipal + " before it is promoted."), Count = 1 });
                else if (ddlType.SelectedValue == "group")
                    this.Save(s.Gate.GroupApprovals, new GroupApproval() { Name = txtGroups.SelectedPrincipal, Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtGroups.SelectedPrincipal + " before it is promoted."), Count = 1 });
                else
                    this.Save(s.Gate.UserApprovals, new UserApproval() { Name = txtUsers.SelectedPrincipal, Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtUsers.SelectedPrincipal + " before it is promoted.") });

                this.SaveWorkingPipelineAndClose();
            };

            // The inline script shows the user field only for "user" and the group field only for
            // "group", hiding both for "any"; the trailing .change() runs it once on load so the
            // fields match the preselected type. It depends on the IDs ddlType, divUsers and
            // divGroup set here.
            this.MainContent.Add(
                new SlimFormField("Approval type:", ddlType),
                new SlimFormField("User:", txtUsers) { ID = "divUsers" },
                new SlimFormField("Group:", txtGroups) { ID = "divGroup" },
                new RenderJQueryDocReadyDelegator(w => w.Write("\n$('#ddlType').change(function(){ $('#divUsers').toggle($(this).val() == 'user'); $('#divGroup').toggle($(this).val() == 'group'); }).change();\n")
),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                  btnSave,
                  new CloseModalButtonLink()
                )
            );
        }
        /// <summary>
        /// Replaces the item at Index when editing within the same list, otherwise appends.
        /// </summary>
        private void Save<T>(System.Collections.Generic.IList<T> list, T newItem)
        {
            // Replaces only when editing and the target list is the one Index came from, that is,
            // when Group matches T being GroupApproval; after a kind change the old entry was
            // already removed, so the new one is appended. For example, editing group approval 0
            // and switching from "group" to "any" replaces GroupApprovals[0].
            if (this.Index != null && this.Group == (typeof(T) == typeof(GroupApproval)))
                list[this.Index.Value] = newItem;
            else
                list.Add(newItem);
        }
    }
}
