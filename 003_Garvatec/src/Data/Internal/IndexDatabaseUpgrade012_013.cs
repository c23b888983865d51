using System;

namespace Garvatec.Data.Internal
{
	/// <summary>
	/// Provides functionality to change 0.12 to a 0.13 index.
	/// </summary>
	class IndexDatabaseUpgrade012_013 : DatabaseUpgradeBase
	{
		#region Construction

		/// <summary>
		/// Declares this step as 0.12 to 0.13. Unlike its neighbours it changes the schema and adds
		/// no stored procedures.
		/// </summary>
		public IndexDatabaseUpgrade012_013(IndexDatabaseUpgradeManager manager)
			: base(manager, new Version(0, 12), new Version(0, 13))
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
			//Upgrade the schema
			Manager.ExecuteSQL(IndexDatabaseUpgradeSQL.Upgrade13Schema);
		}

		/// <summary>
		/// Nothing needs to run between the schema change and the stored procedure phase for this
		/// version.
		/// </summary>
		protected override void OnAfterSchemaUpgrade()
		{
		}

		/// <summary>
		/// Performs stored proc/view changes to move to the specified version via the specified Manager.
		/// </summary>
		protected override void OnStoredProcUpgrade()
		{
			//None needed for 13
		}

		protected override void OnUpgradeAbort()
		{
			//00-13 has no special steps to take on abort.
		}

		protected override void OnUpgradeCommit()
		{
			//Update our version
			IndexManager manager = Manager.IndexManager;
			// The stored version is written only at commit, so an aborted step leaves the index
			// still reporting 0.12.
			manager.SetVersion(DestinationVersion);
		}

		#endregion
	}
}
