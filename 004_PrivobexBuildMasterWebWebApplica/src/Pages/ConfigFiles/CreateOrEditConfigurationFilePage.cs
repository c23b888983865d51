/*
 * A modal page both creates and edits a configuration file, picking the mode by whether the
 * ConfigurationFileId query argument is present. The stored record is loaded lazily once and then
 * shared by the application security lookup, the option visibility rules, the form prefill and the
 * save handler. Editing prefills the fields, updates the record and closes the modal with the
 * saved values. Creating preselects every environment as an instance, then writes the file, an
 * optional "Template" instance and one instance per selected tag in one transaction, and redirects
 * to the edit page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using static Privobex.SDK;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage(Width = 640, MinimumHeight = 300)]
    [CanonicalUrl("/applications/configuration-files/create-classic")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
    internal sealed class CreateOrEditConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Lazy so the database is queried at most once per page instance however often Value is
        /// read; Value is null in create mode or when no row matches.
        /// </summary>
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;

        public CreateOrEditConfigurationFilePage()
        {
            this.getConfigFile = new(() =>
            {
                if (this.ConfigurationFileId != null)
                {
                    return DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId).ConfigurationFiles_Extended.FirstOrDefault();
                }

                return null;
            });
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ConfigurationFileId { get; set; }

        /// <summary>
        /// In edit mode the owning application comes from the stored file rather than the query
        /// string, so the security check follows the file's real application; in create mode it
        /// falls back to the ApplicationId argument.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ConfigurationFileId != null ? this.getConfigFile.Value.Application_Id : this.ApplicationId;

        public static string BuildUrl(int? applicationId = null, int? configurationFileId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditConfigurationFilePage>(SimplePageBase.Arg("ApplicationId", applicationId), SimplePageBase.Arg("ConfigurationFileId", configurationFileId));
        public static LiteralHtml GetTemplateHelpText()
        {
            // The help fragment is an embedded resource found under this class's namespace plus
            // ".TemplateHelpText.html"; it is read in full before the stream and reader are
            // disposed at method exit.
            using var stream = typeof(CreateOrEditConfigurationFilePage).Assembly.GetManifestResourceStream(typeof(CreateOrEditConfigurationFilePage).Namespace + ".TemplateHelpText.html");
            using var reader = new System.IO.StreamReader(stream);
            return new LiteralHtml(reader.ReadToEnd());
        }

        protected override async Task CreateChildControlsAsync()
        {
            var chkActive = new AhCheckboxInput { Checked = true };
            var txtName = new AhTextInput
            {
                MaxLength = 100,
                Placeholder = "use file name"
            };
            var txtFilePath = new AhTextInput
            {
                Required = true,
                MaxLength = 500
            };
            var txtDescription = new AhTextArea
            {
                Placeholder = "none",
                Rows = 5
            };

            var ctlInstances = new TagTextBox
            {
                AllowTagCreation = true
            };

            // The "No templating" item carries an empty value so that save can detect it with
            // string.IsNullOrEmpty; the real template types are appended after it.
            var ctlTemplateType = new SelectList()
            {
                Items =
                {
                    new SelectListItem("No templating", string.Empty)
                }
            };
            ctlTemplateType.Items.AddRange(ConfigurationFileTransformTypeCodes.GetValues().Select(t => new SelectListItem(ConfigurationFileTransformTypeCodes.GetName(t), t)));

            // Visibility rules by stored type code: the blank option shows for create or a blank
            // code, "N" hides only for "K", "S" is the preselected default, and "A" needs edit
            // mode with a code other than "D". Example: editing a file of type "K" shows only "S"
            // and "A".
            var ddlVariableReplacement = new Privobex.Web.Controls.SimpleHtml.Select(
                new Option("", "") { Visible = this.ConfigurationFileId == null || string.IsNullOrWhiteSpace(this.getConfigFile.Value?.ConfigType_Code) },
                new Option("No processing (deploy file as is)", "N") { Visible = this.getConfigFile.Value?.ConfigType_Code != "K" },
                new Option("Replace variables ($MyVar, $ReleaseNumber, etc.)", "S", true),
                new Option("Advanced processing (<%if ...%>, <%foreach...%>, etc.)", "A") { Visible = this.ConfigurationFileId != null && this.getConfigFile.Value?.ConfigType_Code is not null and not "D" }
            );

            // Read through the shim so that edit mode uses the file's own application, as in the
            // security check.
            var application = await DB.Applications_GetApplicationAsync(((ISecuredByApplicationShim)this).ApplicationId);

            var configTypeName = "Classic";
            if (this.ConfigurationFileId != null)
            {
                var form = this.getConfigFile.Value;

                txtFilePath.Value = form.FilePath_Text;
                txtName.Value = form.ConfigurationFile_Name;
                txtDescription.Value = form.Description_Text;
                chkActive.Checked = (bool)form.Active_Indicator;
                // A null type code is shown as "Classic", the same default set above.
                configTypeName = form.ConfigType_Code == null ? "Classic" : ConfigurationFileConfigTypeCodes.GetName(form.ConfigType_Code);
                // A null replacement code maps to an empty string, which selects the blank option.
                ddlVariableReplacement.SelectedValue = form.VariableReplacement_Code ?? string.Empty;

                // The title falls back to the file path when no alias is stored.
                this.Title = "Edit " + (form.ConfigurationFile_Name ?? form.FilePath_Text);

            }
            else
            {
                // Every environment is both offered and preselected, so by default the save
                // creates one instance per environment.
                var environmentNames = (await DB.Environments_GetEnvironmentsAsync()).Select(e => e.Environment_Name).ToList();
                ctlInstances.Tags = environmentNames;
                ctlInstances.SelectedTags.AddRange(environmentNames);

                this.Title = "Create " + application.Application_Name + " Configuration File";
            }

            var ctlSaveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    // All writes share one context and transaction, and the commit runs only after
                    // every create or update call has returned.
                    using (var context = new DB.Context())
                    {
                        context.BeginTransaction();

                        int newConfigFileId;
                        if (this.ConfigurationFileId != null)
                        {
                            // Empty alias and description are stored as null; the type code is
                            // passed back from the loaded record because this form cannot change
                            // it.
                            await context.ConfigurationFiles_UpdateConfigurationFileAsync(this.ConfigurationFileId, chkActive.Checked, txtName.Value.NullIf(string.Empty), txtFilePath.Value, txtDescription.Value.NullIf(string.Empty), this.getConfigFile.Value.ConfigType_Code, ddlVariableReplacement.SelectedValue.NullIf(string.Empty));
                            newConfigFileId = this.ConfigurationFileId.Value;

                            // The modal is closed with the saved values so the caller can update
                            // its view; the commit below still runs after this call.
                            this.CloseModalWindow(true, null, new { Name = txtName.Value.NullIf(string.Empty), Active = chkActive.Checked, FilePath = txtFilePath.Value, Description = txtDescription.Value.NullIf(string.Empty), ConfigTypeCode = this.getConfigFile.Value.ConfigType_Code.NullIf(string.Empty), VariableReplacementCode = ddlVariableReplacement.SelectedValue.NullIf(string.Empty) });
                        }
                        else
                        {
                            var environments = await context.Environments_GetEnvironmentsAsync();

                            // Case-insensitive keys let a tag typed as "dev" match an environment
                            // named "Dev"; ToDictionary throws if two environment names differ
                            // only by case.
                            var environmentIds = environments.ToDictionary(n => n.Environment_Name, n => (int?)n.Environment_Id, StringComparer.OrdinalIgnoreCase);

                            newConfigFileId = context.ConfigurationFiles_CreateConfigurationFile(this.ApplicationId, txtFilePath.Value, txtName.Value.NullIf(string.Empty), txtDescription.Value.NullIf(string.Empty)).Value;

                            // The "Template" instance is created first, with the chosen type and
                            // code "T", so the environment instances created next can name it as
                            // their template.
                            if (!string.IsNullOrEmpty(ctlTemplateType.SelectedValue))
                            {
                                await context.ConfigurationFiles_CreateConfigurationFileInstanceAsync(newConfigFileId, "Template", null, true, null, ctlTemplateType.SelectedValue, "T");
                            }

                            foreach (var instance in ctlInstances.SelectedTags)
                            {
                                // Tags that match no environment get a null environment id.
                                // Example: tags "Dev" and "Custom" with template type "K" give Dev
                                // its environment id and Custom null; both point at "Template" and
                                // use code "K". With no template type they use null and "T".
                                await context.ConfigurationFiles_CreateConfigurationFileInstanceAsync(newConfigFileId, instance, environmentIds.GetValueOrDefault(instance), false, string.IsNullOrEmpty(ctlTemplateType.SelectedValue) ? null : "Template", null, ctlTemplateType.SelectedValue == "K" ? "K" : "T");
                            }

                            // After creation the modal moves to the edit page for the new id.
                            this.CloseModalWindow(EditConfigurationFilePage.BuildUrl(newConfigFileId));
                        }

                        context.CommitTransaction();
                    }
                }

            };

            // Active, Predeployment Processing and Delete only appear in edit mode, Instances only
            // in create mode; Templating shows for create or for a file with no stored type code.
            this.MainContent.Add(
                new SlimFormField("File name:", txtFilePath),
                new SlimFormField("Alias:", txtName) { HelpText = "An alias is optional, and if entered, it will replace all instances of the file name in the UI." },
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Active:", chkActive) { Visible = this.ConfigurationFileId != null },
                new SlimFormField("Configuration File Type:", configTypeName),
                new SlimFormField("Predeployment Processing:", ddlVariableReplacement) { Visible = this.ConfigurationFileId != null && this.getConfigFile.Value?.ConfigType_Code != null },
                new SlimFormField("Instances:", ctlInstances) { Visible = this.ConfigurationFileId == null },
                new SlimFormField("Templating:", ctlTemplateType)
                {
                    Visible = this.ConfigurationFileId == null || string.IsNullOrWhiteSpace(this.getConfigFile.Value?.ConfigType_Code),
                    HelpText = GetTemplateHelpText()
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(PurgeConfigurationFilePage.BuildUrl(this.ConfigurationFileId ?? 0), "Delete...")
                        {
                            Color = ButtonColor.Red,
                            Solid = true
                        }
                    )
                    {
                        // Hidden in create mode, so the purge link built with the fallback id 0 is
                        // never shown.
                        Visible = this.ConfigurationFileId != null
                    },
                    ctlSaveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
