using System;
using System.Data.SqlClient;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// The class to manage an individual upgrade from v0.8 to v0.9, which only impacts stored procs
    /// </summary>
    internal class IndexDatabaseUpgrade08_09 : DatabaseUpgradeBase
    {
        public IndexDatabaseUpgrade08_09(IndexDatabaseUpgradeManager manager)
            : base(manager, new Version(0, 8), new Version(0, 9))
        { }

        public IndexDatabaseUpgradeManager Manager 
        { 
            // The constructor only takes an IndexDatabaseUpgradeManager, so this cast matches the
            // manager handed to the base class.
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
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade09StoredProcs);
        }

        protected override void OnUpgradeAbort()
        {
            //nothing else to do here
        }

        protected override void OnUpgradeCommit()
        {
            IndexManager indexManager = Manager.IndexManager;
            // Only a commit records 0.9. An abort leaves the stored version at 0.8.
            indexManager.SetVersion(DestinationVersion);
        }
    }
}
