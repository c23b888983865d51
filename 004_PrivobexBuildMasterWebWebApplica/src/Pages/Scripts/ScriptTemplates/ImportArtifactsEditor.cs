/*
 * Builds a script-template editor that emits a single import-artifacts action for the
 * application's CI server. InitializeAsync resolves the action name from the first CI server
 * connection, its matching CI service and that service's operation type. It throws
 * InvalidOperationException when any of these is missing. GetStatements and BindToStatements both
 * depend on that resolved name, so initialization must come first.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

[DisplayName("Import CI Server Artifacts")]
[Description("Import artifacts from CI server like Jenkins or TeamCity.")]
internal sealed class ImportArtifactsEditor : ScriptTemplateEditor
{
    private readonly AhTextInput txtArtifactName = new()
    {
        Placeholder = "Default"
    };

    /// <summary>
    /// The option values "", "include", "exclude" and "incluse" decide which mask boxes are visible
    /// and which masks GetStatements passes on.
    /// </summary>
    private readonly Select ddlIncluse = new(
        new Option("Include all files", ""),
        new Option("Include specific file(s)", "include"),
        new Option("Exclude specific file(s)", "exclude"),
        new Option("Specify include and exclude file masks", "incluse")
    );
    private readonly AhTextInput txtInclude = new()
    {
        Placeholder = "e.g. @(*.dll, *.exe) "
    };

    private readonly AhTextInput txtExclude = new()
    {
        Placeholder = "e.g. *.config"
    };

    /// <summary>
    /// Both fields stay null until InitializeAsync has run.
    /// </summary>
    private string importOperationName;
    private string serviceName;

    public override string DefaultScriptName => "Import";

    protected override Task InitializeAsync(EditorContext context)
    {
        // Only the first connection returned for the application is used.
        var cisc = CIServerConnection.GetConnections(context.ApplicationId).FirstOrDefault();
        if (cisc == null)
        {
            throw new InvalidOperationException("A CI Server connection is required to use this script template; you can add one under Settings > Connections.");
        }

        var type = cisc.Project.GetType();
        // The service is matched on the exact runtime type of the connection's project.
        var service = ExtensionsManager.GetCIServerServices().FirstOrDefault(s => s.ProjectType == type);
        if (service == null)
        {
            throw new InvalidOperationException($"{type} has no associated CI Service.");
        }

        // Only a non-obsolete alias is accepted, and the first such alias wins.
        var opAlias = service.ImportArtifactsOperationType.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault(a => !a.Obsolete);
        if (opAlias == null)
        {
            throw new InvalidOperationException(service.ServiceName + " does not have a defined script alias for its import artifacts operation.");
        }

        // The namespace comes from the operation type's attribute, then the assembly's attribute,
        // then the assembly's simple name; for example, namespace "X" with alias "Y" gives the
        // action name "X::Y".
        var namespaceAttribute = service.ImportArtifactsOperationType.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
            ?? service.ImportArtifactsOperationType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
            ?? service.ImportArtifactsOperationType.Assembly.GetName().Name;

        this.serviceName = service.ServiceName;
        this.importOperationName = namespaceAttribute + "::" + opAlias.Alias;

        return Task.CompletedTask;
    }

    public override SimplePageControl CreateDescriptionControl()
    {
        return InfoBox.Info("This script template will download " + this.serviceName + " artifacts from a build you select at import time, then capture them in BuildMaster to deploy later.");
    }

    public override SimplePageControl CreateEditorControl()
    {
        return new SimplePageControl(
            new SlimFormField("Artifact Name:", this.txtArtifactName),
            new SlimFormField("Capture filter:", this.ddlIncluse),
            new Hideable(
                new SlimFormField("Include files:", this.txtInclude)
            ).Add(
                Hideable.ShowIf(this.ddlIncluse, "include"),
                Hideable.ShowIf(this.ddlIncluse, "incluse")),
            new Hideable(
                new SlimFormField("Exclude files:", this.txtExclude)
            ).Add(
                Hideable.ShowIf(this.ddlIncluse, "exclude"),
                Hideable.ShowIf(this.ddlIncluse, "incluse"))
        );
    }
    public override IEnumerable<ActionStatement> GetStatements()
    {
        // A mask is sent only when the filter includes it; otherwise that argument is an empty
        // string, so a hidden box's leftover text is not saved.
        yield return Action(this.importOperationName,
            ("Name", this.txtArtifactName.Value),
            ("Include", (this.ddlIncluse.SelectedValue == "incluse" || this.ddlIncluse.SelectedValue == "include") ? this.txtInclude.Value : ""),
            ("Exclude", (this.ddlIncluse.SelectedValue == "incluse" || this.ddlIncluse.SelectedValue == "exclude") ? this.txtExclude.Value : "")
        );

    }

    public override bool BindToStatements(ReadOnlySpan<ActionStatement> s)
    {
        // Any statement count other than one, or an action name different from the resolved one,
        // is rejected.
        if (s.Length != 1 || s[0].ActionName.FullName != this.importOperationName)
        {
            return false;
        }

        this.txtArtifactName.Value = GetArgument(s[0], "Name", "");
        this.txtInclude.Value = GetArgument(s[0], "Include", "");
        this.txtExclude.Value = GetArgument(s[0], "Exclude", "");

        // The filter choice is inferred from which masks are non-empty. For example, Include
        // "*.dll" with an empty Exclude gives "include", while both filled gives "incluse". When
        // both are empty, the dropdown's selection is left as it was.
        if (!string.IsNullOrEmpty(this.txtInclude.Value))
        {
            this.ddlIncluse.SelectedValue = string.IsNullOrEmpty(this.txtExclude.Value) ? "include" : "incluse";
        }
        else if (!string.IsNullOrEmpty(this.txtExclude.Value))
        {
            this.ddlIncluse.SelectedValue = "exclude";
        }

        return true;
    }

    /// <summary>
    /// Behaves the same as the helper of the same name in DeployToFileShareEditor: a missing
    /// argument yields defaultValue.
    /// </summary>
    internal static string? GetArgument(ActionStatement s, string argName, string defaultValue = "") => s.Arguments.TryGetValue(argName, out var value) ? value : defaultValue;

}
