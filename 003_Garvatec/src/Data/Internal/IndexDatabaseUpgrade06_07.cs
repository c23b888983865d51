using System;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// Handles all manner of upgrade within the same version boundary.
    /// </summary>
    internal class IndexDatabaseUpgrade06_07 : DatabaseUpgradeBase
    {
        /// <summary>
        /// Construct the upgrade from 0.6 to 0.7
        /// </summary>
        /// <param name="manager"></param>
        public IndexDatabaseUpgrade06_07(IndexDatabaseUpgradeManager manager)
            : base(manager, new Version(0, 6), new Version(0, 7))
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
        /// Handles executing the commands to change the schema that are specific to this upgrade.
        /// </summary>
        protected override void OnSchemaUpgrade()
        {
            // Schema script for 0.7. The stored procedure script runs separately in
            // OnStoredProcUpgrade.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade07Schema);
        }

        /// <summary>
        /// Handles any additional work required following the schema upgrades that is specific to this upgrade.
        /// </summary>
        protected override void OnAfterSchemaUpgrade()
        {
        }

        /// <summary>
        /// Handles executing the commands that update the stored procedures for this upgrade.
        /// </summary>
        protected override void OnStoredProcUpgrade()
        {
            // Stored procedure script for 0.7.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade07StoredProcs);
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
            //We've completed everything, so now the database is at full 0.7 level.
            IndexManager indexManager = Manager.IndexManager;

            // The version is written only at commit, so the index reads 0.7 only after this
            // upgrade's steps have run.
            indexManager.SetVersion(DestinationVersion);
        }
    }
}
