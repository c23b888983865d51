using System;

namespace Privobex.Security
{
    /// <summary>
    /// Marks a handler method that checks the user's privileges itself, in its body, instead of
    /// having them checked before it is called.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ForceManualTaskValidationAttribute : Attribute
    {
    }
}
