/*
 * Reads, writes and deletes raft items through repositories that are opened per raft and
 * application scope, then cached in a dictionary until Dispose releases them all. A single-item
 * lookup opens the repository of the item id and scans its versions. Listings first work out which
 * rafts to scan (every raft for global, one raft for an application), then list each repository
 * and filter by type. Writes and deletes commit at once, then drop cached pipelines when a
 * pipeline item changed. Synchronous members block on their async counterparts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Reads raft items, keeping the raft repositories it opens until disposed. An application's items are in its
    /// project of its raft; global items are at the top of each raft.
    /// </summary>
    public sealed class RaftItemSource : IDisposable
    {
        /// <summary>
        /// Only GetItemsAsync reads this; GetAllItemsForContextAsync adds the unhidden global items
        /// for a non-global application whatever its value.
        /// </summary>
        private readonly bool includeInheritedItems;
        /// <summary>
        /// Keyed by the numeric raft and application ids, so each scope is opened once per source;
        /// the repositories are owned here and disposed by Dispose.
        /// </summary>
        private readonly Dictionary<(int raftId, int applicationId), RaftRepository2> repositories = [];

        /// <param name="includeInheritedItems">Whether an application's lists also hold the global items it can use.</param>
        public RaftItemSource(bool includeInheritedItems = true) => this.includeInheritedItems = includeInheritedItems;

        public RaftItemLoadResults GetItem(RaftItemId id, string version = null) => this.GetItemAsync(id, version).GetAwaiter().GetResult();
        public RaftItemLoadResults GetItem(RaftItemType type, ApplicationId applicationId, string appRelativeName, string version = null) =>
            this.GetItemAsync(type, applicationId, appRelativeName, version).GetAwaiter().GetResult();
        public Task<RaftItemLoadResults> GetItemAsync(RaftItemType type, ApplicationId applicationId, string appRelativeName, string version = null) =>
            this.GetItemAsync(RaftItemId.Parse(type, applicationId, appRelativeName), version);

        /// <summary>The latest version, or the one named; a result that doesn't exist when there's no such item or version.</summary>
        public async Task<RaftItemLoadResults> GetItemAsync(RaftItemId id, string version = null)
        {
            var repository = await this.OpenAsync(id.RaftId, id.ApplicationId).ConfigureAwait(false);
            RaftItem2 found = null;
            // Versions arrive in the repository's order. With no version asked for, the first one
            // yielded is kept, and a named version must match exactly (ordinal equality). If
            // nothing matches, found stays null and the result reports no item.
            await foreach (var item in repository.GetRaftItemVersionsAsync(id.ItemType, id.ItemName).ConfigureAwait(false))
            {
                if (version == null || item.ItemVersion == version)
                {
                    found = item;
                    break;
                }
            }
            return new RaftItemLoadResults(id, found, SupportsVersioning(repository));
        }

        /// <summary>The items of the types at the application's own scope (the top of every raft for global).</summary>
        public IEnumerable<RaftItemLoadResults> GetItems(ApplicationId applicationId, params RaftItemType[] types) => this.GetItemsAsync(applicationId, types).GetAwaiter().GetResult();
        public async Task<IEnumerable<RaftItemLoadResults>> GetItemsAsync(ApplicationId applicationId, params RaftItemType[] types)
        {
            var results = new List<RaftItemLoadResults>();
            foreach (var raftId in GetRaftIds(applicationId))
                results.AddRange(await this.ListAsync(raftId, applicationId, types).ConfigureAwait(false));
            // The recursive call passes Global, so it never recurses again. Global items are
            // appended after the application's own with no name hiding, so the same name can
            // appear once per scope.
            if (this.includeInheritedItems && applicationId.IsNotGlobal)
                results.AddRange(await this.GetItemsAsync(ApplicationId.Global, types).ConfigureAwait(false));
            return results;
        }

        /// <summary>The items an application can use: its own, then the global ones whose names it doesn't hide.</summary>
        public IEnumerable<RaftItemLoadResults> GetAllItemsForContext(ApplicationId applicationId, RaftItemType type, params RaftItemType[] additionalTypes) =>
            this.GetAllItemsForContextAsync(applicationId, type, additionalTypes).GetAwaiter().GetResult();
        public async Task<IEnumerable<RaftItemLoadResults>> GetAllItemsForContextAsync(ApplicationId applicationId, RaftItemType type, params RaftItemType[] additionalTypes)
        {
            // A null additionalTypes leaves just the one type, e.g. (Pipeline, null) gives
            // [Pipeline].
            var types = new[] { type }.Concat(additionalTypes ?? []).ToArray();
            var results = new List<RaftItemLoadResults>();
            foreach (var raftId in GetRaftIds(applicationId))
                results.AddRange(await this.ListAsync(raftId, applicationId, types).ConfigureAwait(false));
            if (applicationId.IsNotGlobal)
            {
                // Names are compared upper-cased together with the type: an application's Pipeline
                // "deploy" hides a global Pipeline "Deploy", but not a global Script "deploy". The
                // set holds only the application's items, so same-named global items from two
                // rafts are both kept.
                var own = results.Select(r => (r.RaftItemId.ItemType, r.ItemName.ToUpperInvariant())).ToHashSet();
                foreach (var raftId in GetRaftIds(ApplicationId.Global))
                {
                    results.AddRange((await this.ListAsync(raftId, ApplicationId.Global, types).ConfigureAwait(false))
                        .Where(r => !own.Contains((r.RaftItemId.ItemType, r.ItemName.ToUpperInvariant()))));
                }
            }
            return results;
        }

        public async Task WriteItemAsync(RaftItemId id, string content, string modifiedByUser = null)
        {
            var repository = await this.OpenAsync(id.RaftId, id.ApplicationId).ConfigureAwait(false);
            await repository.WriteRaftItemAsync(id.ItemType, id.ItemName, content, DateTimeOffset.UtcNow, modifiedByUser).ConfigureAwait(false);
            // The change is committed before the cache is dropped, so a pipeline read again
            // afterwards sees the new content.
            await repository.CommitAsync(null).ConfigureAwait(false);
            Changed(id);
        }

        public async Task DeleteItemAsync(RaftItemId id)
        {
            var repository = await this.OpenAsync(id.RaftId, id.ApplicationId).ConfigureAwait(false);
            await repository.DeleteRaftItemAsync(id.ItemType, id.ItemName).ConfigureAwait(false);
            await repository.CommitAsync(null).ConfigureAwait(false);
            Changed(id);
        }

        /// <summary>A pipeline that changed is read again from its raft.</summary>
        private static void Changed(RaftItemId id)
        {
            // Only pipeline items trigger a cache drop here; other item types need nothing after a
            // change.
            if (id.ItemType == RaftItemType.Pipeline)
                Pipelines.PipelineCache.InvalidateApplication(id.ApplicationId);
        }

        public void Dispose()
        {
            foreach (var repository in this.repositories.Values)
                repository.Dispose();
            // Clearing makes a second Dispose do nothing, and a later call opens fresh
            // repositories instead of returning disposed ones.
            this.repositories.Clear();
        }

        private async Task<List<RaftItemLoadResults>> ListAsync(RaftId raftId, ApplicationId applicationId, RaftItemType[] types)
        {
            var repository = await this.OpenAsync(raftId, applicationId).ConfigureAwait(false);
            bool versioned = SupportsVersioning(repository);
            var results = new List<RaftItemLoadResults>();
            await foreach (var item in repository.GetRaftItemsAsync().ConfigureAwait(false))
            {
                // A null or empty type list keeps every item in the repository.
                if (types == null || types.Length == 0 || types.Contains(item.ItemType))
                    results.Add(new RaftItemLoadResults(RaftItemId.FromRaftItem(item, raftId, applicationId), item, versioned));
            }
            return results;
        }

        private async Task<RaftRepository2> OpenAsync(RaftId raftId, ApplicationId applicationId)
        {
            var key = (raftId.Id, applicationId.Id);
            if (!this.repositories.TryGetValue(key, out var repository))
            {
                // Global scope passes no application name, so the repository covers the top of the
                // raft; otherwise it is scoped to the application's project by name.
                repository = await Factory.CreateScopedRaftAsync(raftId, applicationId, applicationId.IsGlobal ? null : applicationId.Name).ConfigureAwait(false);
                this.repositories[key] = repository;
            }
            return repository;
        }

        /// <summary>An application's items are in its raft; global items may be in any raft.</summary>
        private static IEnumerable<RaftId> GetRaftIds(ApplicationId applicationId) => applicationId.IsGlobal
            ? Data.DB.Rafts_GetRafts().Select(r => new RaftId(r.Raft_Id, r.Raft_Name))
            : [ApplicationCache.GetApplication(applicationId)?.RaftId ?? RaftId.DefaultRaftId];

        /// <summary>
        /// Only database-backed repositories report item versioning; each result carries this flag.
        /// </summary>
        private static bool SupportsVersioning(RaftRepository2 repository) => repository is DatabaseRaftRepository2;
    }
}
