using System;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Identifies a repository and a specific session within that repository.
    /// </summary>
    internal class DisplaySessionEventArgs : EventArgs
    {
        /// <summary>
        /// Create a new instance of the event args
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="sessionId"></param>
        public DisplaySessionEventArgs(IRepository repository, Guid sessionId)
        {
            // Both values are fixed at construction. The private setters mean handlers cannot
            // change which repository or session is meant.
            Repository = repository;
            SessionId = sessionId;
        }

        /// <summary>
        /// The repository containing the session to display
        /// </summary>
        public IRepository Repository { get; private set; }

        /// <summary>
        /// The session to display
        /// </summary>
        /// <remarks>This must be a valid session in any open repository</remarks>
        public Guid SessionId { get; private set; }
    }
}
