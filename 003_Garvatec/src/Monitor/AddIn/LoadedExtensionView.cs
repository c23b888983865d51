using System;
using System.Drawing;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// One add-in handler that has been initialized and is ready to process an analysis
    /// </summary>
    /// <typeparam name="T">The interface to the desired add in that this extension wraps</typeparam>
    /// <threadsafety static="true" instance="true"/>
    internal abstract class LoadedExtensionView<T> : LoadedExtension<T>
        where T : class, IDisposable, IUserInterfaceView
    {
        private readonly RegisteredExtensionViewType<T> m_ExtensionViewType;

        /// <summary>
        /// Create a loaded add in from a registration.  Intended to be called internally when loading add in extensions.
        /// Should not be called by the client.
        /// </summary>
        /// <param name="registeredExtensionViewType"></param>
        protected LoadedExtensionView(RegisteredExtensionViewType<T> registeredExtensionViewType)
            : base(registeredExtensionViewType)
        {
            // Kept typed as a view registration so the display properties below can read its
            // view-only fields.
            m_ExtensionViewType = registeredExtensionViewType;
        }

        /// <summary>
        /// Gets the icon registered for the add-in view.
        /// </summary>
        public Icon Icon
        {
            get { return m_ExtensionViewType.Icon; }
        }

        /// <summary>
        /// A short label for the add-in place holder.
        /// </summary>
        public string Label
        {
            get { return m_ExtensionViewType.Label; }
        }

        /// <summary>
        /// An optional short description of the add-in.
        /// </summary>
        public string Description
        {
            get { return m_ExtensionViewType.Description; }
        }

        /// <summary>
        /// An optional tool tip for the add-in.
        /// </summary>
        public string ToolTip
        {
            get { return m_ExtensionViewType.ToolTip; }
        }

        /// <summary>
        /// Create a new view extension object.  Our caller is expected to manage the IDispose of the object when finished.
        /// </summary>
        /// <returns></returns>
        protected T OnCreateView()
        {
            // AddInType needs a public parameterless constructor, or Activator throws
            // MissingMethodException. The cast throws InvalidCastException if the type doesn't
            // implement T.
            T extension = (T) Activator.CreateInstance(this.Registration.AddInType);

            // Initialization runs before the view is returned. From then on, the caller owns it
            // and must dispose it.
            this.OnInitialize(extension);

            return extension;
        }
    }
}
