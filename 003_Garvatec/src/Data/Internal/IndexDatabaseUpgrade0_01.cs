using System;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// The first upgrade step from the nothingness of version 0 to schema version 0.1, the first real version with the Index (Metadata) database
    /// </summary>
    /// <remarks>This is unique to the index so it lives here.</remarks>
    internal class IndexDatabaseUpgrade0_01 : DatabaseUpgradeBase
    {
        /// <summary>
        /// The starting step. It is picked only when the reached version is exactly (0, 0), which
        /// is two parts and not (0, 0, 0).
        /// </summary>
        public IndexDatabaseUpgrade0_01(IndexDatabaseUpgradeManager manager) : base (manager, new Version(0, 0), new Version(0, 1))
        {
        }
        /// <summary>
        /// Hides the base Manager. The cast always succeeds because the constructor accepts only
        /// IndexDatabaseUpgradeManager.
        /// </summary>
        public new IndexDatabaseUpgradeManager Manager { get { return ((IndexDatabaseUpgradeManager)(base.Manager)); } }

        protected override void OnStoredProcUpgrade()
        {
            Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade01StoredProcs);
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
