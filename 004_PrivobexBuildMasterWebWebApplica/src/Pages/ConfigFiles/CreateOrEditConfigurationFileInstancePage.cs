/*
 * Shows a modal form that creates or edits one instance, or one template, of a configuration file,
 * using the file id, an optional instance name and a template flag taken from the query string.
 * The two lazy fields share a single database read that serves the application and environment
 * security checks. CreateChildControls reads the file again with forUpdate set and builds the form
 * from that result. Which fields appear depends on three things: create or edit mode, whether the
 * entry is a template, and the file's ConfigType_Code. The Save button either inserts a new
 * instance or updates the existing one, then closes the modal and passes a result object back to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [CanonicalUrl("/applications/configuration-files/edit-instance")]
    [ModalPage(Width = 640, MinimumHeight = 300)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
    internal sealed class CreateOrEditConfigurationFileInstancePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;
        private readonly Lazy<IEnumerable<ConfigurationFileInstances_Extended>> getInstances;

        public CreateOrEditConfigurationFileInstancePage()
        {
            // The lambda reads ConfigurationFileId when a Value is first requested, not when the
            // constructor runs, so the query-string argument must already be bound by then.
            var getConfigInfo = new Lazy<DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId));
            // First() throws if the query returns no file row, for example when the id does not
            // exist.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            this.getInstances = new Lazy<IEnumerable<ConfigurationFileInstances_Extended>>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended);
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? InstanceName { get; set; }
        [YNQueryStringArgument(IsOptional = true)]
        public bool? CreateTemplateInstance { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        /// <summary>
        /// In create mode there is no instance name, so no environment restriction applies. In edit
        /// mode the instance is matched case-insensitively, and its Environment_Id, which may be
        /// empty, drives the environment permission check.
        /// </summary>
        int? ISecuredByEnvironment.EnvironmentId => string.IsNullOrEmpty(this.InstanceName) ? null : this.getInstances.Value
            .Where(i => string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Environment_Id)
            .FirstOrDefault();

        /// <summary>
        /// Produces the URL for editing an existing instance or template, identified by its name.
        /// </summary>
        public static string BuildUrl(int configurationFileId, string instanceName)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditConfigurationFileInstancePage>(
                SimplePageBase.Arg(nameof(ConfigurationFileId), configurationFileId),
                SimplePageBase.Arg(nameof(InstanceName), instanceName)
            );
        }
        /// <summary>
        /// Produces the URL for creating an entry; passing true opens the form in template mode.
        /// </summary>
        public static string BuildUrl(int configurationFileId, bool createTemplateInstance)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditConfigurationFileInstancePage>(
                SimplePageBase.Arg(nameof(ConfigurationFileId), configurationFileId),
                SimplePageBase.Arg(nameof(CreateTemplateInstance), createTemplateInstance)
            );
        }

        protected override void CreateChildControls()
        {
            // Runs a second query, separate from the lazy one, and every form control below is
            // built from this result.
            var configInfo = DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, forUpdate: true);
            var configFile = configInfo.ConfigurationFiles_Extended.First();
            bool isTemplate = this.CreateTemplateInstance ?? false;
            bool hasTemplates = configInfo.ConfigurationFileInstances_Extended.Any(i => i.Template_Indicator);

            var txtInstanceName = new AhTextInput
            {
                Required = true,
                MaxLength = 100
            };

            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };

            var chkActive = new AhCheckboxInput() { Checked = true };

            // The empty-valued first option means no restriction. Only environments in which the
            // current user may manage configuration files for this application are listed.
            var ddlEnvironment = new Select(
                new Option("(any environment)", string.Empty),
                from e in DB.Environments_GetEnvironments()
                where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, null, configFile.Application_Id, e.Environment_Id, null)
                select new Option(e.Environment_Name, e.Environment_Id.ToString())
            );

            var ddlTransformType = new SelectList();
            ddlTransformType.Items.AddRange(
                from t in ConfigurationFileTransformTypeCodes.GetValues()
                select new SelectListItem(ConfigurationFileTransformTypeCodes.GetName(t), t)
            );

            var ddlTemplateInstance = new SelectList();
            // The "(no template)" choice is left out only when creating a non-template for a file
            // of type "K". This check reads the file through the lazy field rather than through
            // configFile.
            if (isTemplate || getConfigFile.Value.ConfigType_Code != "K")
                ddlTemplateInstance.Items.Add(new SelectListItem("(no template)", string.Empty));

            ddlTemplateInstance.Items.AddRange(
                from i in configInfo.ConfigurationFileInstances_Extended
                where i.Template_Indicator
                select new SelectListItem(i.Instance_Name, i.Instance_Name)
            );

            // "Key/value pairs" is hidden for files of type "D", and "Container configuration
            // file" appears only when the file type is blank or "D".
            var ddlEditorType = new Select(
                new Option("Plain text", "T"),
                new Option("Key/value pairs", "K") { Visible = configFile.ConfigType_Code != "D" },
                new Option("Container configuration file", "C") { Visible = string.IsNullOrWhiteSpace(configFile.ConfigType_Code) || configFile.ConfigType_Code == "D" }
            );

            if (!string.IsNullOrEmpty(this.InstanceName))
            {
                txtInstanceName.Value = this.InstanceName;
                txtInstanceName.ReadOnly = true;

                // First() throws if the named instance is not among the file's instances.
                var instance = configInfo.ConfigurationFileInstances_Extended.First(i => string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase));
                chkActive.Checked = instance.Active_Indicator;
                ddlEnvironment.SelectedValue = instance.Environment_Id.ToString();

                isTemplate = instance.Template_Indicator;
                if (isTemplate)
                {
                    ddlTransformType.SelectedValue = instance.TransformType_Code;
                }
                else
                {
                    ddlTemplateInstance.SelectedValue = instance.Template_Instance_Name;
                }

                // The XML option is added only when the instance already uses editor type "X", so
                // that selection survives editing but cannot be chosen for new instances.
                if (instance.EditorType_Code == "X")
                    ddlEditorType.Items.Add(new Option("XML", "X"));
                // An instance with no stored editor type opens as plain text.
                ddlEditorType.SelectedValue = instance.EditorType_Code ?? "T";

                this.Title = "Edit " + configFile.FilePath_Text + " " + this.InstanceName + " " + (isTemplate ? "Template" : "Instance");
            }
            else
            {
                this.Title = "Create " + configFile.FilePath_Text + " " + (isTemplate ? "Template" : "Instance");
                // Maps the file type to a default editor: for example "S" selects "T" and "D"
                // selects "C". Any other code, including blank, assigns null.
                ddlEditorType.SelectedValue = configFile.ConfigType_Code switch
                {
                    "S" => "T",
                    "K" => "K",
                    "D" => "C",
                    _ => null
                };

                // A new non-template instance starts out pointing at the first template found,
                // when at least one template exists.
                if (!isTemplate & hasTemplates)
                    ddlTemplateInstance.SelectedValue = configInfo.ConfigurationFileInstances_Extended.FirstOrDefault(t => t.Template_Indicator)?.Instance_Name;
            }

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    // Create path. The duplicate check compares names case-insensitively and only
                    // against active instances: "Prod" is rejected if an active "prod" exists, but
                    // an inactive "prod" does not block it.
                    if (string.IsNullOrEmpty(this.InstanceName))
                    {
                        if (configInfo.ConfigurationFileInstances_Extended.Any(i => string.Equals(i.Instance_Name, txtInstanceName.Value, StringComparison.OrdinalIgnoreCase) && i.Active_Indicator))
                        {
                            ctlError.Controls.Add(new LiteralHtml("The specified instance name already exists. Please choose a unique name."));
                            ctlError.Visible = true;
                            return;
                        }

                        // The template name is sent only for non-templates when templates exist,
                        // with an empty selection becoming null. The transform type is sent only
                        // for templates: the dropdown value when the file type is blank, otherwise
                        // "K".
                        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(
                            this.ConfigurationFileId,
                            txtInstanceName.Value,
                            AH.ParseInt(ddlEnvironment.SelectedValue),
                            isTemplate,
                            (!isTemplate && hasTemplates) ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null,
                            isTemplate ? (string.IsNullOrWhiteSpace(configFile.ConfigType_Code) ? AH.NullIf(ddlTransformType.SelectedValue, string.Empty) : "K") : null,
                            ddlEditorType.SelectedValue
                        );

                        // The result object describes the new row for the opener. Active is always
                        // true, the environment name is looked up with a fresh environment query,
                        // and EditorTypeCode becomes "T" for templates or when no editor was
                        // selected.
                        this.CloseModalWindow(true, result: new
                        {
                            InstanceName = txtInstanceName.Value,
                            Template = isTemplate,
                            Active = true,
                            TransformType = string.Empty,
                            TemplateInstanceName = !isTemplate && hasTemplates ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null,
                            Environment_Id = AH.ParseInt(ddlEnvironment.SelectedValue),
                            Environment_Name = DB.Environments_GetEnvironments().FirstOrDefault(e => e.Environment_Id == AH.ParseInt(ddlEnvironment.SelectedValue))?.Environment_Name,
                            Url = BuildUrl(this.ConfigurationFileId, txtInstanceName.Value),
                            EditorTypeCode = (!isTemplate ? ddlEditorType.SelectedValue : null) ?? "T"
                        });
                    }
                    else
                    {
                        // Update path. It keys on the original InstanceName from the query string,
                        // since the name box is read-only here, and is the only path that saves
                        // the Active checkbox.
                        await DB.ConfigurationFiles_UpdateConfigurationFileInstanceAsync(
                            this.ConfigurationFileId,
                            this.InstanceName,
                            AH.ParseInt(ddlEnvironment.SelectedValue),
                            chkActive.Checked,
                            (!isTemplate && hasTemplates) ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null,
                            isTemplate ? (string.IsNullOrWhiteSpace(configFile.ConfigType_Code) ? AH.NullIf(ddlTransformType.SelectedValue, string.Empty) : "K") : null,
                            ddlEditorType.SelectedValue
                        );

                        // Reports back only the fields that editing can change; the instance name
                        // and template flag stay as they were.
                        this.CloseModalWindow(true, result: new
                        {
                            Environment_Id = AH.ParseInt(ddlEnvironment.SelectedValue),
                            Environment_Name = DB.Environments_GetEnvironments().FirstOrDefault(e => e.Environment_Id == AH.ParseInt(ddlEnvironment.SelectedValue))?.Environment_Name,
                            Active = chkActive.Checked,
                            EditorTypeCode = (!isTemplate ? ddlEditorType.SelectedValue : null) ?? "T",
                            TemplateInstanceName = !isTemplate && hasTemplates ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null
                        });
                    }
                }
            };

            // Visibility rules: the template picker shows only for non-templates on blank-type
            // files that have templates. The environment field is hidden for templates unless a
            // value is already selected. Active and Delete appear only in edit mode, so the "null"
            // name fallback only ends up in a hidden button's URL.
            AhControls.Add(
                this.MainContent,
                ctlError,
                new SlimFormField("Use template:", ddlTemplateInstance) { Visible = !isTemplate && string.IsNullOrWhiteSpace(configFile.ConfigType_Code) && hasTemplates },
                new SlimFormField((isTemplate ? "Template" : "Instance") + " name:", txtInstanceName),
                new SlimFormField("Restrict to environment:", ddlEnvironment)
                {
                    HelpText = "This is used to provide environment-level permissions for this instance.",
                    Visible = !isTemplate || !string.IsNullOrEmpty(ddlEnvironment.SelectedValue)
                },
                new SlimFormField("Active", chkActive) { Visible = !string.IsNullOrWhiteSpace(this.InstanceName) },
                new SlimFormField("Editor type:", ddlEditorType) { Visible = !isTemplate && string.IsNullOrWhiteSpace(configFile.ConfigType_Code) },
                new SlimFormField("Template type:", ddlTransformType) { Visible = isTemplate && string.IsNullOrWhiteSpace(configFile.ConfigType_Code), HelpText = CreateOrEditConfigurationFilePage.GetTemplateHelpText() },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(PurgeConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, this.InstanceName ?? "null"), "Delete...") { Color = ButtonColor.Red, Solid = true }) { Visible = !string.IsNullOrWhiteSpace(this.InstanceName) },
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
