using System;
using System.Data.SqlClient;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// The class to manage an individual upgrade from v0.9 to v0.10, which only impacts stored procs
    /// </summary>
    internal class IndexDatabaseUpgrade09_010 : DatabaseUpgradeBase
    {
        /// <summary>
        /// Version compares each part as a number, so 0.10 is later than 0.9 (10 &gt; 9). Read as a
        /// decimal or a string, 0.10 would sort first.
        /// </summary>
        public IndexDatabaseUpgrade09_010(IndexDatabaseUpgradeManager manager)
            : base(manager, new Version(0, 9), new Version(0, 10))
        { }

        public IndexDatabaseUpgradeManager Manager 
        { 
            get { return (IndexDatabaseUpgradeManager)base.Manager; }
        }

        protected override void OnSchemaUpgrade()
        {
            //nothing to do here
        }

        protected override void OnAfterSchemaUpgrade()
        {
            //nothing to do here
        }

        protected override void OnStoredProcUpgrade()
        {
            //just do it.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade010StoredProcs);
        }

        protected override void OnUpgradeAbort()
        {
            //nothing else to do here
        }

        protected override void OnUpgradeCommit()
        {
            IndexManager indexManager = Manager.IndexManager;
            // Only a commit records 0.10. An abort leaves the stored version at 0.9.
            indexManager.SetVersion(DestinationVersion);
        }
    }
}
