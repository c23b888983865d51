/*
 * Lets an administrator edit the built-in directory's users and groups as JSON in a modal and
 * queue them for import as a manual execution. The editor starts with the current export, password
 * bytes included. The options default to dry-run on and deleting missing entries off. On Import
 * the text is deserialized and validated, re-serialized to UTF-8 bytes, and stored with both
 * option values in a persisted execution record. The service messenger then runs the execution
 * dispatcher, and the modal closes onto the progress page for the new execution.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using static Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Users.DeleteUserPage;
using Privobex.Data;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions.Security;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Users
{
    [ModalPage]
    [PageTitle("Import Users And Groups")]
    [CanonicalUrl("/administration/security/users/import")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class ImportUsersAndGroupsPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportUsersAndGroupsPage>();

        protected override async Task CreateChildControlsAsync()
        {
            var chkMirror = new AhCheckboxInput()
            {
                LabelText = "Delete missing users and groups",
                Checked = false
            };

            var chkDryRun = new AhCheckboxInput()
            {
                LabelText = "Dry-run mode (log only; do not save changes)",
                Checked = true
            };

            var txtUsers = new SimpleCodeEditor()
            {
                Text = new AllUsersJsonModel(
                        await DB.Users_GetUsersAsync(),
                        await DB.Users_GetUserGroupsAsync(),
                        await DB.Users_GetGroupsAsync(),
                        false).ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = UserConfig.DarkMode,
                ShowLineNumbers = true
            };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var ctlMessage = new InfoBox(InfoBoxType.Success) { Visible = false };
            
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, "This only includes users and groups for the Built-In user directory."),
                ctlError,
                ctlMessage,
                new SlimFormField("Options:", new Div(chkDryRun), new Div(chkMirror)),
                txtUsers,
                new ActionButtonContainer(
                    new PostBackButtonLink("Import", async () =>
                    {
                        byte[] data;
                        using (var reader = new StringReader(txtUsers.Text))
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            AllUsersJsonModel usersAndGroups;
                            // Any exception from parsing or from ValidateForImport is shown in the
                            // error box and ends the postback before an execution is created.
                            try
                            {
                                usersAndGroups = new JsonSerializer().Deserialize<AllUsersJsonModel>(jsonReader);
                                usersAndGroups.ValidateForImport();
                            }
                            catch (Exception ex)
                            {
                                ctlError.Visible = true;
                                ctlError.Controls.Add(new LiteralHtml("Validation failed: " + ex.Message, true));
                                return;
                            }

                            // The model is written back out instead of storing the editor text, so
                            // the saved bytes come from the validated object. Leaving the stream
                            // open keeps the buffer usable after the writer flushes on dispose.
                            using (var buffer = new MemoryStream())
                            {
                                using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                                {
                                    usersAndGroups.Write(writer, false);
                                }
                                data = buffer.ToArray();
                            }
                        }

                        // Both checkbox values are read at postback time, so the execution carries
                        // what the user ticked before pressing Import.
                        var execution = new ImportUsersAndGroupsExecution
                        {
                            UsersJson = data,
                            Mirror = chkMirror.Checked,
                            DryRun = chkDryRun.Checked
                        };

                        // The execution record stores the object as persisted XML. Its id is read
                        // with Value and reused for the progress page link.
                        var executionId = (await DB.Executions_CreateManualExecutionAsync("Import Users And Groups", Persistence.SerializeToPersistedObjectXml(execution))).Value;

                        // Runs the "Execution Dispatcher" executer only after the record is
                        // created, so the import execution already exists when it runs.
                        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                        
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
