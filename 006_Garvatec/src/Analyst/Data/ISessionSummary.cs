using System;

namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// What a session is about, as listed on the analysis side.
    /// </summary>
    public interface ISessionSummary
    {
        Guid Id { get; }
        string Product { get; }
        string Application { get; }
        Version ApplicationVersion { get; }
        string HostName { get; }
        string FullyQualifiedUserName { get; }
        DateTimeOffset StartDateTime { get; }
        SessionStatus Status { get; }
        int MessageCount { get; }
    }
}
