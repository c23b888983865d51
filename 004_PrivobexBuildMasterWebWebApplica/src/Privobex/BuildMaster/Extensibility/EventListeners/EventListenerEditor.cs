/*
 * Provides the property editor for event listener types. GetEditor is the public way to get one,
 * and it checks the type before calling the protected constructor.
 */
using System;
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>The form for the properties of an event listener type.</summary>
    public class EventListenerEditor : ExtensionEditor
    {
        protected EventListenerEditor(Type listenerType) : base(listenerType)
        {
        }

        public static EventListenerEditor GetEditor(Type listenerType)
        {
            // A null type throws ArgumentNullException. A type not assignable to EventListenerBase
            // throws ArgumentException.
            ArgumentNullException.ThrowIfNull(listenerType);
            if (!typeof(EventListenerBase).IsAssignableFrom(listenerType))
                throw new ArgumentException($"{listenerType.Name} is not an event listener.", nameof(listenerType));

            return new EventListenerEditor(listenerType);
        }
    }
}
