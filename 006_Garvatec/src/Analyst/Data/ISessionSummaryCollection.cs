using System;
using System.Collections.Generic;

namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// A list of session summaries that can also be searched by session id.
    /// </summary>
    public interface ISessionSummaryCollection : IList<ISessionSummary>
    {
        bool Contains(Guid key);
        ISessionSummary Find(Predicate<ISessionSummary> match);
    }
}
