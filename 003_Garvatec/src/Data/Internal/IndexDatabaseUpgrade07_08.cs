using System;
using System.Data.SqlClient;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// The class to manage an individual upgrade from v0.7 to v0.8, including both the schema and stored procs
    /// </summary>
    internal class IndexDatabaseUpgrade07_08 : DatabaseUpgradeBase
    {
        public IndexDatabaseUpgrade07_08(IndexDatabaseUpgradeManager manager)
            : base(manager, new Version(0, 7), new Version(0, 8))
        { }

        public IndexDatabaseUpgradeManager Manager 
        { 
            get { return (IndexDatabaseUpgradeManager)base.Manager; }
        }

        /// <summary>
        /// The page size is tried before the schema script runs. A failure is only logged, so the
        /// upgrade goes on with the database's existing page size.
        /// </summary>
        protected override void OnSchemaUpgrade()
        {
            //first, lets try to set the page size.
            try { Manager.IndexManager.Database.SetPageSize(4); }
            catch(Exception ex)
            {
                //log an exception and continue.
                Monitor.Log.RecordException(0, ex, null, "Garvatec.Repository", true);
            }

            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade08Schema);
        }

        protected override void OnAfterSchemaUpgrade()
        {
            //nothing to do here
        }

        protected override void OnStoredProcUpgrade()
        {
            //just do it.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade08StoredProcs);
        }

        protected override void OnUpgradeAbort()
        {
            //nothing else to do here
        }

        protected override void OnUpgradeCommit()
        {
            IndexManager indexManager = Manager.IndexManager;
            // The version is written only on commit, never on abort, so an aborted upgrade leaves
            // the stored version at 0.7.
            indexManager.SetVersion(DestinationVersion);
        }
    }
}
