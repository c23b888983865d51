using System;

namespace Garvatec.Data.Internal
{
	/// <summary>
	/// Provides functionality to change 0.13 to a 0.14 index.
	/// </summary>
	class IndexDatabaseUpgrade013_014 : DatabaseUpgradeBase
	{
		#region Construction

		/// <summary>
		/// Declares this step as 0.13 to 0.14; the second version given here becomes
		/// DestinationVersion, which is written to the index at commit.
		/// </summary>
		public IndexDatabaseUpgrade013_014(IndexDatabaseUpgradeManager manager)
			: base(manager, new Version(0, 13), new Version(0, 14))
		{
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// The database upgrade manager as an IndexDatabaseUpgradeManager
		/// </summary>
		public IndexDatabaseUpgradeManager Manager
		{
			get { return (IndexDatabaseUpgradeManager)base.Manager; }
		}

		#endregion

		#region DatabaseUpgradeBase Overrides

		/// <summary>
		/// Performs schema changes to move to the specified version via the specified Manager.
		/// </summary>
		protected override void OnSchemaUpgrade()
		{
			//00-14 has no schema changes.
		}

		/// <summary>
		/// Neither schema hook does anything here. This step only replaces stored procedures and
		/// functions.
		/// </summary>
		protected override void OnAfterSchemaUpgrade()
		{
			//00-14 has no schema changes.
		}

		/// <summary>
		/// Performs stored proc/view changes to move to the specified version via the specified Manager.
		/// </summary>
		protected override void OnStoredProcUpgrade()
		{
			//Create new stored procedures and functions
			Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade14StoredProcs);
		}

		protected override void OnUpgradeAbort()
		{
			//00-14 has no special steps to take on abort.
		}

		protected override void OnUpgradeCommit()
		{
			//Update our version
			IndexManager manager = Manager.IndexManager;
			// The stored version is written only at commit, so an aborted step never leaves the
			// index marked as 0.14.
			manager.SetVersion(DestinationVersion);
		}

		#endregion
	}
}
