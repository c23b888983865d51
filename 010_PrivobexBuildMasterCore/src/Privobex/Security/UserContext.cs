using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Security
{
    /// <summary>
    /// The user that the current request or task runs as, and what that user may do (by <see cref="CurrentTaskChecker"/>).
    /// </summary>
    public sealed class UserContext
    {
        private static readonly AsyncLocal<UserContext> current = new();
        private static volatile TaskChecker currentTaskChecker;

        public UserContext(IUserDirectoryUser userInfo) => this.UserInfo = userInfo ?? throw new ArgumentNullException(nameof(userInfo));

        /// <summary>The context set for this request or task; the anonymous user when none is set.</summary>
        public static UserContext Current
        {
            get => current.Value ?? new UserContext(UserDirectory.AnonymousUser);
            set => current.Value = value;
        }

        /// <summary>The privileges as last read from the database; read again after <see cref="InvalidateCache"/>.</summary>
        public static TaskChecker CurrentTaskChecker => currentTaskChecker ??= new TaskChecker();

        /// <summary>Privileges or roles changed: they are read again on the next check.</summary>
        public static void InvalidateCache() => currentTaskChecker = null;

        public IUserDirectoryUser UserInfo { get; }

        public bool CanPerformTask(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null)
            => this.CanPerformTask(new ScopedTask(task, applicationId, applicationGroupId, environmentId));
        public bool CanPerformTask(BuildMasterSecuredTask task, BuildMaster.ApplicationId applicationId, int? environmentId = null)
            => this.CanPerformTask(new ScopedTask(task, (int?)applicationId, null, environmentId));
        public bool CanPerformTask(in ScopedTask task) => CurrentTaskChecker.FindPrivilege(this.UserInfo, task) > 0;

        public bool CanPerformAnyTask() => CurrentTaskChecker.CanPerformAnyTask(this.UserInfo);

        /// <summary>Throws <see cref="SecuredTaskDeniedException"/> unless the user may perform the task.</summary>
        public void ValidatePrivileges(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null)
            => this.ValidatePrivileges(new ScopedTask(task, applicationId, applicationGroupId, environmentId));
        public void ValidatePrivileges(BuildMasterSecuredTask task, BuildMaster.ApplicationId applicationId, int? environmentId = null)
            => this.ValidatePrivileges(new ScopedTask(task, (int?)applicationId, null, environmentId));
        public void ValidatePrivileges(in ScopedTask task)
        {
            if (!this.CanPerformTask(task))
                throw new SecuredTaskDeniedException(task.Task, this.UserInfo.Name);
        }
    }
}
