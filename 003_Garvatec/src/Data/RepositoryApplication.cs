using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    ///     The view interface for a session archive's application; the application that generated
    ///     or otherwise instigated the session archive data.
    /// </summary>
    [DebuggerDisplay("{Name} Product: {Product.Name}")]
    internal class RepositoryApplication : IRepositoryApplication
    {
        /// <summary>
        /// Serializes RefreshData calls only. Readers of Versions enumerate m_VersionList without
        /// taking this lock.
        /// </summary>
        private readonly object m_Lock = new object();

        private readonly BindingList<IRepositoryApplicationVersion> m_VersionList =
            new BindingList<IRepositoryApplicationVersion>();

        /// <summary>
        ///     internal constructor
        /// </summary>
        internal RepositoryApplication(RepositoryProduct product, string name)
        {
            Product = product;
            Name = name;
        }

        #region IRepositoryApplication Members

        /// <summary>
        ///     The human-readable name of the application; typically set by the end-user or development staff.
        ///     May not be blank or null.<br />
        ///     The name must be unique within the product, but the name may match a product name.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        ///     The parent product associated with this application
        /// </summary>
        public IRepositoryProduct Product
        {
            get;
            private set;
        }

        /// <summary>
        ///     The list of Versions present for this application in this repository
        /// </summary>
        public IList<IRepositoryApplicationVersion> Versions
        {
            get
            {
                //somewhat dangerous since they can alter the collection but at least they can't remove the lock
                return m_VersionList;
            }
        }

        #endregion

        /// <summary>
        ///     Refreshes each of this repository application's data from the specified rows.
        /// </summary>
        /// <param name='applicationRows'>a list of rows that identify one or more sessions for this application.</param>
        internal void RefreshData(List<DataRow> applicationRows)
        {
            lock (m_Lock)
            {
                // Existing versions keyed by name, ignoring case. Whatever is still here after the
                // rows are walked has no session left and is removed.
                var victimVersions =
                    new Dictionary<string, RepositoryApplicationVersion>(m_VersionList.Count, StringComparer.OrdinalIgnoreCase);
                foreach (RepositoryApplicationVersion applicationVersion in m_VersionList)
                {
                    victimVersions.Add(applicationVersion.Name, applicationVersion);
                }

                var seenVersionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Rows are not grouped here. Each row only contributes its Application_Version,
                // and a DBNull value fails the string cast with InvalidCastException.
                foreach (DataRow dataRow in applicationRows)
                {
                    //create or update versions!
                    string dataVersionName = (string)dataRow["Application_Version"];
                    if (!seenVersionNames.Add(dataVersionName))
                    {
                        continue;
                    }

                    RepositoryApplicationVersion applicationVersion;
                    // A hit is taken out of the victim set so it survives. A miss builds a new
                    // version, whose constructor parses the name as a System.Version.
                    if (!victimVersions.TryGetValue(dataVersionName, out applicationVersion))
                    {
                        applicationVersion = new RepositoryApplicationVersion(this, dataVersionName);
                        m_VersionList.Add(applicationVersion);
                    }
                    else
                    {
                        victimVersions.Remove(dataVersionName);
                    }
                }

                //Anything left over is an orphaned version.
                foreach (RepositoryApplicationVersion orphanedApplicationVersion in victimVersions.Values)
                {
                    // BindingList raises ListChanged for every removal, so bound views drop
                    // orphaned versions one at a time.
                    m_VersionList.Remove(orphanedApplicationVersion);
                }
            }
        }
    }
}
