/*
 * Keeps one in-memory snapshot of all applications and application groups. It is loaded from the
 * database the first time Current is read, and Invalidate drops it so the next read reloads both.
 * Lookups by id, name or slug go through Find, which reloads once on a miss. Group walks follow
 * Parent_ApplicationGroup_Id links through the snapshot's dictionary and stop at a repeated id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The applications and application groups, read once from the database and kept until <see cref="Invalidate"/> or a lookup that misses.
    /// </summary>
    public static class ApplicationCache
    {
        /// <summary>
        /// Applications and groups sit in one record, so a reload replaces both at once and a
        /// reader never mixes lists from two loads.
        /// </summary>
        private sealed record Snapshot(List<Applications_Extended> Applications, Dictionary<int, ApplicationGroups> Groups);

        /// <summary>
        /// volatile makes the null written by Invalidate visible to other threads on their next
        /// read of Current.
        /// </summary>
        private static volatile Snapshot current;

        /// <summary>
        /// The property is synchronous, so it blocks on the async applications query.
        /// </summary>
        private static Snapshot Current => current ??= new Snapshot(
            DB.Applications_GetApplicationsAsync().GetAwaiter().GetResult(),
            DB.ApplicationGroups_GetApplicationGroups().ToDictionary(g => g.ApplicationGroup_Id));

        public static void Invalidate() => current = null;

        /// <summary>
        /// A new list is built on each call, so callers can't change the cached one. Inactive
        /// applications are left out unless asked for.
        /// </summary>
        public static IReadOnlyList<Applications_Extended> GetApplications(bool returnInactive = false) =>
            (returnInactive ? Current.Applications : Current.Applications.Where(a => a.Active_Indicator)).ToList();

        public static Applications_Extended GetApplication(ApplicationId applicationId) => GetApplication(applicationId.Id);
        public static Applications_Extended GetApplication(ApplicationId? applicationId) => applicationId is ApplicationId id ? GetApplication(id.Id) : null;
        public static Applications_Extended GetApplication(int? applicationId) => applicationId is int id ? GetApplication(id) : null;
        public static Applications_Extended GetApplication(int applicationId) => Find(a => a.Application_Id == applicationId);
        public static Applications_Extended GetApplication(string applicationName) =>
            Find(a => string.Equals(a.Application_Name, applicationName, StringComparison.OrdinalIgnoreCase));
        public static Applications_Extended GetApplicationBySlug(string slug) =>
            Find(a => string.Equals(a.ApplicationConfiguration?.Slug, slug, StringComparison.OrdinalIgnoreCase));

        /// <summary>A lookup that misses reloads the applications once (another process may have made it since) before it answers null.</summary>
        private static Applications_Extended Find(Func<Applications_Extended, bool> match)
        {
            // A hit returns at once. On a miss the snapshot is cleared and the search runs again
            // on a fresh load, so each lookup of an absent name costs one database load.
            var found = Current.Applications.FirstOrDefault(match);
            if (found == null)
                Invalidate();
            return found ?? Current.Applications.FirstOrDefault(match);
        }

        public static ApplicationGroups GetGroup(int applicationGroupId) => Current.Groups.GetValueOrDefault(applicationGroupId);

        /// <summary>Whether the application is in the group, directly or through one of the group's descendants.</summary>
        public static bool IsMemberOfGroup(Applications_Extended application, int applicationGroupId)
        {
            var groups = Current.Groups;
            var seen = new HashSet<int>();
            // Starts at the application's own group and climbs its parents. seen.Add returns false
            // on a repeated id, which ends the walk if the links form a loop. A null application,
            // or one with no group, gives false.
            for (int? id = application?.ApplicationGroup_Id; id.HasValue && seen.Add(id.Value); id = groups.GetValueOrDefault(id.Value)?.Parent_ApplicationGroup_Id)
            {
                if (id == applicationGroupId)
                    return true;
            }
            return false;
        }

        /// <summary>The group's name after its parents', as "Parent/Child".</summary>
        internal static string GetNameWithParentGroups(ApplicationGroups group)
        {
            var names = new List<string>();
            var seen = new HashSet<int>();
            var groups = Current.Groups;
            // Collects names from the group up to the root, then reverses them: "Web" under "Apps"
            // gives "Apps/Web". A parent id missing from the snapshot ends the walk there.
            for (var g = group; g != null && seen.Add(g.ApplicationGroup_Id); g = g.Parent_ApplicationGroup_Id is int parent ? groups.GetValueOrDefault(parent) : null)
                names.Add(g.ApplicationGroup_Name);
            names.Reverse();
            return string.Join("/", names);
        }
    }
}
