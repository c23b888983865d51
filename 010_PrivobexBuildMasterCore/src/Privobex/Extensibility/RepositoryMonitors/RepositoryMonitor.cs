using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Extensibility.Agents;

namespace Privobex.Extensibility.RepositoryMonitors
{
    /// <summary>
    /// What a repository monitor is run with: the application it runs for, the agent of the server it runs on, and
    /// the cancellation of the run.
    /// </summary>
    public interface IRepositoryMonitorContext
    {
        int? ApplicationId { get; }
        Agent Agent { get; }
        CancellationToken CancellationToken { get; }
    }

    /// <summary>
    /// A monitor whose credential properties are filled from named credentials, once its other properties are set.
    /// </summary>
    public interface IHasCredentials
    {
        void SetValues();
    }

    /// <summary>
    /// Watches the branches of a repository (a stored repository monitor's configuration); a branch whose latest
    /// commit changed triggers a build.
    /// </summary>
    public abstract class RepositoryMonitor
    {
        /// <summary>
        /// The latest commit of each branch, by branch name.
        /// </summary>
        public abstract Task<IReadOnlyDictionary<string, RepositoryCommit>> GetCurrentCommitsAsync(IRepositoryMonitorContext context);
    }
}
