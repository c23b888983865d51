using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Creates the extensible components that are stored as configuration (here: raft repositories).
    /// </summary>
    public static partial class Factory
    {
        /// <summary>
        /// The raft's repository, scoped to its global items: the type stored in the raft's configuration,
        /// or the database when it has none; null when there is no such raft.
        /// </summary>
        public static RaftRepository2 CreateRaft(RaftId raftId)
        {
            var raft = DB.Rafts_GetRaft(raftId.Id);
            if (raft == null)
                return null;
            var repository = string.IsNullOrWhiteSpace(raft.Raft_Configuration) || Persistence.IsTypeOrSubclass<DatabaseRaftRepository2>(raft.Raft_Configuration)
                ? new DatabaseRaftRepository2(raft.Raft_Id)
                : Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(raft.Raft_Configuration, true);
            repository.RaftName = raft.Raft_Name;
            return repository;
        }
        public static Task<RaftRepository2> CreateRaftAsync(RaftId raftId) => Task.Run(() => CreateRaft(raftId));

        /// <summary>The items of the application in its raft (the default raft when it has none).</summary>
        public static RaftRepository2 CreateApplicationRaft(ApplicationId applicationId) => CreateApplicationRaftAsync(applicationId).GetAwaiter().GetResult();
        public static async Task<RaftRepository2> CreateApplicationRaftAsync(ApplicationId applicationId)
        {
            var application = ApplicationCache.GetApplication(applicationId) ?? throw new ArgumentException($"There is no application with id {applicationId.Id}.", nameof(applicationId));
            return await CreateScopedRaftAsync(application.RaftId, applicationId, application.Application_Name).ConfigureAwait(false);
        }

        /// <summary>
        /// The raft's items of one application, or its global items. A database raft is scoped by the application's
        /// id, so an application without items yet can have its first written; other rafts by the application's name.
        /// </summary>
        internal static async Task<RaftRepository2> CreateScopedRaftAsync(RaftId raftId, ApplicationId applicationId, string applicationName)
        {
            var raft = await CreateRaftAsync(raftId).ConfigureAwait(false) ?? throw new ArgumentException($"There is no raft with id {raftId.Id}.", nameof(raftId));
            if (applicationId.IsGlobal)
                return raft;

            using (raft)
            {
                if (raft is DatabaseRaftRepository2 database)
                    return new DatabaseRaftRepository2(database.RaftId, applicationId.Id) { RaftName = database.RaftName };
                return await raft.GetProjectScopedRaftRepositoryAsync(applicationName ?? throw new ArgumentException($"There is no application with id {applicationId.Id}.", nameof(applicationId))).ConfigureAwait(false);
            }
        }
    }
}
