/*
 * Carries one row of DeploymentVariables for an execution, with its name, type code, value and two
 * YNIndicator flags from Privobex.Data.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "DeploymentVariables".</summary>
    public sealed partial class DeploymentVariables
    {
        public int Execution_Id { get; set; }
        public string Variable_Name { get; set; }
        public string ValueType_Code { get; set; }
        /// <summary>
        /// Stored as a byte array rather than a string.
        /// </summary>
        public byte[] Variable_Value { get; set; }
        public YNIndicator Sensitive_Indicator { get; set; }
        public YNIndicator EvaluateVariables_Indicator { get; set; }
    }
}
