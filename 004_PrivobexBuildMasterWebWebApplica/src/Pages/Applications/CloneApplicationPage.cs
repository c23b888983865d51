/*
 * Shows a modal form that queues a clone of an existing application under a new name, optionally
 * assigning it to a raft. The form holds an application picker, a required name box and a raft
 * dropdown that is shown only when more than one raft exists. The name box's server check rejects
 * any name already found in the application cache. After page validation passes, the click handler
 * builds a clone request with the picked id, the new name, the current user and the raft name. It
 * saves the request as a manual execution and redirects to its progress page.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

[ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
[CanonicalUrl("/administration/applications/clone")]
[PageTitle("Clone Application")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class CloneApplicationPage : BuildMasterSimplePage
{
    /// <summary>
    /// The page takes no query-string arguments, so its URL carries no parameters.
    /// </summary>
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<CloneApplicationPage>();
    }

    protected override void CreateChildControls()
    {
        var applicationPicker = new ApplicationPickerOld();
        // Validation passes only for a non-empty name of at most 50 characters that the
        // application cache does not already know.
        var newApplicationNameText = new AhTextInput
        {
            MaxLength = 50,
            Required = true,
            ServerValidate = val => ApplicationCache.GetApplication(val) == null,
        };

        // Each option uses the raft name as both text and value, so the clone request receives a
        // name, not an id.
        var raftDropDown = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

        PostBackButtonLink cloneButton = new() { InnerText = "Clone Application" };
        // The handler is attached after construction so that it can close over the picker, the
        // text box and the dropdown created above.
        cloneButton.Click = () =>
        {
            // IsValid includes the name box's ServerValidate result. A duplicate or empty name
            // queues nothing.
            if (!IsValid)
                return;

            // int.Parse throws if the picker's selected value is not an integer string.
            var cloneExecution = new CloneApplicationExecution
            {
                ApplicationId = int.Parse(applicationPicker.SelectedValue),
                NewApplicationName = newApplicationNameText.Value,
                CreatedByUser = User.UserInfo,
                RaftName = raftDropDown.SelectedValue

            };
            // This is the synchronous counterpart of the async call used on the backup pages; the
            // clone itself runs later as a manual execution.
            var executionId = DB.Executions_CreateManualExecution(
                "Clone Application",
                cloneExecution.SerializeToPersistedObjectXml(),
                BuildMasterConfig.Service.HighAvailabilityMode
            ).Value;

            // Closes the modal and shows progress for the new execution in the parent window.
            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
        };

        this.MainContent.Add(
            new InfoBox(default(InfoBoxType), new P(
                "Cloning will essentially create a backup of the target application, then restoring it without history. See the ",
                PrivobexDocsLink.BackingUpRestoringApplications("Backing Up & Restoring Applications Documentation"),
                " to learn more about how this process works. If you do this often, you should create ",
                PrivobexDocsLink.ApplicationTemplates("application templates"),
                " instead."
            )),
            new SlimFormField("Application to clone:", applicationPicker)
            {
                HelpText = "The application, scripts, pipelines, and related configuration data will be copied to the new application."
            },
            new SlimFormField("New application name:", newApplicationNameText),
            new SlimFormField("Raft:", raftDropDown)
            {
                Visible = raftDropDown.Items.Count > 1
            },

            new ActionButtonContainer(
                cloneButton,
                new CloseModalButtonLink()
            )
        );
    }
}
