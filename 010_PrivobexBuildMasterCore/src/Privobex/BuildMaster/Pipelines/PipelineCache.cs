/*
 * Keeps the pipelines read from raft items in memory, one sorted list per application id, with
 * global pipelines under the global id. The first lookup in a scope loads every pipeline raft item
 * of that scope; later lookups reuse the list until one of the `Invalidate` methods removes the
 * scope, and the next lookup then reloads it. Lookups by id or by stored name search that list. A
 * pipeline that isn't found comes back as a result that holds its id but no pipeline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// Pipelines read from rafts, kept per application (and for global pipelines) until invalidated.
    /// </summary>
    public static class PipelineCache
    {
        /// <summary>
        /// Keyed by `ApplicationId.Id`, so global pipelines share one entry. The concurrent
        /// dictionary lets threads read and invalidate at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<int, List<PipelineLoadResults>> scopes = new();

        public static PipelineLoadResults GetPipeline(RaftItemId pipelineId)
        {
            // A null id, as for a build of no pipeline, gives a result with neither id nor
            // pipeline.
            if (pipelineId == null)
                return new PipelineLoadResults(null, null, false);
            return GetScope(pipelineId.ApplicationId).FirstOrDefault(p => p.PipelineId == pipelineId)
                ?? new PipelineLoadResults(pipelineId, null, false);
        }
        /// <summary>The pipeline by the name the application stores (see <see cref="RaftItemId.ToAppRelativeId"/>); one that doesn't exist when the name isn't valid (a build of no pipeline).</summary>
        public static PipelineLoadResults GetPipeline(ApplicationId applicationId, string pipelineName) => GetPipeline(RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, pipelineName));
        public static PipelineLoadResults GetPipeline(int? applicationId, string pipelineName) => GetPipeline((ApplicationId)applicationId, pipelineName);

        /// <param name="includeInvalid">Also those whose raft item can't be read as a pipeline.</param>
        /// <param name="includeDeleted">Also those that the application's active releases name but that no longer exist.</param>
        public static IEnumerable<PipelineLoadResults> GetApplicationPipelines(ApplicationId applicationId, bool includeInvalid = false, bool includeDeleted = false)
        {
            // `ToList` makes a new list, so the deleted entries added below don't change the
            // cached scope.
            var pipelines = GetScope(applicationId).Where(p => includeInvalid || p.Valid).ToList();
            if (includeDeleted && applicationId.IsNotGlobal)
            {
                // Pipeline names are taken from the application's active releases; nulls are
                // skipped and case-insensitive duplicates appear once.
                foreach (var name in DB.Releases_GetReleases(applicationId.Id, "Active").Select(r => r.Pipeline_Name).Where(n => n != null).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var id = RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, name);
                    // Names that resolve to another scope, or to a pipeline already listed, are
                    // skipped.
                    if (id != null && id.ApplicationId == applicationId && !pipelines.Any(p => p.PipelineId == id))
                        pipelines.Add(new PipelineLoadResults(id, null, false));
                }
            }
            return pipelines;
        }

        public static IEnumerable<PipelineLoadResults> GetGlobalPipelines(bool includeInvalid = false, bool includeDeleted = false) =>
            GetApplicationPipelines(ApplicationId.Global, includeInvalid, includeDeleted);

        /// <summary>The application's pipelines, then the global ones.</summary>
        public static IEnumerable<PipelineLoadResults> GetPipelinesAccessibleToApplication(ApplicationId applicationId, bool includeInvalid = true, bool includeDeleted = false)
        {
            // For the global id the application part is skipped, so global pipelines aren't listed
            // twice. Deleted ones are never added to the global part.
            var pipelines = applicationId.IsGlobal ? [] : GetApplicationPipelines(applicationId, includeInvalid, includeDeleted);
            return pipelines.Concat(GetGlobalPipelines(includeInvalid, false));
        }
        public static IEnumerable<PipelineLoadResults> GetPipelinesAccessibleToApplication(int? applicationId, bool includeInvalid = true, bool includeDeleted = false) =>
            GetPipelinesAccessibleToApplication((ApplicationId)applicationId, includeInvalid, includeDeleted);

        /// <summary>
        /// Only drops the entry; the next lookup for the application reloads its pipelines.
        /// </summary>
        public static void InvalidateApplication(ApplicationId applicationId) => scopes.TryRemove(applicationId.Id, out _);
        public static void InvalidateGlobals() => scopes.TryRemove(ApplicationId.Global.Id, out _);
        public static void InvalidateAll() => scopes.Clear();

        /// <summary>
        /// Under concurrent first lookups `GetOrAdd` may run the loader more than once, but only
        /// one list is stored.
        /// </summary>
        private static List<PipelineLoadResults> GetScope(ApplicationId applicationId) => scopes.GetOrAdd(applicationId.Id, _ =>
        {
            using var source = new RaftItemSource(false);
            // Sorting by name, ignoring case, gives every caller the same order.
            return source.GetItems(applicationId, RaftItemType.Pipeline).Select(Pipeline.FromRaftItem).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        });
    }
}
