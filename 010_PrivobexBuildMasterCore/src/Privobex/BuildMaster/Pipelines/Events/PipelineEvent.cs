namespace Privobex.BuildMaster.Pipelines.Events
{
    /// <summary>The moments in a build's way through a pipeline at which event listeners run.</summary>
    public enum PipelineEvent
    {
        BeforeStageDeploy,
        StageDeploySuccess,
        StageDeployFailure,
        PipelineRejected,
        PipelineComplete
    }
}
