/*
 * Holds one row of the BuildTestResults_Extended view: every BuildTestResults column, plus a
 * duration and the ids and names of the application, build and release.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildTestResults_Extended".</summary>
    public sealed partial class BuildTestResults_Extended
    {
        public int Execution_Id { get; set; }
        public int Test_Sequence { get; set; }
        public string Group_Name { get; set; }
        public string Test_Name { get; set; }
        public string TestStatus_Code { get; set; }
        public string TestResult_Text { get; set; }
        public DateTime TestStarted_Date { get; set; }
        public DateTime TestEnded_Date { get; set; }
        /// <summary>
        /// An int of milliseconds, so it can hold spans up to Int32.MaxValue ms, about 24.8 days.
        /// </summary>
        public int TestDuration_Milliseconds { get; set; }
        /// <summary>
        /// The application, build and release ids are all nullable, so a test result may carry none
        /// of them.
        /// </summary>
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
    }
}
