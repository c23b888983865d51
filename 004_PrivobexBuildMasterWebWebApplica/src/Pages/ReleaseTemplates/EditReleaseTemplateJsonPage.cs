/*
 * Full-page JSON editor for a release template, with tabs that switch to the visual editor. The
 * working template is validated and serialized for the editor. If that throws, the exception
 * message becomes the only error and the editor shows the raw text of the temporary working file
 * instead. Saving parses the edited JSON and writes it to the raft item only when validation
 * reports no errors or warnings. Otherwise the text goes back to the working file and the error
 * box is rebuilt.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [CanonicalUrl("/release-templates/edit-json")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [AllowGlobalAccess]
    internal sealed class EditReleaseTemplateJsonPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId) => BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateJsonPage>(applicationId, Arg("TemplateId", templateId));

        protected override void CreateChildControls()
        {
            this.Title = "Edit Release Template";
            // Starts with empty results, so the error box stays hidden unless validation or an
            // exception fills them.
            var validationResults = new ReleaseTemplateValidationResult(Enumerable.Empty<string>(), Enumerable.Empty<string>());

            string json;
            try
            {
                validationResults = this.WorkingTemplate.ValidateTemplate();
                json = JsonConvert.SerializeObject(this.WorkingTemplate, Formatting.Indented);
            }
            catch (Exception exception)
            {
                validationResults = new ReleaseTemplateValidationResult(new[] { exception.Message }, Enumerable.Empty<string>());
                // Finds the temporary file whose name equals the working path for this template.
                // With no matching file or no content, the editor starts empty.
                json = PrivobexLib.UTF8Encoding.GetString(DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.TemplateId))?.Content_Bytes ?? new byte[0]);
            }

            var ctlJsonEditor = new SimpleCodeEditor
            {
                Text = json,
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = this.IsDarkModeEnabled
            };
            // A local function, so the box can be built again after a postback. It reads the
            // captured validationResults variable, which the save handler reassigns. The box is
            // hidden when ValidNoWarnings is true.
            InfoBox CreateErrorBox() => new InfoBox(InfoBoxType.Error, new H2("There are errors with this Release Template."), new Ul(validationResults.Errors.Select(e => new Li("[ERROR] ", e)), validationResults.Warnings.Select(e => new Li("[WARN] ", e)))) { Visible = !validationResults.ValidNoWarnings };
            // The wrapper div lets the save handler swap in a new error box in place.
            var ctlErrors = new Div(CreateErrorBox());

            var postBackButtonLink = new PostBackButtonLink(
                "Save Release Template",
                () =>
                {
                    try
                    {
                        // Malformed JSON throws here and is handled by the catch below.
                        var template = ReleaseTemplate.CreateFromJson(ctlJsonEditor.Text);
                        validationResults = template.ValidateTemplate();
                        if (validationResults.ValidNoWarnings)
                        {
                            // The editor text itself is written rather than a re-serialized
                            // template. The working file is then deleted, and the page redirects
                            // to the template list.
                            RaftItems.WriteItem(this.TemplateId, ctlJsonEditor.Text);
                            DeleteWorkingFile(this.TemplateId.ToString());

                            this.Context.Response.Redirect(ListReleaseTemplatesPage.BuildUrl(this.ApplicationId, false));
                        }
                        else
                        {
                            // Warnings block the save as well as errors; the text is kept in the
                            // working file so the edits persist.
                            SaveWorkingTemplateJson(this.TemplateId, ctlJsonEditor.Text);
                        }
                    }
                    catch (Exception exception)
                    {
                        // After logging, the text is still stored in the working file, so a parse
                        // failure does not lose the user's edits.
                        this.LogError(exception.Message, exception.ToString());
                        validationResults = new ReleaseTemplateValidationResult(new[] { exception.Message }, Enumerable.Empty<string>());
                        SaveWorkingTemplateJson(this.TemplateId, ctlJsonEditor.Text);
                    }

                    // Replaces the box so it reflects the results from this save attempt.
                    ctlErrors.Controls.Clear();
                    ctlErrors.Controls.Add(CreateErrorBox());
                }
            );

            var banner = new BuildMasterBanner(this.ApplicationId, this.Title);
            banner.Add("Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId, false));

            this.MainContent.Add(
                banner,
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Visual Editor", ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId)),
                        new Tab("JSON Editor", BuildUrl(this.ApplicationId, this.TemplateId), true)
                    ),
                    ctlErrors,
                    ctlJsonEditor,
                    new ActionButtonContainer(
                        new ActionButtonLink { InnerText = "Undo Changes", Color = ButtonColor.Red, ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.", ActionHandler = ActionHandlerDirective.Create<string>(DeleteWorkingFile, this.TemplateId.ToString()), RefreshOnClose = true },
                        new PostBackButtonLink(
                            "Review Changes",
                            () =>
                            {
                                // Stores the editor text in the working file before redirecting to
                                // the save page for this template.
                                SaveWorkingTemplateJson(this.TemplateId, ctlJsonEditor.Text);
                                this.Context.Response.Redirect(SaveReleaseTemplatePage.BuildUrl(this.ApplicationId, this.TemplateId));
                            }
                        ),
                        postBackButtonLink
                    )
                )
            );
        }
    }
}
