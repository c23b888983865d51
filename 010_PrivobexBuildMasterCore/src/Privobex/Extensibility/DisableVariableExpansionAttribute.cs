using System;

namespace Privobex.Extensibility
{
    /// <summary>
    /// Variables within the value of the property it marks are passed on as written, not expanded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DisableVariableExpansionAttribute : Attribute
    {
    }
}
