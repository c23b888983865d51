/*
 * Keeps a last-in, first-out history of the owning RowTable's aoc table and aoe status. PushState
 * snapshots both, plus the table's Context, and PopState writes the newest snapshot back and drops
 * it.
 */
using System;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VistaDB.DDA;
using VistaDB;

namespace Storage
{
	internal partial class RowTable : Dictionary<string, Table>, IDisposable, IVistaDBTable, ITableHost
	{
		private class UndoStack : List<UndoStack.UndoEntry>
		{
			private readonly RowTable owner;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal UndoStack(RowTable owner)
			{
				Bootstrapper.bsp();
				this.owner = owner;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void PushState()
			{
				// Records the values as they are now, so the matching PopState returns both to
				// this point.
				base.Add(new UndoEntry(this.owner.aoc, this.owner.aoe));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void PopState()
			{
				// Popping an empty stack leaves aoc and aoe unchanged rather than throwing.
				if (base.Count == 0)
				{
					return;
				}
				this.owner.aoc = base[base.Count - 1].Restore(ref this.owner.aoe);
				base.RemoveAt(base.Count - 1);
			}

			internal partial class UndoEntry
			{
				private Status status;
				private Table table;

				[MethodImpl(MethodImplOptions.NoInlining)]
				internal UndoEntry(Table table, Status status)
				{
					Bootstrapper.bsp();
					this.Assign(table, status);
				}

				[MethodImpl(MethodImplOptions.NoInlining)]
				internal Table Restore(ref Status status)
				{
					// Context is set back from I, so changes made to this Table's Context since
					// the push are undone too.
					table.Context = this.I;
					status = this.status;
					return table;
				}

				[MethodImpl(MethodImplOptions.NoInlining)]
				internal void Assign(Table table, Status status)
				{
					this.status = status;
					this.table = table;
					this.I = table.Context;
				}
			}
		}
	}
}
