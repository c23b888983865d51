/*
 * Counts hits per name and position. The first hit on a name creates a zeroed int array of the
 * given size, and each hit increments one slot.
 */
using System.Collections;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Tracking
{
	internal class HitTracker : Stack
	{
		private class HitIndex : Hashtable
		{
			private class TableHitCounts : Dictionary<string, TableHitCounts.ColumnHits>
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				internal void RecordHit(string name, int size, int index)
				{
					ColumnHits hits;
					base.TryGetValue(name, out hits);
					// Size only matters on this first hit. Later calls for the same name reuse the
					// existing array, so index must stay below the first size or AddHit throws
					// IndexOutOfRangeException.
					if (hits == null)
					{
						hits = new ColumnHits(size);
						base.Add(name, hits);
					}
					hits.AddHit(index);
				}

				[MethodImpl(MethodImplOptions.NoInlining)]
				public TableHitCounts()
				{
					Bootstrapper.bsp();
				}

				internal class ColumnHits
				{
					private readonly int[] counts;

					[MethodImpl(MethodImplOptions.NoInlining)]
					internal ColumnHits(int size)
					{
						Bootstrapper.bsp();
						this.counts = new int[size];
					}

					[MethodImpl(MethodImplOptions.NoInlining)]
					internal bool HasHit(int index)
					{
						return this.counts[index] != 0;
					}

					[MethodImpl(MethodImplOptions.NoInlining)]
					internal void AddHit(int index)
					{
						this.counts[index]++;
					}
				}
			}
		}
	}
}
