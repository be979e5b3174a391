/*
 * Holds what has been placed on one sheet: the ordered piece list, the running extent of the
 * pieces' true outlines, and a uniform grid used to find pieces near a box. Add updates all three,
 * ResetContent clears them, and RebuildGrid rebuilds only the grid. Usable sizes come from the
 * sheet's millimetre values through CnsGeom.U, less the margin on each side.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    internal sealed class CnsSheetState
    {
        public CnsSheet Sheet;
        public int Index;
        public double GapMm;
        /// <summary>
        /// Cell edge, in the same units as piece coordinates. A piece is listed in every cell its
        /// outline bounds touch.
        /// </summary>
        private const long GridCell = 2000000;
        private readonly long _usableW;
        private readonly long _usableH;
        private Dictionary<(int, int), List<CnsPiece>> _grid;
        public readonly List<CnsPiece> Pieces = new List<CnsPiece>();
        /// <summary>
        /// These sentinels mark an empty sheet, and BoxW, BoxH and Score test for them.
        /// </summary>
        public long MinX = long.MaxValue;
        public long MinY = long.MaxValue;
        public long MaxX = long.MinValue;
        public long MaxY = long.MinValue;
        public CnsSheetState(CnsSheet sheet, int index, double gapMm)
        {
            Sheet = sheet;
            Index = index;
            // A negative gap is clamped to zero.
            GapMm = Math.Max(0, gapMm);
            long m = CnsGeom.U(sheet.MarginMm);
            _usableW = CnsGeom.U(sheet.WidthMm) - 2 * m;
            _usableH = CnsGeom.U(sheet.HeightMm) - 2 * m;
        }
        public long UsableW { get { return _usableW; } }
        public long UsableH { get { return _usableH; } }
        public long OriginX { get { return CnsGeom.U(Sheet.MarginMm); } }
        public long OriginY { get { return CnsGeom.U(Sheet.MarginMm); } }
        public void Add(CnsPiece p)
        {
            Pieces.Add(p);
            // The extent uses the uninflated WorldShape, so the gap band is not counted.
            Rect64 b = CnsGeom.Bounds(p.WorldShape);
            if (b.left < MinX) MinX = b.left;
            if (b.top < MinY) MinY = b.top;
            if (b.right > MaxX) MaxX = b.right;
            if (b.bottom > MaxY) MaxY = b.bottom;
            GridAdd(p);
        }
        /// <summary>
        /// Copies the list by re-adding the same CnsPiece objects, which rebuilds the extent and
        /// grid for the copy.
        /// </summary>
        public CnsSheetState Snapshot()
        {
            CnsSheetState s = new CnsSheetState(Sheet, Index, GapMm);
            for (int i = 0; i < Pieces.Count; i++) s.Add(Pieces[i]);
            return s;
        }
        public double UsedAreaUnits2
        {
            get
            {
                double a = 0;
                // Converts mm² to squared units at 10000 units per mm, so 2.5 mm² becomes
                // 250000000.
                for (int i = 0; i < Pieces.Count; i++) a += Pieces[i].Variant.AreaMm2 * 10000.0 * 10000.0;
                return a;
            }
        }
        public long BoxW { get { return MinX == long.MaxValue ? 0 : MaxX - MinX; } }
        public long BoxH { get { return MinY == long.MaxValue ? 0 : MaxY - MinY; } }
        private void GridAdd(CnsPiece p)
        {
            if (_grid == null) _grid = new Dictionary<(int, int), List<CnsPiece>>();
            Rect64 b = CnsGeom.Bounds(p.WorldShape);
            // Integer division truncates toward zero, so coordinates from -1999999 to 1999999 all
            // fall in cell 0.
            int x0 = (int)(b.left / GridCell), x1 = (int)(b.right / GridCell);
            int y0 = (int)(b.top / GridCell), y1 = (int)(b.bottom / GridCell);
            for (int gx = x0; gx <= x1; gx++)
                for (int gy = y0; gy <= y1; gy++)
                {
                    var k = (gx, gy);
                    List<CnsPiece> l;
                    if (!_grid.TryGetValue(k, out l)) { l = new List<CnsPiece>(); _grid[k] = l; }
                    l.Add(p);
                }
        }
        public void RebuildGrid()
        {
            _grid = null;
            for (int i = 0; i < Pieces.Count; i++) GridAdd(Pieces[i]);
        }
        public void ResetContent()
        {
            Pieces.Clear();
            _grid = null;
            MinX = MinY = long.MaxValue;
            MaxX = MaxY = long.MinValue;
        }
        public List<CnsPiece> Nearby(long left, long top, long right, long bottom)
        {
            List<CnsPiece> result = new List<CnsPiece>();
            // With no grid yet, the live Pieces list itself is returned, not a copy.
            if (_grid == null) return Pieces;
            int x0 = (int)(left / GridCell), x1 = (int)(right / GridCell);
            int y0 = (int)(top / GridCell), y1 = (int)(bottom / GridCell);
            for (int gx = x0; gx <= x1; gx++)
                for (int gy = y0; gy <= y1; gy++)
                {
                    List<CnsPiece> l;
                    if (!_grid.TryGetValue((gx, gy), out l)) continue;
                    // A piece that spans several cells is reported only once. The Contains check
                    // is linear in the size of the result.
                    for (int i = 0; i < l.Count; i++) if (!result.Contains(l[i])) result.Add(l[i]);
                }
            return result;
        }
    }
}
