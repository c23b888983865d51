using Privobex.Serialization;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// How far a running execution is, as the service reports it to the web application: the
    /// operation running now and the percentage of the whole, each null when unknown.
    /// </summary>
    [SlimSerializable]
    public sealed class ActiveExecutionStatus(OperationStatus currentOperation, int? overallPercentComplete = null)
    {
        public OperationStatus CurrentOperation { get; } = currentOperation;
        public int? OverallPercentComplete { get; } = overallPercentComplete;
    }
}
