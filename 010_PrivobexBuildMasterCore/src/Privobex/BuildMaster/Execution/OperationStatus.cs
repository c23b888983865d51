using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Executer;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// The operation an execution runs now (descriptions as HTML), with the message the operation
    /// itself reports and the same for each background block still running.
    /// </summary>
    [SlimSerializable]
    public sealed class OperationStatus
    {
        public OperationStatus(string shortDescription)
            : this(shortDescription, null, null, null, null, null)
        {
        }
        public OperationStatus(string shortDescription, string longDescription, int? percentComplete, IEnumerable<OperationStatus> backgroundOperations, OperationProgress progress, string asyncTitle)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
            this.PercentComplete = percentComplete;
            this.BackgroundOperations = backgroundOperations?.ToArray() ?? [];
            this.StatementMessage = progress?.Message;
            this.AsyncTitle = asyncTitle;
        }

        public string ShortDescription { get; }
        public string LongDescription { get; }
        public int? PercentComplete { get; }
        public OperationStatus[] BackgroundOperations { get; }
        /// <summary>The message that the running statement itself reports, when it does.</summary>
        public string StatementMessage { get; }
        public string AsyncTitle { get; }
    }
}
