/*
 * Exports each selected shape to the desktop, tests whether a point lies on a curve, and holds the
 * state for pairing and grouping overlapping shapes. QuickExport chooses a filter from the format
 * text and exports the shapes one at a time while redraw is suspended. AddOverlapPair fills a
 * shared OverlapPairState with unique index pairs whose boxes overlap. OverlapGroupContext carries
 * a union-find parent array used to merge shapes into groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Corel.Interop.VGCore;
namespace Start
{
    public partial class QuickOpsService
    {
        /// <summary>判断点是否位于曲线的任一子路径上。</summary>
        private static bool PointInAnySubPath(dynamic curve, double x, double y)
        {
            try
            {
                var subs = curve.SubPaths;
                int cnt = subs.Count;
                // Subpaths are indexed from 1. Only a result of 2 counts as a hit, and any
                // exception returns false.
                for (int i = 1; i <= cnt; i++)
                {
                    var sub = subs[i];
                    if ((int)sub.IsOnSubPath(x, y, 0) == 2) return true;
                }
            }
            catch { }
            return false;
        }
        private static readonly Random _rnd = new Random();
        /// <summary>将当前选中对象逐个导出到桌面。名字：001_用户输入（多选时追加 _NNN）。</summary>
        public int QuickExport(string fmt, string userFileName)
        {
            string ext;
            bool bitmap;
            cdrFilter filter;
            var doc = Doc();
            var sel = Sel();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var formats = fmt.ToLower();
            // Format text is matched without regard to case, and any unknown value falls back to
            // JPEG.
            switch (formats)
            {
                case "jpg": filter = cdrFilter.cdrJPEG; ext = ".jpg"; bitmap = true; break;
                case "png": filter = cdrFilter.cdrPNG; ext = ".png"; bitmap = true; break;
                case "pdf": filter = cdrFilter.cdrAI9; ext = ".pdf"; bitmap = false; break;
                case "plt": filter = cdrFilter.cdrHPGL; ext = ".plt"; bitmap = false; break;
                case "dxf": filter = cdrFilter.cdrDXF; ext = ".dxf"; bitmap = false; break;
                case "dwg": filter = cdrFilter.cdrDWG; ext = ".dwg"; bitmap = false; break;
                default: filter = cdrFilter.cdrJPEG; ext = ".jpg"; bitmap = true; break;
            }
            int count = 0;
            // A blank or whitespace name is replaced by the default name.
            string baseName = string.IsNullOrWhiteSpace(userFileName) ? "快速导出" : userFileName;
            int n = sel.Count;
            BatchRunner.SuspendRedraw(AppTyped, () =>
            {
                for (int _i = 1; _i <= n; _i++)
                {
                    var shape = sel[_i];
                    // 每张独立导出，先清选区再选中单张，保证按张导出不互相影响
                    doc.ClearSelection();
                    ((dynamic)shape).AddToSelection();
                    // For example, with 3 shapes, a name of "a" and _i=2, the name is "001_a_002".
                    // With a single shape it is "001_a".
                    string outName = n > 1 ? string.Format("001_{0}_{1:000}", baseName, _i) : "001_" + baseName;
                    string path = Path.Combine(desktop, outName + ext);
                    if (bitmap)
                    {
                        // Width and height are 0 and the resolution is 230 in both axes.
                        // Transparency is requested only for png.
                        doc.ExportBitmap(path, filter, cdrExportRange.cdrSelection,
                            cdrImageType.cdrRGBColorImage, 0, 0, 230, 230, cdrAntiAliasingType.cdrNormalAntiAliasing, false, formats == "png", true, false, cdrCompressionType.cdrCompressionNone).Finish();
                    }
                    else
                    {
                        // A failed vector export is swallowed, and the shape is still counted.
                        try { doc.Export(path, filter, cdrExportRange.cdrSelection); } catch { }
                    }
                    count++;
                }
            });
            // The result is the number of shapes processed, not the number of files written.
            return count;
        }
        private void AddOverlapPair(int a, int z, ref OverlapPairState b)
        {
            // Self pairs are ignored. Ordering the indices makes (3,1) and (1,3) the same key.
            if (a == z) return;
            int lo = Math.Min(a, z), hi = Math.Max(a, z);
            // The key is recorded before the overlap test, so a pair that does not overlap is
            // never tested again.
            if (!b.seen.Add((lo, hi))) return;
            // Each bb entry holds four box values per shape, and they are compared using tol.
            if (!BBoxOverlap(b.bb[lo][0], b.bb[lo][1], b.bb[lo][2], b.bb[lo][3],
                            b.bb[hi][0], b.bb[hi][1], b.bb[hi][2], b.bb[hi][3], b.tol)) return;
            b.pairs.Add((lo, hi));
        }
        /// <summary>
        /// It is passed by ref, so AddOverlapPair works on the caller's instance rather than a
        /// copy.
        /// </summary>
        private struct OverlapPairState
        {
            public HashSet<(int, int)> seen;
            public double[][] bb;
            public double tol;
            public List<(int, int)> pairs;
        }
        private sealed partial class OverlapGroupContext
        {
            public int[] parent;
            public Func<int, int> find;
            public Action onTick;
            public bool useShapeIntersect;
            public double tol;
            public bool intersectOnly;
            public ShapeRange sel;
            public object[] shapes;
            public QuickOpsService owner;
            public double[][] bb;
            public object[] extraShapes;
            public int n;
            public Action<int, int> union;
            public IVGDocument doc;
            /// <summary>
            /// The root returned by find is written back into parent, which shortens later lookups.
            /// </summary>
            internal int FindRoot(int x) { return parent[x] == x ? x : (parent[x] = find(parent[x])); }
            /// <summary>
            /// The root of a is attached under the root of b. Nothing happens when both are already
            /// in one set.
            /// </summary>
            internal void Union(int a, int b2) { int fa = find(a), fb = find(b2); if (fa != fb) parent[fa] = fb; }
            public GroupResult result;
        }
        public class GroupResult
        {
            public int Groups, Objects;
            public double ElapsedSec;
        }
    }
}
