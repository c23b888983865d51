/*
 * Lets an administrator edit infrastructure JSON, prefilled with the current configuration, and
 * queue it for import as a background execution. Pressing Import parses and validates the text,
 * then re-serializes the validated model to UTF-8 bytes. Those bytes are stored with the three
 * checkbox options in a persisted manual execution. The execution dispatcher is then started, and
 * the modal closes to the execution's progress page. On a parse or validation error nothing is
 * queued, and the error box is shown instead.
 */
using System;
using System.IO;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure;

[ModalPage(Width = 720, Height = 575)]
[PageTitle("Import Infrastructure")]
[CanonicalUrl("/administration/infrastructure/import")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class ImportInfrastructurePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportInfrastructurePage>();

    protected override void CreateChildControls()
    {
        var infrastructure = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

        var txtInfrastructure = new SimpleCodeEditor
        {
            Text = infrastructure.ToString(),
            Mode = "json",
            Width = CssUnit.Percentage(100),
            Height = 400,
            DarkMode = UserConfig.DarkMode
        };

        // All three options start checked, so by default the import runs as a dry run with
        // deleting missing items and including variables both selected.
        var chkMirror = new AhCheckboxInput
        {
            LabelText = "Delete missing infrastructure",
            Checked = true
        };

        var chkDryRun = new AhCheckboxInput
        {
            LabelText = "Dry-run mode (log only; do not save changes)",
            Checked = true
        };

        var chkIncludeVariables = new AhCheckboxInput
        {
            LabelText = "Include variables",
            Checked = true
        };

        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
        var postBack = new PostBackButtonLink("Import",  () =>
        {
            byte[] jsonBytes;
            using (var reader = new StringReader(txtInfrastructure.Text))
            using (var jsonReader = new JsonTextReader(reader))
            {
                AllInfrastructureJsonModel model;
                // Any exception here stops the handler before an execution is created, and its
                // message is shown. This covers malformed JSON, failed validation, and calling
                // ValidateForImport on the null that empty input deserializes to.
                try
                {
                    model = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(jsonReader);
                    model.ValidateForImport();
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml("Validation failed: " + ex.Message, true));

                    return;
                }

                using (var buffer = new MemoryStream())
                {
                    // The writer is disposed before ToArray so that its buffered text is flushed,
                    // and leaveOpen keeps the stream readable afterwards.
                    using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                    {
                        model.Write(writer, false);
                    }

                    jsonBytes = buffer.ToArray();
                }
            }

            // The execution carries the re-serialized model, not the raw editor text.
            var execution = new ImportInfrastructureExecution
            {
                InfrastructureJson = jsonBytes,
                IncludeVariables = chkIncludeVariables.Checked,
                Mirror = chkMirror.Checked,
                DryRun = chkDryRun.Checked
            };

            // The execution is persisted as XML and created in the database; Value unwraps the
            // returned id, which is then used to build the progress page URL.
            var executionId = DB.Executions_CreateManualExecution(
                "Import Infrastructure",
                Persistence.SerializeToPersistedObjectXml(execution),
                BuildMasterConfig.Service.HighAvailabilityMode
            ).Value;

            BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher", null);

            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
        });

        this.MainContent.Add(
            ctlError,
            new SlimFormField(
                "Options:",
                new Div(chkDryRun),
                new Div(chkMirror),
                new Div(chkIncludeVariables)
            ),
            txtInfrastructure,
            new ActionButtonContainer(
                postBack,
                new CloseModalButtonLink()
            )
        );
    }
}
