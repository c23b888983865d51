/*
 * Builds a script-template editor that deploys an artifact to a file path and can then deploy a
 * configuration file beside it. InitializeAsync must run before CreateEditorControl, because the
 * editor reads how many BuildMaster config files were loaded to decide which fields to show.
 * GetStatements turns the form into one to three ordered action statements, starting with
 * Deploy-Artifact. BindToStatements reads that same shape back into the form and returns false for
 * any other shape. The dropdown values "bm" and "xf" drive both the field visibility and which
 * config action is emitted.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

[DisplayName("Deploy Artifacts to File Share")]
[Description("Deploys the build's artifacts to the specified file share.")]
internal sealed class DeployToFileShareEditor : ScriptTemplateEditor
{
    /// <summary>
    /// The option values "", "bm" and "xf" are compared literally in CreateEditorControl,
    /// GetStatements and BindToStatements, so they must stay in sync across all three.
    /// </summary>
    private readonly Select ddlConfigFile = new(
        new Option("None (don't deploy config file)", ""),
        new Option("Deploy BuildMaster Configuration file", "bm"),
        new Option("Use .NET Configuration Transform", "xf")
    );

    private readonly AhTextInput txtArtifactName = new()
    {
        Placeholder = "Default"
    };

    private readonly AhTextInput txtTargetPath = new()
    {
        Placeholder = "e.g. d:\\myapp\\path or \\\\myshare\\path",
        Required = true
    };

    private readonly AhCheckboxInput chkDeployAsZip = new("Deploy as zip file");

    private readonly AhTextInput txtDeploymentName = new()
    {
        Placeholder = "Use artifact name",
    };

    private readonly AhCheckboxInput chkTransferAll = new("Transfer all files even if newer files exist");

    /// <summary>
    /// Starts empty and is filled in InitializeAsync; BindToStatements may also add an entry for a
    /// saved name that is not in the list.
    /// </summary>
    private readonly Select ddlBmConfigFile = [];

    /// <summary>
    /// The placeholder is the same value GetStatements substitutes when this box is left empty, so
    /// an empty box behaves as the placeholder says.
    /// </summary>
    private readonly AhTextInput txtBmConfigInstance = new()
    {
        Placeholder = "$PipelineStageName"
    };

    private readonly AhTextInput txtBmConfigDeployPath = new()
    {
        Placeholder = "root of deployment path"
    };

    private readonly AhTextInput txtXfConfigFile = new();
    private readonly AhTextInput txtXfTransformFile = new();
    /// <summary>
    /// "Auto" is handled specially: GetStatements compares ConfigType against it, and
    /// BindToStatements falls back to it when the argument is missing.
    /// </summary>
    private readonly Select ddlXfConfigFileType = new(
        new Option("Auto"),
        new Option("XML"),
        new Option("JSON")
    );
    private readonly AhTextInput txtXfTargetFile = new()
    {
        Placeholder = "Overwrite base config file"
    };

    public override string DefaultScriptName => "Deploy";

    protected override async Task InitializeAsync(EditorContext context)
    {
        // Each option uses the configuration file name as both label and value, or the file path
        // text when the name is null.
        var configFiles = await DB.ConfigurationFiles_GetConfigurationFilesAsync(applicationId: context.ApplicationId);
        this.ddlBmConfigFile.Items.AddRange(
            configFiles.ConfigurationFiles_Extended.Select(cf => new Option(cf.ConfigurationFile_Name ?? cf.FilePath_Text, cf.ConfigurationFile_Name ?? cf.FilePath_Text))
        );
        // The dropdown is hidden when the application has no configuration files, and
        // CreateEditorControl then shows an information box in its place.
        this.ddlBmConfigFile.Visible = configFiles.ConfigurationFiles_Extended.Count > 0;
    }

    public override SimplePageControl CreateDescriptionControl()
    {
        return InfoBox.Info(
            new P("This script template will deploy artifacts and optionally a configuration file to the specified path."),
            new P(new I("Note: you can select the servers this script uses in your pipeline or at deploy time."))
        );
    }

    public override SimplePageControl CreateEditorControl()
    {
        // The Visible flags below read ddlBmConfigFile.Items.Count once, when the control is
        // built, so they reflect whatever InitializeAsync loaded.
        return new SimplePageControl(
            new SlimFormField("Target UNC path:", this.txtTargetPath),
            new SlimFormField("Deploy as zip file:", this.chkDeployAsZip),
            new Hideable(
                new SlimFormField("Configuration file:", this.ddlConfigFile)
            ).Add(Hideable.HideIfChecked(this.chkDeployAsZip)),
            new Hideable(
                new SlimFormField("Deployment file name:", this.txtDeploymentName)
            ).Add(Hideable.ShowIfChecked(this.chkDeployAsZip)),
            Category("Artifact Options", null, // override hideable so the inner category always displays
                new SlimFormField("Artifact name:", this.txtArtifactName),
                new SlimFormField("Transfer all files:", this.chkTransferAll)
            ),
            Category("Config File Options", [
                Hideable.ShowIf(this.ddlConfigFile, "bm"), 
                Hideable.ShowIf(this.ddlConfigFile, "xf")
            ],
                new Hideable(
                    new Div(new SlimFormField("Config file:", [
                            this.ddlBmConfigFile,
                            new InfoBox(InfoBoxType.Information, "A configuration file must be created for this application before this feature can be used. See our ", PrivobexDocsLink.ConfigurationFiles("Configuration Files"), " documentation for more information.") { Visible = (ddlBmConfigFile.Items.Count <= 0) }
                        ]), 
                        new SlimFormField("Instance name:", this.txtBmConfigInstance) { Visible = ddlBmConfigFile.Items.Count > 0 },
                        new SlimFormField("Relative path:", this.txtBmConfigDeployPath) { Visible = ddlBmConfigFile.Items.Count > 0 }
                    )
                ).Add(Hideable.ShowIf(this.ddlConfigFile, "bm")),
                new Hideable(
                    new Div(
                        new SlimFormField("Base config file:", this.txtXfConfigFile),
                        new SlimFormField("Transform config file:", this.txtXfTransformFile),
                        new SlimFormField("Config type:", this.ddlXfConfigFileType),
                        new SlimFormField("Output target file:", this.txtXfTargetFile)
                        {
                            HelpText = "By default the transformed config file will overwrite the base config file. You can specify a different path and file name to save the transformed config to."
                        }
                    )
                ).Add(Hideable.ShowIf(this.ddlConfigFile, "xf"))
            )
        );
    }

    public override IEnumerable<ActionStatement> GetStatements()
    {
        yield return Action("Deploy-Artifact",
            ("Name", txtArtifactName.Value),
            ("To", txtTargetPath.Value),
            ("DeployAsZipFile", chkDeployAsZip.Checked ? (AH.CoalesceString(txtDeploymentName.Value, bool.TrueString))  : null), //will either be "True", the name of the zip file, or null 
            ("TransferAll", AH.NullIf(chkTransferAll.Checked.ToString(), bool.FalseString))
        );

        // In zip mode no config-file action is emitted, which matches the editor hiding the
        // configuration file choice while "Deploy as zip file" is checked.
        if (chkDeployAsZip.Checked)
        {
            yield break;
        }

        if (this.ddlConfigFile.SelectedValue == "xf")
        {
            yield return Action("DotNet::Transform-Config",
                ("BaseConfig", txtXfConfigFile.Value),
                ("TransformConfig", txtXfTransformFile.Value),
                ("ConfigType", AH.NullIf(ddlXfConfigFileType.SelectedValue, "Auto")),
                ("Target", txtXfTargetFile.Value)
            );
        }
        else if (this.ddlConfigFile.SelectedValue == "bm" && !string.IsNullOrWhiteSpace(this.ddlBmConfigFile.SelectedValue))
        {
            yield return Action("Deploy-ConfigFile",
                ("ConfigFileName", ddlBmConfigFile.SelectedValue),
                ("Instance", AH.NullIf(this.txtBmConfigInstance.Value, string.Empty) ?? "$PipelineStageName"),
                ("To", PathEx.Combine(this.txtTargetPath.Value, this.txtBmConfigDeployPath.Value ?? string.Empty))
            );
        }
    }

    public override bool BindToStatements(ReadOnlySpan<ActionStatement> statements)
    {
        // Sets a dropdown from a stored argument, adding the value as a new option first when no
        // existing option matches, so a saved value is never lost on load.
        void bindDdl(Select ddl, ActionStatement s, string argName, string defaultValue = "")
        {
            // addresses bug if config file was deleted but script editor still has it selected
            var value = GetArgument(s, argName, defaultValue);
            if (!ddl.Items.Any(o => o.Value == value))
            {
                ddl.Items.Add(new Option(value, value));
            }
            ddl.SelectedValue = value;
        }

        // Only three shapes are accepted: a lone Deploy-Artifact, or Deploy-Artifact followed by
        // exactly one Transform-Config or Deploy-ConfigFile. An empty span and any other sequence
        // map to rejection.
        char i = statements switch 
        { 
            _ when statements.IsEmpty => '\0', 
            [{ ActionName.FullName: "Deploy-Artifact" }] => 'y', 
            [{ ActionName.FullName: "Deploy-Artifact" }, { ActionName.FullName: "DotNet::Transform-Config" or "Deploy-ConfigFile" } ] => 'y', 
            _ => 'n' 
        };
        if (i == 'y')
        {
            this.txtArtifactName.Value = GetArgument(statements[0], "Name", "");
            this.txtTargetPath.Value = GetArgument(statements[0], "To", "");
            // A non-empty DeployAsZipFile other than "False" means zip mode; for example "app.zip"
            // or "True" checks the box, while "" or "False" leaves it unchecked.
            this.chkDeployAsZip.Checked = !string.IsNullOrEmpty(GetArgument(statements[0], "DeployAsZipFile", "")) && GetArgument(statements[0], "DeployAsZipFile", "") != bool.FalseString;
            // "True" marks zip mode with no custom file name, so the name box is left for the
            // placeholder; any other value, such as "app.zip", becomes the name.
            this.txtDeploymentName.Value = AH.NullIf(GetArgument(statements[0], "DeployAsZipFile", ""), bool.TrueString);
            this.chkTransferAll.Checked = GetArgument(statements[0], "TransferAll", "") == bool.TrueString;

            // Both checks use the full action name; the switch above already guarantees the second
            // statement is one of these two.
            if (statements.Length > 1)
            {
                if (statements[1].ActionName.FullName == "DotNet::Transform-Config")
                {
                    this.ddlConfigFile.SelectedValue = "xf";
                    this.txtXfConfigFile.Value = GetArgument(statements[1], "BaseConfig", "");
                    this.txtXfTransformFile.Value = GetArgument(statements[1], "TransformConfig", "");
                    bindDdl(ddlXfConfigFileType, statements[1], "ConfigType", "Auto");
                    this.txtXfTargetFile.Value = GetArgument(statements[1], "Target", "");
                }

                if (statements[1].ActionName.FullName == "Deploy-ConfigFile")
                {
                    this.ddlConfigFile.SelectedValue = "bm";
                    bindDdl(ddlBmConfigFile, statements[1], "ConfigFileName");
                    // The default instance name is compared against here, so a stored
                    // "$PipelineStageName" shows up as an empty box with the same placeholder.
                    this.txtBmConfigInstance.Value = AH.NullIf(GetArgument(statements[1], "Instance", ""), "$PipelineStageName");
                    string? param = GetArgument(statements[1], "To", "");
                    // Every occurrence of the target path text is removed from the stored To
                    // value, leaving the part that GetStatements appended to it. When the target
                    // path is blank, the whole value is kept.
                    txtBmConfigDeployPath.Value = !string.IsNullOrWhiteSpace(txtTargetPath.Value) ? param?.Replace(txtTargetPath.Value, string.Empty) : param;
                }
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// A missing argument yields defaultValue; a key that is present is returned as stored,
    /// whatever its value.
    /// </summary>
    internal static string? GetArgument(ActionStatement s, string argName, string defaultValue = "") => s.Arguments.TryGetValue(argName, out var value) ? value : defaultValue;

    /// <summary>
    /// Tags each SlimFormField with a category name. When hideable directives are given, it first
    /// yields a Hideable named after the category that carries them. Passing null or an empty array
    /// skips that wrapper.
    /// </summary>
    private static IEnumerable<SimplePageControl> Category(string category, Hideable.HideableDirective[]? hideables, params SimplePageControl[] controls)
    {
        if (hideables is not null && hideables.Length > 0)
        {
            var tabHideable = new Hideable(category);
            Array.ForEach(hideables, h => tabHideable.Add(h));
            yield return tabHideable;
        }

        foreach (var c in controls)
        {
            if (c is SlimFormField ff)
            {
                ff.Category = category;
            }
            else
            {
                // should replace custom labels which don't use slim form fields
                Category(category, null, [.. c.Controls.OfType<SimplePageControl>()]).ToList();
            }
            yield return c;
        }
    }
}
