using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Extensibility.RaftRepositories
{
    /// <summary>
    /// A raft kept in BuildMaster's database (RaftItems, RaftItemVersions). It is scoped to an application
    /// (or global when <see cref="ApplicationId"/> is null); its projects are the applications that have
    /// items in it. Every write is stored at once as the item's next numbered version.
    /// </summary>
    public sealed class DatabaseRaftRepository2 : RaftRepository2
    {
        /// <summary>A database raft that is not stored yet, as the raft pages create one before it has an id.</summary>
        public DatabaseRaftRepository2() : this(0)
        {
        }
        public DatabaseRaftRepository2(int raftId, int? applicationId = null)
        {
            this.RaftId = raftId;
            this.ApplicationId = applicationId;
        }

        public int RaftId { get; }
        /// <summary>The application whose items are read and written; null for the raft's global items.</summary>
        public int? ApplicationId { get; set; }
        /// <summary>
        /// The context the routines run in, so that writes share its transaction; null for a connection of
        /// their own.
        /// </summary>
        public DB.Context DbContext { get; set; }

        private BuildMasterDatabaseContext Context => (BuildMasterDatabaseContext)this.DbContext ?? DB.Context.Default;

        public override async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var row in await this.ReadAsync("Rafts_GetRaftItems", cancellationToken, this.RaftId, this.ApplicationId).ConfigureAwait(false))
                yield return new DatabaseRaftItem2(row);
        }
        public override async IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var row in await this.ReadAsync("Rafts_GetRaftItemVersions", cancellationToken, this.RaftId, this.ApplicationId, (int)type, name).ConfigureAwait(false))
                yield return new DatabaseRaftItem2(row);
        }

        public override async Task WriteRaftItemAsync(RaftItemType type, string name, Stream content, DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            ArgumentNullException.ThrowIfNull(content);

            using var buffer = new MemoryStream();
            await content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            var modified = (lastWriteTime ?? DateTimeOffset.UtcNow).UtcDateTime;
            await this.CallAsync("Rafts_WriteRaftItem", cancellationToken, this.RaftId, this.ApplicationId, (int)type, name, buffer.ToArray(), modified, modifiedByUser).ConfigureAwait(false);
        }
        public override Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
            => this.CallAsync("Rafts_DeleteRaftItem", cancellationToken, this.RaftId, this.ApplicationId, (int)type, name);

        /// <summary>Renames the item in place, keeping its versions.</summary>
        public Task RenameRaftItemAsync(RaftItemType type, string name, string newName, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(newName);
            return this.CallAsync("Rafts_RenameRaftItem", cancellationToken, this.RaftId, this.ApplicationId, (int)type, name, newName);
        }

        /// <summary>The names of the applications with items in the raft; an application's scope has no projects.</summary>
        public override async IAsyncEnumerable<string> GetProjectsAsync(bool recursive, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (this.ApplicationId != null)
                yield break;

            foreach (var project in await this.GetProjectRowsAsync(cancellationToken).ConfigureAwait(false))
                yield return project.Application_Name;
        }
        public override async Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string project, CancellationToken cancellationToken = default)
        {
            // no project is the raft's global items; an application without items in the raft yet is found by its name
            var applicationId = string.IsNullOrEmpty(project) ? (int?)null
                : (await this.GetProjectRowsAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(p => string.Equals(p.Application_Name, project, StringComparison.OrdinalIgnoreCase))?.Application_Id
                    ?? ApplicationCache.GetApplication(project)?.Application_Id
                    ?? throw new ArgumentException($"The raft has no project {project}.", nameof(project));
            return new DatabaseRaftRepository2(this.RaftId, applicationId) { RaftName = this.RaftName, DbContext = this.DbContext };
        }

        private async Task<List<ProjectRow>> GetProjectRowsAsync(CancellationToken cancellationToken)
            => (await this.Context.ExecuteAsync("Rafts_GetRaftProjects", Parameters(this.RaftId), DatabaseCommandReturnType.DataReader, cancellationToken).ConfigureAwait(false)).Read<ProjectRow>().ToList();
        private async Task<List<ItemRow>> ReadAsync(string routine, CancellationToken cancellationToken, params object[] args)
            => (await this.Context.ExecuteAsync(routine, Parameters(args), DatabaseCommandReturnType.DataReader, cancellationToken).ConfigureAwait(false)).Read<ItemRow>().ToList();
        private Task CallAsync(string routine, CancellationToken cancellationToken, params object[] args)
            => this.Context.ExecuteAsync(routine, Parameters(args), DatabaseCommandReturnType.NonQuery, cancellationToken);

        private static GenericDbParameter[] Parameters(params object[] args) => [.. args.Select((a, i) => new GenericDbParameter("$" + (i + 1), a))];

        internal sealed class ItemRow
        {
            public int RaftItem_Id { get; set; }
            public int RaftItemType_Code { get; set; }
            public string RaftItem_Name { get; set; }
            public byte[] Content_Bytes { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
            public string ModifiedBy_User_Name { get; set; }
            public int Version_Number { get; set; }
        }

        private sealed class ProjectRow
        {
            public int Application_Id { get; set; }
            public string Application_Name { get; set; }
        }
    }
}
