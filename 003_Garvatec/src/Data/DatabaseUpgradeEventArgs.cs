using System;

namespace Garvatec.Data
{
    /// <summary>
    /// The event arguments for upgrade events.
    /// </summary>
    internal class DatabaseUpgradeEventArgs : AsyncTaskResultEventArgs
    {
        /// <summary>
        /// For a single step these are its baseline and destination. For the overall result they
        /// are the starting version and the latest version.
        /// </summary>
        public DatabaseUpgradeEventArgs(Version currentVersion, Version upgradeVersion, AsyncTaskResult result, string message, Exception exception) : base (result, message, exception)
        {
            CurrentVersion = currentVersion;
            UpgradeVersion = upgradeVersion;
        }

        /// <summary>
        /// The overall current version of the database, following this upgrade
        /// </summary>
        /// <remarks>During the upgrade steps, this will reflect the version target by this particular upgrade step.</remarks>
        public Version CurrentVersion { get; private set; }

        /// <summary>
        /// The target version of the entire database upgrade to which this upgrade step checkpoint belongs.
        /// </summary>
        public Version UpgradeVersion { get; private set; }
    }
}
