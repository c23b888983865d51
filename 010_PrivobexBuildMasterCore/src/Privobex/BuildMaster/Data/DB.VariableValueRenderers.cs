/*
 * Reads, creates or updates, and deletes variable value renderers, each tied to a variable name
 * and optionally to an application or an application group. Single lookups take the first row of
 * the routine's result, or null when there is none. Static members go through Context.Default, and
 * Context members pass their arguments as positional parameters $1, $2… to the routine with the
 * same name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static VariableValueRenderers_Extended VariableValueRenderers_GetVariableValueRenderer(int? VariableValueRendererId) => Context.Default.VariableValueRenderers_GetVariableValueRenderer(VariableValueRendererId);
    public static Task<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRendererAsync(int? VariableValueRendererId) => Context.Default.VariableValueRenderers_GetVariableValueRendererAsync(VariableValueRendererId);
    public static Task<List<VariableValueRenderers_Extended>> VariableValueRenderers_GetVariableValueRenderersAsync() => Context.Default.VariableValueRenderers_GetVariableValueRenderersAsync();
    /// <summary>
    /// The Context method sends VariableValueRendererId as $1, before VariableName $2, Render $3,
    /// ApplicationId $4 and ApplicationGroupId $5, which is not the order of its own parameters.
    /// For example, ("X", "r", 4) sends $1=null, $2=X, $3=r, $4=4, $5=null, and the null id creates
    /// a renderer.
    /// </summary>
    public static Task VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync(string VariableName, string Render, int? ApplicationId = null, int? ApplicationGroupId = null, int? VariableValueRendererId = null)
        => Context.Default.VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync(VariableName, Render, ApplicationId, ApplicationGroupId, VariableValueRendererId);
    public static Task VariableValueRenderers_DeleteVariableValueRendererAsync(int VariableValueRendererId) => Context.Default.VariableValueRenderers_DeleteVariableValueRendererAsync(VariableValueRendererId);

    partial class Context
    {
        /// <summary>
        /// FirstOrDefault gives null for an unknown id, so callers must check for null. Any rows
        /// after the first are dropped.
        /// </summary>
        public VariableValueRenderers_Extended VariableValueRenderers_GetVariableValueRenderer(int? VariableValueRendererId)
            => this.Rows<VariableValueRenderers_Extended>("VariableValueRenderers_GetVariableValueRenderer", VariableValueRendererId).FirstOrDefault();
        /// <summary>
        /// The async twin awaits the same routine and applies the same first-row-or-null rule.
        /// </summary>
        public async Task<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRendererAsync(int? VariableValueRendererId)
            => (await this.RowsAsync<VariableValueRenderers_Extended>("VariableValueRenderers_GetVariableValueRenderer", VariableValueRendererId)).FirstOrDefault();

        /// <summary>By variable name.</summary>
        public List<VariableValueRenderers_Extended> VariableValueRenderers_GetVariableValueRenderers() => this.Rows<VariableValueRenderers_Extended>("VariableValueRenderers_GetVariableValueRenderers");
        /// <summary>
        /// The async form of the by-name listing above, calling the same routine.
        /// </summary>
        public Task<List<VariableValueRenderers_Extended>> VariableValueRenderers_GetVariableValueRenderersAsync() => this.RowsAsync<VariableValueRenderers_Extended>("VariableValueRenderers_GetVariableValueRenderers");

        /// <summary>Creates (no id) or updates the renderer.</summary>
        public Task VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync(string VariableName, string Render, int? ApplicationId = null, int? ApplicationGroupId = null, int? VariableValueRendererId = null)
            => this.CallAsync("VariableValueRenderers_CreateOrUpdateVariableValueRenderer", VariableValueRendererId, VariableName, Render, ApplicationId, ApplicationGroupId);
        /// <summary>
        /// The id is not nullable, so a delete always names one renderer, sent as $1.
        /// </summary>
        public Task VariableValueRenderers_DeleteVariableValueRendererAsync(int VariableValueRendererId)
            => this.CallAsync("VariableValueRenderers_DeleteVariableValueRenderer", VariableValueRendererId);
    }
}
