/*
 * Builds the HTML controls that show variable values on the overview pages for a release or a
 * build. Both constructors decode the model's stored variable bytes as UTF-8 into a name-to-value
 * map and wrap it, with the application, release and, for builds, build ids, in a template
 * context. CreateRenderer picks a display per variable: sensitive values are hidden, a renderer
 * registered under the variable's name is tried, maps are drawn as nested key/value blocks, and
 * anything else falls back to the unprocessed text. The nested renderer class evaluates a custom
 * template against a value when its page control initializes.
 */
using System.Text;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Variables;

/// <summary>
/// Initializes cached variable value renderers/formatters.
/// </summary>
public sealed partial class VariableValueRendererFactory
{
    /// <summary>
    /// Keyed by variable name; a match here takes priority over the map and raw-text displays in
    /// CreateRenderer.
    /// </summary>
    private readonly Dictionary<string, Func<RuntimeValue, VariableTemplateContext, ISimpleControl>> renderers;
    private VariableTemplateContext context;

    /// <summary>
    /// A repeated Variable_Name among the release variables makes ToDictionary throw.
    /// </summary>
    public VariableValueRendererFactory(ReleaseModel release)
        : this(
            new VariableTemplateContext(release.Release.Application_Id, release.ReleaseId, release.Variables.ToDictionary(v => v.Variable_Name, v => PrivobexLib.UTF8Encoding.GetString(v.Variable_Value))),
            release.Pipeline
        )
    {
    }
    /// <summary>
    /// The build's own release id and build id both go into the context; the fourth argument is
    /// passed as null.
    /// </summary>
    public VariableValueRendererFactory(BuildModel build)
        : this(
            new VariableTemplateContext(
                build.Build.Application_Id,
                build.Build.Release_Id,
                build.Build.Build_Id,
                null,
                build.BuildVariables.ToDictionary(v => v.Variable_Name, v => PrivobexLib.UTF8Encoding.GetString(v.Variable_Value))
            ),
            build.Pipeline
        )
    {
    }

    public ISimpleControl CreateRenderer(BuildMasterVariable variable)
    {
        // Checked first, so neither a named renderer nor the map display ever shows a sensitive
        // value.
        if (variable.Sensitive)
        {
            return new I("(hidden)") { Title = "This variable is marked sensitive, therefore its value is hidden from overview pages." };
        }
        else if (this.renderers.TryGetValue(variable.Name.Name, out var renderer))
        {
            // If the renderer throws, the exception is dropped and control falls through to the
            // raw-text display at the end.
            try
            {
                return renderer(variable.Value, this.context);
            }
            catch
            {
            }
        }
        else if (variable.Value.ValueType == RuntimeValueType.Map)
        {
            // Only reached when no renderer is registered under the variable's name.
            return RenderDictionary(variable.Value.AsDictionary());
        }

        // Used for plain values and for renderers that threw; the text is marked as already
        // encoded.
        return new LiteralHtml(variable.UnprocessedValue, isEncoded: true);
    }
    public ISimpleControl CreateRenderer(ReleaseVariables variable) => this.CreateRenderer(new BuildMasterVariable(variable));
    public ISimpleControl CreateRenderer(BuildVariables variable) => this.CreateRenderer(new BuildMasterVariable(variable));

    internal static Div RenderDictionary(IDictionary<string, RuntimeValue>? dic)
    {
        // A null map gives an empty Div, so the result of AsDictionary can be passed straight in.
        if (dic == null)
            return new Div();

        var code = new Div { Class = "values" };
        foreach (var runtimeValue in dic)
        {
            // Only the entry whose key equals the last key gets no comma, e.g. {a:1, b:2} renders
            // "a: 1," then "b: 2".
            var comma = (runtimeValue.Key == dic.Last().Key) ? "" : ",";
            // Nested maps recurse, so each level gets its own bracketed block.
            object value = runtimeValue.Value.ValueType != RuntimeValueType.Map ? runtimeValue.Value.ToString() : RenderDictionary(runtimeValue.Value.AsDictionary());
            code.Controls.Add(
                new Div(runtimeValue.Key, ": ", value, comma) { Class = "value" }
            );
        }

        var renderer = new Div { Class = "variable-renderer" };
        renderer.Controls.Add(
            "%",
            new Div { Class = "bracket-left" },
            code,
            new Div { Class = "bracket-right" }
        );
        return renderer;
    }

    private sealed class CustomVariableValueRenderer : SimplePageControl
    {
        private readonly string customRenderer;
        private readonly IBuildMasterContext bmContext;
        private readonly RuntimeValue value;

        /// <summary>
        /// The template is later evaluated in a context built from the same application, release
        /// and build ids as the page's variables.
        /// </summary>
        public CustomVariableValueRenderer(string customRenderer, VariableTemplateContext context, RuntimeValue value)
        {
            this.customRenderer = customRenderer;
            bmContext = new SimpleBuildMasterContext(
                applicationId: context.ApplicationId,
                releaseId: context.ReleaseId,
                buildId: context.BuildId
            );

            this.value = value;

        }



        protected override async Task InitializeAsync()
        {
            var result = await WebExtension2.Evaluate(this.customRenderer, this.bmContext, value);
            this.Controls.Add(new LiteralHtml(result.AsString(), false));
        }
    }

}
