using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>
    /// The signed-in user of the current request (set by the HTTP module once it is authorized) and its privilege
    /// checks; scopes left null mean none, an environment left null means any.
    /// </summary>
    internal static class WebUserContext
    {
        private const string ItemKey = "WebUserContext";

        /// <summary>Whether the current request has a user yet.</summary>
        public static bool IsAvailable => AhHttpContext.Current?.Items[ItemKey] is UserContext;

        public static IUserDirectoryUser UserInfo => Current.UserInfo;

        public static bool IsAnonymous => UserInfo.Name == UserDirectory.AnonymousUser.Name;

        /// <summary>The application that the current page belongs to, if any.</summary>
        public static ApplicationId? ActiveApplicationId => AhHttpContext.Current?.Handler is IApplicationHandler h && h.ApplicationId.IsNotGlobal ? h.ApplicationId : null;

        private static UserContext Current => AhHttpContext.Current?.Items[ItemKey] as UserContext ?? UserContext.Current;

        public static void SetUser(IUserDirectoryUser user)
        {
            var context = new UserContext(user);
            UserContext.Current = context;
            if (AhHttpContext.Current != null)
                AhHttpContext.Current.Items[ItemKey] = context;
        }

        /// <summary>
        /// False for an anonymous user that may do nothing at all, who is sent to sign in; a handler that needs no
        /// authentication is reached by anyone.
        /// </summary>
        public static bool HasPrivileges() => !IsAnonymous || Current.CanPerformAnyTask() || !AuthenticationRequired(AhHttpContext.Current?.Handler);

        private static bool AuthenticationRequired(object handler) => handler is IAuthenticationRequired auth
            ? auth.AuthenticationRequired
            : handler is null || !System.Attribute.IsDefined(handler.GetType(), typeof(AuthenticationNotRequiredAttribute));

        /// <summary>Users, groups or privileges changed: they are read again on next use.</summary>
        public static void InvalidateCache() => WebSecurity.ClearCache();

        public static bool CanPerformTask(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
        {
            if (serverId == null || environmentId != null)
                return Current.CanPerformTask(task, applicationGroupId, applicationId, environmentId);

            // a server is checked in each of its environments; one that is in none is checked as in no environment
            var environmentIds = DB.Servers_GetServer(serverId).Environments_Extended.Select(e => (int?)e.Environment_Id).DefaultIfEmpty(null).ToList();
            return environmentIds.Any(e => Current.CanPerformTask(task, applicationGroupId, applicationId, e));
        }
        public static bool CanPerformTask(BuildMasterSecuredTask task, ApplicationId applicationId, int? environmentId = null)
            => CanPerformTask(task, null, (int?)applicationId, environmentId);

        public static IEnumerable<bool> CanPerformTasks(IEnumerable<ScopedTask> tasks) => tasks.Select(t => Current.CanPerformTask(t)).ToList();

        /// <summary>Throws <see cref="SecuredTaskDeniedException"/> unless the user may perform the task.</summary>
        public static void ValidatePrivileges(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
        {
            if (!CanPerformTask(task, applicationGroupId, applicationId, environmentId, serverId))
                throw new SecuredTaskDeniedException(task, UserInfo.Name);
        }
        public static void ValidatePrivileges(BuildMasterSecuredTask task, ApplicationId applicationId, int? environmentId = null)
            => ValidatePrivileges(task, null, (int?)applicationId, environmentId);
    }
}
