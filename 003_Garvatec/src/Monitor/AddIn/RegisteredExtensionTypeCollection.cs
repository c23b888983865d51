using System;
using System.Collections.Generic;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A thread safe collection of registered extension types.
    /// </summary>
    /// <typeparam name="T">The type of extension these are implementing.</typeparam>
    /// <remarks>This is the collection built as the add ins register their extension points with the system.  
    /// These registered types DO NOT get created until they are needed.  At their extension points these
    /// extensions are added as LoadedExtensions along just contexts.</remarks>
    internal class RegisteredExtensionTypeCollection<T> : List<RegisteredExtensionType<T>> where T: class, IDisposable
    {
        private readonly GlobalAddIn m_AddIn;
        /// <summary>
        /// Taken only by Add(Type); the inherited List members do not lock.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Instantiate the class.
        /// </summary>
        public RegisteredExtensionTypeCollection(GlobalAddIn addIn)
        {
            m_AddIn = addIn;
        }

        /// <summary>
        /// Registers a new extension type for this extension point.
        /// </summary>
        /// <param name="newType">The interface type.</param>
        public void Add(Type newType)
        {
            //Confirm that the provided type does implement the provided extension
            Type[] interfaces = newType.GetInterfaces();
            bool implementsRequiredInterface = false;
            // GetInterfaces includes interfaces inherited through base classes and other
            // interfaces, so T may be implemented indirectly, but the match against typeof(T) is
            // exact.
            foreach (Type implementedInterface in interfaces)
            {
                if (implementedInterface == typeof(T))
                {
                    implementsRequiredInterface = true;
                    break;
                }
            }

            // The interface check runs before the lock, so a rejected type never touches the list.
            if (!implementsRequiredInterface)
                throw new ArgumentException(String.Format("The specified type does not implement the {0} Interface", typeof(T).FullName), "newType");

            lock (m_Lock)
            {
                //make sure this type isn't already registered.
                bool isAlreadyRegistered = false;

                // Duplicates are matched by exact Type; registering the same type again is a
                // silent no-op and the first entry stays.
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

                RegisteredExtensionType<T> extension = new RegisteredExtensionType<T>(m_AddIn, newType);

                // This call binds to the inherited List.Add overload because the argument is a
                // RegisteredExtensionType<T>, not a Type, so it does not recurse into this method.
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
