/*
 * Reads one output of an execution by execution id and sequence number. DB forwards to
 * Context.Default, which takes the first row the procedure returns.
 */
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static BuildOutputs BuildOutputs_GetOutput(int executionId, int outputSequence) => Context.Default.BuildOutputs_GetOutput(executionId, outputSequence);

    partial class Context
    {
        /// <summary>The execution's output with this sequence number; null if none.</summary>
        public BuildOutputs BuildOutputs_GetOutput(int executionId, int outputSequence) => this.Rows<BuildOutputs>("BuildOutputs_GetOutput", executionId, outputSequence).FirstOrDefault();
    }
}
