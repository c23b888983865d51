/*
 * Adapts the generic upgrade manager to the index database by supplying the index's upgrade steps,
 * running their SQL through the index's database, and mapping the overall start, commit and abort
 * to backup, compact-and-cleanup and restore.
 */
using System;
using System.Collections.Generic;

namespace Garvatec.Data.Internal
{
    internal partial class IndexDatabaseUpgradeManager:DatabaseUpgradeManagerBase
    {
        /// <summary>
        /// Separate from the base class's private field of the same name.
        /// </summary>
        private readonly Version m_LatestVersion = new Version(0, 14);

        internal IndexDatabaseUpgradeManager(IndexManager index)
        {
            IndexManager = index;
        }

        public IndexManager IndexManager { get; private set; }

        public void ExecuteSQL(string sqlScript)
        {
            IndexDatabase virtualDatabase = IndexManager.Database;

            virtualDatabase.ExecuteSQL(sqlScript);
        }

        #region Overrides of DatabaseUpgradeManagerBase

        /// <summary>
        /// Create all of the upgrade modules for the platform.  The array should include all possible upgrade steps - the upgrade process to select those relevant.
        /// </summary>
        /// <returns></returns>
        protected override DatabaseUpgradeBase[] OnUpgradeModulesCreate()
        {
            // List order does not decide the run order, since the base plan matches each step by
            // its baseline version.
            return new List<DatabaseUpgradeBase>
            {
                new IndexDatabaseUpgrade0_01(this), 
                new IndexDatabaseUpgrade01_02(this), 
                new IndexDatabaseUpgrade02_03(this),
                new IndexDatabaseUpgrade03_04(this),
                new IndexDatabaseUpgrade04_05(this),
                new IndexDatabaseUpgrade05_06(this),
                new IndexDatabaseUpgrade06_07(this),
                new IndexDatabaseUpgrade07_08(this),
                new IndexDatabaseUpgrade08_09(this),
                new IndexDatabaseUpgrade09_010(this),
                new IndexDatabaseUpgrade010_011(this),
                new IndexDatabaseUpgrade011_012(this),
                new IndexDatabaseUpgrade012_013(this),
                new IndexDatabaseUpgrade013_014(this)
            }.ToArray();
        }

        protected override void OnUpgradeStart()
        {
            // The base Upgrade calls this once, before any step runs.
            IndexManager.BackupDatabase();
        }

        protected override void OnUpgradeCommit()
        {
            // Runs only when no step reported an error; the base logs any exception here and still
            // returns success.
            IndexManager.CompactDatabase();
            IndexManager.CleanupDatabaseBackup();
        }

        protected override void OnUpgradeAbort()
        {
            // The steps' own abort handlers do nothing, so restoring the backup taken at start is
            // the only rollback.
            IndexManager.RestoreDatabase();
        }

        #endregion
    }
}
