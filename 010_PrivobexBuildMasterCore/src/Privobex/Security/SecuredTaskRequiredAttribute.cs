using System;

namespace Privobex.Security
{
    /// <summary>
    /// Marks a page, handler or AJAX method that only users allowed the task may reach.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public sealed class SecuredTaskRequiredAttribute : Attribute
    {
        public SecuredTaskRequiredAttribute(BuildMasterSecuredTask task) => this.Task = task;

        public BuildMasterSecuredTask Task { get; }
    }
}
