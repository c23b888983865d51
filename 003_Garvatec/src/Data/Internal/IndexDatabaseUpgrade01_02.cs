using System;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// The upgrade step from original schema to schema version 2
    /// </summary>
    /// <remarks>This is unique to the index so it lives here.</remarks>
    internal class IndexDatabaseUpgrade01_02 : DatabaseUpgradeBase
    {
        /// <summary>
        /// The versions have two parts, so this step is picked only when the reached version is
        /// exactly (0, 1).
        /// </summary>
        public IndexDatabaseUpgrade01_02(IndexDatabaseUpgradeManager manager) : base (manager, new Version(0, 1), new Version(0, 2))
        {
        }
        /// <summary>
        /// Hides the base Manager. The cast always succeeds because the constructor accepts only
        /// IndexDatabaseUpgradeManager.
        /// </summary>
        public new IndexDatabaseUpgradeManager Manager { get { return ((IndexDatabaseUpgradeManager)(base.Manager)); } }

        protected override void OnStoredProcUpgrade()
        {
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade02StoredProcs);
        }

        /// <summary>
        /// The step restores nothing itself. The manager's overall abort restores the backup.
        /// </summary>
        protected override void OnUpgradeAbort()
        {
            //nothing to do -- the primary transaction is handled elsewhere
        }

        /// <summary>
        /// The version is recorded only after the script has run. If this throws, the step still
        /// reports Success.
        /// </summary>
        protected override void OnUpgradeCommit()
        {
            //this just updates the version flag.
            IndexManager index = Manager.IndexManager;
            index.SetVersion(DestinationVersion);
        }
    }
}
