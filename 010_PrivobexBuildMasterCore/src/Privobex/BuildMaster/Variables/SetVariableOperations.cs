/*
 * Two OtterScript operations create or overwrite one scalar variable on the build or on the
 * release in context, then log the new value. Each stores its value as UTF-8 bytes, with a null
 * value saved as an empty string. The build operation fails when the context has no build. The
 * release operation takes the context's release, or failing that the release of the context's
 * build, and fails when neither yields one. Neither operation reports progress.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>Sets a variable of the build in context, as the "Set Variable" pipeline listener does.</summary>
    [ScriptAlias("Set-BuildVariable")]
    [ScriptNamespace("BuildMaster")]
    [DisplayName("Set Build Variable")]
    [Description("Creates or changes a variable of the build in context.")]
    public sealed class SetBuildVariableOperation : Operation, IExecutingOperation
    {
        [Required]
        public string Name { get; set; }
        public string Value { get; set; }

        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var buildId = ((IBuildMasterContext)context).BuildId ?? throw new ExecutionFailureException("Set-BuildVariable runs only in the context of a build.");
            // "S" is the scalar type code, which BuildMasterVariable reads back as a scalar.
            await new DB.Context().Variables_CreateOrUpdateBuildVariableAsync(buildId, this.Name, "S", PrivobexLib.UTF8Encoding.GetBytes(this.Value ?? string.Empty)).ConfigureAwait(false);
            this.LogInformation($"Build variable {this.Name} set to \"{this.Value}\".");
        }

        public ExecutingOperationProgress GetProgress() => null;
    }

    /// <summary>Sets a variable of the release in context, as the "Set Variable" pipeline listener does.</summary>
    [ScriptAlias("Set-ReleaseVariable")]
    [ScriptNamespace("BuildMaster")]
    [DisplayName("Set Release Variable")]
    [Description("Creates or changes a variable of the release in context.")]
    public sealed class SetReleaseVariableOperation : Operation, IExecutingOperation
    {
        [Required]
        public string Name { get; set; }
        public string Value { get; set; }

        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var buildMasterContext = (IBuildMasterContext)context;
            // A build that isn't found, or has no release, gives null here and falls through to
            // the failure below.
            var releaseId = buildMasterContext.ReleaseId
                ?? (buildMasterContext.BuildId is int buildId ? (await DB.Builds_GetBuildByIdAsync(buildId).ConfigureAwait(false))?.Release_Id : null)
                ?? throw new ExecutionFailureException("Set-ReleaseVariable runs only in the context of a release.");
            // Same storage as the build variable: scalar code and UTF-8 bytes, with null saved as
            // empty.
            await new DB.Context().Variables_CreateOrUpdateReleaseVariableAsync(releaseId, this.Name, "S", PrivobexLib.UTF8Encoding.GetBytes(this.Value ?? string.Empty)).ConfigureAwait(false);
            this.LogInformation($"Release variable {this.Name} set to \"{this.Value}\".");
        }

        public ExecutingOperationProgress GetProgress() => null;
    }
}
