/*
 * Object pools for Vertex, OutPt, OutRec and HorzJoin, built on PooledList. Each Add looks at the
 * slot at _size: it allocates only when that slot is empty and otherwise resets the object left
 * there by an earlier round. A pool that has been cleared therefore hands the same instances back.
 */
using System.Runtime.CompilerServices;

namespace Clipper2Lib
{
    internal class VertexPoolList : PooledList<Vertex>
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vertex Add(Point64 point, VertexFlags flags, Vertex prev)
        {
			TryGrow();
			Vertex item = _items[_size];
            if (item is null)
            {
				item = new Vertex(point, flags, prev);
				_items[_size] = item;
			} else
            {
                item.pt = point;
                item.flags = flags;
                item.prev = prev;
                // next is cleared so no link from the object's earlier use survives.
                item.next = null;
			}
			++_size;
			return item;
		}
	}

    internal class OutPtPoolList : PooledList<OutPt>
    {
		public static bool UseOutPtPool = true;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public OutPt Add(Point64 pt, OutRec outrec)
		{
			TryGrow();
			OutPt item = _items[_size];
			if (item is null)
			{
				item = new OutPt(pt, outrec);
				_items[_size] = item;
			}
			else
			{
				item.pt = pt;
				item.outrec = outrec;
				// Pointing next and prev at itself makes the reused point a one-node circular
				// list.
				item.next = item;
				item.prev = item;
				item.horz = null;
			}
			++_size;
            // The owning record's outPtCount rises for fresh and reused points alike.
            outrec.outPtCount++;
			return item;
		}
	}

    internal class OutRecPoolList : PooledList<OutRec>
    {
		// Marker value to denote this element has been cleared
		private static readonly Path64 tombStone = new Path64();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
		public OutRec Add()
		{
			TryGrow();
			OutRec item = _items[_size];
			if (item is null)
			{
				item = new OutRec();
				_items[_size] = item;
			}
			else
			{
				// bounds and path get new instances instead of keeping old contents, while splits
				// is emptied and its list kept.
				item.idx = 0;
				item.outPtCount = 0;
				item.owner = null;
				item.frontEdge = null;
				item.backEdge = null;
				item.pts = null;
				item.bounds = new Rect64();
				item.path = new Path64();
				item.polypath = null;
				item.isOpen = false;
				item.splits?.Clear();
				item.recursiveSplit = null;
			}
			++_size;
			return item;
		}

		/// <summary>
		/// Clears the pool of any data, but keeps the underlying array for later use.
		/// </summary>
		public override void Clear()
		{
			base.Clear();

            // The walk stops at the first empty slot or already-marked record: Add gives reused
            // records a fresh path, so after slots 0-9 were cleared and a later round used 0-4,
            // slot 5 still holds tombStone and slots 5-9 need no work.
            for (int i = 0; i < _items.Length; ++i)
            {
                OutRec item = _items[i];
                if (item is null || item.path == tombStone)
                    break;

                // Dropping these references lets the paths and points from the last round be
                // collected while the records stay pooled.
                item.path = tombStone;
                item.owner = null;
                item.frontEdge = null;
                item.backEdge = null;
                item.pts = null;
                item.polypath = null;
                item.recursiveSplit = null;
            }
        }
    }
	
	internal class HorzJoinPoolList : PooledList<HorzJoin>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public HorzJoin Add(OutPt ltor, OutPt rtol)
        {
			TryGrow();
			HorzJoin item = _items[_size];
            if (item is null)
            {
				item = new HorzJoin(ltor, rtol);
				_items[_size] = item;
			} else
            {
                item.op1 = ltor;
                item.op2 = rtol;
			}
			++_size;
			return item;
		}
	}
}
