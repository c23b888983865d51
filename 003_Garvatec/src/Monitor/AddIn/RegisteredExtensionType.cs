using System;
using System.Diagnostics;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Basic structure for a registered extension type.
    /// </summary>
    /// <typeparam name="T">The class that this type implements.</typeparam>
    [DebuggerDisplay("{Name}")]
    internal class RegisteredExtensionType<T> where T : class, IDisposable
    {
        private readonly GlobalAddIn m_GlobalAddIn;
        private readonly Type m_Type;
        private readonly object m_Lock = new object();

        /// <summary>
        /// Instantiate the interface type.
        /// </summary>
        public RegisteredExtensionType(GlobalAddIn addIn, Type type)
        {
            m_GlobalAddIn = addIn;
            m_Type = type;
        }

        /// <summary>
        /// Return the Add In type that we hold the registration for.
        /// </summary>
        public Type AddInType
        {
            get { return m_Type; }
        }

        /// <summary>
        /// The Global Add In that we get controlled through.
        /// </summary>
        public GlobalAddIn GlobalAddIn
        {
            get { return m_GlobalAddIn; }
        }

        /// <summary>
        /// The context to be provided for this add in.
        /// </summary>
        public IAddInContext AddInContext
        {
            get
            {
                // The global add in itself serves as the context, so AddInContext and GlobalAddIn
                // return the same object.
                return m_GlobalAddIn;
            }
        }

        /// <summary>
        /// The friendly name of this extension type.  (The full type name of the actual Global Add In Type).
        /// </summary>
        public string Name
        {
            // Taken from the type passed to the constructor.
            get { return this.AddInType.FullName; }
        }
    }
}
