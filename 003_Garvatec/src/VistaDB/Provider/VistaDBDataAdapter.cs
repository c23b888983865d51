/*
 * Adapts the provider's commands to the DbDataAdapter fill and update machinery, keeping one
 * select, insert, update and delete command in four private fields. The typed properties and the
 * explicit IDbDataAdapter properties both read and write those same fields, so a command set
 * through either view is seen by the other. Row events are kept in the component's Events list
 * under two static keys. The overridden Create methods build VistaDB event-argument types, and the
 * On methods pass only those types to the typed handlers before calling the base class.
 */
using System;
using System.Data;
using System.Data.Common;

namespace VistaDB.Provider
{
	/// <summary>
	/// IDbDataAdapter is listed again here so that the explicit implementations below are what
	/// every interface call reaches, not the ones inherited from DbDataAdapter.
	/// </summary>
	internal sealed class VistaDBDataAdapter : DbDataAdapter, ICloneable, IDataAdapter, IDbDataAdapter
	{
		// Events...
		private static readonly object eventKeyRowUpdated = new object();
		private static readonly object eventKeyRowUpdating = new object();

		// Local variables...
		private VistaDBCommand insertCommand;
		private VistaDBCommand deleteCommand;
		private VistaDBCommand selectCommand;
		private VistaDBCommand updateCommand;

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBDataAdapter()
		{
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		private VistaDBDataAdapter(VistaDBDataAdapter adapter) : base(adapter)
		{
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBDataAdapter(VistaDBCommand selectCommand) : this()
		{
			this.SelectCommand = selectCommand;
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBDataAdapter(string selectCommandText, VistaDBConnection conn) : this()
		{
			// The given connection is handed to the new command, and the adapter keeps no
			// reference of its own to it.
			this.SelectCommand = new VistaDBCommand(selectCommandText, conn);
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBDataAdapter(string selectCommandText, string connectionString) : this()
		{
			// The connection created here is reachable only through SelectCommand, so callers who
			// need to open or dispose it must go through that command.
			VistaDBConnection conn = new VistaDBConnection(connectionString);
			this.SelectCommand = new VistaDBCommand(selectCommandText, conn);
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Insert Command property
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBCommand InsertCommand
		{
			get
			{ 
				return this.insertCommand; 
			}
			set
			{ 
				this.insertCommand = value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Delete Command property
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBCommand DeleteCommand
		{
			get
			{ 
				return this.deleteCommand; 
			}
			set
			{ 
				this.deleteCommand = value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Select Command property
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBCommand SelectCommand
		{
			get
			{ 
				return this.selectCommand; 
			}
			set
			{ 
				this.selectCommand = value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Update Command property
		/// </summary>
		//-------------------------------------------------------------------------------------
		public VistaDBCommand UpdateCommand
		{
			get
			{ 
				return this.updateCommand; 
			}
			set
			{ 
				this.updateCommand = value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// The RowUpdated event
		/// </summary>
		//-------------------------------------------------------------------------------------
		public event VistaDBRowUpdatedEventHandler RowUpdated
		{
			add
			{
				// AddHandler combines delegates under the same key, so adding one handler twice
				// makes it run twice.
				this.Events.AddHandler(eventKeyRowUpdated, value);
			}
			remove
			{
				this.Events.RemoveHandler(eventKeyRowUpdated, value);
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// The RowUpdating event
		/// </summary>
		//-------------------------------------------------------------------------------------
		public event VistaDBRowUpdatingEventHandler RowUpdating
		{
			add
			{
				// Reads the current combined handler list, which is null when nobody has
				// subscribed yet.
				VistaDBRowUpdatingEventHandler handler1 = (VistaDBRowUpdatingEventHandler)this.Events[eventKeyRowUpdating];
				// Only a handler whose delegate target is a DbCommandBuilder takes the swap path,
				// and a static handler has a null target and skips it. Once any handler exists,
				// value must not be null here, because Target is read before anything checks
				// value.
				if ((handler1 != null) && (value.Target is DbCommandBuilder))
				{
					// FindBuilder picks a handler out of the existing list, and removing it first
					// means the new builder's handler is added in its place instead of next to it.
					VistaDBRowUpdatingEventHandler handler2 = (VistaDBRowUpdatingEventHandler)VistaDBCommandBuilder.FindBuilder(handler1);
					if (handler2 != null)
					{
						this.Events.RemoveHandler(eventKeyRowUpdating, handler2);
					}
				}

				// Runs on every path, so the new handler is always registered even when no earlier
				// builder handler was found.
				this.Events.AddHandler(eventKeyRowUpdating, value);
			}
			remove
			{
				this.Events.RemoveHandler(eventKeyRowUpdating, value);
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Creates a row updated event from the specified parameters
		/// </summary>
		//-------------------------------------------------------------------------------------
		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			// Building the VistaDB subtype here is what lets OnRowUpdated's type check pass for
			// events raised by this adapter.
			return new VistaDBRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Creates a row updating event from the specified parameters
		/// </summary>
		//-------------------------------------------------------------------------------------
		protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new VistaDBRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// OnRowUpdated event
		/// </summary>
		//-------------------------------------------------------------------------------------
		protected override void OnRowUpdated(RowUpdatedEventArgs value)
		{
			VistaDBRowUpdatedEventHandler handler1 = (VistaDBRowUpdatedEventHandler)this.Events[eventKeyRowUpdated];
			// Args of any other RowUpdatedEventArgs type skip the typed handlers but still reach
			// the base call below.
			if ((handler1 != null) && (value is VistaDBRowUpdatedEventArgs))
			{
				handler1.Invoke(this, (VistaDBRowUpdatedEventArgs)value);
			}

			// Typed handlers run first, so changes they make to the args, such as Status, are
			// already in place when the base method gets them.
			base.OnRowUpdated(value);
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// OnRowUpdating event
		/// </summary>
		//-------------------------------------------------------------------------------------
		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			VistaDBRowUpdatingEventHandler handler1 = (VistaDBRowUpdatingEventHandler)this.Events[eventKeyRowUpdating];
			// Args that are not VistaDBRowUpdatingEventArgs never reach the typed handlers, and
			// CreateRowUpdatingEvent is what ensures they match.
			if ((handler1 != null) && (value is VistaDBRowUpdatingEventArgs))
			{
				handler1.Invoke(this, (VistaDBRowUpdatingEventArgs)value);
			}

			// Handlers, including one a command builder registered, have already run on the args
			// before the base class sees them.
			base.OnRowUpdating(value);
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Select command property for IDbDataAdapter
		/// </summary>
		//-------------------------------------------------------------------------------------
		IDbCommand IDbDataAdapter.SelectCommand
		{
			get
			{ 
				return this.selectCommand; 
			}
			set
			{ 
				// The cast throws InvalidCastException for any other IDbCommand type, while null
				// passes through and clears the command.
				this.selectCommand = (VistaDBCommand)value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Update command property for IDbDataAdapter
		/// </summary>
		//-------------------------------------------------------------------------------------
		IDbCommand IDbDataAdapter.UpdateCommand
		{
			get
			{ 
				return this.updateCommand; 
			}
			set
			{ 
				this.updateCommand = (VistaDBCommand)value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Insert command property for IDbDataAdapter
		/// </summary>
		//-------------------------------------------------------------------------------------
		IDbCommand IDbDataAdapter.InsertCommand
		{
			get
			{ 
				return this.insertCommand; 
			}
			set
			{ 
				this.insertCommand = (VistaDBCommand)value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// Delete command property for IDbDataAdapter
		/// </summary>
		//-------------------------------------------------------------------------------------
		IDbCommand IDbDataAdapter.DeleteCommand
		{
			get
			{ 
				return this.deleteCommand; 
			}
			set
			{ 
				this.deleteCommand = (VistaDBCommand)value; 
			}
		}

		//-------------------------------------------------------------------------------------
		/// <summary>
		/// The Clone method for the data adapter
		/// </summary>
		//-------------------------------------------------------------------------------------
		object ICloneable.Clone()
		{
			// The copy comes from the private constructor, and callers get it only through the
			// ICloneable interface.
			VistaDBDataAdapter vdba = new VistaDBDataAdapter(this);
			return vdba;
		}
	}
}
