using System;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>Where a variable is defined; a variable defined in several places has several flags.</summary>
    [Flags]
    public enum BuildMasterVariableScope
    {
        Global = 0,
        Application = 1 << 0,
        ApplicationGroup = 1 << 1,
        Environment = 1 << 2,
        ServerRole = 1 << 3,
        Server = 1 << 4,
        PipelineStage = 1 << 5,
        DeploymentMerge = 1 << 6,
        Instance = 1 << 7,
        Infrastructure = Environment | ServerRole | Server
    }
}
