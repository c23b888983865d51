/*
 * A modal form that creates a new application group or edits an existing one, depending on whether
 * the optional ApplicationGroupId query argument is present. CreateChildControls loads all groups
 * once and uses that list both to fill the parent dropdown and to prefill the fields in edit mode.
 * It then wires a postback button that sends the entered values through a single create-or-update
 * call. On success the cached user context is cleared and the modal closes; on failure the
 * exception message appears in an error box above the form.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    /// <summary>
    /// Opens as a fixed-size modal and is reachable only by users holding the
    /// Applications_ManageApplication task.
    /// </summary>
    [ModalPage(Width = 725, Height = 450)]
    [CanonicalUrl("/administration/applications/groups/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class EditGroupPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Null means create mode; a value names the group to edit and also switches the title, the
        /// button text and the variable summary.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }

        /// <summary>
        /// Called without an argument for the "Create New Application Group" button and with a
        /// group id for the edit links on the overview page.
        /// </summary>
        public static string BuildUrl(int? applicationGroupId = null) => HttpArgumentProvider.BuildUrl<EditGroupPage>(Arg(nameof(ApplicationGroupId), applicationGroupId));

        protected override void CreateChildControls()
        {
            this.Title = this.ApplicationGroupId == null ? "Create New Application Group" : "Edit Application Group";

            var txtName = new AhTextInput { Required = true };
            var txtDescription = new AhTextArea { Rows = 5 };
            // The list is materialized once so it can be filtered for the dropdown and searched
            // for the edited group without a second query.
            var groups = ApplicationGroups_GetApplicationGroups().ToList();
            var ddlParentGroup = new Select();
            // The empty value stands for "no parent" and is what AH.ParseInt receives on save when
            // nothing else is chosen.
            ddlParentGroup.Items.Add(new Option("(no parent)", ""));
            // The group being edited is left out so it cannot be picked as its own parent; in
            // create mode the id is null, so every group is listed.
            ddlParentGroup.Items.AddRange(groups.Where(g => g.ApplicationGroup_Id != this.ApplicationGroupId).Select(g => new Option(g.ApplicationGroup_Name, g.ApplicationGroup_Id.ToString())));

            if (this.ApplicationGroupId != null)
            {
                // The group is taken from the list already loaded above rather than fetched
                // separately.
                var existingGroup = groups.First(g => g.ApplicationGroup_Id == this.ApplicationGroupId);
                txtName.Value = existingGroup.ApplicationGroup_Name;
                txtDescription.Value = existingGroup.ApplicationGroup_Description;
                // The parent id is converted to the same string form the options use, so the
                // matching option is preselected.
                ddlParentGroup.SelectedValue = existingGroup.Parent_ApplicationGroup_Id.ToString();
            }

            // Stays hidden until a save attempt throws.
            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };

            var ctlConfirm = new PostBackButtonLink
            {
                InnerText = (this.ApplicationGroupId == null ? "Create" : "Save") + " Group",
                Click = () =>
                {
                    // Stops when page validation fails, for example when the required name is left
                    // empty.
                    if (!this.IsValid)
                        return;

                    try
                    {
                        // One call serves both modes: a null id creates a group and a value
                        // updates that group, with the dropdown text parsed back into the parent
                        // id.
                        ApplicationGroups_CreateOrUpdateApplicationGroup(
                            applicationGroupId: this.ApplicationGroupId,
                            applicationGroupName: txtName.Value,
                            applicationGroupDescription: txtDescription.Value,
                            parentGroupId: AH.ParseInt(ddlParentGroup.SelectedValue)
                        );

                        // According to the help text, the parent link passes permissions from
                        // ancestor groups, so cached user context is dropped before the modal
                        // closes.
                        Web.Security.WebUserContext.InvalidateCache();
                        this.CloseModalWindow();
                    }
                    catch (Exception ex)
                    {
                        // The exception text is shown to the user, and the modal stays open so the
                        // values can be corrected and saved again.
                        ctlError.Controls.Add(new P("There was an error updating the application group: " + ex.Message));
                        ctlError.Visible = true;
                    }
                }
            };

            // The variable summary is shown only in edit mode, because a group being created has
            // no id yet to build its context from.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Parent group:", ddlParentGroup)
                {
                    HelpText = "Assigning a parent group will display this application group beneath the parent in the navigation menu and will also apply user permissions of any ancestor groups to this group. Permissions assigned directly to this group or closer ancestors will take precedence over privileges assigned to further ancestors."
                },
                new VariableSummary(new SimpleBuildMasterContext(applicationGroupId: this.ApplicationGroupId)) { Visible = this.ApplicationGroupId != null },
                new ActionButtonContainer(
                    ctlConfirm,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
