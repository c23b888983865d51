/*
 * Builds the editor for a script template that deploys an artifact to an Azure web app, and turns
 * its form into script statements and back. InitializeAsync fills the credential and
 * configuration-file lists, and hooks up on-demand lookups of resource groups and web apps through
 * the selected credential. GetStatements writes a fixed sequence: stop the app, deploy the
 * artifact as a zip, push it to the app, optionally deploy a config file, then start the app.
 * BindToStatements accepts only that same sequence and refills the form from it. Statements
 * written by GetStatements can therefore be read back into the editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Azure;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Credentials;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using static Privobex.Web.Controls.Hideable;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
    /// <summary>
    /// Every form field is a readonly control created in the constructor, so the values that
    /// GetStatements reads and BindToStatements writes live only in these controls.
    /// </summary>
    [DisplayName("Deploy Artifacts to Azure Web App")]
    [Description("Deploys an artifact to an Azure web app.")]
    internal sealed class DeployToAzureWebAppEditor : ScriptTemplateEditor
    {
        private readonly Select2 ddlServicePrincipal;
        private readonly Select2 txtResourceGroupName;
        private readonly Select2 txtWebAppName;
        /// <summary>
        /// Its values "", "bm" and "xf" choose which optional config-file steps GetStatements
        /// emits, and which Hideable sections the editor shows.
        /// </summary>
        private readonly Select ddlConfigFile;
        private readonly Select ddlBmConfigFile;
        private readonly AhTextInput txtBmConfigInstance;
        private readonly AhTextInput txtBmConfigDeployPath;
        /// <summary>
        /// The three transform inputs and their type list are only read when ddlConfigFile is "xf".
        /// </summary>
        private readonly AhTextInput txtXfConfigFile;
        private readonly AhTextInput txtXfTransformFile;
        private readonly AhTextInput txtXfTargetFile;
        private readonly Select ddlXfConfigFileType;
        private readonly AhTextInput txtSlotName;
        private readonly Select2 ddlType;
        private readonly AhCheckboxInput chkClean;
        private readonly AhTextInput txtArtifactName;

        public DeployToAzureWebAppEditor()
        {
            // The list starts with one blank option, and InitializeAsync appends the Azure
            // credential names after it; AllowOptionCreation also lets the user type a name that
            // is not in the list.
            this.ddlServicePrincipal = new Select2(new Option[] { new Option() }) { AllowOptionCreation = true, IsIdRequired = true };
            // Resource group and web app are Select2 lists whose options are loaded lazily through
            // the GetOptionsAsync delegates set in InitializeAsync.
            this.txtResourceGroupName = new Select2 { IsIdRequired = true, AllowOptionCreation = true };
            this.txtWebAppName = new Select2 { IsIdRequired = true, AllowOptionCreation = true };
            this.ddlConfigFile = new Select(
                new Option("None (don't deploy config file)", ""),
                new Option("Deploy BuildMaster Configuration file", "bm"),
                new Option("Transform configuration file", "xf")
            );
            this.ddlBmConfigFile = new Select();
            this.txtBmConfigInstance = new AhTextInput { Placeholder = "$PipelineStageName" };
            this.txtBmConfigDeployPath = new AhTextInput { Placeholder = "root of deployment path" };
            this.txtXfConfigFile = new AhTextInput();
            this.txtXfTransformFile = new AhTextInput();
            this.txtXfTargetFile = new AhTextInput { Placeholder = "Overwrite base config file" };
            // GetStatements omits the ConfigType argument when "Auto" is chosen, and
            // BindToStatements falls back to "Auto" when the argument is absent.
            this.ddlXfConfigFileType = new Select(
                new Option("Auto"),
                new Option("XML"),
                new Option("JSON")
            );
            this.txtSlotName = new AhTextInput { Placeholder = "don't deploy to a slot" };
            this.ddlType = new Select2(new Option[]
            {
                new Option("Automatically detect", "auto"),
                new Option("zip", "zip"),
                new Option("war", "war"),
                new Option("jar", "jar"),
                new Option("ear", "ear"),
                new Option("static", "static")
            })
            { AllowOptionCreation = true };
            this.chkClean = new AhCheckboxInput("Remove additional files");
            // The placeholder matches the fallback in GetStatements, where an empty artifact name
            // becomes "Default" in the zip file name.
            this.txtArtifactName = new AhTextInput { Placeholder = "Default" };
        }

        public override SimplePageControl CreateDescriptionControl()
        {
            return InfoBox.Info(
                new P("This script template will stop the specified Azure web app (or web app slot), deploy artifacts, a configuration file, and then start the Azure web app (or web app slot).")
            );
        }
        public override string DefaultScriptName => "Deploy";

        protected override async Task InitializeAsync(EditorContext context)
        {
            // Keeps only credentials whose instance type is AzureServiceCredentials or a subtype,
            // and stores their qualified names for the dropdown.
            var azureCredentials = SDK.GetCredentials(new CredentialResolutionContext(context.ApplicationId))
                .Where(cred => typeof(Privobex.Extensibility.Azure.AzureServiceCredentials).IsAssignableFrom(cred.InstanceType))
                .Select(cred => cred.QualifiedName)
                .ToList();
            // With no Azure credentials, the user is redirected to the page for creating an Azure
            // connection, with the current raw URL passed along; nothing else is initialized in
            // that case.
            if (azureCredentials.Count <= 0)
            {
                context.HttpContext.Response.Redirect(CreateNewAzureConnectionPage.BuildUrl(context.ApplicationId, context.HttpContext.Request.RawUrl));
                return;
            }

            // Each option uses the qualified name as both its text and its value, so the selected
            // value can be passed straight to SecureCredentials.TryCreate.
            ddlServicePrincipal.Items.AddRange(azureCredentials.Select(c => new Option(c, c)));

            var configFiles = await DB.ConfigurationFiles_GetConfigurationFilesAsync(context.ApplicationId);
            // A file with no name falls back to its path text, for both the label and the value.
            ddlBmConfigFile.Items.AddRange(configFiles.ConfigurationFiles_Extended.Select(
                cf => new Option(cf.ConfigurationFile_Name ?? cf.FilePath_Text, cf.ConfigurationFile_Name ?? cf.FilePath_Text)));
            // The editor's warning and the instance and path fields check
            // ddlBmConfigFile.Items.Count when the control tree is built, so they reflect the
            // options added here.
            ddlBmConfigFile.Visible = configFiles.ConfigurationFiles_Extended.Count > 0;

            // These local functions capture context, and they read the selected credential and
            // resource group each time they run, so the options follow the user's current choices.
            this.txtResourceGroupName.GetOptionsAsync = getResourceGroupOptions;
            this.txtWebAppName.GetOptionsAsync = getWebAppOptions;

            async IAsyncEnumerable<Option> getResourceGroupOptions(string filter, AhHttpContext httpContext)
            {
                // If no credential is selected, or it does not resolve to Azure service
                // credentials, the sequence is empty and no options appear.
                if (SecureCredentials.TryCreate(this.ddlServicePrincipal.SelectedValue, new CredentialResolutionContext(context.ApplicationId)) is Privobex.Extensibility.Azure.AzureServiceCredentials cred)
                {
                    await foreach (var rg in cred.GetResourceGroups(context.CancellationToken).OrderBy(t => t))
                    {
                        // A blank filter lists every group; otherwise it keeps case-insensitive
                        // substring matches. For example, "prod" matches "MyProd-RG".
                        if (string.IsNullOrWhiteSpace(filter) || rg.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            yield return new Option(rg);
                        }
                    }
                }
            }

            async IAsyncEnumerable<Option> getWebAppOptions(string filter, AhHttpContext httpContext)
            {
                if (SecureCredentials.TryCreate(this.ddlServicePrincipal.SelectedValue, new CredentialResolutionContext(context.ApplicationId)) is Privobex.Extensibility.Azure.AzureServiceCredentials cred)
                {
                    // Web apps are listed only within the currently selected resource group,
                    // sorted, and filtered the same way as resource groups.
                    await foreach (var wa in cred.GetWebApps(this.txtResourceGroupName.SelectedValue, context.CancellationToken).OrderBy(t => t))
                    {
                        if (string.IsNullOrWhiteSpace(filter) || wa.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            yield return new Option(wa);
                        }
                    }
                }
            }
        }

        public override SimplePageControl CreateEditorControl()
        {
            // The Config File Options category is shown when ddlConfigFile is "bm" or "xf", and
            // inside it only the section matching the selected value is visible.
            return new SimplePageControl(
                Category("General", null,
                    new SlimFormField("Azure Service Credentials:", ddlServicePrincipal)
                    {
                        HelpText = new LiteralHtml("Secure credentials that represents a <a href=\"https://learn.microsoft.com/en-us/azure/active-directory/develop/howto-create-service-principal-portal\" >Azure Service Principal</a>.")
                    },
                    new SlimFormField("Resource Group Name:", txtResourceGroupName),
                    new SlimFormField("Web App Name:", txtWebAppName),
                    new SlimFormField("Configuration file:", ddlConfigFile)
                ),

                Category("Config File Options", hideables: [ShowIf(ddlConfigFile, "bm"), ShowIf(ddlConfigFile, "xf")],
                    new Hideable(new Div(
                        new SlimFormField("Config file:", ddlBmConfigFile, new InfoBox(InfoBoxType.Warning, "A configuration file must be created for this application before this feature can be used. See our ", PrivobexDocsLink.ConfigurationFiles("Configuration Files"), " documentation for more information.") { Visible = ddlBmConfigFile.Items.Count <= 0 }),
                        new SlimFormField("Instance name:", txtBmConfigInstance) { Visible = ddlBmConfigFile.Items.Count > 0 },
                        new SlimFormField("Azure Web App Relative path:", txtBmConfigDeployPath) { Visible = ddlBmConfigFile.Items.Count > 0 })).Add(ShowIf(ddlConfigFile, "bm")),
                    new Hideable(new Div(
                        new SlimFormField("Base config file:", txtXfConfigFile),
                        new SlimFormField("Transform config file:", txtXfTransformFile),
                        new SlimFormField("Config type:", ddlXfConfigFileType),
                        new SlimFormField("Output target file:", txtXfTargetFile) { HelpText = "By default the transformed config file will overwrite the base config file.  You can specify a different path and file name to save the transformed config to." }
                    )).Add(ShowIf(ddlConfigFile, "xf"))
                ),
                Category("Deployment Options", null,
                    new SlimFormField("Type:", ddlType),
                    new SlimFormField("Additional Files:", chkClean),
                    new SlimFormField("Slot Name:", txtSlotName)
                ),
                Category("Deploy Artifacts Options", null,
                    new SlimFormField("Artifact Name:", txtArtifactName) { Category = "Deploy Artifacts Options" }
                )
            );
        }
        /// <summary>
        /// Binding succeeds only when the statements follow exactly the shape GetStatements
        /// produces: Stop, Deploy-Artifact, Deploy-AzureWebApp, an optional transform-plus-upload
        /// pair or config-file-plus-upload pair, and Start as the last statement. Any mismatch
        /// returns false. Fields that were already filled before the mismatch keep their new
        /// values.
        /// </summary>
        public override bool BindToStatements(ReadOnlySpan<ActionStatement> statements)
        {
            // An empty script cannot match the template.
            if (statements.IsEmpty)
            {
                return false;
            }

            if (statements[0].ActionName.FullName == "Azure::Stop-AzureWebApp")
            {
                bindDdl(this.ddlServicePrincipal, statements[0], "From");
                this.txtResourceGroupName.SelectedValue = argVal(statements[0], "ResourceGroupName", "");
                this.txtWebAppName.SelectedValue = argVal(statements[0], "Name", "");
                this.txtSlotName.Value = argVal(statements[0], "Slot");

                if (!Advance(ref statements)) { return false; }
            }
            else { return false; }

            if (statements[0].ActionName.FullName == "Deploy-Artifact")
            {
                this.txtArtifactName.Value = argVal(statements[0], "Name");

                if (!Advance(ref statements)) { return false; }
            }
            else { return false; }

            if (statements[0].ActionName.FullName == "Azure::Deploy-AzureWebApp")
            {
                bindDdl(this.ddlType, statements[0], "Type");
                // The box is ticked only for the exact string bool.TrueString, "True", which is
                // what bool.ToString gives when GetStatements writes the checked state.
                this.chkClean.Checked = argVal(statements[0], "DeleteAdditionalFiles") == bool.TrueString;
                if (!Advance(ref statements)) { return false; }
            }
            else { return false; }

            // This step is optional: if the next statement is not a transform, binding moves on to
            // the config-file check without changing ddlConfigFile.
            if (statements[0].ActionName.FullName == "DotNet::Transform-Config")
            {
                this.ddlConfigFile.SelectedValue = "xf";
                this.txtXfConfigFile.Value = argVal(statements[0], "BaseConfig");
                this.txtXfTransformFile.Value = argVal(statements[0], "TransformConfig");
                bindDdl(this.ddlXfConfigFileType, statements[0], "ConfigType", "Auto");
                this.txtXfTargetFile.Value = argVal(statements[0], "Target");
                if (!Advance(ref statements)) { return false; }
                // The upload of the transformed file that follows is made from the transform's
                // arguments, so it is only stepped over.
                if (statements[0].ActionName.FullName == "Azure::Deploy-AzureWebApp" && !Advance(ref statements)) { return false; }
            }

            // Also optional; it is checked after the transform step, so a script containing both
            // leaves ddlConfigFile set to "bm".
            if (statements[0].ActionName.FullName == "Deploy-ConfigFile")
            {
                this.ddlConfigFile.SelectedValue = "bm";
                bindDdl(this.ddlBmConfigFile, statements[0], "ConfigFileName");
                // The default instance is shown as empty so the placeholder appears; GetStatements
                // puts "$PipelineStageName" back when the field is empty.
                this.txtBmConfigInstance.Value = argVal(statements[0], "Instance").NullIf("$PipelineStageName");
                if (!Advance(ref statements)) { return false; }

                if (statements[0].ActionName.FullName == "Azure::Deploy-AzureWebApp")
                {
                    var bmTarget = argVal(statements[0], "Target");
                    var bmName = this.ddlBmConfigFile.SelectedValue ?? "";
                    // The deploy path is recovered by removing the file name from the upload
                    // target. For example, a target "site/wwwroot/app.config" with file
                    // "app.config" gives "site/wwwroot/", which is trimmed to "site/wwwroot". A
                    // target that does not end with the name is kept whole.
                    this.txtBmConfigDeployPath.Value = bmTarget.EndsWith(bmName, StringComparison.Ordinal) ? bmTarget[..^bmName.Length].TrimEnd('/', '\\') : bmTarget;
                    if (!Advance(ref statements)) { return false; }
                }
                else { return false; }
            }

            // Start-AzureWebApp must be the last statement.
            if (statements[0].ActionName.FullName != "Azure::Start-AzureWebApp" || statements.Length != 1)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The order matters: the app is stopped before any upload and started last, and
        /// BindToStatements expects exactly this order.
        /// </summary>
        public override IEnumerable<ActionStatement> GetStatements()
        {
            // An empty slot name is passed through NullIf, the same pattern used for every Slot
            // argument below.
            yield return Action("Azure::Stop-AzureWebApp",
                ("From", this.ddlServicePrincipal.SelectedValue),
                ("ResourceGroupName", this.txtResourceGroupName.SelectedValue),
                ("Name", this.txtWebAppName.SelectedValue),
                ("Slot", this.txtSlotName.Value.NullIf(string.Empty))
            );

            // The artifact is written as a zip under "~/", and the next statement reads it from
            // there.
            yield return Action("Deploy-Artifact",
                ("Name", this.txtArtifactName.Value),
                ("To", "~/"),
                ("DeployAsZipFile", "true")
            );

            // The Source is built from the artifact name. For example, "web" gives "~/web.zip",
            // and an empty name gives "~/Default.zip".
            yield return Action("Azure::Deploy-AzureWebApp",
                ("From", ddlServicePrincipal.SelectedValue),
                ("ResourceGroupName", this.txtResourceGroupName.SelectedValue),
                ("Name", this.txtWebAppName.SelectedValue),
                ("Slot", this.txtSlotName.Value.NullIf(string.Empty)),
                ("Source", PathEx.Combine("~/", (this.txtArtifactName.Value.NullIf(string.Empty) ?? "Default") + ".zip")),
                ("Type", this.ddlType.SelectedValue.NullIf(string.Empty)),
                ("DeleteAdditionalFiles", this.chkClean.Checked.NullIf(false)?.ToString())
            );

            // Source and Target are both the output file, or the base config when no output is
            // given. For example, base "web.config" with an empty target uploads "web.config" to
            // "web.config".
            if (this.ddlConfigFile.SelectedValue == "xf")
            {
                yield return Action("DotNet::Transform-Config",
                    ("BaseConfig", txtXfConfigFile.Value),
                    ("TransformConfig", txtXfTransformFile.Value),
                    ("ConfigType", ddlXfConfigFileType.SelectedValue.NullIf("Auto")),
                    ("Target", txtXfTargetFile.Value)
                );
                // The web app already has the artifact, so the transformed file is uploaded after it.
                yield return Action("Azure::Deploy-AzureWebApp",
                    ("From", ddlServicePrincipal.SelectedValue),
                    ("ResourceGroupName", this.txtResourceGroupName.SelectedValue),
                    ("Name", this.txtWebAppName.SelectedValue),
                    ("Slot", this.txtSlotName.Value.NullIf(string.Empty)),
                    ("Type", "static"),
                    ("Source", txtXfTargetFile.Value.NullIf(string.Empty) ?? txtXfConfigFile.Value),
                    ("Target", txtXfTargetFile.Value.NullIf(string.Empty) ?? txtXfConfigFile.Value)
                );
            }
            else if (this.ddlConfigFile.SelectedValue == "bm" && !string.IsNullOrWhiteSpace(ddlBmConfigFile.SelectedValue))
            {
                yield return Action(
                    "Deploy-ConfigFile",
                    ("ConfigFileName", this.ddlBmConfigFile.SelectedValue),
                    ("Instance", this.txtBmConfigInstance.Value.NullIf(string.Empty) ?? "$PipelineStageName"),
                    ("To", "~/")
                );
                // The target joins the relative path and the file name. For example, "site" and
                // "app.config" give "site/app.config", which BindToStatements splits apart again.
                yield return Action("Azure::Deploy-AzureWebApp",
                    ("From", ddlServicePrincipal.SelectedValue),
                    ("ResourceGroupName", this.txtResourceGroupName.SelectedValue),
                    ("Name", this.txtWebAppName.SelectedValue),
                    ("Slot", this.txtSlotName.Value.NullIf(string.Empty)),
                    ("Type", "static"),
                    ("Source", PathEx.Combine("~/", this.ddlBmConfigFile.SelectedValue)),
                    ("Target", PathEx.Combine(txtBmConfigDeployPath.Value, this.ddlBmConfigFile.SelectedValue))
                );
            }

            yield return Action("Azure::Start-AzureWebApp",
                ("From", ddlServicePrincipal.SelectedValue),
                ("ResourceGroupName", this.txtResourceGroupName.SelectedValue),
                ("Name", this.txtWebAppName.SelectedValue),
                ("Slot", this.txtSlotName.Value.NullIf(string.Empty))
            );
        }

        /// <summary>
        /// Yields a Hideable named after the category when directives are given, and then the
        /// controls themselves. Along the way it stamps the category name onto every SlimFormField
        /// it reaches, including fields nested at any depth.
        /// </summary>
        private static IEnumerable<SimplePageControl> Category(string category, HideableDirective[] hideables, params SimplePageControl[] controls)
        {
            if (hideables != null && hideables.Length > 0)
            {
                var tabHideable = new Hideable(category);
                Array.ForEach(hideables, h => tabHideable.Add(h));
                yield return tabHideable;
            }
            foreach (var c in controls)
            {
                if (c is SlimFormField formField)
                {
                    formField.Category = category;
                }
                else
                {
                    // ToList forces the lazy recursive call to run, so the nested fields get their
                    // Category assigned; the yielded results themselves are discarded.
                    Category(category, null, c.Controls.OfType<SimplePageControl>().ToArray()).ToList();
                }
                yield return c;
            }
        }

        /// <summary>
        /// Sets the value directly, with no check against the existing items; an absent argument
        /// selects "".
        /// </summary>
        private static void bindDdl(Select2 ddl, ActionStatement s, string argName)
        {
            var argVal = DeployToAzureWebAppEditor.argVal(s, argName, "");
            ddl.SelectedValue = argVal;
        }
        /// <summary>
        /// If the argument's value is not among the options, an option for it is added first. This
        /// way a value such as a config file that is no longer in the list still shows and is
        /// written back unchanged.
        /// </summary>
        private static void bindDdl(Select ddl, ActionStatement s, string argName, string defaultValue = "")
        {
            var value = argVal(s, argName, defaultValue);

            if (!ddl.Items.Any(o => o.Value == value))
            {
                ddl.Items.Add(new Option(value, value));
            }

            ddl.SelectedValue = value;
        }

        /// <summary>
        /// Returns the raw argument string when present, and the default, "" unless one is given,
        /// when the argument is absent.
        /// </summary>
        private static string argVal(ActionStatement s, string argName, string defaultValue = "")
        {
            if (s.Arguments.TryGetValue(argName, out var val))
            {
                return val;
            }

            return defaultValue;
        }

    }
}
