using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// Where something happens in BuildMaster (application, release, build, pipeline stage, environment,
    /// server…); variables and functions are resolved for this scope.
    /// </summary>
    public interface IBuildMasterContext : IVariableFunctionContext
    {
        int? ApplicationGroupId { get; }
        int? ApplicationId { get; }
        int? PromotionId { get; }
        int? BuildId { get; }
        int? ReleaseId { get; }
        RaftItemId PipelineId { get; }
        string PipelineStageName { get; }
    }
}
