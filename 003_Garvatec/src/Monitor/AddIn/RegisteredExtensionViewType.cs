using System;
using System.Collections.Generic;
using System.Drawing;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A registered extension type that has name and description.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class RegisteredExtensionViewType<T> : RegisteredExtensionType<T> where T : class, IDisposable
    {
        /// <summary>
        /// Creates an instance of a view type that only has a type and nothing else.
        /// </summary>
        public RegisteredExtensionViewType(GlobalAddIn addIn, Type type, string label, string description, string toolTip, Icon icon)
            : base(addIn, type)
        {
            // The setters are private, so these values stay as given at registration.
            this.Label = label;
            this.Description = description;
            this.ToolTip = toolTip;
            this.Icon = icon;
        }

        /// <summary>
        /// The Icon that was registered for this extension.
        /// </summary>
        public Icon Icon { get; private set; }

        /// <summary>
        /// The Label that was specified at registration for this extension.
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// The Description that was specified at registration for this extension.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The ToolTip that was specified at registration for this extension.
        /// </summary>
        public string ToolTip { get; private set; }
    }

    /// <summary>
    /// A thread safe collection of registered extension view types.
    /// </summary>
    /// <typeparam name="T">The type of extension these are implementing.</typeparam>
    /// <remarks>This is the collection built as the add ins register their extension points with the system.  
    /// These registered types DO NOT get created until they are needed.  At their extension points these
    /// extensions are added as LoadedExtensions along just contexts.</remarks>
    internal class RegisteredExtensionViewTypeCollection<T> : List<RegisteredExtensionType<T>> where T : class, IDisposable
    {
        /// <summary>
        /// Every view type created here is bound to this global add in.
        /// </summary>
        private readonly GlobalAddIn m_AddIn;
        /// <summary>
        /// Taken only by the Add overloads that register a type; inherited List members do not
        /// lock.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Instantiate the basic registered extension type.
        /// </summary>
        public RegisteredExtensionViewTypeCollection(GlobalAddIn addIn)
        {
            m_AddIn = addIn;
        }

        /// <summary>
        /// Registers a new viewtype for this extension point.
        /// </summary>
        /// <param name="newType">The interface type.</param>
        /// <param name="label">The label for this extension.</param>
        /// <param name="description">The static description for this extension.</param>
        /// <param name="toolTip">The wordy low-key description for this extension, generally rendered as a tooltip.</param>
        public void Add(Type newType, string label, string description, string toolTip)
        {
            // Registrations made without an icon store null, so readers of Icon must allow for it.
            this.Add(newType, label, description, toolTip, null);
        }

        /// <summary>
        /// Registers a new viewtype for this extension point.
        /// </summary>
        /// <param name="newType">The interface type.</param>
        /// <param name="label">The label for this extension.</param>
        /// <param name="description">The static description for this extension.</param>
        /// <param name="toolTip">The wordy low-key description for this extension, generally rendered as a tooltip.</param>
        /// <param name="icon">The icon provided for this extension.</param>
        public void Add(Type newType, string label, string description, string toolTip, Icon icon)
        {
            //Confirm that the provided type does implement the provided extension
            Type[] interfaces = newType.GetInterfaces();
            // Same check as RegisteredExtensionTypeCollection: T may be implemented directly or
            // inherited, and a type that does not implement it throws before the lock is taken.
            bool implementsRequiredInterface = false;
            foreach (Type implementedInterface in interfaces)
            {
                if (implementedInterface == typeof(T))
                {
                    implementsRequiredInterface = true;
                    break;
                }
            }

            if (!implementsRequiredInterface)
                throw new ArgumentException(String.Format("The specified type does not implement the {0} Interface", typeof(T).FullName), "newType");

            lock (m_Lock)
            {
                //make sure this type isn't already registered.
                bool isAlreadyRegistered = false;

                // Only the type identifies a registration: a second call for the same type with a
                // different label, description, tooltip or icon is ignored and the first values
                // remain.
                foreach (RegisteredExtensionType<T> registeredType in this)
                {
                    if (registeredType.AddInType == newType)
                    {
                        //already there.
                        isAlreadyRegistered = true;
                        break;
                    }
                }

                //If it IS already there then we're done.
                if (isAlreadyRegistered)
                    return;

                // Stored under the base type; code that needs the label, description, tooltip or
                // icon casts entries back, which only holds for entries added through these
                // overloads.
                RegisteredExtensionViewType<T> extension = new RegisteredExtensionViewType<T>(m_AddIn, newType, label, description, toolTip, icon);

                // Binds to the inherited List.Add overload, not back into this method.
                this.Add(extension);
            }
        }

        /// <summary>
        /// The Add In object that we're part of.
        /// </summary>
        public GlobalAddIn AddIn
        {
            get { return m_AddIn; }
        }
    }
}
