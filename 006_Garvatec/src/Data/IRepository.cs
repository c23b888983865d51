using System;
using System.Data;
using Garvatec.Monitor;

namespace Garvatec.Data
{
    /// <summary>
    /// A store of sessions that summaries load their session and properties from.
    /// </summary>
    public interface IRepository
    {
        Session GetSession(Guid sessionId);

        DataSet GetSessionProperties(Guid sessionId);
    }
}
