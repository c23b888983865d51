/*
 * Builds a web editor form for a script template that stops a Windows service, deploys an
 * artifact, optionally transforms or deploys a configuration file, and then starts the service
 * again. The form controls are fields, and the editor's phases share them. InitializeAsync fills
 * the config file list from the database, CreateEditorControl lays the controls out with show/hide
 * rules keyed on the config choice, GetStatements turns the control values into an ordered action
 * list, and BindToStatements reads such a list back into the controls. BindToStatements accepts
 * only the order GetStatements emits, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Web.Controls;
using static Privobex.Web.Controls.Hideable;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
    internal static class IisKoHelpers
    {
        /// <summary>
        /// Appends to an existing data-bind value rather than replacing it, and inserts no
        /// separator, so callers must supply their own: "a: b" then "c: d" gives "a: bc: d".
        /// </summary>
        public static Element DataBind(this Element element, string bind)
        {
            if (element.Attributes.ContainsKey("data-bind"))
            {
                element.Attributes["data-bind"] += bind;
            }
            else
            {
                element.Attributes.Add("data-bind", bind);
            }
            return element;
        }
    }



    [DisplayName("Deploy Windows Service")]
    [Description("Deploys a build artifact to a server as a Windows service.")]
    internal sealed class DeployServiceEditor : ScriptTemplateEditor
    {
        private readonly AhTextInput txtServiceName = new AhTextInput { Required = true };
        private readonly AhTextInput txtServicePath = new AhTextInput { Required = true };
        /// <summary>
        /// The values "", "bm" and "xf" are compared literally in GetStatements, BindToStatements
        /// and the ShowIf rules, so renaming one means changing every place that uses it.
        /// </summary>
        private readonly Select ddlConfigFile = new Select(
            new Option("None (don't deploy config file)", ""),
            new Option("Deploy BuildMaster Configuration file", "bm"),
            new Option("Use .NET Configuration Transform", "xf")
        );
        private readonly AhCheckboxInput chkTransferAll = new AhCheckboxInput("Transfer all files even if newer files exist");
        private readonly AhTextInput txtArtifactName = new AhTextInput { Placeholder = "Default" };
        /// <summary>
        /// Starts empty and is filled from the database in InitializeAsync.
        /// </summary>
        private readonly Select ddlBmConfigFile = new Select();
        /// <summary>
        /// The placeholder matches the default that GetStatements substitutes for an empty value
        /// and that BindToStatements strips back out, so the default shows as a hint rather than as
        /// text.
        /// </summary>
        private readonly AhTextInput txtBmConfigInstance = new AhTextInput { Placeholder = "$PipelineStageName" };
        private readonly AhTextInput txtBmConfigDeployPath = new AhTextInput { Placeholder = "root of deployment path" };
        private readonly AhTextInput txtXfConfigFile = new AhTextInput();
        private readonly AhTextInput txtXfTransformFile = new AhTextInput();
        private readonly AhTextInput txtXfTargetFile = new AhTextInput { Placeholder = "Overwrite base config file" };
        /// <summary>
        /// "Auto" means the ConfigType argument is left out of the transform action.
        /// </summary>
        private readonly Select ddlXfConfigFileType = new Select(
            new Option("Auto"),
            new Option("XML"),
            new Option("JSON")
        );

        public override string DefaultScriptName => "Deploy";

        public override SimplePageControl CreateDescriptionControl()
        {
            return InfoBox.Info(
                new P("This script template will stop the specified Windows service, deploy artifacts, a configuration file, and then start the Windows Service."),
                new P(new I("Note: you can select the server(s) this script uses in your pipeline, or at deploy time."))
            );
        }

        /// <summary>
        /// CreateEditorControl reads the item count of ddlBmConfigFile while it builds the form, so
        /// this list must be filled first for the instance and path fields to be visible.
        /// </summary>
        protected override async Task InitializeAsync(EditorContext context)
        {
            var configs = await DB.ConfigurationFiles_GetConfigurationFilesAsync(context.ApplicationId);
            // The display text and the value both fall back to the file path when a file has no
            // name, and that value is written out as the ConfigFileName argument.
            ddlBmConfigFile.Items.AddRange(configs.ConfigurationFiles_Extended.Select(cf => new Option(cf.ConfigurationFile_Name ?? cf.FilePath_Text, cf.ConfigurationFile_Name ?? cf.FilePath_Text)));
            this.ddlBmConfigFile.Visible = configs.ConfigurationFiles_Extended.Count > 0;
        }

        public override SimplePageControl CreateEditorControl()
        {
            // With no config files, only the warning shows; with at least one, the instance and
            // relative path fields show instead.
            var bmHideable = new Hideable(
                new Div(
                    new SlimFormField("Config file:", new object[] {
                            this.ddlBmConfigFile,
                            new InfoBox(InfoBoxType.Warning, "A configuration file must be created for this application before this feature can be used. See our ", PrivobexDocsLink.ConfigurationFiles("Configuration Files"), " documentation for more information.") { Visible = this.ddlBmConfigFile.Items.Count <= 0 }
                        }
                    ),
                    new SlimFormField("Instance name:", this.txtBmConfigInstance) { Visible = this.ddlBmConfigFile.Items.Count > 0 },
                    new SlimFormField("Relative path:", this.txtBmConfigDeployPath) { Visible = this.ddlBmConfigFile.Items.Count > 0 }
                )
            );
            // Keeps this block hidden unless the configuration choice is "bm"; the transform block
            // below is tied to "xf" the same way.
            bmHideable.Add(Hideable.ShowIf(this.ddlConfigFile, "bm"));

            var xfHideable = new Hideable(
                new Div(
                    new SlimFormField("Base config file:", this.txtXfConfigFile),
                    new SlimFormField("Transform config file:", this.txtXfTransformFile),
                    new SlimFormField("Config type:", this.ddlXfConfigFileType),
                    new SlimFormField("Output target file:", this.txtXfTargetFile)
                    {
                        HelpText = "By default the transformed config file will overwrite the base config file.  You can specify a different path and file name to save the transformed config to."
                    }
                )
            );
            xfHideable.Add(Hideable.ShowIf(this.ddlConfigFile, "xf"));

            return new SimplePageControl(
                new SlimFormField("Service name:", this.txtServiceName),
                new SlimFormField("Deploy to path:", this.txtServicePath),
                new SlimFormField("Configuration file:", this.ddlConfigFile),

                Category("Deploy Artifacts Options", null,
                    new SlimFormField("Artifact Name:", this.txtArtifactName),
                    new SlimFormField("Transfer All Files:", this.chkTransferAll)
                    {
                        HelpText = new LiteralHtml("By default, files will only be transferred if the last modified date or file size has changed. If set to true, all files will be transferred regardless if they have been modified.<br /><br />This value should generally be unchecked, except when it would take more time to compare the files than simply transferring and overwriting them all (i.e. the artifact contains thousands of small files).", false)
                    }
                ),

                Category("Config File Options",
                    new[]
                    {
                        Hideable.ShowIf(this.ddlConfigFile, "bm"),
                        Hideable.ShowIf(this.ddlConfigFile, "xf")
                    },
                    bmHideable,
                    xfHideable
                )
            );
        }

        /// <summary>
        /// Always emits Stop-Service first, then Deploy-Artifact, at most one config action, and
        /// Start-Service last; BindToStatements depends on this exact order.
        /// </summary>
        public override IEnumerable<ActionStatement> GetStatements()
        {
            yield return Action("Windows::Stop-Service", ("Name", this.txtServiceName.Value));
            yield return Action("Deploy-Artifact", 
                ("Name", this.txtArtifactName.Value),
                ("To", this.txtServicePath.Value),
                ("TransferAll", this.chkTransferAll.Checked.ToString().NullIf(bool.FalseString))
            );
            // The transform is checked first, and the BuildMaster config step needs a selected
            // file, so "bm" with no files, like "", emits no config action.
            if (this.ddlConfigFile.SelectedValue == "xf")
            {
                yield return Action("DotNet::Transform-Config", 
                    ("BaseConfig", this.txtXfConfigFile.Value),
                    ("TransformConfig", this.txtXfTransformFile.Value),
                    ("ConfigType", this.ddlXfConfigFileType.SelectedValue.NullIf("Auto")),
                    ("Target", this.txtXfTargetFile.Value)
                );
            }
            else if (this.ddlConfigFile.SelectedValue == "bm" && !string.IsNullOrWhiteSpace(this.ddlBmConfigFile.SelectedValue))
            {
                yield return Action("Deploy-ConfigFile",
                    ("ConfigFileName", this.ddlBmConfigFile.SelectedValue),
                    ("Instance", this.txtBmConfigInstance.Value.NullIf(string.Empty) ?? "$PipelineStageName"),
                    ("To", PathEx.Combine(this.txtServicePath.Value,this.txtBmConfigDeployPath.Value ?? string.Empty))
                );
            }

            yield return Action("Windows::Start-Service", ("Name", this.txtServiceName.Value));
        }

        /// <summary>
        /// Fills the controls while it walks the statements in order, so a false result can still
        /// leave earlier fields changed. Each check reads statements[0] after Advance has moved the
        /// span forward.
        /// </summary>
        public override bool BindToStatements(ReadOnlySpan<ActionStatement> statements)
        {
            if (statements.IsEmpty)
            {
                return false;
            }

            if (statements[0].ActionName.FullName == "Windows::Stop-Service")
            {
                this.txtServiceName.Value = argVal(statements[0], "Name");
                if (!Advance(ref statements))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (statements[0].ActionName.FullName == "Deploy-Artifact")
            {
                this.txtArtifactName.Value = argVal(statements[0], "Name");
                this.txtServicePath.Value = argVal(statements[0], "To");
                // A missing argument yields "" from argVal, which is not "True", so the box ends
                // up unchecked.
                this.chkTransferAll.Checked = argVal(statements[0], "TransferAll")?.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) == true;
                if (!Advance(ref statements))
                {
                    return false;
                }
            }
            else 
            {
                return false;
            }

            // Both config steps are optional here; if both appear, the later Deploy-ConfigFile
            // branch leaves the selection at "bm".
            if (statements[0].ActionName.FullName == "DotNet::Transform-Config")
            {
                this.ddlConfigFile.SelectedValue = "xf";
                this.txtXfConfigFile.Value = argVal(statements[0], "BaseConfig");
                this.txtXfTransformFile.Value = argVal(statements[0], "TransformConfig");
                // A missing ConfigType binds as "Auto", which mirrors GetStatements leaving the
                // argument out.
                bindDdl(this.ddlXfConfigFileType, statements[0], "ConfigType", "Auto");
                this.txtXfTargetFile.Value = argVal(statements[0], "Target");

                if (!Advance(ref statements))
                {
                    return false;
                }
            }

            if (statements[0].ActionName.FullName == "Deploy-ConfigFile")
            {
                this.ddlConfigFile.SelectedValue = "bm";
                bindDdl(this.ddlBmConfigFile, statements[0], "ConfigFileName");
                // The default instance name is cleared back out so the box stays empty and shows
                // its placeholder.
                this.txtBmConfigInstance.Value = argVal(statements[0], "Instance").NullIf("$PipelineStageName");
                var serverPath = argVal(statements[0], "To");
                // Recovers the relative path by deleting the service path text from the saved
                // target. For example, "D:\Svc\cfg" with service path "D:\Svc" becomes "\cfg".
                // With no service path, the full target is kept.
                this.txtBmConfigDeployPath.Value = !string.IsNullOrWhiteSpace(this.txtServicePath.Value) ? serverPath?.Replace(this.txtServicePath.Value, string.Empty) : serverPath;

                if (!Advance(ref statements))
                {
                    return false;
                }
            }

            // Start-Service must be the last statement.
            if (statements[0].ActionName.FullName != "Windows::Start-Service" || statements.Length != 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A lazy iterator. When hideables are given it first yields a Hideable for the category
        /// tab, then tags each form field with the category name as the caller enumerates the
        /// result.
        /// </summary>
        private static IEnumerable<SimplePageControl> Category(string category, HideableDirective[] hideables, params SimplePageControl[] controls)
        {
            if (hideables?.Length > 0)
            {
                var tabHideable = new Hideable(category);

                Array.ForEach(hideables, h => tabHideable.Add(h));
                yield return tabHideable;
            }

            foreach (var c in controls)
            {
                if (c is SlimFormField ff) ff.Category = category;
                else Category(category, default, Enumerable.OfType<SimplePageControl>(c.Controls).ToArray()).ToList();

                yield return c;
            }
        }
        
        /// <summary>
        /// Sets the selection directly without adding a missing value as an option, unlike the
        /// Select overload below.
        /// </summary>
        private static void bindDdl(Select2 ddl, ActionStatement s, string argName)
        {
            var argVal = DeployServiceEditor.argVal(s, argName);
            ddl.SelectedValue = argVal;
        }
        /// <summary>
        /// Adds any value not already in the list as a new option before selecting it, so a saved
        /// value the list doesn't offer still round-trips. A missing argument uses defaultValue.
        /// </summary>
        private static void bindDdl(Select ddl, ActionStatement s, string argName, string defaultValue = "")
        {
            var argVal = DeployServiceEditor.argVal(s, argName, defaultValue);
            if (!ddl.Items.Any(o=>o.Value == argVal))
            {
                ddl.Items.Add(new Option(argVal, argVal));
            }
            ddl.SelectedValue = argVal;
        }
        /// <summary>
        /// A missing argument returns defaultValue ("" unless given), not null, so callers see ""
        /// for an absent argument.
        /// </summary>
        private static string? argVal(ActionStatement s, string argName, string defaultValue = "")
        {
            if (s.Arguments.TryGetValue(argName, out var val))
            {
                return val;
            }
            return defaultValue;
        }
    }

}
