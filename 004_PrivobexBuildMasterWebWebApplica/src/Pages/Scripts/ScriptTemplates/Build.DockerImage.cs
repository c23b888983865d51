/*
 * Builds and reads back a two-step deploy script: a Docker::Stop-Container statement followed by a
 * Docker::Run-Container statement. GetStatements turns the form controls (repository, tag, run
 * config, config instance, container name, extra arguments) into that pair. BindToStatements loads
 * such a pair back into the controls and rejects any other shape. Empty repository, tag and
 * instance fields stand for pipeline variables, which are written when statements are generated
 * and dropped again when they are bound. Both drop-downs fetch their options on demand from the
 * application's configuration files, and the instance list narrows to the chosen run config.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

[DisplayName("Deploy via Docker Run")]
[Description("Stop a running container and deploy Docker image using docker run.")]
internal sealed class DeployDockerImageEditor : ScriptTemplateEditor
{
    /// <summary>
    /// Each drop-down starts with one empty option and accepts typed values; the rest of its
    /// options come from the callbacks set in InitializeAsync.
    /// </summary>
    private readonly Select2 ddlDockerRunConfig = new_ddl();
    private readonly Select2 ddlConfigInstanceName = new_ddl();

    /// <summary>
    /// An empty box here makes GetStatements write the placeholder's variable into the
    /// Run-Container statement instead.
    /// </summary>
    private readonly AhTextInput txtRepositoryName = new AhTextInput() { Placeholder = "$DockerRepositoryResource" };
    private readonly AhTextInput txtTagName = new AhTextInput() { Placeholder = "$DockerTag" };
    private readonly AhTextInput txtContainerName = new AhTextInput() { Placeholder = "use repository name" };
    private readonly AhTextInput txtAdditionalArguments = new AhTextInput();

    public DeployDockerImageEditor()
    {
    }
    /// <summary>
    /// The instance option callback reads this selection, so preselecting a run config also narrows
    /// the instances offered.
    /// </summary>
    public DeployDockerImageEditor(string dockerRunConfigName)
    {
        this.ddlDockerRunConfig.SelectedValue = dockerRunConfigName;
    }

    public override string DefaultScriptName => "Deploy";

    public override SimplePageControl CreateDescriptionControl()
    {
        return InfoBox.Info("This script template deploy a container image by stopping the running container and then pulling/running the image  with the specified Docker Run Configuration.");
    }

    protected override Task InitializeAsync(EditorContext context)
    {
        this.ddlDockerRunConfig.Attributes.Add("data-placeholder", "Enter or search for your Docker run config");
        this.ddlConfigInstanceName.Attributes.Add("data-placeholder", "$PipelineStageName");
        // Both callbacks capture the editor context and query the database for its ApplicationId
        // on every request.
        this.ddlDockerRunConfig.GetOptionsAsync = (filter, httpContext) =>
        {
            var opts = new List<Option>();

            try
            {
                var configFiles = DB.ConfigurationFiles_GetConfigurationFiles(context.ApplicationId, false, false, false);
                foreach (var c in configFiles.ConfigurationFiles_Extended)
                {
                    // Entries with type code D or no type code qualify; each is shown by its name,
                    // or by its file path when it has no name, and the file path is always the
                    // stored value.
                    if (c.ConfigType_Code == "D" || c.ConfigType_Code == null)
                    {
                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            // The filter is a case-insensitive substring test on the shown text,
                            // so with filter "web" an unnamed file at "WebRun.json" is kept.
                            if (!(c.ConfigurationFile_Name ?? c.FilePath_Text).Contains(filter, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        opts.Add(new Option(c.ConfigurationFile_Name ?? c.FilePath_Text, c.FilePath_Text));
                    }
                }
            }
            catch
            {
            }

            // If the lookup throws, the empty catch keeps whatever options were added before the
            // exception, possibly none, and returns them.
            return opts.ToAsyncEnumerable();
        };

        this.ddlConfigInstanceName.GetOptionsAsync = (filter, httpContext) =>
        {
            var opts = new List<Option>();
            try
            {
                // When a run config is already selected, only entries whose FilePath_Text equals
                // that selection are kept.
                var instances = DB.ConfigurationFiles_GetConfigurationFileInstances(context.ApplicationId, true)
                    .Where(c => c.ConfigType_Code == "D" && (string.IsNullOrWhiteSpace(this.ddlDockerRunConfig.SelectedValue) || this.ddlDockerRunConfig.SelectedValue == c.FilePath_Text));
                // Unlike the run config list, entries without a type code are excluded here.
                foreach (var inst in instances)
                {
                    // Each instance name serves as both text and value, filtered
                    // case-insensitively like the run config list.
                    if (string.IsNullOrWhiteSpace(filter) || inst.Instance_Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        opts.Add(new Option(inst.Instance_Name));
                }
            }
            catch
            {
            }

            return opts.ToAsyncEnumerable();
        };

        return Task.CompletedTask;
    }
    public override SimplePageControl CreateEditorControl()
    {
        var panel = new SimplePageControl();

        // Category stamps the section name onto each field. The instance field is wrapped so it
        // stays hidden while the run config value is the empty string.
        panel.Controls.Add(Category("General",
            null,
            new SlimFormField("Repository:", this.txtRepositoryName),
            new SlimFormField("Tag:", this.txtTagName),
            new SlimFormField("Docker Run Config:", this.ddlDockerRunConfig),
            new Hideable(new SlimFormField("Docker Run Config Instance:", this.ddlConfigInstanceName)) { Hideable.HideIf(this.ddlDockerRunConfig, string.Empty) }
        ));

        panel.Controls.Add(
            Category("Docker Options",
            null,
            new SlimFormField("Container Name:", this.txtContainerName),
            new SlimFormField("Additional Run Arguments:", this.txtAdditionalArguments) { HelpText = "Additional arguments for the docker CLI build command, such as --build-arg=ARG_NAME=value" })
        );

        return panel;
    }

    public override bool BindToStatements(ReadOnlySpan<ActionStatement> s)
    {
        if (s.IsEmpty)
            return false;

        // The first statement must be Stop-Container, which is the order GetStatements writes. If
        // Advance reports false after its container name is read, binding fails.
        if (s[0].ActionName.FullName == "Docker::Stop-Container")
        {
            this.txtContainerName.Value = argVal(s[0], "ContainerName", "");
            if (!Advance(ref s))
                return false;
        }
        else
        {
            return false;
        }

        // What remains must be exactly one Run-Container statement; any extra or different
        // statement rejects the whole script.
        if (s[0].ActionName.FullName == "Docker::Run-Container" && s.Length == 1)
        {
            // The variables GetStatements writes for empty boxes are mapped back to empty here, so
            // a generated script rebinds to the same blank form.
            this.txtRepositoryName.Value = argVal(s[0], "Repository", "").NullIf("$DockerRepositoryResource");
            this.txtTagName.Value = argVal(s[0], "Tag", "").NullIf("$DockerTag");

            bindDdl(this.ddlDockerRunConfig, s[0], "ConfigFileName");
            // A stored $PipelineStageName leaves the instance unselected, matching the fallback
            // GetStatements applies when it is empty.
            bindDdl(this.ddlConfigInstanceName, s[0], "ConfigFileInstanceName", "$PipelineStageName");
            this.txtAdditionalArguments.Value = argVal(s[0], "AdditionalArguments", "");

            return true;
        }

        return false;
    }
    public override IEnumerable<ActionStatement> GetStatements()
    {
        // Stop-Container is yielded first because BindToStatements only accepts the pair in this
        // order.
        yield return Action(
            "Docker::Stop-Container",
            ("ContainerName", this.txtContainerName.Value.NullIf(string.Empty)),
            ("FailIfContainerDoesNotExist", false.ToString()),
            ("Remove", true.ToString()));

        // ConfigFileInstanceName is null when the run config is the empty string; otherwise it is
        // the chosen instance, with $PipelineStageName used when none is chosen.
        yield return Action(
            "Docker::Run-Container",
            ("Repository", this.txtRepositoryName.Value.NullIf(string.Empty) ?? "$DockerRepositoryResource"),
            ("Tag", this.txtTagName.Value.NullIf(string.Empty) ?? "$DockerTag"),
            ("ConfigFileName", this.ddlDockerRunConfig.SelectedValue.NullIf(string.Empty)),
            ("ConfigFileInstanceName", (this.ddlDockerRunConfig.SelectedValue == string.Empty) ? null : AH.CoalesceString(this.ddlConfigInstanceName.SelectedValue, "$PipelineStageName")),
            ("ContainerName", this.txtContainerName.Value.NullIf(string.Empty)),
            ("AdditionalArguments", this.txtAdditionalArguments.Value.NullIf(string.Empty)));
    }

    /// <summary>
    /// When hideables are given, a Hideable for the whole category is yielded ahead of the
    /// controls.
    /// </summary>
    private static IEnumerable<SimplePageControl> Category(string category, Hideable.HideableDirective[] hideables, params SimplePageControl[] controls)
    {
        if (hideables != null && hideables.Length > 0)
        {
            var tabHideable = new Hideable(category);
            Array.ForEach(hideables, h => tabHideable.Add(h));
            yield return tabHideable;
        }

        foreach (var c in controls)
        {
            if (c is SlimFormField field)
            {
                field.Category = category;
            }
            else
            {
                // Controls that are not fields, such as the wrapper around the instance field,
                // pass the category down to their children. ToList is needed because this method
                // is a lazy iterator and would otherwise never run.
                Category(category, null, [.. c.Controls.OfType<SimplePageControl>()]).ToList();
            }

            yield return c;
        }
    }
    /// <summary>
    /// Values equal to defaultValue leave the drop-down untouched. Otherwise the value is added as
    /// an option when missing and then selected. With no default, a missing argument yields "",
    /// which differs from null, so "" gets added and selected.
    /// </summary>
    private static void bindDdl(Select2 ddl, ActionStatement s, string argName, string defaultValue = null)
    {
        var value = argVal(s, argName, "");
        if (value != defaultValue)
        {
            if (!ddl.Items.Any(o => o.Value == value))
                ddl.Items.Add(new Option(value, value));

            ddl.SelectedValue = value;
        }
    }
    /// <summary>
    /// This overload has no default and always selects the stored value, adding it first if absent.
    /// </summary>
    private static void bindDdl(Select ddl, ActionStatement s, string argName)
    {
        var value = argVal(s, argName, "");
        if (!ddl.Items.Any(o => o.Value == value))
            ddl.Items.Add(new Option(value, value));

        ddl.SelectedValue = value;
    }

    /// <summary>
    /// Returns defaultValue when the statement lacks the argument.
    /// </summary>
    private static string argVal(ActionStatement s, string argName, string defaultValue = "")
    {
        return s.Arguments.TryGetValue(argName, out var value) ? value : defaultValue;
    }
    private static Select2 new_ddl() => new Select2(new Option()) { AllowOptionCreation = true };
    /// <summary>
    /// The additional option is placed after the leading empty option.
    /// </summary>
    private static Select2 new_ddl(Option additionalOpt) => new Select2(new Option(), additionalOpt) { AllowOptionCreation = true };

    /// <summary>
    /// The validator fails with "Required" when the value is empty and either no predicate is given
    /// or the predicate returns true for that value.
    /// </summary>
    private static SimplePageControl req(Select2 ddl, Func<string, bool> required = null) => new SimplePageControl(ddl, new SimpleServerValidator(() => (required == null || required(ddl.SelectedValue)) && string.IsNullOrEmpty(ddl.SelectedValue) ? new ValidationResults(false, "Required") : true) { Solid = false });
    private static SimplePageControl req(AhTextInput txt, Func<string, bool> required = null) => new SimplePageControl(txt, new SimpleServerValidator(() => (required == null || required(txt.Value)) && string.IsNullOrEmpty(txt.Value) ? new ValidationResults(false, "Required") : true) { Solid = false });
}
