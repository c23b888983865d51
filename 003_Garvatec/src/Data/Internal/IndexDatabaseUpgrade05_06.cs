using System;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// Handles upgrading from V0.5 to V0.6
    /// </summary>
    internal class IndexDatabaseUpgrade05_06 : DatabaseUpgradeBase
    {
        /// <summary>
        /// Construct the upgrade from 0.5 to 0.6
        /// </summary>
        /// <param name="manager"></param>
        public IndexDatabaseUpgrade05_06(IndexDatabaseUpgradeManager manager)
            : base(manager, new Version(0, 5), new Version(0, 6))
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
            // Schema script for 0.6. The stored procedure script runs separately in
            // OnStoredProcUpgrade.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade06Schema);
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
            // Stored procedure script for 0.6.
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade06StoredProcs);
        }

        /// <summary>
        /// Placeholder for any actions specific to upgrading or aborting the upgrade.
        /// </summary>
        protected override void OnUpgradeAbort()
        {
        }

        /// <summary>
        /// Update the version number for the index.
        /// </summary>
        protected override void OnUpgradeCommit()
        {
            IndexManager indexManager = Manager.IndexManager;

            // The version is written only at commit, so the index reads 0.6 only after this
            // upgrade's steps have run.
            indexManager.SetVersion(this.DestinationVersion);
        }
    }
}
