using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Variables;

partial class VariableValueRendererFactory
{
    /// <summary>
    /// The renderers of the pipeline's template variables that have a custom renderer, then the (legacy) value
    /// renderers stored for the context's application, its group or the whole system, for names the pipeline
    /// leaves out; the application's own renderer wins over its group's, and that over a system one.
    /// </summary>
    private VariableValueRendererFactory(VariableTemplateContext context, Pipeline pipeline)
    {
        this.context = context;
        this.renderers = new Dictionary<string, Func<RuntimeValue, VariableTemplateContext, ISimpleControl>>(StringComparer.OrdinalIgnoreCase);

        foreach (var variable in pipeline?.TemplateVariables ?? [])
        {
            if (!string.IsNullOrWhiteSpace(variable.CustomRenderer))
                this.renderers.TryAdd(TrimSigil(variable.Name), Custom(variable.CustomRenderer));
        }

        var groupId = context.ApplicationId is int applicationId ? ApplicationCache.GetApplication(applicationId)?.ApplicationGroup_Id : null;
        using var db = new DB.Context();
        var stored = db.VariableValueRenderers_GetVariableValueRenderers()
            .Where(r => r.Application_Id is null && r.ApplicationGroup_Id is null
                || r.Application_Id != null && r.Application_Id == context.ApplicationId
                || r.ApplicationGroup_Id != null && r.ApplicationGroup_Id == groupId)
            .OrderBy(r => r.Application_Id != null ? 0 : r.ApplicationGroup_Id != null ? 1 : 2);
        foreach (var renderer in stored)
            this.renderers.TryAdd(TrimSigil(renderer.Variable_Name), Custom(renderer.Render_Text));

        static Func<RuntimeValue, VariableTemplateContext, ISimpleControl> Custom(string renderText) => (value, context) => new CustomVariableValueRenderer(renderText, context, value);
        static string TrimSigil(string name) => name?.TrimStart('$', '@', '%');
    }
}
