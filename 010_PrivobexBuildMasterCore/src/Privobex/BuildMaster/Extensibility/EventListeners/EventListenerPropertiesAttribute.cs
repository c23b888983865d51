using System;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>Marks how an event listener type may be configured.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class EventListenerPropertiesAttribute : Attribute
    {
        /// <summary>Only users who may configure BuildMaster can create or edit listeners of this type.</summary>
        public bool RequiresManageAllPrivileges { get; set; }
    }
}
