using System;
using System.Diagnostics;
using System.Globalization;

namespace Garvatec.Data
{
    /// <summary>
    /// Required metadata for a version upgrade.  Inherit this class to implement a custom schema upgrade.
    /// </summary>
    internal abstract class DatabaseUpgradeBase
    {
        /// <summary>
        /// BaselineVersion is matched to the plan's reached version with ==. A Version built from
        /// two parts, such as (0, 2), is not equal to the three-part (0, 2, 0). A step whose
        /// baseline is never matched exactly is never run.
        /// </summary>
        protected DatabaseUpgradeBase(DatabaseUpgradeManagerBase manager, Version baselineVersion, Version destinationVersion)
        {
            Manager = manager;

            BaselineVersion = baselineVersion;
            DestinationVersion = destinationVersion;
        }

        /// <summary>
        /// The manager for this database.
        /// </summary>
        public DatabaseUpgradeManagerBase Manager { get; private set; }

        /// <summary>
        /// The version required before the upgrade can proceed
        /// </summary>
        public Version BaselineVersion { get; private set; }

        /// <summary>
        /// The version produced by the upgrade.
        /// </summary>
        public Version DestinationVersion { get; private set; }

        /// <summary>
        /// Runs five phases in a fixed order. An exception in any of the first four phases is
        /// caught here: the result becomes Error and OnUpgradeAbort is called. Exceptions are
        /// reported through the returned args and do not propagate. CurrentVersion in the result is
        /// this step's baseline.
        /// </summary>
        public DatabaseUpgradeEventArgs Upgrade(ProgressMonitorStack progressMonitors)
        {
            // Holds the phase most recently started, so the error text names the phase that
            // failed.
            string description = null;

            string upgradeDetails = null;
            Exception upgradeException = null;
            AsyncTaskResult upgradeResult;

            try
            {
                // The monitor has five units. The phases report 0 to 4, and 5 is reported once the
                // commit has been attempted.
                using (ProgressMonitor monitor = progressMonitors.NewMonitor(this, progressMonitors.StatusMessage, 5))
                {
                    description = "Preparing to upgrade schema";
                    Trace.WriteLine(description);
                    monitor.Update(description, 0, 5);
                    OnBeforeSchemaUpgrade();

                    description = "Upgrading database schema";
                    Trace.WriteLine(description);
                    monitor.Update(description, 1, 5);
                    OnSchemaUpgrade();

                    description = "Reviewing database data";
                    Trace.WriteLine(description);
                    monitor.Update(description, 2, 5);
                    OnAfterSchemaUpgrade();

                    description = "Upgrading database code";
                    Trace.WriteLine(description);
                    monitor.Update(description, 3, 5);
                    OnStoredProcUpgrade();

                    // Success is set before the commit, so a commit that throws still yields
                    // Success, with the exception attached.
                    upgradeResult = AsyncTaskResult.Success;

                    //Now we commit the upgrade.  If we fail at this point, the exception is recorded and the upgrade continues.
                    try
                    {
                        description = "Committing database update";
                        Trace.WriteLine(description);
                        monitor.Update(description, 4, 5);
                        OnUpgradeCommit();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error committing database upgrade\r\nWhile attempting to commit the database upgrade from {0} to {1} an exception was thrown.  The upgrade process will continue.  Exception: {2}", BaselineVersion, DestinationVersion, ex);
                        // The result stays Success, and the manager checks only Result, so the
                        // next step still runs.
                        upgradeException = ex; //still save the exception so we can report it later.
                    }

                    description = "Upgrade committed";
                    monitor.Update(description, 5, 5);
                }
            }
            catch (Exception ex)
            {
                upgradeResult = AsyncTaskResult.Error;
                // For example: "While Upgrading database schema from version 0.1 to 0.2 an error
                // occurred."
                upgradeDetails = String.Format(CultureInfo.CurrentCulture, "While {0} from version {1} to {2} an error occurred.", description, BaselineVersion, DestinationVersion);
                upgradeException = ex;

                //attempt to abort the upgrade
                try
                {
                    description = "aborting database update";
                    // A failure while aborting is only logged. The Error result is still returned.
                    OnUpgradeAbort();
                }
                catch (Exception abortException)
                {
                    Trace.TraceError("Error aborting database upgrade\r\nWhile attempting to abort the database upgrade from {0} to {1} an exception was thrown.  The upgrade process will abort.  Exception: {2}", BaselineVersion, DestinationVersion, abortException);
                }
            }

            return new DatabaseUpgradeEventArgs(BaselineVersion, DestinationVersion, upgradeResult, upgradeDetails, upgradeException);
        }

        /// <summary>
        /// Operations to prepare for the upgrade - presumably after taking a backup.
        /// </summary>
        /// <remarks>This should be overridden to wrap the base call to provide a pre-upgrade setup.  This method is called within the scope of a transaction, after the backup.</remarks>
        protected virtual void OnBeforeSchemaUpgrade()
        {
        }

        /// <summary>
        /// Handle updating the schema of the database.
        /// </summary>
        /// <remarks>This should be overridden to wrap the base call to handle making the schema changes.  This method is called within the scope of a transaction, after the upgrade has been prepared.</remarks>
        protected virtual void OnSchemaUpgrade()
        {
        }

        /// <summary>
        /// Operations to clean-up the database after the schema updates.  This will often include filling-in data for newly created columns and moving data between columns.
        /// </summary>
        /// <remarks>This should be overridden to wrap the base call to handle database cleanup after the schema upgrade but before new stored procedures are applied.  This method is called within the scope of a transaction.</remarks>
        protected virtual void OnAfterSchemaUpgrade()
        {
        }

        /// <summary>
        /// Handle updating the stored procedures used for database access.
        /// </summary>
        /// <remarks>This should be overridden to wrap the base call to handle loading stored procedures.  This method is called within the scope of a transaction, after the schema upgrade cleanup.</remarks>
        protected virtual void OnStoredProcUpgrade()
        {
        }

        /// <summary>
        /// Finalize the upgrade in such a way that it cannot be aborted
        /// </summary>
        /// <remarks>This should be overridden to wrap the base call to handle any permanent operations, such as deleting old tables.  This method is called within the scope of a transaction, after the schema upgrade, and aborting the overall upgrade is no longer possible at this point.</remarks>
        protected virtual void OnUpgradeCommit()
        {
        }

        /// <summary>
        /// Handle aborting an upgrade following an error.
        /// </summary>
        /// <remarks>This should be overridden to wrap the base call to abort the upgrade.  Normally a usable abort might just call the user backup, but it could construct an overall transaction around the schema upgrade to automatically abort by rollback.</remarks>
        protected virtual void OnUpgradeAbort()
        {
        }
    }
}
