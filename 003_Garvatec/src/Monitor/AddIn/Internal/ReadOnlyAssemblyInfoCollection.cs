/*
 * Exposes the assemblies recorded for a session as a fixed, read-only list, each entry wrapped as
 * a ReadOnlyAssemblyInfo that points back to the owning ReadOnlySession. WrapObjects is the only
 * way to build one, since the constructor is private. The mutating members are marked obsolete as
 * errors, so calling them through this type fails at compile time. Their bodies forward to the
 * explicit ReadOnlyCollection members, which reject the change at run time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// Read-only collection of AssemblyInfo objects.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    internal class ReadOnlyAssemblyInfoCollection : ReadOnlyCollection<IAssemblyInfo>, IAssemblyInfoCollection
    {
        #region Constructors

        /// <summary>
        /// Private so that instances come only from WrapObjects, whose list no other code holds.
        /// </summary>
        private ReadOnlyAssemblyInfoCollection(IList<IAssemblyInfo> threads)
            : base(threads)
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Clear()
        {
            ((ICollection<IAssemblyInfo>)this).Clear();
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Add(IAssemblyInfo item)
        {
            ((ICollection<IAssemblyInfo>)this).Add(item);
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Remove(IAssemblyInfo item)
        {
            ((ICollection<IAssemblyInfo>)this).Remove(item);
        }


        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Insert(int index, IAssemblyInfo item)
        {
            ((IList<IAssemblyInfo>)this).Insert(index, item);
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void RemoveAt(int index)
        {
            ((IList<IAssemblyInfo>)this).RemoveAt(index);
        }
        #endregion Methods

        /// <summary>
        /// Wraps the specified Assembly list in a read-only list that is strongly typed as Garvatec.Analyst.AssemblyInfo.
        /// </summary>
        internal static ReadOnlyAssemblyInfoCollection WrapObjects(ReadOnlySession session, SortedDictionary<string, SessionAssemblyInfo> assemblies)
        {
            // Sized to the dictionary count up front, since exactly one wrapper is added per
            // entry.
            List<IAssemblyInfo> threadInfoList = new List<IAssemblyInfo>(assemblies.Count);
            // SortedDictionary yields its values in ascending key order, so the resulting list
            // follows the key order.
            foreach (SessionAssemblyInfo assemblyInfo in assemblies.Values)
            {
                // Each wrapper keeps the session so that IAssemblyInfo.Session can return it.
                threadInfoList.Add(new ReadOnlyAssemblyInfo(session, assemblyInfo));
            }

            // The new list is local to this method, so once wrapped nothing else can change it.
            return new ReadOnlyAssemblyInfoCollection(threadInfoList);
        }
    }
}
