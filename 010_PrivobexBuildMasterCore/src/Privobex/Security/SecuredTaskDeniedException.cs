using System;

namespace Privobex.Security
{
    /// <summary>The user may not perform the task that the request needs.</summary>
    public sealed class SecuredTaskDeniedException : Exception
    {
        public SecuredTaskDeniedException(BuildMasterSecuredTask task, string userName)
            : base($"User {userName} is not allowed to perform the {task} task.")
        {
            this.SecuredTaskName = task.ToString();
            this.UserName = userName;
        }

        public string SecuredTaskName { get; }
        public string UserName { get; }
    }
}
