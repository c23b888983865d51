/*
 * Renders the modal form used both to add a database change script and to edit one: with no
 * ScriptId the form starts empty and saves a new script, and with a ScriptId it loads that script
 * and saves over it. The script is fetched at most once through a lazy field. That field also
 * decides the application used for the security check, the application lookup, the name validation
 * and the group suggestions. Pressing Save runs the server validators, stores the values through
 * one create-or-update call and closes the modal.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    /// <summary>
    /// Modal page for adding a change script (no ScriptId) or editing one (ScriptId given); access
    /// needs DatabaseChangeScripts_ManageChangeScripts and is also checked against the application resolved below.
    /// </summary>
    [CanonicalUrl("/change-scripts/edit")]
    [ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
    [SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts)]
    internal sealed class CreateOrUpdateChangeScriptPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Loaded lazily so the security shim and CreateChildControls share a single lookup; it
        /// yields null in add mode.
        /// </summary>
        private readonly Lazy<DatabaseChangeScripts_Extended> getScript;
        public CreateOrUpdateChangeScriptPage()
        {
            this.getScript = new Lazy<DatabaseChangeScripts_Extended>(() =>
            {
                // Null here marks add mode for every later check that tests script != null.
                if (this.ScriptId == null)
                    return null;

                return DB.DatabaseChangeScripts_GetChangeScript(this.ScriptId);
            });
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get; set; }

        /// <summary>
        /// The script's own application wins over the query string. For example, ApplicationId=3
        /// with a ScriptId whose script belongs to application 7 gives 7, so the security check and
        /// every lookup below use 7.
        /// </summary>
        private int? RealApplicationId => this.getScript.Value?.Application_Id ?? this.ApplicationId;
        int? ISecuredByApplicationShim.ApplicationId => this.RealApplicationId;

        /// <summary>
        /// Pass only applicationId to open add mode, or scriptId to open edit mode; either argument
        /// may be null.
        /// </summary>
        public static string BuildUrl(int? applicationId = null, int? scriptId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrUpdateChangeScriptPage>(
                Arg("ApplicationId", applicationId),
                Arg("ScriptId", scriptId)
            );
        }

        protected override void CreateChildControls()
        {
            // Stops rendering with an ArgumentException when the resolved id matches no
            // application.
            var application = DB.Applications_GetApplication(this.RealApplicationId, null) ?? throw new ArgumentException("Invalid application.");

            var script = this.getScript.Value;

            if (script != null)
            {
                this.Title = $"Edit {application.Application_Name} \"{script.Script_Name}\" Database Change Script";
            }
            else
            {
                this.Title = "Add " + application.Application_Name + " Database Change Script";
            }

            ReleasePicker ddlReleaseNumber = new ReleasePicker
            {
                ApplicationId = application.Application_Id
            };

            var txtName = new AhTextInput
            {
                Required = true,
                ValueValidationMessage = "Script names must be unique per application and release, and there is already a script with this name."
            };
            // An unchanged name passes in edit mode, compared case-insensitively, so re-saving a
            // script does not collide with itself. Any other name is checked against the scripts
            // of the same application and the currently selected release. For example, "Init" is
            // rejected when "init" already exists in that release.
            txtName.ServerValidate = val =>
            {
                if (script != null && string.Equals(val, script.Script_Name, StringComparison.OrdinalIgnoreCase))
                    return true;

                var scripts = DB.DatabaseChangeScripts_GetChangeScripts(this.RealApplicationId, ddlReleaseNumber.SelectedValue, true);
                return !scripts.Any(scr => string.Equals(scr.Script_Name, txtName.Value, StringComparison.OrdinalIgnoreCase));
            };

            // Suggestions come from the groups already used anywhere in the application, with
            // blank names dropped and repeats removed.
            var txtChangeScriptGroup = new AhTextInput
            {
                MaxLength = 50,
                AutoCompleteValues = DB.DatabaseChangeScripts_GetChangeScripts(this.RealApplicationId, null).Select(cs => cs.Group_Name).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()
            };

            var chkActive = new AhCheckboxInput()
            {
                LabelText = "This script is active",
                Checked = true
            };

            var txtScript = new SimpleCodeEditor
            {
                ID = "txtScript",
                Width = 670,
                Height = 300,
                Mode = "sqlserver",
                DarkMode = BuildMaster.Users.UserConfig.DarkMode
            };

            // An edit starts from the script's saved values, its group included.
            if (script != null)
            {
                ddlReleaseNumber.SelectedReleaseNumber = script.Release_Number;
                txtChangeScriptGroup.Value = script.Group_Name;
                txtName.Value = script.Script_Name;
                chkActive.Checked = script.Active_Indicator;
                txtScript.Text = script.Script_Text;
            }

            // Nothing is saved while any validator has failed. A null scriptId creates a new
            // script, and otherwise that script is updated. The name is trimmed before it is
            // stored.
            var btnSave = new PostBackButtonLink("Save Change Script", () =>
            {
                if (!this.IsValid)
                    return;

                int? scriptId = this.ScriptId;
                // New scripts are always saved as active, because the Status checkbox is hidden in
                // add mode.
                DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(this.RealApplicationId, ddlReleaseNumber.SelectedValue, txtName.Value.Trim(), txtScript.Text, script != null ? chkActive.Checked : true, txtChangeScriptGroup.Value, scriptId);
                this.CloseModalWindow(true);
            });

            // In the form below, the Status field is shown only when editing.
            this.MainContent.Add(
                new SlimFormField("Release:", ddlReleaseNumber)
                {
                    HelpText = "The release number associated with a change script determines the initial ordering that scripts are executed based on the release sequence. Scripts associated with the same release are ordered by the lexical name of the change script (e.g. \"10. Script Name\" runs before \"2. Script Name\")."
                },
                new SlimFormField("Group:", txtChangeScriptGroup),
                new SlimFormField("Script name:", txtName),
                new SlimFormField("Status:", chkActive)
                {
                    HelpText = "Inactive change scripts cannot be executed against a database provider and cannot be downloaded.",
                    Visible = script != null
                },
                new SimpleHtml.Div(
                    new SimpleHtml.B("Script:") { Style = "margin: 5px 0;" },
                    new SimpleHtml.Div(txtScript) { Style = "border: 1px solid #d6d6d6;" }
                ),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
