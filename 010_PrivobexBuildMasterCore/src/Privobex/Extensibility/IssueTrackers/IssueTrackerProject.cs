using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.IssueTrackers
{
    /// <summary>
    /// A version (release) as the issue tracker knows it.
    /// </summary>
    public sealed record IssueTrackerVersion(string Version, bool IsClosed);

    /// <summary>
    /// An issue as the issue tracker lists it.
    /// </summary>
    public interface IIssueTrackerIssue
    {
        string Id { get; }
        string Title { get; }
        string Status { get; }
    }

    /// <summary>
    /// Which issues of a project a release takes: made by <see cref="IssueTrackerProject.CreateQueryFilterAsync"/>.
    /// </summary>
    public abstract class IssueTrackerQueryFilter
    {
    }

    /// <summary>
    /// What issues are read or changed for: the filter that selects them.
    /// </summary>
    public interface IIssuesEnumerationContext
    {
        IssueTrackerQueryFilter Filter { get; }
    }

    /// <summary>
    /// A project whose issues are tied to versions by a field that may be chosen among several.
    /// </summary>
    public interface IVersionFieldProvider
    {
        string VersionFieldName { get; set; }
        IAsyncEnumerable<string> EnumerateVersionFieldsAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A project of an issue tracker, linked as a secure resource: issues are pulled from it for releases, which map
    /// to its versions by <see cref="SimpleVersionMappingExpression"/>; the outcome of the last sync is kept with it.
    /// </summary>
    public abstract class IssueTrackerProject : SecureResource, ILogSink
    {
        [Persistent]
        public string Namespace { get; set; }
        [Persistent]
        public string ProjectName { get; set; }
        /// <summary>
        /// The version a release maps to, as an expression of release variables ($ReleaseNumber, $ReleaseName...).
        /// </summary>
        [Persistent]
        public string SimpleVersionMappingExpression { get; set; }
        /// <summary>
        /// When issues were last synced (UTC); null before the first sync.
        /// </summary>
        [Persistent]
        public DateTime? LastSync { get; set; }
        /// <summary>
        /// Why the last sync failed; null when it did not.
        /// </summary>
        [Persistent]
        public string LastSyncError { get; set; }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(IMessage message)
            => this.MessageLogged?.Invoke(this, message as LogMessageEventArgs ?? new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.Exception));

        /// <summary>
        /// The latest versions, at most <paramref name="count"/>, the newest first.
        /// </summary>
        public abstract Task<IReadOnlyList<IssueTrackerVersion>> GetRecentVersionsAsync(ICredentialResolutionContext context, int count, CancellationToken cancellationToken = default);
        /// <summary>
        /// Creates the version, or sets whether it is closed when it exists.
        /// </summary>
        public abstract Task EnsureVersionAsync(IssueTrackerVersion version, ICredentialResolutionContext context, CancellationToken cancellationToken = default);
        /// <summary>
        /// The filter for the issues of the release the variables are evaluated for.
        /// </summary>
        public abstract Task<IssueTrackerQueryFilter> CreateQueryFilterAsync(IVariableEvaluationContext context);
        public abstract IAsyncEnumerable<IIssueTrackerIssue> EnumerateIssuesAsync(IIssuesEnumerationContext context, CancellationToken cancellationToken = default);
        /// <summary>
        /// Moves the selected issues in status <paramref name="fromStatus"/> (any, when null) to <paramref name="toStatus"/>,
        /// commenting on each when a comment is given.
        /// </summary>
        public abstract Task TransitionIssuesAsync(string fromStatus, string toStatus, string comment, IIssuesEnumerationContext context, CancellationToken cancellationToken = default);
    }
}
