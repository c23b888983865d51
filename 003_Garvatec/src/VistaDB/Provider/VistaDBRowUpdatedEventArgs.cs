/*
 * Row-updated event data whose Command property returns the provider's own command type, so typed
 * handlers need no cast of their own.
 */
using System.Data;
using System.Data.Common;

namespace VistaDB.Provider
{
	internal sealed class VistaDBRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping)
		{
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Command property
		/// </summary>
		//-------------------------------------------------------------------------------------
		public new VistaDBCommand Command
		{
			get
			{
				// A null command passes the cast, but any command that is not a VistaDBCommand
				// throws InvalidCastException here.
				return (VistaDBCommand)base.Command;
			}
		}
	}
}
