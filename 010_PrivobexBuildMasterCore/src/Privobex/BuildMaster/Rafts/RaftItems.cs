/*
 * Runs each raft item read, write or delete through a RaftItemSource created for that one call and
 * disposed when the call ends, so no repositories stay open between calls. Single-item reads and
 * context listings use a source that includes inherited global items. GetItems and GetItemsAsync
 * list only the application's own scope. Synchronous write and delete block on their async forms.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>One-call raft item reads and writes, each through a <see cref="RaftItemSource"/> of its own.</summary>
    public static class RaftItems
    {
        public static RaftItemLoadResults GetItem(RaftItemId id, string version = null)
        {
            // The result is built in full before the source is disposed at the end of the method.
            using var source = new RaftItemSource();
            return source.GetItem(id, version);
        }
        public static RaftItemLoadResults GetItem(RaftItemType type, ApplicationId applicationId, string appRelativeName, string version = null)
        {
            using var source = new RaftItemSource();
            return source.GetItem(type, applicationId, appRelativeName, version);
        }
        public static async Task<RaftItemLoadResults> GetItemAsync(RaftItemId id, string version = null)
        {
            using var source = new RaftItemSource();
            // Awaiting here keeps the source alive until the read finishes; returning the task
            // without awaiting would dispose the source while the read was still running.
            return await source.GetItemAsync(id, version).ConfigureAwait(false);
        }
        public static async Task<RaftItemLoadResults> GetItemAsync(RaftItemType type, ApplicationId applicationId, string appRelativeName, string version = null)
        {
            using var source = new RaftItemSource();
            return await source.GetItemAsync(type, applicationId, appRelativeName, version).ConfigureAwait(false);
        }

        /// <summary>The items at the application's own scope, without global ones.</summary>
        public static IEnumerable<RaftItemLoadResults> GetItems(ApplicationId applicationId, params RaftItemType[] types)
        {
            // false keeps global items out of the listing, unlike the source's default.
            using var source = new RaftItemSource(false);
            // The listing comes back as a filled list, so it stays usable after the source is
            // disposed here.
            return source.GetItems(applicationId, types);
        }
        public static async Task<IEnumerable<RaftItemLoadResults>> GetItemsAsync(ApplicationId applicationId, params RaftItemType[] types)
        {
            using var source = new RaftItemSource(false);
            return await source.GetItemsAsync(applicationId, types).ConfigureAwait(false);
        }

        public static IEnumerable<RaftItemLoadResults> GetAllItemsForContext(ApplicationId applicationId, RaftItemType type, params RaftItemType[] additionalTypes)
        {
            using var source = new RaftItemSource();
            return source.GetAllItemsForContext(applicationId, type, additionalTypes);
        }
        public static async Task<IEnumerable<RaftItemLoadResults>> GetAllItemsForContextAsync(ApplicationId applicationId, RaftItemType type, params RaftItemType[] additionalTypes)
        {
            using var source = new RaftItemSource();
            return await source.GetAllItemsForContextAsync(applicationId, type, additionalTypes).ConfigureAwait(false);
        }

        public static void WriteItem(RaftItemId id, string content) => WriteItemAsync(id, content).GetAwaiter().GetResult();
        public static void WriteItem(RaftItemType type, ApplicationId applicationId, string appRelativeName, string content) =>
            WriteItem(RaftItemId.Parse(type, applicationId, appRelativeName), content);
        public static Task WriteItemAsync(RaftItemType type, ApplicationId applicationId, string appRelativeName, string content) =>
            WriteItemAsync(RaftItemId.Parse(type, applicationId, appRelativeName), content);
        /// <summary>
        /// Writes with no modifying user; the source drops the pipeline cache when the item is a
        /// pipeline.
        /// </summary>
        public static async Task WriteItemAsync(RaftItemId id, string content)
        {
            using var source = new RaftItemSource();
            await source.WriteItemAsync(id, content).ConfigureAwait(false);
        }

        public static void DeleteItem(RaftItemId id) => DeleteItemAsync(id).GetAwaiter().GetResult();
        /// <summary>
        /// As with the write, the delete is committed and the source disposed before the returned
        /// task completes.
        /// </summary>
        public static async Task DeleteItemAsync(RaftItemId id)
        {
            using var source = new RaftItemSource();
            await source.DeleteItemAsync(id).ConfigureAwait(false);
        }
    }
}
