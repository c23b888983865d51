/*
 * Builds the editor form for a two-step deploy script, turns its controls into a Deploy-Artifact
 * statement followed by a ProGet::Upload-Assets statement, and reads such a pair back into the
 * controls. GetStatements and BindToStatements share the same control fields. The "__deploy" value
 * links the steps, as the To of the first statement and the From of the second. InitializeAsync
 * fills the asset source list from the application's asset sources and throws when none exist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.PackageSources;
using Privobex.ExecutionEngine;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

[DisplayName("Deploy as a ProGet Asset")]
[Description("Deploys the build's artifact to the specified ProGet Asset Directory.")]
internal sealed class DeployAsProGetAssetEditor : ScriptTemplateEditor
{
    /// <summary>
    /// Starts with one empty option from new_ddl, so after loading, a count of 1 means no source
    /// was added.
    /// </summary>
    private readonly Select2 ddlAssetDirectorySource = new_ddl();
    private readonly AhTextInput txtArtifactName = new() { Placeholder = "Default"};
    private readonly AhTextInput txtTargetPath = new() { Placeholder = "/" };
    private readonly AhCheckboxInput chkDeployAsZip = new("Upload as Zip File");
    /// <summary>
    /// Each option's value decides which mask box is shown, written and restored: "" uses neither,
    /// "include" uses only txtInclude, "exclude" uses only txtExclude, and "incluse" uses both.
    /// </summary>
    private readonly Select ddlIncluse = new (
        new Option("Include all files", ""),
        new Option("Include specific file(s)", "include"),
        new Option("Exclude specific file(s)", "exclude"),
        new Option("Specify include and exclude file masks", "incluse")
    );

    private readonly AhTextInput txtInclude = new () { Placeholder = "e.g. @(*.dll, *.exe) " };
    private readonly AhTextInput txtExclude = new () { Placeholder = "e.g. *.config" };

    private static Select2 new_ddl() => new(new Option());

    public override string DefaultScriptName => "Deploy";
    public override SimplePageControl CreateDescriptionControl()
    {
        return InfoBox.Info("This script template will deploy artifacts to the specified path in a ProGet asset directory.");
    }

    protected override async Task InitializeAsync(EditorContext context)
    {
        // Each item shows the source's asset directory name and stores the source's string form,
        // which GetStatements writes as the Source argument.
        await foreach (AssetSourceId source in AssetSourceId.GetAllAssetSourcesAsync(new CredentialResolutionContext(context.ApplicationId, null), context.CancellationToken))
        {
            ddlAssetDirectorySource.Items.Add(
                new(source.GetAssetDirectoryName(), source.ToString())
            );
        }

        // Only the initial empty option remains, so no asset source was found.
        if (ddlAssetDirectorySource.Items.Count == 1)
        {
            throw new InvalidOperationException("A ProGet Connection with an Asset Directory is required to use this script template. You can add one under Admin > ProGet Integration.");
        }
    }

    public override SimplePageControl CreateEditorControl()
    {
        // Each mask field is shown for either of two filter values, for example the include box
        // for "include" or "incluse".
        var includeFiles = new Hideable(new SlimFormField("Include files:", txtInclude) { Category = "Artifact Options" });
        includeFiles.Add(Hideable.ShowIf(ddlIncluse, "include"));
        includeFiles.Add(Hideable.ShowIf(ddlIncluse, "incluse"));

        var excludeFiles = new Hideable(new SlimFormField("Exclude files:", txtExclude) { Category = "Artifact Options" });
        excludeFiles.Add(Hideable.ShowIf(ddlIncluse, "exclude"));
        excludeFiles.Add(Hideable.ShowIf(ddlIncluse, "incluse"));

        // chf wraps the source dropdown with a validator that reports "Required" when nothing is
        // selected.
        return new SimplePageControl(
            new SlimFormField("Asset directory:", chf(ddlAssetDirectorySource)),
            new SlimFormField("Target asset directory path:", txtTargetPath),
            new SlimFormField("Artifact name:", txtArtifactName) { Category = "Artifact Options" },
            new SlimFormField("Options:", chkDeployAsZip) { Category = "Artifact Options" },
            new SlimFormField("Capture filter:", ddlIncluse) { Category = "Artifact Options" },
            includeFiles,
            excludeFiles
        );
    }

    public override IEnumerable<ActionStatement> GetStatements()
    {
        yield return Action("Deploy-Artifact",
            ("Name", this.txtArtifactName.Value),
            ("To", "__deploy"),
            ("DeployAsZipFile", AH.NullIf(this.chkDeployAsZip.Checked.ToString(), bool.FalseString))
        );

        // Include and Exclude are written as "" when the filter does not use that box; for
        // example, the "exclude" filter sends txtExclude.Value as Exclude and "" as Include.
        yield return Action("ProGet::Upload-Assets",
             ("From", "__deploy"),
             ("To", this.txtTargetPath.Value),
             ("Source", this.ddlAssetDirectorySource.SelectedValue),

            ("Include", this.ddlIncluse.SelectedValue is "incluse" or "include" ? this.txtInclude.Value : ""),
            ("Exclude", this.ddlIncluse.SelectedValue is "incluse" or "exclude" ? this.txtExclude.Value : "")
        );
    }

    public override bool BindToStatements(ReadOnlySpan<ActionStatement> statements)
    {
        // An empty value selects the "__ahnull" item if the list has one. Any other value not in
        // the list is added with itself as the label, so a saved source that was not loaded still
        // shows and stays selected.
        static void bindDdl(Select2 ddl, ActionStatement s, string argName)
        {
            string value = chh(s, argName);
            if (string.IsNullOrEmpty(value) && ddl.Items.Any(o => o.Value == "__ahnull"))
            {
                value = "__ahnull";
            }
            else if (!ddl.Items.Any(o => o.Value == value))
            {
                ddl.Items.Add(new(value, value));
            }

            ddl.SelectedValue = value;
        }

        if (statements.IsEmpty)
            return false;

        // The list pattern accepts only exactly two statements, in this order. Any other count or
        // action name returns false and leaves the controls untouched.
        if (statements is not [
            { ActionName.FullName: "Deploy-Artifact" },
            { ActionName.FullName: "ProGet::Upload-Assets" }
        ])
        {
            return false;
        }

        this.txtArtifactName.Value = chh(statements[0], "Name");
        // Only the exact string "True" checks the box; a missing argument reads as "" and leaves
        // it unchecked.
        this.chkDeployAsZip.Checked = chh(statements[0], "DeployAsZipFile") == bool.TrueString;

        this.txtTargetPath.Value = chh(statements[1], "To");
        bindDdl(this.ddlAssetDirectorySource, statements[1], "Source");

        this.txtInclude.Value = chh(statements[1], "Include");
        this.txtExclude.Value = chh(statements[1], "Exclude");

        // The filter is inferred from which masks are set. Include "*.dll" with Exclude "" gives
        // "include", both set gives "incluse", and only Exclude gives "exclude". When neither is
        // set, the dropdown keeps its current selection.
        if (!string.IsNullOrEmpty(this.txtInclude.Value))
            this.ddlIncluse.SelectedValue = string.IsNullOrEmpty(this.txtExclude.Value) ? "include" : "incluse";
        else if (!string.IsNullOrEmpty(this.txtExclude.Value))
            this.ddlIncluse.SelectedValue = "exclude";

        return true;
    }

    internal static SimplePageControl chf(Select2 ddl, bool hasEmpty = false)
    {
        return new SimplePageControl(
            ddl,
            new SimpleServerValidator(() =>
            {
                return !string.IsNullOrEmpty(ddl.SelectedValue)
                    ? true
                    : new ValidationResults(false, "Required");
            })
            {
                Solid = false,
            }
        );
    }

    /// <summary>
    /// Returns the named argument, or defaultValue ("" unless given) when the statement has no such
    /// argument.
    /// </summary>
    internal static string chh(ActionStatement s, string argName, string defaultValue = "")
    {
        return s.Arguments.TryGetValue(argName, out var value)
            ? value
            : defaultValue;
    }
}
