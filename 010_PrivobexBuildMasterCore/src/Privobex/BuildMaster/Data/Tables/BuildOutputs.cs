/*
 * Mirrors the BuildOutputs columns: one sequenced chunk of an execution's output as raw bytes with
 * a type code.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildOutputs".</summary>
    public sealed partial class BuildOutputs
    {
        public int Execution_Id { get; set; }
        public int Output_Sequence { get; set; }
        public string OutputType_Code { get; set; }
        public byte[] Output_Bytes { get; set; }
    }
}
