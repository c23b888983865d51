using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Execution.ResourcePools
{
    /// <summary>
    /// The resources of pools (servers of a pool role and the like) that running executions hold in this
    /// service: a resource is held by one execution at a time, and everything an execution holds is
    /// released when it ends.
    /// </summary>
    public sealed class ResourcePoolManager
    {
        private readonly Dictionary<(string pool, string resource), int> holders = [];

        private ResourcePoolManager()
        {
        }

        public static ResourcePoolManager Instance { get; } = new();

        /// <summary>Takes the first of <paramref name="candidates"/> that no other execution holds; null when all are held.</summary>
        public string TryAcquire(int executionId, string poolName, IEnumerable<string> candidates)
        {
            lock (this.holders)
            {
                foreach (var candidate in candidates)
                {
                    var key = (poolName.ToUpperInvariant(), candidate.ToUpperInvariant());
                    if (!this.holders.TryGetValue(key, out var holder) || holder == executionId)
                    {
                        this.holders[key] = executionId;
                        return candidate;
                    }
                }

                return null;
            }
        }

        public void ReleaseAllForExecution(int executionId)
        {
            lock (this.holders)
            {
                foreach (var key in this.holders.Where(h => h.Value == executionId).Select(h => h.Key).ToList())
                    this.holders.Remove(key);
            }
        }
    }
}
