/*
 * Lets an administrator edit the privileges JSON, which starts filled with the current data, and
 * submit it as an import. Two checkboxes set dry-run, which starts on, and mirror, which deletes
 * missing permissions and starts off. On Import the text is parsed with Newtonsoft.Json and
 * checked by ValidateForImport, and any exception shows an error box and stops. A valid model is
 * written back out as UTF-8 bytes and placed, with both flags, in an ImportPrivilegesExecution.
 * That execution is stored as a manual execution; the page itself writes no privileges. The modal
 * then closes and goes to the progress page for that execution.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions.Security;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;

[CanonicalUrl("/administration/security/privileges/import")]
[PageTitle("Import Tasks and Permissions")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class ImportPrivilegesPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportPrivilegesPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // This box sets the execution's Mirror flag.
        var chkMirror = new AhCheckboxInput
        {
            LabelText = "Delete missing permissions",
            Checked = false,
        };
        // Dry-run starts checked, so an import only applies changes when the user clears this box.
        var chkDryRun = new AhCheckboxInput
        {
            LabelText = "Dry-run mode (log only; do not save changes)",
            Checked = true
        };

        // The error box stays hidden until parsing or validation fails.
        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
        var ctlSuccess = new InfoBox(InfoBoxType.Success) { Visible = false };
        var privilegeJson = new AllPrivilegesJsonModel(await DB.Security_GetRoleTasksAsync(), await DB.Security_GetPrivilegesAsync());
        var txtPrivileges = new SimpleCodeEditor
        {
            Text = privilegeJson.ToString(),
            Mode = "json",
            Width = CssUnit.Percentage(100),
            Height = 400,
            DarkMode = UserConfig.DarkMode,
            ShowLineNumbers = true,
        };

        this.MainContent.Add(
            ctlError,
            ctlSuccess,
            new SlimFormField(
                "Options:",
                new Div(chkDryRun),
                new Div(chkMirror)
            ),
            txtPrivileges,
            new ActionButtonContainer(
                new PostBackButtonLink("Import", async () =>
                {
                    // This holds the serialized model, and it is filled only when parsing and
                    // validation both succeed.
                    byte[] json;
                    using (var reader = new StringReader(txtPrivileges.Text))
                    using (var jsonReader = new Newtonsoft.Json.JsonTextReader(reader))
                    {
                        AllPrivilegesJsonModel model;
                        try
                        {
                            var js = new Newtonsoft.Json.JsonSerializer();
                            // Deserialize returns null for empty text. Calling ValidateForImport
                            // on null then throws, and the catch below reports that as a
                            // validation failure.
                            model = js.Deserialize<AllPrivilegesJsonModel>(jsonReader);
                            model.ValidateForImport();
                        }
                        catch (System.Exception ex)
                        {
                            ctlError.Visible = true;
                            // The exception message is added to the error box, and the page stays
                            // open so the user can fix the text.
                            ctlError.Controls.Add(new LiteralHtml($"Validation failed: {ex.Message}", true));
                            return;
                        }


                        using (var buffer = new MemoryStream())
                        {
                            // The leaveOpen flag is true, and disposing the writer flushes
                            // everything into buffer before ToArray copies it.
                            using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                            {
                                // The bytes stored come from the parsed model, not from the raw
                                // editor text, with false as Write's second argument where the
                                // export passes true.
                                model.Write(writer, false);
                            }
                            json = buffer.ToArray();
                        }
                    }
                    
                    var exec = new ImportPrivilegesExecution
                    {
                        PrivilegesJson = json,
                        Mirror = chkMirror.Checked,
                        DryRun = chkDryRun.Checked
                    };
                    

                    // Value throws if the returned id is null, so no dispatch or redirect happens
                    // without an execution id.
                    int executionId = (await DB.Executions_CreateManualExecutionAsync(
                        "Import Tasks And Permissions",
                        Persistence.SerializeToPersistedObjectXml(exec)
                    )).Value;
                    
                    // The service is told to run "Execution Dispatcher" only after the execution
                    // row has been created.
                    BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher", null);

                    // Closing the modal moves to ExecutionInProgressPage for the new id, where the
                    // import's result is shown.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, null));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
