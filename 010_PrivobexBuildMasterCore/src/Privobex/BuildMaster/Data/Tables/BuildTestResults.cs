/*
 * Holds one row of the BuildTestResults table: one test's group, name, status code, result text,
 * and start and end times. The row also carries Execution_Id and Test_Sequence.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildTestResults".</summary>
    public sealed partial class BuildTestResults
    {
        public int Execution_Id { get; set; }
        public int Test_Sequence { get; set; }
        public string Group_Name { get; set; }
        public string Test_Name { get; set; }
        public string TestStatus_Code { get; set; }
        public string TestResult_Text { get; set; }
        public DateTime TestStarted_Date { get; set; }
        public DateTime TestEnded_Date { get; set; }
    }
}
