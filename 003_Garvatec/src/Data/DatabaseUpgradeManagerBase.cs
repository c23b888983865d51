using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Garvatec.Data
{
    /// <summary>
    /// Manages the overall platform upgrade process.
    /// </summary>
    internal abstract class DatabaseUpgradeManagerBase
    {
        /// <summary>
        /// Filled by EnsureInitialized and read again on next access after an Upgrade that ran
        /// its steps.
        /// </summary>
        private bool m_Initialized;
        private bool m_UpgradeAvailable;
        private Version m_CurrentVersion;
        private Version m_LatestVersion;

        /// <summary>
        /// Replaced by a new plan on every call to Upgrade.
        /// </summary>
        private List<DatabaseUpgradeBase> m_UpgradeSteps;

        #region Event helpers

        /// <summary>
        /// Occurs when status is available regarding an upgrade.
        /// </summary>
        public event DatabaseUpgradeEventHandler UpgradeProgress;

        #endregion

        #region Abstract Interface

        /// <summary>
        /// Perform the platform-specific initialization.
        /// </summary>
        protected abstract void OnInitialize(out Version currentVersion, out Version latestVersion);

        /// <summary>
        /// Create all of the upgrade modules for the platform.  The array should include all possible upgrade steps - the upgrade process to select those relevant.
        /// </summary>
        /// <returns></returns>
        protected abstract DatabaseUpgradeBase[] OnUpgradeModulesCreate();

        /// <summary>
        /// Perform the platform-specific initialization for starting an overall upgrade.
        /// </summary>
        protected abstract void OnUpgradeStart();

        /// <summary>
        /// Perform the platform-specific commit of an overall upgrade.
        /// </summary>
        /// <remarks>The overall commit is when we're confident that we've successfully moved all previous data and are now cleaning it up.  It is no longer possible to abort the overall update at this point.</remarks>
        protected abstract void OnUpgradeCommit();

        /// <summary>
        /// Perform the platform-specific to abort an overall update.
        /// </summary>
        protected abstract void OnUpgradeAbort();

        #endregion

        /// <summary>
        /// True if an upgrade is available on this database.
        /// </summary>
        public bool UpgradeAvailable
        {
            get
            {
                EnsureInitialized();

                return m_UpgradeAvailable;
            }
        }

        /// <summary>
        /// The current version of the database
        /// </summary>
        public Version CurrentVersion
        {
            get
            {
                EnsureInitialized();

                return m_CurrentVersion;
            }
        }

        /// <summary>
        /// The latest version available
        /// </summary>
        public Version LatestVersion
        {
            get
            {
                EnsureInitialized();

                return m_LatestVersion;
            }
        }

        /// <summary>
        /// Upgrade the current database from the current version to the latest version.
        /// </summary>
        public DatabaseUpgradeEventArgs Upgrade(ProgressMonitorStack progressMonitors)
        {
            // Created with a total of zero. The real totals are supplied through the later Update
            // calls.
            using (ProgressMonitor monitor = progressMonitors.NewMonitor(this, "Upgrading Database...", 0))
            {
                EnsureInitialized();

                DatabaseUpgradeEventArgs result = null;

                // A database newer than the latest version also returns Success. No steps run and
                // UpgradeProgress is not raised.
                if (m_CurrentVersion >= m_LatestVersion)
                {
                    string message = m_CurrentVersion > m_LatestVersion ? "Database is a later version than supported for upgrade" : "Database has already been upgraded to the latest version";
                    monitor.Update(message, 1, 1);
                    return new DatabaseUpgradeEventArgs(m_CurrentVersion, m_LatestVersion, AsyncTaskResult.Success, message, null);
                }
                Version baselineVersion = CurrentVersion;
                // Always start the monitor with the basic message.
                monitor.Update("Determining upgrade steps...");

                // Calculate the upgrade plan
                m_UpgradeSteps = CalculateExecutionPlan();

                // An empty plan returns Error before OnUpgradeStart, so no backup is taken and
                // nothing needs restoring.
                if ((m_UpgradeSteps == null) || (m_UpgradeSteps.Count == 0))
                {
                    Trace.TraceError("Unable to calculate the upgrade steps from version {0} to {1}", m_CurrentVersion, m_LatestVersion);
                    string message = "No valid upgrade path could be determined";
                    monitor.Update(message, 1, 1);
                    result = new DatabaseUpgradeEventArgs(baselineVersion, m_LatestVersion, AsyncTaskResult.Error, message, null);
                    OnUpgradeProgress(this, result);
                    return result;
                }

                int stepCounter = 1;
                // Steps plus three slots: the backup, the final commit or rollback, and the end.
                // With five steps the total is 8: backup at 1, steps at 2 to 6, finish or rollback
                // at 7.
                int totalSteps = m_UpgradeSteps.Count + 3;
                monitor.Update("Backing up database...", stepCounter, totalSteps);
                Trace.TraceInformation("Starting Overall Database Upgrade\r\nStarting the full database upgrade from original version {0} to version {1}.  The upgrade execution plan has {2} individual steps.", m_CurrentVersion, m_LatestVersion, m_UpgradeSteps.Count);
                // This call has no try. If the backup throws, the exception leaves Upgrade, and
                // neither abort nor commit runs.
                OnUpgradeStart();
                stepCounter++; //after the backup
                foreach (var upgradeStep in m_UpgradeSteps)
                {
                    string message = String.Format(CultureInfo.CurrentUICulture, "Upgrading from version {0} to {1}...", upgradeStep.BaselineVersion, upgradeStep.DestinationVersion);
                    monitor.Update(message, stepCounter, totalSteps);

                    ++stepCounter;
                    Trace.TraceInformation("Performing Database Upgrade Step\r\nPerforming upgrade from version {0} to {1}.", upgradeStep.BaselineVersion, upgradeStep.DestinationVersion);
                    // Step failures arrive only as Result == Error. Exceptions thrown inside a
                    // step are caught by the step itself.
                    DatabaseUpgradeEventArgs eventArgs = upgradeStep.Upgrade(progressMonitors);
                    if (eventArgs.Result == AsyncTaskResult.Error)
                    {
                        //stop the upgrade right now and return the bad result.
                        result = eventArgs;
                        // The remaining steps are skipped. The failing step's args, which carry
                        // its baseline, become the overall result.
                        break;
                    }

                    //Otherwise pass along the event so anyone interested is alerted
                    OnUpgradeProgress(this, eventArgs);
                }

                // result is non-null at this point only when a step failed.
                if (result != null && result.Result == AsyncTaskResult.Error)
                {
                    //We had a problem going through the upgrade step.  
                    //We're going to abort

                    //attempt the platform-specific abort
                    try
                    {
                        monitor.Update("Rolling back database upgrade...", totalSteps - 1, totalSteps);
                        Trace.TraceWarning("Aborting Overall Database Upgrade\r\nStarting the database upgrade abort sequence.");
                        OnUpgradeProgress(this, result);
                        // Restores the whole database, undoing steps that already finished and
                        // recorded their versions. Exceptions are logged and swallowed.
                        OnUpgradeAbort();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Error Aborting Overall Database Upgrade\r\nWhile attempting to abort the database upgrade from {0} to {1} an exception was thrown.  The upgrade process will abort.  Exception: {2}", baselineVersion, LatestVersion, ex);
                    }
                }

                if (result == null)
                {
                    // Reported as Success even when the plan stopped short of the latest version
                    // because no further step existed.
                    result = new DatabaseUpgradeEventArgs(baselineVersion, m_LatestVersion, AsyncTaskResult.Success, "Database upgraded successfully.", null);
                    OnUpgradeProgress(this, result);
                }

                // The overall commit runs only when no step failed. If it throws, the result is
                // left as it is.
                if (result.Result != AsyncTaskResult.Error)
                {
                    //commit the overall upgrade as a whole
                    try
                    {
                        monitor.Update("Finishing database upgrade...", totalSteps - 1, totalSteps);
                        Trace.TraceInformation("Committing Overall Database Upgrade\r\nThe database upgrade completed all steps without an error, committing overall upgrade from {0} to {1}.", baselineVersion, LatestVersion);
                        OnUpgradeCommit();
                        Trace.TraceInformation("Overall Databse Upgrade Committed");
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Error Committing Overall Database Upgrade\r\nWhile attempting to commit the database upgrade from {0} to {1} an exception was thrown.  The upgrade process will still be considered committed.  Exception: {2}", baselineVersion, LatestVersion, ex);
                    }
                }

                m_Initialized = false;
                return result;
            }
        }

        /// <summary>
        /// Invoked when the overall database upgrade raises an event from one of its steps.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnUpgradeProgress(object sender, DatabaseUpgradeEventArgs e)
        {
            // Copying to a local first keeps the null check and the call on the same delegate if a
            // handler unsubscribes in between.
            DatabaseUpgradeEventHandler upgradeHandler = UpgradeProgress; //grab a snapshot copy of the handler

            if (upgradeHandler != null)
                upgradeHandler(sender, e);
        }

        /// <summary>
        /// Calculate the path of discreet steps to upgrade to the target version, or the highest reachable version if the target version isn't found.
        /// </summary>
        /// <remarks>From each version the step reaching the highest destination version is chosen.  If the target version is unreachable (because the step immediately prior isn't defined), then the path to the highest version before the target will be used.</remarks>
        /// <returns></returns>
        private List<DatabaseUpgradeBase> CalculateExecutionPlan()
        {
            // Greedy walk from the current version: at each version, take the step with the
            // highest destination whose baseline equals that version exactly. From 0.2 with latest
            // 0.5 the plan is 0.2→0.3, 0.3→0.4, 0.4→0.5.
            List<DatabaseUpgradeBase> executionPlan = new List<DatabaseUpgradeBase>();

            //Create all the modules
            DatabaseUpgradeBase[] upgradeModules = OnUpgradeModulesCreate();

            bool isActive = true;
            Version currentVersion = m_CurrentVersion;
            // The loop ends only if every chosen step moves forward. A step whose destination
            // equals its baseline would be chosen again forever.
            while (isActive)
            {
                //Find all modules that match the current version as their baseline
                DatabaseUpgradeBase maxVersionStep = null;
                foreach (DatabaseUpgradeBase upgradeStep in upgradeModules)
                {
                    if (upgradeStep.BaselineVersion == currentVersion)
                    {
                        // When two steps have the same destination, the first one in the array is
                        // kept.
                        if ((maxVersionStep == null) || (maxVersionStep.DestinationVersion < upgradeStep.DestinationVersion))
                        {
                            maxVersionStep = upgradeStep;
                        }
                    }
                }
                if (maxVersionStep == null)
                {
                    //we're done, there are no more steps after the current version
                    isActive = false;
                    continue;
                }

                executionPlan.Add(maxVersionStep);
                currentVersion = maxVersionStep.DestinationVersion;
                // Reaching or passing the latest version stops the walk, so a step that overshoots
                // is accepted.
                if (maxVersionStep.DestinationVersion >= m_LatestVersion)
                {
                    //we're done, we've reached the desired version
                    isActive = false;
                }
            }

            if (executionPlan.Count == 0)
            {
                Trace.TraceWarning("Unable to Calculate Upgrade Execution Plan\r\nStarting from version {0} no steps could be found to upgrade to the target version {1}", m_CurrentVersion, m_LatestVersion);
            }
            else if (executionPlan[executionPlan.Count - 1].DestinationVersion < m_LatestVersion)
            {
                Trace.TraceWarning("Unable to Calculate Upgrade Execution Plan\r\nStarting from version {0} it wasn't possible to upgrade to the target version {1}.  The closest version we could reach is {2}.", m_CurrentVersion, m_LatestVersion, executionPlan[executionPlan.Count - 1].DestinationVersion);
            }

            return executionPlan;
        }

        /// <summary>
        /// Runs OnInitialize once. If it throws or yields a null version, m_Initialized stays false
        /// and the next access tries again.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!m_Initialized)
            {
                Version currentVersion;
                Version latestVersion;
                try
                {
                    OnInitialize(out currentVersion, out latestVersion);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation("Unable to Initialize Database Upgrade Manager\r\nThe database upgrade manager failed to initialize because of an exception: {0}", ex);
                    throw;
                }

                if (currentVersion == null)
                {
                    throw new GarvatecException("No current version could be determined for the database.");
                }
                if (latestVersion == null)
                {
                    throw new GarvatecException("No latest version could be determined for the database.");
                }

                m_CurrentVersion = currentVersion;
                m_LatestVersion = latestVersion;
                // False both when the versions are equal and when the database is newer.
                m_UpgradeAvailable = m_LatestVersion > m_CurrentVersion;

                m_Initialized = true;
            }
        }
    }
}
