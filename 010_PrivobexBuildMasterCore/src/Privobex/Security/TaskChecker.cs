using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Security
{
    /// <summary>
    /// Decides which tasks a user may perform from the privileges (DB.Security_GetPrivileges) and the tasks of their
    /// roles (DB.Security_GetRoleTasks), as read when the checker is made. A privilege applies to a user named by it or
    /// to members of a group named by it, for its application, application group and environment (none means all);
    /// a deny that applies outweighs any grant.
    /// </summary>
    public sealed class TaskChecker
    {
        private readonly List<Privileges_Extended> privileges;
        private readonly ILookup<int, int> roleTasks;
        private readonly ConcurrentDictionary<int, int?> applicationGroups = new();

        public TaskChecker() : this(null)
        {
        }

        private TaskChecker(int? userDirectoryId)
        {
            this.privileges = DB.Security_GetPrivileges(userDirectoryId);
            this.roleTasks = DB.Security_GetRoleTasks().ToLookup(t => t.Role_Id, t => t.Task_Id);
        }

        /// <summary>A checker of the privileges that apply with the given user directory.</summary>
        public static TaskChecker Create(int userDirectoryId) => new(userDirectoryId);

        public bool CanPerformTask(IUserDirectoryUser user, BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null)
            => this.FindPrivilege(user, new ScopedTask(task, applicationId, applicationGroupId, environmentId)) > 0;

        /// <summary>1 when a privilege grants the task to the user, -1 when one denies it, 0 when none applies.</summary>
        public int FindPrivilege(IUserDirectoryUser user, in ScopedTask task)
        {
            int result = 0;
            foreach (var p in this.privileges)
            {
                if (!this.roleTasks[p.Role_Id].Contains((int)task.Task) || !AppliesTo(p, user) || !this.AppliesTo(p, task))
                    continue;
                if (p.PrivilegeType_Code == "D")
                    return -1;
                result = 1;
            }
            return result;
        }

        /// <summary>Whether any privilege grants the user some task, in any scope.</summary>
        public bool CanPerformAnyTask(IUserDirectoryUser user) => this.privileges.Any(p => p.PrivilegeType_Code != "D" && AppliesTo(p, user) && this.roleTasks[p.Role_Id].Any());

        /// <summary>The tasks that the user may perform for the application (none: system-wide) and environment (none: any).</summary>
        public IEnumerable<BuildMasterSecuredTask> GetEffectivePrivileges(IUserDirectoryUser user, int? applicationId, int? environmentId)
        {
            return this.roleTasks.SelectMany(t => t).Distinct()
                .Select(t => (BuildMasterSecuredTask)t)
                .Where(t => this.FindPrivilege(user, new ScopedTask(t, applicationId, null, environmentId)) > 0)
                .ToList();
        }

        private static bool AppliesTo(Privileges_Extended p, IUserDirectoryUser user)
        {
            if (user == null)
                return false;
            return p.PrincipalType_Code == "U"
                ? string.Equals(p.Principal_Name, user.Name, StringComparison.OrdinalIgnoreCase)
                : user.IsMemberOfGroup(p.Principal_Name);
        }

        private bool AppliesTo(Privileges_Extended p, in ScopedTask task)
        {
            // a task asked for no environment is asked for any one: a grant in some environment counts, a deny in one doesn't
            if (p.Environment_Id != null && (task.EnvironmentId == null ? p.PrivilegeType_Code == "D" : p.Environment_Id != task.EnvironmentId))
                return false;
            if (p.Application_Id != null)
                return p.Application_Id == task.ApplicationId;
            if (p.ApplicationGroup_Id != null)
                return p.ApplicationGroup_Id == (task.ApplicationGroupId ?? this.GetApplicationGroup(task.ApplicationId));
            return true;
        }

        private int? GetApplicationGroup(int? applicationId)
        {
            if (applicationId == null)
                return null;
            return this.applicationGroups.GetOrAdd(applicationId.Value, id => DB.Applications_GetApplication(id)?.ApplicationGroup_Id);
        }
    }
}
