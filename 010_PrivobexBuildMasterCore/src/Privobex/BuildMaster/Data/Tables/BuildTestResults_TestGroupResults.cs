/*
 * Holds one row of the BuildTestResults_TestGroupResults view. Each row gives, for one execution
 * and test group, counts of passed, failed, inconclusive and total tests, with the build and
 * release ids and numbers.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildTestResults_TestGroupResults".</summary>
    public sealed partial class BuildTestResults_TestGroupResults
    {
        public int Execution_Id { get; set; }
        public string Group_Name { get; set; }
        public int? Application_Id { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        /// <summary>
        /// Every count is nullable, so any code that adds or compares counts must handle null.
        /// Total_Tests is read as stored, not computed from the other three.
        /// </summary>
        public int? Passed_Tests { get; set; }
        public int? Failed_Tests { get; set; }
        public int? Inconclusive_Tests { get; set; }
        public int? Total_Tests { get; set; }
        public DateTime? TestStarted_Date { get; set; }
        public DateTime? TestEnded_Date { get; set; }
    }
}
