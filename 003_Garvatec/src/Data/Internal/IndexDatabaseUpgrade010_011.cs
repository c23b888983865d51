using System;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// Handles all manner of upgrade within the same version boundary.
    /// </summary>
    internal class IndexDatabaseUpgrade010_011 : DatabaseUpgradeBase
    {
        /// <summary>
        /// Construct the upgrade from 0.10 to 0.11
        /// </summary>
        /// <param name="manager"></param>
        public IndexDatabaseUpgrade010_011(IndexDatabaseUpgradeManager manager)
            : base(manager, new Version(0, 10), new Version(0, 11))
        {
        }

        /// <summary>
        /// Hides the base property with the concrete manager type. The cast holds because the
        /// constructor only accepts an IndexDatabaseUpgradeManager.
        /// </summary>
        public new IndexDatabaseUpgradeManager Manager
        {
            get { return (IndexDatabaseUpgradeManager)base.Manager; }
        }

        /// <summary>
        /// No schema changes at all in this upgrade.
        /// </summary>
        protected override void OnSchemaUpgrade()
        {
            
        }

        /// <summary>
        /// No additional work to do after the schema changes.
        /// </summary>
        protected override void OnAfterSchemaUpgrade()
        {
        }

        /// <summary>
        /// Upgrade the stored procedures that are used by the Garvatec monitor.
        /// </summary>
        protected override void OnStoredProcUpgrade()
        {
            // Only the stored procedures change between 0.10 and 0.11.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade011StoredProcs);
        }

        /// <summary>
        /// Aborts the update if something goes wrong.  No action required.
        /// </summary>
        protected override void OnUpgradeAbort()
        {
        }

        /// <summary>
        /// Commits the changes to the database if everything appears to have gone OK.
        /// </summary>
        protected override void OnUpgradeCommit()
        {
            //We've completed everything, so now the database is at full 0.11 level.
            IndexManager indexManager = Manager.IndexManager;

            // The new version is written only here, at commit. The index therefore reads 0.11 only
            // once every earlier step of this upgrade has run.
            indexManager.SetVersion(DestinationVersion);
        }
    }
}
