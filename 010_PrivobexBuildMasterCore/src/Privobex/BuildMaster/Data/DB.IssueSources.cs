/*
 * Reads and writes issue sources, which can belong to an application, an application group or
 * neither. The static DB methods forward to Context.Default. Each Context method passes a call
 * name and its arguments in parameter order: reads take the first row or a list, and writes return
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// issueSourceId is nullable and sent as is; when no row matches, the result is the type's
    /// default, which is null for a class.
    /// </summary>
    public static IssueSources_Extended IssueSources_GetIssueSource(int? issueSourceId) => Context.Default.IssueSources_GetIssueSource(issueSourceId);
    public static Task<IssueSources_Extended> IssueSources_GetIssueSourceAsync(int? issueSourceId) => Context.Default.IssueSources_GetIssueSourceAsync(issueSourceId);
    public static List<IssueSources_Extended> IssueSources_GetIssueSources(int? applicationId = null) => Context.Default.IssueSources_GetIssueSources(applicationId);
    public static Task<List<IssueSources_Extended>> IssueSources_GetIssueSourcesAsync(int? applicationId = null) => Context.Default.IssueSources_GetIssueSourcesAsync(applicationId);
    /// <summary>
    /// issueSourceId comes last even though it decides between create and update; both application
    /// ids are nullable and passed unchanged.
    /// </summary>
    public static void IssueSources_CreateOrUpdateIssueSource(string issueSourceName, int? applicationId, int? applicationGroupId, string configuration, int? issueSourceId)
        => Context.Default.IssueSources_CreateOrUpdateIssueSource(issueSourceName, applicationId, applicationGroupId, configuration, issueSourceId);
    /// <summary>
    /// The writes have no async form; delete takes a nullable id, just as the reads do.
    /// </summary>
    public static void IssueSources_DeleteIssueSource(int? issueSourceId) => Context.Default.IssueSources_DeleteIssueSource(issueSourceId);

    partial class Context
    {
        /// <summary>
        /// Any rows past the first are dropped by FirstOrDefault.
        /// </summary>
        public IssueSources_Extended IssueSources_GetIssueSource(int? issueSourceId) => this.Rows<IssueSources_Extended>("IssueSources_GetIssueSource", issueSourceId).FirstOrDefault();
        public async Task<IssueSources_Extended> IssueSources_GetIssueSourceAsync(int? issueSourceId) => (await this.RowsAsync<IssueSources_Extended>("IssueSources_GetIssueSource", issueSourceId)).FirstOrDefault();
        /// <summary>Every source, or those that apply to an application: its own, its group's and the global ones.</summary>
        public List<IssueSources_Extended> IssueSources_GetIssueSources(int? applicationId = null) => this.Rows<IssueSources_Extended>("IssueSources_GetIssueSources", applicationId);
        public Task<List<IssueSources_Extended>> IssueSources_GetIssueSourcesAsync(int? applicationId = null) => this.RowsAsync<IssueSources_Extended>("IssueSources_GetIssueSources", applicationId);
        /// <summary>A new source when no id is given.</summary>
        public void IssueSources_CreateOrUpdateIssueSource(string issueSourceName, int? applicationId, int? applicationGroupId, string configuration, int? issueSourceId)
            => this.Call("IssueSources_CreateOrUpdateIssueSource", issueSourceName, applicationId, applicationGroupId, configuration, issueSourceId);
        /// <summary>The issues pulled from the source go with it.</summary>
        public void IssueSources_DeleteIssueSource(int? issueSourceId) => this.Call("IssueSources_DeleteIssueSource", issueSourceId);
    }
}
