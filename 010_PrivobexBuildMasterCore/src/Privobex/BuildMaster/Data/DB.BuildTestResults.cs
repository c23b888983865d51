/*
 * Records test results of executions and reads them back as group totals, as a test's history, or
 * per execution. Results are written one at a time through BuildTestResults_RecordTestResultAsync.
 * They are later picked out by execution id, group name and test sequence. The static DB methods
 * forward to Context.Default, and the Context methods send their arguments in order to stored
 * procedures. Several reads have a blocking and a Task-returning form that share one procedure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<BuildTestResults_AllGroups> BuildTestResults_GetAllGroups() => Context.Default.BuildTestResults_GetAllGroups();
    /// <summary>
    /// A call with only an application and a release returns every build's group totals in that
    /// release, because the other filters default to null and null matches any.
    /// </summary>
    public static Task<List<BuildTestResults_TestGroupResults>> BuildTestResults_GetTestGroupResultsForApplicationAsync(int? applicationId, string releaseNumber, string buildNumber = null, string groupName = null, int? count = null)
        => Context.Default.BuildTestResults_GetTestGroupResultsForApplicationAsync(applicationId, releaseNumber, buildNumber, groupName, count);
    /// <summary>
    /// All five arguments are positional, so a caller who wants any status or no limit passes null
    /// for them explicitly.
    /// </summary>
    public static List<BuildTestResults_Extended> BuildTestResults_GetTestHistory(string testName, string groupName, int? applicationId, string statusCode, int? limit)
        => Context.Default.BuildTestResults_GetTestHistory(testName, groupName, applicationId, statusCode, limit);
    /// <summary>
    /// Returns a list for one test, chosen by its execution, its group and the sequence number it
    /// received when it was recorded.
    /// </summary>
    public static List<BuildTestResults_Extended> BuildTestResults_GetTestLog(int executionId, string groupName, int testSequence) => Context.Default.BuildTestResults_GetTestLog(executionId, groupName, testSequence);
    /// <summary>
    /// groupName defaults to null, so the one-argument call returns all of the execution's results
    /// in the order they were recorded.
    /// </summary>
    public static List<BuildTestResults_Extended> BuildTestResults_GetTestResults(int executionId, string groupName = null) => Context.Default.BuildTestResults_GetTestResults(executionId, groupName);
    public static Task<List<BuildTestResults_Extended>> BuildTestResults_GetTestResultsAsync(int executionId, string groupName = null) => Context.Default.BuildTestResults_GetTestResultsAsync(executionId, groupName);
    /// <summary>
    /// Both dates are plain DateTime rather than nullable, so each recorded result needs a start
    /// and an end.
    /// </summary>
    public static Task BuildTestResults_RecordTestResultAsync(int executionId, string groupName, string testName, string testStatusCode, string testResultText, DateTime testStartedDate, DateTime testEndedDate)
        => Context.Default.BuildTestResults_RecordTestResultAsync(executionId, groupName, testName, testStatusCode, testResultText, testStartedDate, testEndedDate);

    partial class Context
    {
        /// <summary>The test groups that results were recorded under, one row per name.</summary>
        public List<BuildTestResults_AllGroups> BuildTestResults_GetAllGroups() => this.Rows<BuildTestResults_AllGroups>("BuildTestResults_GetAllGroups");
        /// <summary>
        /// Async form of the group list, over the same procedure.
        /// </summary>
        public Task<List<BuildTestResults_AllGroups>> BuildTestResults_GetAllGroupsAsync() => this.RowsAsync<BuildTestResults_AllGroups>("BuildTestResults_GetAllGroups");

        /// <summary>Each execution's totals per test group, newest first; null filters match any, a null count returns all.</summary>
        public Task<List<BuildTestResults_TestGroupResults>> BuildTestResults_GetTestGroupResultsForApplicationAsync(int? applicationId, string releaseNumber, string buildNumber = null, string groupName = null, int? count = null)
            => this.RowsAsync<BuildTestResults_TestGroupResults>("BuildTestResults_GetTestGroupResultsForApplication", applicationId, releaseNumber, buildNumber, groupName, count);

        /// <summary>The runs of the test, newest first; null filters match any, a null limit returns all.</summary>
        public List<BuildTestResults_Extended> BuildTestResults_GetTestHistory(string testName, string groupName, int? applicationId, string statusCode, int? limit)
            => this.Rows<BuildTestResults_Extended>("BuildTestResults_GetTestHistory", testName, groupName, applicationId, statusCode, limit);

        /// <summary>
        /// The sequence is the one a test took when recorded as the execution's next result, so it
        /// is unique only together with the execution and group.
        /// </summary>
        public List<BuildTestResults_Extended> BuildTestResults_GetTestLog(int executionId, string groupName, int testSequence)
            => this.Rows<BuildTestResults_Extended>("BuildTestResults_GetTestLog", executionId, groupName, testSequence);

        /// <summary>The execution's test results (of the group, where given) in the order they were recorded.</summary>
        public List<BuildTestResults_Extended> BuildTestResults_GetTestResults(int executionId, string groupName = null) => this.Rows<BuildTestResults_Extended>("BuildTestResults_GetTestResults", executionId, groupName);
        /// <summary>
        /// Awaitable form of the read above, with the same procedure and arguments.
        /// </summary>
        public Task<List<BuildTestResults_Extended>> BuildTestResults_GetTestResultsAsync(int executionId, string groupName = null) => this.RowsAsync<BuildTestResults_Extended>("BuildTestResults_GetTestResults", executionId, groupName);

        /// <summary>Records a test's result (P passed, F failed, I inconclusive) as the execution's next one.</summary>
        public Task BuildTestResults_RecordTestResultAsync(int executionId, string groupName, string testName, string testStatusCode, string testResultText, DateTime testStartedDate, DateTime testEndedDate)
            => this.CallAsync("BuildTestResults_RecordTestResult", executionId, groupName, testName, testStatusCode, testResultText, testStartedDate, testEndedDate);
    }
}
