using System;
using System.Diagnostics;


namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A wrapper for managing the type information for a given add-in extension and the loaded extension.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DebuggerDisplay("{Name}")]
    internal abstract class LoadedExtension<T>
        : IDisposable
        where T : class, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// The registration also supplies the add-in whose ConfigurationChanged event this wrapper
        /// subscribes to.
        /// </summary>
        private readonly RegisteredExtensionType<T> m_Registration;

        private readonly object m_Lock = new object();
        /// <summary>
        /// Null until the first successful creation, and null again after Dispose.
        /// </summary>
        private T m_Extension;
        private bool m_IsDisposed;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// This runs on the new instance before it is stored. If it throws, that instance is
        /// dropped and the next access tries again.
        /// </summary>
        protected abstract void OnInitialize(T newExtension);

        protected LoadedExtension(RegisteredExtensionType<T> registeredExtensionType)
        {
            if (registeredExtensionType == null)
                throw new ArgumentNullException("registeredExtensionType");

            m_Registration = registeredExtensionType;
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// Initialize this extension.
        /// </summary>
        public void Initialize()
        {
            // Unlike GlobalAddIn's initialization, a failure here reaches the caller as
            // GarvatecAddinException.
            EnsureInitialized();
        }

        /// <summary>
        /// Gets the initialized instance of the extension.
        /// </summary>
        /// <remarks>Calles <see cref="Initialize"/> if the extension is not yet initialized.</remarks>
        public T Extension
        {
            get
            {
                // The first read creates the instance, so reading this property can throw.
                EnsureInitialized();
                return m_Extension;
            }
        }

        /// <summary>
        /// The information registered for this extension. Includes the fully qualified name of the type.
        /// </summary>
        public RegisteredExtensionType<T> Registration
        {
            get { return m_Registration; }
        }

        /// <summary>
        /// The unique name of this extension and its add-in.
        /// </summary>
        public string Name
        {
            get { return m_Registration.Name; }
        }

        /// <summary>
        /// Is there an object we can call?
        /// </summary>
        public bool IsValid
        {
            get
            {
                lock (m_Lock)
                    return (m_Extension != null && !m_IsDisposed);
            }
        }

        /// <summary>
        /// Is the object disposed?
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                lock (m_Lock)
                    return m_IsDisposed;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Called by user code to invoke all finalizers and clean up all resources used by this object
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                /* Despite the docs indicating that a double-dispose is okay, Microsoft code always checks
                * to see if an object has been disposed first and ignores the double-dispose otherwise. It is
                * best practice to handle any repeated dispose in our code instead of relying on the caller to
                * honor dispose rules (http://msdn.microsoft.com/en-us/library/system.idisposable.aspx)
                */

                if (m_IsDisposed)
                    return;

                // The handler is unsubscribed before the extension is disposed, so no change
                // notification reaches a disposed instance. Removing a handler that was never
                // added does nothing.
                m_Registration.GlobalAddIn.ConfigurationChanged -= GlobalAddIn_ConfigurationUpdated;

                try
                {
                    //dispose of the extension if it was ever loaded
                    if (m_Extension != null)
                    {
                        m_Extension.Dispose();
                        m_Extension = default(T);
                    }

                    GC.SuppressFinalize(this);
                }
                catch
                {
                    /* Dispose is called from NotifyExit, which is bound to the Application.ApplicationExiting event.
                    * That means if we throw an exception from here, the host HOST application doesn't quit, because we're interrupting the closing processes
                    * by throwing the exception. We don't ever want that to happen, and we're already logging our exceptions anyway.
                    * So we don't want to rethrow the exception because then the HOST app just won't close at all.
                    * */
                }
                finally
                {
                    /* No matter what, the object is now dead.
                    * */
                    m_IsDisposed = true;
                }
            }
        }

        #endregion

        #region Private Properties and Methods

        /// <summary>
        /// Called when the extension is newly created.
        /// </summary>
        private void EnsureInitialized()
        {
            lock (m_Lock)
            {
                if (m_Extension == null)
                {
                    try
                    {
                        // The registered type needs a public parameterless constructor and must
                        // implement T.
                        T newExtension = (T)Activator.CreateInstance(m_Registration.AddInType);
                        OnInitialize(newExtension);

                        //now it's initialized
                        m_Extension = newExtension;

                        // The subscription happens only after a successful creation, so each
                        // created instance is subscribed once.
                        m_Registration.GlobalAddIn.ConfigurationChanged += GlobalAddIn_ConfigurationUpdated;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to create and initialize a registered extension", "An extension that was registered by an addin couldn't be safely created and initialized.  The extension will not be processed.\r\nAdd In: {0}\r\nExtension Type: {1}\r\nException: {2}\r\n", m_Registration.GlobalAddIn.AddInAttribute.Caption, m_Registration.AddInType.FullName, ex.Message);

                        // The failure is logged, then rethrown wrapped, with the original
                        // exception kept as the inner exception.
                        throw new GarvatecAddinException(m_Registration.AddInType, "Unable to create extension", ex);
                    }
                }
            }
        }

        private void GlobalAddIn_ConfigurationUpdated(object sender, EventArgs e)
        {
            OnConfigurationChanged(sender, e);
        }

        protected virtual void OnConfigurationChanged(object sender, EventArgs args)
        { }

        #endregion
    }
}
