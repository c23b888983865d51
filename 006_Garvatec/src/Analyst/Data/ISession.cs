using System;

namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// A session as the analysis side sees it.
    /// </summary>
    public interface ISession
    {
        Guid Id { get; }
        int MessageCount { get; }
        ISessionSummary Summary { get; }
    }
}
