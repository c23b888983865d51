/*
 * Builds a modal form that adds or edits one manual approval in a pipeline stage's gate, stored
 * either as a UserApproval or as a GroupApproval. When an index is given, the existing entry comes
 * from the list chosen by Group and prefills the form. On Save, the chosen type decides the target
 * list. A new entry is appended; an edited one is replaced in place, or removed and appended to
 * the other list when its kind changed. The working pipeline is then saved and the modal closed.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;

[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[CanonicalUrl("/pipelines/edit-automated-checks/manual-approval")]
[PageTitle("Create User Approval")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditManualApprovalPage : PipelineEditorPage
{
    /// <summary>
    /// Omitting index opens the page for a new approval; with an index, group says whether it
    /// points into GroupApprovals (true) or UserApprovals (false).
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null, bool group = false) => HttpArgumentProvider.BuildUrl<EditManualApprovalPage>(Arg(nameof(PipelineId), pipelineId), Arg(nameof(StageName), stageName), Arg(nameof(Index), index), Arg(nameof(Group), group));

    [QueryStringArgument]
    public string StageName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Index { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool Group { get; set; }

    protected override void CreateChildControls()
    {
        var pipeline = this.WorkingPipeline;
        // The stage is looked up by name in the working copy of the pipeline; a missing pipeline
        // or stage closes the modal without building any controls.
        var stage = pipeline?.Stages.TryGetStage(this.StageName);

        if (stage == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        string name = null, description = null;
        UserApproval userApproval = null;
        GroupApproval groupApproval = null;
        // The index is used directly on the chosen list, with no range check, so it must come from
        // a list of the same kind as Group says.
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

        // The selected flags rebuild the stored kind: a group approval named after the
        // authenticated-users group shows as "Any user", any other group approval as "Member of
        // group...", and a user approval as "Specific user...".
        var ddlType = new SelectList(
            new SelectListItem[]
            {
                new("Any user", "any", groupApproval?.Name == Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name),
                new("Specific user...", "user", userApproval != null),
                new("Member of group...", "group", groupApproval != null && groupApproval.Name != Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name),
            })
        {
            ID = "ddlType"
        };

        var ddlUser = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                // Search text is cut at the first "@", so "jsmith@corp" searches for "jsmith"; a
                // null term passes through unchanged.
                if (searchTerm?.Contains("@") == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf("@")];

                var users = WebSecurity.FindUsers(searchTerm).ToList();

                return users
                    .Select(u => new Privobex.Web.Controls.SimpleHtml.Option(u.Name, u.Name))
                    .ToAsyncEnumerable();
            },
            AllowMultiple = false,
            SelectedValue = userApproval?.Name
        };

        var ddlGroup = new Select2()
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                if (searchTerm?.Contains("@") == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf("@")];

                var groups = WebSecurity.FindGroups(searchTerm).ToList();

                return groups
                    .Select(g => new Privobex.Web.Controls.SimpleHtml.Option(g.Name, g.Name))
                    .ToAsyncEnumerable();
            },
            AllowMultiple = false,
            SelectedValue = groupApproval?.Name
        };

        var txtDescription = new AhTextInput
        {
            Placeholder = "e.g. test engineer double-check, SOX executive sign-off, public release notes verified",
            Value = description
        };

        void save()
        {
            // With Index set and the list kept the entry is replaced in place, keeping its position;
            // otherwise the entry is appended.
            bool moved = false;
            void consolidateList<T>(IList<T> list, T newItem)
            {
                if (this.Index != null && !moved)
                    list[this.Index.Value] = newItem;
                else
                    list.Add(newItem);
            }

            var stageConfiguration = this.WorkingPipeline.Stages.TryGetStage(this.StageName);

            // Both "any" and "group" are stored as GroupApprovals, so only "user" targets the
            // UserApprovals list.
            bool toGroup = ddlType.SelectedValue != "user";
            // Example: editing UserApprovals[2] (Group false) and switching to "group" removes
            // that entry and sets moved. consolidateList then appends the new GroupApproval rather
            // than overwriting GroupApprovals[2].
            if (this.Index != null && toGroup != this.Group)
            {
                if (this.Group)
                    stageConfiguration.Gate.GroupApprovals.RemoveAt(this.Index.Value);
                else
                    stageConfiguration.Gate.UserApprovals.RemoveAt(this.Index.Value);
                moved = true;
            }

            if (ddlType.SelectedValue == "any")
            {
                // "Any user" is saved as a one-approval requirement on the authenticated-users
                // group, which is the name the type list checks when the page is reopened.
                var g = new GroupApproval
                {
                    Name = Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name,
                    Description = Privobex.AH.CoalesceString(txtDescription.Value, $"Build must be approved by anyone before it is promoted."),
                    Count = 1
                };

                consolidateList(stageConfiguration.Gate.GroupApprovals, g);
            }
            else if (ddlType.SelectedValue == "group")
            {
                var g = new GroupApproval
                {
                    Name = ddlGroup.SelectedValue,
                    Description = Privobex.AH.CoalesceString(txtDescription.Value, $"Build must be approved by {ddlGroup.SelectedValue} before it is promoted."),
                    Count = 1
                };

                consolidateList(stageConfiguration.Gate.GroupApprovals, g);
            }
            else
            {
                var u = new UserApproval
                {
                    Name = ddlUser.SelectedValue,
                    Description = Privobex.AH.CoalesceString(txtDescription.Value, $"Build must be approved by {ddlUser.SelectedValue} before it is promoted.")
                };

                consolidateList(stageConfiguration.Gate.UserApprovals, u);
            }

            this.SaveWorkingPipelineAndClose();
        }

        var MainContent = this.MainContent;
        // Hideable.ShowIf ties each picker to ddlType, so the user picker shows only for "user"
        // and the group picker only for "group".
        MainContent.Add(
            new SlimFormField("Approval type:", ddlType),
            new Hideable(new SlimFormField("User:", ddlUser)).Add(Hideable.ShowIf(ddlType, "user")),
            new Hideable(new SlimFormField("Group:", ddlGroup)).Add(Hideable.ShowIf(ddlType, "group")),
            new SlimFormField("Description:", txtDescription),
            new ActionButtonContainer(new PostBackButtonLink { InnerText = "Save", Click = save }, new CloseModalButtonLink())
        );
    }
}
