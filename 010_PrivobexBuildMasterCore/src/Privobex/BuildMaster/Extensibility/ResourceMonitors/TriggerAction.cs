namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>What a resource monitor does when it detects a new or changed state.</summary>
    public enum TriggerAction
    {
        DoNothing,
        /// <summary>Creates a build in the first pipeline that matches the filter and deploys it to its first stage.</summary>
        DoBuildWithPipeline,
        /// <summary>Creates a build in each matching active release (or in a new release) and deploys it to its first stage.</summary>
        DoBuildInRelease,
        /// <summary>Creates a build without a pipeline and runs a script for it on a server.</summary>
        DoBuildWithScript,
        /// <summary>Runs a script, with no build or release.</summary>
        DoCustomScript
    }

    /// <summary>Which active releases get a build when the trigger's action is <see cref="TriggerAction.DoBuildInRelease"/>.</summary>
    public enum ReleaseMatching
    {
        /// <summary>Releases associated with the branch (or CI project scope) of the change.</summary>
        ByCommitBranch,
        /// <summary>Releases whose pipeline name matches the filter.</summary>
        ByPipeline,
        /// <summary>Releases whose number matches the filter.</summary>
        ByNumber
    }
}
