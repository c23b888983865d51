using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    ///     The view interface for a session archive's product; the highest level of the heirarchy
    ///     that each session is associated with. The product that generated or otherwise instigated
    ///     the session archive data.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    internal class RepositoryProduct : IRepositoryProduct
    {
        /// <summary>
        /// Serializes RefreshData calls only. Readers of Applications enumerate m_ApplicationList
        /// without taking this lock.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Applications returns this very list. Refreshes change it in place, so bound views see
        /// each add and remove through ListChanged.
        /// </summary>
        private readonly BindingList<IRepositoryApplication> m_ApplicationList =
            new BindingList<IRepositoryApplication>();

        /// <summary>
        ///     Internal constructor; an instance of this class is created and destroyed exclusively
        ///     by the manager
        /// </summary>
        internal RepositoryProduct(string name)
        {
            Name = name;
        }

        #region IRepositoryProduct Members

        /// <summary>
        ///     The human-readable name of the product; typically set by the end-user or development staff.
        ///     May not be blank or null.<br />
        ///     The name must be unique within a session archive.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        ///     The list of Applications present for this product in this repository
        /// </summary>
        public IList<IRepositoryApplication> Applications
        {
            get
            {
                //Exposing the internal list directly is a bit of a concern, but allowing enumeration without locking is more important...
                //The potential for trouble is if someone tries to change the collection.
                return m_ApplicationList;
            }
        }

        #endregion

        /// <summary>
        ///     Refreshes each of this repository product's data (by refreshing each application...) from the specified rows.
        /// </summary>
        /// <param name='productRows'>a list of rows that identify one or more sessions for this product.</param>
        internal void RefreshData(List<DataRow> productRows)
        {
            lock (m_Lock)
            {
                // Existing applications keyed by name, ignoring case. Whatever is still here after
                // the rows are walked has no session left and is removed.
                var victimApplications =
                    new Dictionary<string, RepositoryApplication>(m_ApplicationList.Count, StringComparer.OrdinalIgnoreCase);
                foreach (RepositoryApplication application in m_ApplicationList)
                {
                    victimApplications.Add(application.Name, application);
                }

                // Rows are grouped by scanning for name changes, without sorting. So all rows of
                // one application must be adjacent in productRows, for example A, A, B rather than
                // A, B, A.
                string currentApplicationName = null;
                List<DataRow> currentApplicationSessions = null;

                foreach (DataRow dataRow in productRows)
                {
                    // A DBNull application name fails this cast with InvalidCastException and
                    // aborts the refresh.
                    string dataApplicationName = (string)dataRow["Application_Name"];
                    // The current name is null until the first row, so the first row always opens
                    // a group.
                    if (string.IsNullOrEmpty(currentApplicationName))
                    {
                        currentApplicationName = dataApplicationName;
                        currentApplicationSessions = new List<DataRow>();
                    }
                    else if (!dataApplicationName.Equals(currentApplicationName, StringComparison.OrdinalIgnoreCase))
                    {
                        //just crossed application, so we can just finish off the current application and move onto the next one....
                        RefreshApplication(victimApplications, currentApplicationName, currentApplicationSessions);
                        currentApplicationName = dataApplicationName;
                        currentApplicationSessions = new List<DataRow>();
                    }

                    // Every row joins exactly one group: either the one just opened or the one
                    // still running.
                    currentApplicationSessions.Add(dataRow);
                }

                //We still have a current application to complete, so let's go!
                if (currentApplicationSessions != null && currentApplicationSessions.Count > 0)
                {
                    RefreshApplication(victimApplications, currentApplicationName, currentApplicationSessions);
                }

                //anything left over is an orphaned application.
                foreach (RepositoryApplication orphanedApplication in victimApplications.Values)
                {
                    // Only applications not matched by any group remain here. Removing them raises
                    // ListChanged for bound views.
                    m_ApplicationList.Remove(orphanedApplication);
                }
            }
        }

        /// <summary>
        ///     Ensures we have a RepositoryApplication object that matches the current application
        ///     and then refreshes its data based on the list of session rows we have for that application...<br />
        ///     This method will remove the matching application from the victim list to ensure any orphaned applications
        ///     can be properly removed.
        /// </summary>
        /// <param name='victimApplications'>The list of existing RepositoryApplications that may account for the current application (and are so removed from the list)</param>
        /// <param name='currentApplicationName'>The current application we're processing that may need to create a new application object</param>
        /// <param name='applicationRows'>A list of rows that identify one or more sessions for this application.</param>
        private void RefreshApplication(Dictionary<string, RepositoryApplication> victimApplications,
            string currentApplicationName, List<DataRow> applicationRows)
        {
            //create or update application
            RepositoryApplication application;
            // A match is removed from the victim set so the orphan sweep keeps it. Otherwise a new
            // application is appended. Either way it then refreshes its versions from these rows.
            if (!victimApplications.TryGetValue(currentApplicationName, out application))
            {
                application = new RepositoryApplication(this, currentApplicationName);
                m_ApplicationList.Add(application);
            }
            else
            {
                victimApplications.Remove(currentApplicationName);
            }

            //Now set up the details!
            application.RefreshData(applicationRows);
        }
    }
}
