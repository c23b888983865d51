using System;
using System.Reflection;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A read-only wrapper for an AssemblyInfo object.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Caption}")]
    internal class ReadOnlyAssemblyInfo : IAssemblyInfo, IComparable<IAssemblyInfo>, IEquatable<IAssemblyInfo>
    {
        #region Private Fields

        private readonly ReadOnlySession m_Session;
        private readonly SessionAssemblyInfo m_WrappedObject;

        #endregion Private Fields
        #region Constructor
        /// <summary>
        /// Private object constructor.  Always internal to the library, so we don't need parameter checks.
        /// </summary>
        internal ReadOnlyAssemblyInfo(ReadOnlySession session, SessionAssemblyInfo assemblyInfo)
        {
            m_Session = session;
            m_WrappedObject = assemblyInfo;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Retrieves a reference to the Session that owns this Assembly.
        /// </summary>
        public ISession Session
        {
            get { return m_Session; }
        }

        /// <summary>
        /// The Assembly caption.
        /// </summary>
        public string Caption
        {
            get { return m_WrappedObject.Caption; }
        }

        /// <summary>
        /// The Assembly description
        /// </summary>
        public string Description
        {
            get { return m_WrappedObject.Description; }
        }

        /// <summary>
        /// The GUID of this Assembly.
        /// </summary>
        /// <remarks>This is a created GUID that might not relate to the Assembly itself.</remarks>
        public Guid Id
        {
            get { return m_WrappedObject.Id; }
        }

        /// <summary>
        /// The CultureName, if applicable.
        /// </summary>
        public string CultureName
        {
            get { return m_WrappedObject.CultureName; }
        }

        /// <summary>
        /// The fully qualified (all inclusive) name of the Assembly.  Includes Name, Version, Culture, and PublicKeyToken.
        /// </summary>
        public string FullName
        {
            get { return m_WrappedObject.FullName; }
        }

        /// <summary>
        /// The ImageRuntimeVersion of this Assembly.
        /// </summary>
        public string ImageRuntimeVersion
        {
            get { return m_WrappedObject.ImageRuntimeVersion; }
        }

        /// <summary>
        /// The location on disk to find the Assembly.
        /// </summary>
        public string Location
        {
            get { return m_WrappedObject.Location; }
        }

        /// <summary>
        /// The name of this Assembly.
        /// </summary>
        public string Name
        {
            get { return m_WrappedObject.Caption; }
        }

        /// <summary>
        /// The ProcessorArchitecture this compilation targets.
        /// </summary>
        public ProcessorArchitecture ProcessorArchitecture
        {
            get { return m_WrappedObject.ProcessorArchitecture; }
        }

        /// <summary>
        /// Whether or not this Assembly is in the global Assembly cache.
        /// </summary>
        public bool GlobalAssemblyCache
        {
            get { return m_WrappedObject.GlobalAssemblyCache; }
        }

        /// <summary>
        /// The Version of the compiled Assembly
        /// </summary>
        public string Version
        {
            get { return m_WrappedObject.Version; }
        }

        /// <summary>
        /// The File version of the compiled Assembly.
        /// </summary>
        public string FileVersion
        {
            get { return m_WrappedObject.FileVersion; }
        }

        /// <summary>
        /// When this Assembly was first loaded during the session.
        /// </summary>
        public DateTimeOffset LoadedTimeStamp
        {
            get { return m_WrappedObject.LoadedTimeStamp; }
        }
        #endregion Public Properties

        #region Public Members
        /// <summary>
        /// Explicit CompareTo implementation for IComparable interface - used for sorting
        /// </summary>
        public int CompareTo(IAssemblyInfo other)
        {
            return Name.CompareTo(other.Name);
        }

        /// <summary>
        /// Explicit Equals implementation for IEquatable interface - used for relational operations
        /// </summary>
        public bool Equals(IAssemblyInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return FullName == other.FullName;
        }
        #endregion Public Members
    }
}
