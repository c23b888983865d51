/*
 * Reads, creates, updates, closes, reopens and deletes issues keyed by an application id and an
 * issue id, and syncs issues by a tracker's text id. The static DB methods forward to
 * Context.Default. Each Context method passes a call name and its arguments, in parameter order,
 * to Rows, Call or CallAsync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Issues_Extended Issues_GetIssue(int? applicationId, int? issueId) => Context.Default.Issues_GetIssue(applicationId, issueId);
    public static List<Issues_Extended> Issues_GetIssues(int? applicationId, int? releaseId = null) => Context.Default.Issues_GetIssues(applicationId, releaseId);
    /// <summary>
    /// Filters by release number text instead of release id; only this async form does so.
    /// </summary>
    public static Task<List<Issues_Extended>> Issues_GetIssuesAsync(int? applicationId, string releaseNumber) => Context.Default.Issues_GetIssuesAsync(applicationId, releaseNumber);
    public static List<Issues_GetIssueTypes> Issues_GetIssueTypes() => Context.Default.Issues_GetIssueTypes();
    public static void Issues_CreateIssue(int? applicationId, int? releaseId, string typeText, string titleText, string descriptionText, YNIndicator? closed)
        => Context.Default.Issues_CreateIssue(applicationId, releaseId, typeText, titleText, descriptionText, closed);
    /// <summary>
    /// closed is a nullable YNIndicator and is passed through unchanged, null included.
    /// </summary>
    public static void Issues_UpdateIssue(int? applicationId, int? issueId, int? releaseId, string typeText, string titleText, string descriptionText, YNIndicator? closed)
        => Context.Default.Issues_UpdateIssue(applicationId, issueId, releaseId, typeText, titleText, descriptionText, closed);
    public static void Issues_CloseIssue(int? applicationId, int? issueId) => Context.Default.Issues_CloseIssue(applicationId, issueId);
    public static void Issues_ReopenIssue(int? applicationId, int? issueId) => Context.Default.Issues_ReopenIssue(applicationId, issueId);
    public static void Issues_DeleteIssue(int? applicationId, int? issueId) => Context.Default.Issues_DeleteIssue(applicationId, issueId);
    /// <summary>
    /// Identifies the issue by the tracker's text id, not the int issueId, and unlike the other
    /// calls here it needs a non-null applicationId.
    /// </summary>
    public static Task Issues_SyncIssueTrackerIssueAsync(int applicationId, int? releaseId, string issueIdText, string titleText, string statusText, string issueUrlText)
        => Context.Default.Issues_SyncIssueTrackerIssueAsync(applicationId, releaseId, issueIdText, titleText, statusText, issueUrlText);

    partial class Context
    {
        public Task Issues_SyncIssueTrackerIssueAsync(int applicationId, int? releaseId, string issueIdText, string titleText, string statusText, string issueUrlText)
            => this.CallAsync("Issues_SyncIssueTrackerIssue", applicationId, releaseId, issueIdText, titleText, statusText, issueUrlText);
        /// <summary>
        /// Both ids are sent to find the issue; when no row matches, the result is the type's
        /// default.
        /// </summary>
        public Issues_Extended Issues_GetIssue(int? applicationId, int? issueId) => this.Rows<Issues_Extended>("Issues_GetIssue", applicationId, issueId).FirstOrDefault();
        /// <summary>Open issues first, newest first; the release narrows the list.</summary>
        public List<Issues_Extended> Issues_GetIssues(int? applicationId, int? releaseId = null) => this.Rows<Issues_Extended>("Issues_GetIssues", applicationId, releaseId, null);
        /// <summary>
        /// Both release filters go to the same call in different positions. The sync form sends
        /// (applicationId, releaseId, null) and this one sends (applicationId, null,
        /// releaseNumber), so these two methods never set both filters. The three positions must
        /// stay in this order.
        /// </summary>
        public Task<List<Issues_Extended>> Issues_GetIssuesAsync(int? applicationId, string releaseNumber) => this.RowsAsync<Issues_Extended>("Issues_GetIssues", applicationId, null, releaseNumber);
        /// <summary>The issue types in use, in order.</summary>
        public List<Issues_GetIssueTypes> Issues_GetIssueTypes() => this.Rows<Issues_GetIssueTypes>("Issues_GetIssueTypes");
        /// <summary>
        /// Create takes no issue id; Update below takes the same fields plus issueId right after
        /// applicationId.
        /// </summary>
        public void Issues_CreateIssue(int? applicationId, int? releaseId, string typeText, string titleText, string descriptionText, YNIndicator? closed)
            => this.Call("Issues_CreateIssue", applicationId, releaseId, typeText, titleText, descriptionText, closed);
        public void Issues_UpdateIssue(int? applicationId, int? issueId, int? releaseId, string typeText, string titleText, string descriptionText, YNIndicator? closed)
            => this.Call("Issues_UpdateIssue", applicationId, issueId, releaseId, typeText, titleText, descriptionText, closed);
        /// <summary>
        /// Close, reopen and delete all take the same pair, applicationId then issueId, and none of
        /// them has an async form.
        /// </summary>
        public void Issues_CloseIssue(int? applicationId, int? issueId) => this.Call("Issues_CloseIssue", applicationId, issueId);
        public void Issues_ReopenIssue(int? applicationId, int? issueId) => this.Call("Issues_ReopenIssue", applicationId, issueId);
        public void Issues_DeleteIssue(int? applicationId, int? issueId) => this.Call("Issues_DeleteIssue", applicationId, issueId);
    }
}
