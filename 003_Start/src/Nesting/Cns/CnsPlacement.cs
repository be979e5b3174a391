/*
 * Decides where a part variant goes on a sheet and later packs placed parts tighter. TryPlace
 * gathers candidate reference points from Candidates: the sheet corners, the vertices of the
 * region AllowedMap leaves free once no-fit polygons of recent pieces are subtracted, and contact
 * points around recent pieces. It drops points outside the usable area, ranks the rest by
 * penetration and then Score, and returns the first one that FitsExact confirms. Compact
 * afterwards slides each placed piece toward y = 0 and x = 0 in shrinking steps. The three static
 * flags are shared by every call and change how candidates are made and ranked.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Start.Nesting.Cns
{
    internal static class CnsPlacement
    {
        /// <summary>
        /// Cap on the points Candidates returns. Collection itself runs on to about 2000 points
        /// before the trim brings the list back down to this.
        /// </summary>
        public const int MaxCandidates = 500;

        /// <summary>
        /// When set, Score ranks by the grown bounding box whatever the origin, penetration is not
        /// computed, and the trim in Candidates never prefers high y.
        /// </summary>
        internal static bool BboxPriority = false;
        /// <summary>
        /// Ranks candidates by overlap area with neighbours before Score. It has no effect while
        /// BboxPriority is set.
        /// </summary>
        internal static bool UsePenetration = false;
        /// <summary>
        /// When set, no-fit polygons are requested with zero gap, so candidate points touch their
        /// neighbours instead of sitting a gap away.
        /// </summary>
        internal static bool TightCandidates = false;

        /// <summary>
        /// Returns null when the variant's bounds exceed the usable size or no candidate passes
        /// FitsExact. Otherwise it returns the placed piece, with score set to that candidate's
        /// penetration (0 unless UsePenetration is on), not its Score value.
        /// </summary>
        public static CnsPiece TryPlace(CnsSheetState sheet, CnsVariant v,
            CnsNfpCache cache, CnsOrigin origin, CnsObjective objective,
            bool allowFlip, out double score)
        {
            score = double.MaxValue;
            if (v.BoundsW > sheet.UsableW || v.BoundsH > sheet.UsableH) return null;
            // Top origins want the highest-y points kept if the candidate list has to be trimmed.
            List<(long x, long y)> cands = Candidates(sheet, v, cache,
                !BboxPriority && (origin == CnsOrigin.TopLeft || origin == CnsOrigin.TopRight));
            var scored = new List<(long x, long y, double pen, double s)>(cands.Count);
            for (int i = 0; i < cands.Count; i++)
            {
                long x = cands[i].x, y = cands[i].y;
                if (!InsideSheet(sheet, v, x, y)) continue;
                double pen = (UsePenetration && !BboxPriority) ? Penetration(sheet, v, x, y) : 0;
                scored.Add((x, y, pen, Score(sheet, v, x, y, origin, objective)));
            }
            if (scored.Count == 0) return null;
            // Ascending order puts least overlap first, then lowest Score, then lowest y and x, so
            // ties break the same way on every run.
            scored.Sort((a, b) =>
            {
                if (a.pen != b.pen) return a.pen.CompareTo(b.pen);
                if (a.s != b.s) return a.s.CompareTo(b.s);
                if (a.y != b.y) return a.y.CompareTo(b.y);
                return a.x.CompareTo(b.x);
            });
            for (int i = 0; i < scored.Count; i++)
            {
                // Scoring a point is cheap, but FitsExact runs polygon overlap tests, so points
                // are checked only in ranked order until the first one fits.
                if (FitsExact(sheet, v, scored[i].x, scored[i].y))
                {
                    score = scored[i].pen;
                    return MakePiece(sheet, v, scored[i].x, scored[i].y);
                }
            }
            return null;
        }

        /// <summary>
        /// Sums the intersection area of the variant's uninflated outline at (x, y) with each
        /// nearby piece's inflated outline, so intruding into a neighbour's gap band counts as
        /// penetration. Pairs whose bounding boxes miss each other are skipped before the polygon
        /// intersection.
        /// </summary>
        private static double Penetration(CnsSheetState sheet, CnsVariant v, long x, long y)
        {
            if (sheet.Pieces.Count == 0) return 0;
            Paths64 cand = CnsGeom.Translate(v.Local, x, y);
            Rect64 cb = CnsGeom.Bounds(cand);
            var near = sheet.Nearby(cb.left, cb.top, cb.right, cb.bottom);
            double pen = 0;
            for (int i = 0; i < near.Count; i++)
            {
                Paths64 o = near[i].World;
                Rect64 ob = CnsGeom.Bounds(o);
                if (cb.right <= ob.left || ob.right <= cb.left) continue;
                if (cb.bottom <= ob.top || ob.bottom <= cb.top) continue;
                pen += CnsGeom.IntersectAreaMm2(cand, o);
            }
            return pen;
        }
        /// <summary>
        /// World holds the inflated outline used for overlap tests, and WorldShape holds the true
        /// outline used for the sheet's extent and grid.
        /// </summary>
        public static CnsPiece MakePiece(CnsSheetState sheet, CnsVariant v, long x, long y)
        {
            return new CnsPiece { Variant = v, X = x, Y = y,
                World = CnsGeom.Translate(v.Inflated, x, y),
                WorldShape = CnsGeom.Translate(v.Local, x, y),
                SheetId = sheet.Index
            };
        }

        private static bool InsideSheet(CnsSheetState sheet, CnsVariant v, long x, long y)
        {
            return x >= 0 && y >= 0 && x + v.BoundsW <= sheet.UsableW && y + v.BoundsH <= sheet.UsableH;
        }

        /// <summary>
        /// True when the inflated outline at (x, y) overlaps no nearby piece's inflated outline.
        /// The box test uses &lt;=, so boxes that only share an edge are skipped without calling
        /// Overlaps.
        /// </summary>
        public static bool FitsExact(CnsSheetState sheet, CnsVariant v, long x, long y)
        {
            Paths64 wg = CnsGeom.Translate(v.Inflated, x, y);
            Rect64 b = CnsGeom.Bounds(wg);
            var near = sheet.Nearby(b.left, b.top, b.right, b.bottom);
            for (int i = 0; i < near.Count; i++)
            {
                Paths64 o = near[i].World;
                Rect64 ob = CnsGeom.Bounds(o);
                if (b.right <= ob.left || ob.right <= b.left) continue;
                if (b.bottom <= ob.top || ob.bottom <= b.top) continue;
                if (CnsGeom.Overlaps(wg, o)) return false;
            }
            return true;
        }

        /// <summary>Candidate points: the 4 sheet corners, a few points sampled from each
        /// complement boundary, plus contact points toward recently-placed pieces. ≤ 500.</summary>
        public static List<(long x, long y)> Candidates(CnsSheetState sheet, CnsVariant v, CnsNfpCache cache, bool preferHighY)
        {
            var list = new List<(long, long)>(MaxCandidates);
            var set = new HashSet<long>();
            // Every point passes through here. It must keep the variant inside the usable area and
            // fall in a 0.01 mm cell that has not been used yet.
            Action<long, long> add = delegate (long x, long y)
            {
                if (x < 0 || y < 0 || x + v.BoundsW > sheet.UsableW || y + v.BoundsH > sheet.UsableH)
                    return;
                // Snap to 0.01 mm grid before dedup — two nearly identical
                // points must not both be added.
                long q = (x / 100) * 1000003L + (y / 100);
                if (!set.Add(q)) return;
                list.Add((x, y));
            };
            // The four corners go in first, but the final trim can still drop corners with a large
            // y (a small y when preferHighY is set).
            add(0, 0);
            add(sheet.UsableW - v.BoundsW, 0);
            add(0, sheet.UsableH - v.BoundsH);
            add(sheet.UsableW - v.BoundsW, sheet.UsableH - v.BoundsH);
            // The vertices of the free region left after removing the last 24 pieces' no-fit
            // polygons are positions where the variant touches a neighbour or the edge of the
            // allowed box.
            Paths64 allowed = AllowedMap(sheet, v, cache, 24);
            for (int p = 0; p < allowed.Count; p++)
            {
                Path64 poly = allowed[p];
                for (int i = 0; i < poly.Count && list.Count < 2000; i++) add(poly[i].X, poly[i].Y);
            }
            // Only the last 48 pieces add contact points. Each adds its no-fit polygon vertices,
            // shifted to the piece's position, plus nine box-based points.
            for (int k = Math.Max(0, sheet.Pieces.Count - 48); k < sheet.Pieces.Count && list.Count < 2000; k++)
            {
                CnsPiece o = sheet.Pieces[k];
                Paths64 nfp = cache.Get(o.Variant, v, TightCandidates ? 0 : sheet.GapMm);
                for (int p = 0; p < nfp.Count; p++)
                    for (int i = 0; i < nfp[p].Count; i++)
                        add(o.X + nfp[p][i].X, o.Y + nfp[p][i].Y);
                Rect64 ob = CnsGeom.Bounds(o.World);
                long oW = ob.right - ob.left, oH = ob.bottom - ob.top;
                long iW = v.InflatedW, iH = v.InflatedH;
                // The nine points set the variant's inflated box flush against a side of the
                // piece's World box, aligned with one of its edges or placed diagonally at a
                // corner.
                add(o.X + oW, o.Y);
                add(o.X + oW, o.Y + oH - iH);
                add(o.X + oW, o.Y - iH);
                add(o.X, o.Y + oH);
                add(o.X + oW - iW, o.Y + oH);
                add(o.X - iW, o.Y + oH - iH);
                add(o.X - iW, o.Y);
                add(o.X + oW - iW, o.Y - iH);
                add(o.X, o.Y - iH);
            }
            if (list.Count > MaxCandidates)
            {
                // The trim keeps the 500 points with the lowest y (the highest y when preferHighY is
                // set), then the lowest x.
                list.Sort((a, b) => a.Item2 != b.Item2
                    ? (preferHighY ? b.Item2.CompareTo(a.Item2) : a.Item2.CompareTo(b.Item2))
                    : a.Item1.CompareTo(b.Item1));
                list.RemoveRange(MaxCandidates, list.Count - MaxCandidates);
            }
            return list;
        }

        /// <summary>
        /// Returns the reference positions the variant may take without hitting the last
        /// recentPieces pieces: the rectangle [0, mx] x [0, my] minus each piece's no-fit polygon
        /// shifted to that piece. A variant exactly as wide or as tall as the usable area gives mx
        /// or my of 0 and an empty result, although Candidates still adds corners for it.
        /// </summary>
        public static Paths64 AllowedMap(CnsSheetState sheet, CnsVariant v, CnsNfpCache cache, int recentPieces)
        {
            long mx = sheet.UsableW - v.BoundsW;
            long my = sheet.UsableH - v.BoundsH;
            Paths64 allowed = new Paths64();
            if (mx <= 0 || my <= 0) return allowed;
            Path64 box = new Path64(4);
            box.Add(new Point64(0, 0)); box.Add(new Point64(mx, 0));
            box.Add(new Point64(mx, my)); box.Add(new Point64(0, my));
            allowed.Add(box);
            if (sheet.Pieces.Count == 0) return allowed;
            for (int k = Math.Max(0, sheet.Pieces.Count - recentPieces); k < sheet.Pieces.Count; k++)
            {
                CnsPiece o = sheet.Pieces[k];
                Paths64 nfp = cache.Get(o.Variant, v, TightCandidates ? 0 : sheet.GapMm);
                if (nfp.Count == 0) continue;
                Paths64 abs = CnsGeom.Translate(nfp, o.X, o.Y);
                Rect64 ab = CnsGeom.Bounds(abs);
                // A no-fit polygon whose bounds lie wholly outside the rectangle cannot remove
                // anything, so the Clipper difference is skipped for it.
                if (ab.right <= 0 || ab.left >= mx || ab.bottom <= 0 || ab.top >= my) continue;
                allowed = Clipper.Difference(allowed, abs, FillRule.NonZero);
                // Once nothing is left, further differences cannot add area back.
                if (allowed.Count == 0) break;
            }
            return allowed;
        }

        /// <summary>
        /// Lower is better. The extent of the placed pieces is grown to include the candidate, and
        /// the long.MaxValue and long.MinValue sentinels mark an empty sheet, where the box is the
        /// candidate's own. The 1e6 weight makes y dominate. TopLeft scores y=200, x=5 as
        /// -199999995, which is below the -100000000 for y=100, x=0, so the higher y wins.
        /// </summary>
        private static double Score(CnsSheetState sheet, CnsVariant v, long x, long y,
            CnsOrigin origin, CnsObjective objective)
        {
            long minX = Math.Min(x, sheet.MinX == long.MaxValue ? x : sheet.MinX);
            long minY = Math.Min(y, sheet.MinY == long.MaxValue ? y : sheet.MinY);
            long maxX = Math.Max(x + v.BoundsW, sheet.MaxX == long.MinValue ? x + v.BoundsW : sheet.MaxX);
            long maxY = Math.Max(y + v.BoundsH, sheet.MaxY == long.MinValue ? y + v.BoundsH : sheet.MaxY);
            double boxArea = (double)(maxX - minX) * (double)(maxY - minY);
            double cx = x + v.BoundsW / 2.0, cy = y + v.BoundsH / 2.0;
            // BboxPriority overrides the origin and uses the same weighting as
            // IntelligentMinimizeY.
            if (BboxPriority) return boxArea * 500.0 + y * 100.0 + x;
            switch (origin)
            {
                case CnsOrigin.TopLeft: return -(double)y * 1e6 + x;
                case CnsOrigin.TopRight: return -(double)y * 1e6 - x;
                case CnsOrigin.BottomRight: return (double)y * 1e6 - x;
                case CnsOrigin.MinimizeArea: return boxArea * 1000.0 + y;
                case CnsOrigin.MinimizeXThenY: return (double)x * 1e6 + y;
                case CnsOrigin.MinimizeYThenX: return (double)y * 1e6 + x;
                case CnsOrigin.IntelligentMinimizeX: return boxArea * 500.0 + x * 100.0 + y;
                case CnsOrigin.IntelligentMinimizeY: return boxArea * 500.0 + y * 100.0 + x;
                default: return (double)y * 1e6 + x;
            }
        }

        /// <summary>Multi-pass compaction toward left-bottom with decreasing step.</summary>
        public static void Compact(CnsSheetState sheet, CnsNfpCache cache)
        {
            // Passes repeat until one moves nothing, up to 200 passes. Within a pass, pieces are
            // visited from last to first.
            bool moved = true;
            int guard = 0;
            while (moved && guard++ < 200)
            {
                moved = false;
                for (int i = sheet.Pieces.Count - 1; i >= 0; i--)
                {
                    CnsPiece p = sheet.Pieces[i];
                    // A fresh state holds every other piece, including pieces already moved in
                    // this pass, so a piece never collides with its own old position.
                    CnsSheetState other = new CnsSheetState(sheet.Sheet, sheet.Index, sheet.GapMm);
                    for (int j = 0; j < sheet.Pieces.Count; j++) if (j != i) other.Add(sheet.Pieces[j]);
                    long tx = p.X, ty = p.Y;
                    // Tries to step toward y = 0 first and otherwise toward x = 0. When neither
                    // move fits, the step halves: 100, 50, 25, 12, and then 6 ends the loop, so
                    // the finest move is 12 units.
                    for (long step = 100; step >= 10; )
                    {
                        bool stepped = false;
                        if (ty - step >= 0 && FitsExact(other, p.Variant, tx, ty - step)) { ty -= step; stepped = true; }
                        else if (tx - step >= 0 && FitsExact(other, p.Variant, tx - step, ty)) { tx -= step; stepped = true; }
                        if (!stepped) step /= 2;
                    }
                    if (tx != p.X || ty != p.Y)
                    {
                        CnsPiece np = MakePiece(sheet, p.Variant, tx, ty);
                        sheet.Pieces[i] = np;
                        moved = true;
                    }
                }
                // Pieces[i] was replaced directly, which leaves the grid and extent stale, so the
                // state is rebuilt by re-adding every piece in order.
                if (moved)
                {
                    var all = new List<CnsPiece>(sheet.Pieces);
                    sheet.ResetContent();
                    for (int i = 0; i < all.Count; i++) sheet.Add(all[i]);
                }
            }
        }
    }
}
