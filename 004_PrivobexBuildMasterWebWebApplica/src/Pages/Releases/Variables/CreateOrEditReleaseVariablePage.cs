/*
 * Modal form that creates a release variable, or edits one found by the optional VariableName. It
 * checks manage rights on the release while building its controls. It prefills name, value and
 * sensitive flag from the stored variable, if any. On save it parses the typed name and value,
 * writes the variable by name and closes the modal. A secondary button opens the JSON bulk editor
 * for the same release.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables
{
    [CanonicalUrl("/variables/edit-release-variable")]
    [ModalPage]
    internal sealed class CreateOrEditReleaseVariablePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int releaseId, string variableName = null)
        {
            // A null variableName gives a link that opens the form in create mode.
            return HttpArgumentProvider.BuildUrl<CreateOrEditReleaseVariablePage>(Arg("ReleaseId", releaseId), Arg("VariableName", variableName));
        }

        [QueryStringArgument]
        public int ReleaseId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string VariableName { get; set; }

        protected override void CreateChildControls()
        {
            var release = new Privobex.BuildMaster.DataModels.ReleaseModel(this.ReleaseId);

            // The manage check happens here, before anything is looked up or rendered. It throws
            // with the current user's name when the release model's CanManage is false.
            if (!release.CanManage)
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Releases_ManageRelease, this.User.UserInfo.Name);

            // The name match ignores case, so VariableName "build" finds a stored "BUILD". A null
            // or unknown name matches nothing, which leaves variable null and puts the form in
            // create mode.
            var variable = DB.Variables_GetReleaseVariables(this.ReleaseId).FirstOrDefault(v => string.Equals(v.Variable_Name, this.VariableName, StringComparison.OrdinalIgnoreCase));

            this.Title = variable != null ? "Edit " + variable.Variable_Name + " Release Variable" : "Create Release Variable";

            // Stored values are bytes decoded as UTF-8. Create mode starts with an empty value.
            var currentValue = variable != null ? PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value) : "";

            var txtName = new AhTextInput()
            {
                Value = variable?.Variable_Name
            };

            var txtValue = new AhTextArea()
            {
                Rows = 3,
                Value = currentValue
            };

            var chkSensitive = new AhCheckboxInput()
            {
                LabelText = "Obscure the value of this variable from casual viewing",
                Checked = variable?.Sensitive_Indicator ?? false
            };

            var saveButton = new PostBackButtonLink(
                "Save Variable",
                () =>
                {
                    // The saved name comes from the name box, not from VariableName.
                    // ExtractVariableData derives the name, type code and value from the two boxes
                    // together.
                    var result = Privobex.BuildMaster.Util.Variables.ExtractVariableData(txtName.Value, txtValue.Value);
                    // The sensitive flag is stored as "Y" or "N" from the checkbox. The final flag
                    // is always "N".
                    DB.Variables_CreateOrUpdateReleaseVariable(
                        this.ReleaseId,
                        result.Name.Name,
                        result.VariableTypeCode,
                        result.Value,
                        chkSensitive.Checked ? "Y" : "N",
                        "N"
                    );
                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Value:", txtValue),
                new SlimFormField("Sensitive:", chkSensitive),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(EditJsonReleaseVariablesPage.BuildUrl(this.ReleaseId), "Bulk edit") { Solid = false, Color = ButtonColor.Blue }),
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty because this page checks manage rights in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
