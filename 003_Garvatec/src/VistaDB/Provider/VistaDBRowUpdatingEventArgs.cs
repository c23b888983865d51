/*
 * Row-updating event data that accepts only VistaDB commands. The BaseCommand override checks the
 * type on every assignment, and Command gives typed access to the same stored value.
 */
using System.Data;
using System.Data.Common;

namespace VistaDB.Provider
{
	internal sealed class VistaDBRowUpdatingEventArgs : RowUpdatingEventArgs
	{
		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping)
		{
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Base command property
		/// </summary>
		//-------------------------------------------------------------------------------------
		protected override IDbCommand BaseCommand
		{
			get
			{
				return base.BaseCommand;
			}
			set
			{
				// Any assignment that goes through this setter, including one made through the
				// base Command property, throws InvalidCastException for a foreign command type. A
				// null assignment passes.
				base.BaseCommand = (VistaDBCommand)value;
			}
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
				// The assignment check is what makes this cast hold for any command stored through
				// the setters.
				return (VistaDBCommand)base.Command;
			}
			set
			{
				base.Command = value;
			}
		}
	}
}
