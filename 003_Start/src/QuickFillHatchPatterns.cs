/*
 * Defines hatch patterns as sets of parallel line families and builds the pattern library used by
 * the quick-fill code. QuickFillPatterns.All is filled once, at type initialization, from AcadPat.
 * AcadPat scans a list of candidate .pat file locations, parses the first usable one into
 * HatchPatternDef objects and caches the result. If that yields nothing, a built-in list is used
 * instead. Each HatchLineDef holds an angle, an origin, a shift along the lines, a spacing across
 * them and an optional dash sequence, and HatchPatternDef groups these families or marks a pattern
 * as solid or vector-drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Start
{
    // 一条剖面线族：起点、倾角、族间距、增量平移、画／空线。
    public sealed class HatchLineDef
    {
        public double Angle;       // 度
        public double Spacing;     // 族间距
        public double Shift;       // 增量平移（决定族内起点偏移）
        public double OriginX;     // 族起点
        public double OriginY;
        public double Dash;        // 画线长度（0 = 实线）
        public double Gap;         // 空线长度
        /// <summary>
        /// Every constructor sets this to DefaultWidth except the eight-argument one, which takes
        /// the width as a parameter.
        /// </summary>
        public double LineWidth;   // mm
        // 由 angle/spacing/shift 推导的步进。
        public double DeltaX;      // mm
        /// <summary>
        /// SetBySpacing makes DeltaX equal Shift and DeltaY equal Spacing; the pattern-file
        /// constructor later makes Spacing the absolute value, while DeltaY keeps the sign.
        /// </summary>
        public double DeltaY;      // mm
        // 虚线序列：正值为画线、负值为空线。
        public double[] Dashes;  // null 则全实线

        /// <summary>
        /// The built-in library and the file parser both end up with this width, since neither uses
        /// the eight-argument constructor.
        /// </summary>
        public const double DefaultWidth = 0.06;

        /// <summary>
        /// Solid family through the origin with no shift; Dashes stays null, so Dash and Gap are
        /// just zeros.
        /// </summary>
        public HatchLineDef(double angle, double spacing)
        {
            SetBySpacing(angle, spacing, 0);
            OriginX = 0; OriginY = 0; Dash = 0; Gap = 0; LineWidth = DefaultWidth;
        }
        /// <summary>
        /// Same as the two-argument form but offset along X, which the built-in list uses to set
        /// extra same-angle families apart, as in ANSI32 and ANSI34.
        /// </summary>
        public HatchLineDef(double angle, double spacing, double originX)
        {
            SetBySpacing(angle, spacing, 0);
            OriginX = originX; OriginY = 0; Dash = 0; Gap = 0; LineWidth = DefaultWidth;
        }
        /// <summary>
        /// A dash pair is built only when dash or gap is positive: dash 3.175 with gap 1.5875 gives
        /// {3.175, -1.5875}, dash 0 with gap 1.5875 (DOTS) gives {0, -1.5875}, and both zero leaves
        /// Dashes null.
        /// </summary>
        public HatchLineDef(double angle, double spacing, double originX, double originY, double shift, double dash, double gap)
        {
            SetBySpacing(angle, spacing, shift);
            OriginX = originX; OriginY = originY;
            Dash = dash; Gap = gap;
            Dashes = (dash > 0 || gap > 0) ? new double[] { dash, -gap } : null;
            LineWidth = DefaultWidth;
        }
        /// <summary>
        /// Identical to the seven-argument form except that the line width is supplied.
        /// </summary>
        public HatchLineDef(double angle, double spacing, double originX, double originY, double shift, double dash, double gap, double lineWidth)
        {
            SetBySpacing(angle, spacing, shift);
            OriginX = originX; OriginY = originY;
            Dash = dash; Gap = gap;
            Dashes = (dash > 0 || gap > 0) ? new double[] { dash, -gap } : null;
            LineWidth = lineWidth;
        }
        // 由 pat 文件参数建（解析加载器用此构造器），保留完整虚线序列。
        public HatchLineDef(double angle, double x0, double y0, double dx, double dy, double[] dashes)
        {
            // Parameters follow pattern-file order, where dx is the shift along the lines and dy
            // the spacing across them, so SetBySpacing receives them in the opposite order.
            OriginX = x0; OriginY = y0;
            SetBySpacing(angle, dy, dx);
            // A negative dy in the file still yields a positive Spacing for MaxSpacing and
            // MinSpacing to compare.
            Spacing = Math.Abs(dy);
            // An empty dash array counts as none, so such a family is solid.
            Dashes = (dashes != null && dashes.Length > 0) ? dashes : null;
            // Dash and Gap mirror only the first two entries: for {6.35, -3.175, 1.5875} Dash is
            // 6.35 and Gap 3.175, while the full sequence stays in Dashes. A leading gap or a zero
            // dash leaves Dash at 0.
            Dash = (Dashes != null && Dashes[0] > 0) ? Dashes[0] : 0;
            Gap = (Dashes != null && Dashes.Length > 1 && Dashes[1] < 0) ? -Dashes[1] : 0;
            LineWidth = DefaultWidth;
        }
        /// <summary>
        /// DeltaX and DeltaY are in the family's own frame, as in a pattern file and as
        /// HatchVectorBuilder reads them: shift along the lines, spacing across them.
        /// </summary>
        private void SetBySpacing(double angle, double spacing, double shift)
        {
            Angle = angle; Spacing = spacing; Shift = shift;
            DeltaX = shift;
            DeltaY = spacing;
        }
    }

    // 零值 None 表示不是矢量图案
    public enum QuickFillVectorKind { None, Brick, Grass, Conc, Sand }

    /// <summary>
    /// A named pattern holds one of three things: a set of line families, a vector kind drawn by
    /// shape generation, or neither, which IsSolid reports as a solid fill.
    /// </summary>
    public sealed class HatchPatternDef
    {
        public string Name;
        public string Desc;
        public HatchLineDef[] Lines;   // 线簇；空数组 + 无矢量 = 实体填充
        /// <summary>
        /// Left at None by the line-family constructor; only the second constructor sets it.
        /// </summary>
        public QuickFillVectorKind Vector;
        /// <summary>
        /// When no families are passed, params yields an empty array; this is how the built-in
        /// SOLID entry becomes solid.
        /// </summary>
        public HatchPatternDef(string name, string desc, params HatchLineDef[] lines)
        {
            Name = name; Desc = desc; Lines = lines;
        }
        public HatchPatternDef(string name, string desc, QuickFillVectorKind vector)
        {
            Name = name; Desc = desc; Vector = vector; Lines = new HatchLineDef[0];
        }
        /// <summary>
        /// A vector pattern is never solid even though its Lines array is empty; a null Lines also
        /// counts as having no families.
        /// </summary>
        public bool IsSolid { get { return Vector == default(QuickFillVectorKind) && (Lines == null || Lines.Length == 0); } }
        public bool IsVector { get { return Vector != default(QuickFillVectorKind); } }
    }

    public static class QuickFillPatterns
    {
        // 图案库：优先加载 acadiso.pat，未找到则回退内置备份。
        public static readonly List<HatchPatternDef> All = BuildAll();
        /// <summary>
        /// Any exception from the file loader is swallowed, so initializing All cannot fail on a
        /// bad file; a null or empty result falls through to the built-in list.
        /// </summary>
        static List<HatchPatternDef> BuildAll()
        {
            try
            {
                var off = AcadPat.Patterns();
                if (off != null && off.Count > 0) return off;
            }
            catch { }
            return Builtin();
        }

        /// <summary>
        /// Fallback library; every family is built with a constructor that sets DefaultWidth, and
        /// the entries that set Vector carry no families.
        /// </summary>
        static List<HatchPatternDef> Builtin()
        {
            const double A = 45.0, S = 3.175;
            var list = new List<HatchPatternDef>();
            list.Add(new HatchPatternDef("ANSI31", "ANSI31 通用斜线 / 钢、砖、石（45°, 3.175）",
                new HatchLineDef(A, S)));
            list.Add(new HatchPatternDef("ANSI32", "ANSI32 钢：双斜线（组距 9.525，组内 3.175）",
                new HatchLineDef(45, 9.525),
                new HatchLineDef(45, 9.525, 4.49013)));
            list.Add(new HatchPatternDef("ANSI33", "ANSI33 青铜/黄铜：双线，第二族虚线（6.35）",
                new HatchLineDef(45, 6.35),
                new HatchLineDef(45, 6.35, 4.49013, 0, 0, 3.175, 1.5875)));
            list.Add(new HatchPatternDef("ANSI34", "ANSI34 塑料/橡胶：四斜线（19.05，族内 3.175）",
                new HatchLineDef(45, 19.05),
                new HatchLineDef(45, 19.05, 4.49013),
                new HatchLineDef(45, 19.05, 8.98026),
                new HatchLineDef(45, 19.05, 13.47040)));
            list.Add(new HatchPatternDef("ANSI35", "ANSI35 耐火砖：双线，第二族长虚线（6.35）",
                new HatchLineDef(45, 6.35),
                new HatchLineDef(45, 6.35, 4.49013, 0, 0, 7.9375, 1.5875)));
            list.Add(new HatchPatternDef("ANSI36", "ANSI36 大理石/玻璃：单族虚线（3.175，沿线位移 5.556）",
                new HatchLineDef(45, 3.175, 0, 0, 5.55625, 7.9375, 1.5875)));
            list.Add(new HatchPatternDef("ANSI37", "ANSI37 铅/锌：交叉网（45° + 135°，3.175）",
                new HatchLineDef(45, 3.175),
                new HatchLineDef(135, 3.175)));
            list.Add(new HatchPatternDef("ANSI38", "ANSI38 铝：交叉网 + 第二族长虚线",
                new HatchLineDef(45, 3.175),
                new HatchLineDef(135, 3.175, 0, 0, 6.35, 7.9375, 4.7625)));
            // 自定义补充：标准库缺少的常用纹理
            list.Add(new HatchPatternDef("LINE", "平行横线（间距 3.175）",
                new HatchLineDef(0, 3.175)));
            list.Add(new HatchPatternDef("GRID", "正交网格（间距 6.35，自定义补充）",
                new HatchLineDef(0, 6.35),
                new HatchLineDef(90, 6.35)));
            list.Add(new HatchPatternDef("NET", "细网（0° + 90°，3.175）",
                new HatchLineDef(0, 3.175),
                new HatchLineDef(90, 3.175)));
            // ApplyFill dispatches vector entries by their Vector kind instead of drawing hatch
            // lines.
            list.Add(new HatchPatternDef("BRICK", "砖砌（矢量：错缝砖块）", QuickFillVectorKind.Brick));
            // HONEY：三族线（0°/120°/60°）
            list.Add(new HatchPatternDef("HONEY", "蜂窝（0°/120°/60°，行距 2.75）",
                new HatchLineDef(0, 2.7496, 0, 0, 4.7625, 3.175, 6.35),
                new HatchLineDef(120, 2.7496, 0, 0, 4.7625, 3.175, 6.35),
                new HatchLineDef(60, 2.7496, 0, 0, -6.35, 0, 3.175)));
            list.Add(new HatchPatternDef("TRIANG", "等边三角（60°/120°/0°，边 3.175）",
                new HatchLineDef(60, 8.249, 0, 0, 4.7625, 4.7625, 4.7625),
                new HatchLineDef(120, 8.249, 0, 0, 4.7625, 4.7625, 4.7625),
                new HatchLineDef(0, 8.249, -2.38125, 4.124, 4.7625, 4.7625, 4.7625)));
            list.Add(new HatchPatternDef("EARTH", "泥土（0° 三族 + 90° 三族，6.35 方格）",
                new HatchLineDef(0, 6.35, 0, 0, 6.35, 6.35, 6.35),
                new HatchLineDef(0, 6.35, 0, 2.38125, 6.35, 6.35, 6.35),
                new HatchLineDef(0, 6.35, 0, 4.7625, 6.35, 6.35, 6.35),
                new HatchLineDef(90, 6.35, 0.79375, 5.55625, 6.35, 6.35, 6.35),
                new HatchLineDef(90, 6.35, 3.175, 5.55625, 6.35, 6.35, 6.35),
                new HatchLineDef(90, 6.35, 5.55625, 5.55625, 6.35, 6.35, 6.35)));
            list.Add(new HatchPatternDef("ANGLE", "角钢（0°/90°，间距 6.985，段长 5.08）",
                new HatchLineDef(0, 6.985, 0, 0, 0, 5.08, 1.905),
                new HatchLineDef(90, 6.985, 0, 0, 0, 5.08, 1.905)));
            list.Add(new HatchPatternDef("GRASS", "草地（矢量：草叶短线簇）", QuickFillVectorKind.Grass));
            // STEEL：45° 双线金属纹
            list.Add(new HatchPatternDef("STEEL", "钢材（45° 双族，组内 1.5875）",
                new HatchLineDef(45, 3.175),
                new HatchLineDef(45, 3.175, 0, 1.5875, 0, 0, 0)));
            // AR-CONC / AR-SAND：矢量随机图元
            list.Add(new HatchPatternDef("AR-CONC", "混凝土碎石（矢量：随机石子）", QuickFillVectorKind.Conc));
            list.Add(new HatchPatternDef("AR-SAND", "砂粒（矢量：密集小点）", QuickFillVectorKind.Sand));
            // SACNCR：45° 双族斜线
            list.Add(new HatchPatternDef("SACNCR", "钢筋混凝土（45° 双族，间距 2.381）",
                new HatchLineDef(45, 2.38125),
                new HatchLineDef(45, 2.38125, 1.6838, 0, 0, 0, 2.38125)));
            // Dash 0 with gap 1.5875 produces the sequence {0, -1.5875}, a zero-length dash
            // between gaps.
            list.Add(new HatchPatternDef("DOTS", "点阵（点距 0.794，行距 1.588）",
                new HatchLineDef(0, 1.5875, 0, 0, 0.79375, 0, 1.5875)));
            // No families are passed, so Lines is empty and IsSolid is true.
            list.Add(new HatchPatternDef("SOLID", "SOLID 实心填充（CDR 智能填充默认效果）"));
            return list;
        }
        /// <summary>
        /// Matches names case-insensitively. A null, empty or unknown name returns Default rather
        /// than null, so null comes back only when All is empty: "ansi37" finds ANSI37, while "XYZ"
        /// yields ANSI31 if present.
        /// </summary>
        public static HatchPatternDef Find(string name)
        {
            if (All.Count == 0) return null;
            if (!string.IsNullOrEmpty(name))
                foreach (var p in All)
                    if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return Default;
        }
        /// <summary>
        /// Prefers ANSI31 by name, then the first entry, and is null only for an empty list.
        /// </summary>
        public static HatchPatternDef Default
        {
            get
            {
                foreach (var p in All)
                    if (string.Equals(p.Name, "ANSI31", StringComparison.OrdinalIgnoreCase)) return p;
                return All.Count > 0 ? All[0] : null;
            }
        }
        /// <summary>
        /// Returns the largest spacing among the families. A pattern with no families (solid or
        /// vector), or with only non-positive spacings, gets 3.175; ANSI34, with four families at
        /// 19.05, gives 19.05.
        /// </summary>
        public static double MaxSpacing(HatchPatternDef pat)
        {
            double m = 0;
            if (pat != null && pat.Lines != null) foreach (var l in pat.Lines) if (l.Spacing > m) m = l.Spacing;
            return m > 0 ? m : 3.175;
        }
        /// <summary>
        /// Returns the smallest spacing above 0.0001, so zero spacings are skipped. If none
        /// qualifies, the same 3.175 default is returned.
        /// </summary>
        public static double MinSpacing(HatchPatternDef pat)
        {
            double m = double.MaxValue;
            if (pat != null && pat.Lines != null) foreach (var l in pat.Lines) if (l.Spacing > 0.0001 && l.Spacing < m) m = l.Spacing;
            return m == double.MaxValue ? 3.175 : m;
        }
    }

    // ---------- AutoCAD 图案库加载（*NAME 定义行 + 线族行，含虚线序列）----------
    internal static class AcadPat
    {
        /// <summary>
        /// Parse result shared by every call; it stays null if no candidate produced patterns.
        /// </summary>
        static List<HatchPatternDef> _cache;
        /// <summary>
        /// Set before the first scan, so the file system is searched at most once per process, and
        /// later calls return _cache even when it is null.
        /// </summary>
        static bool _tried;
        /// <summary>
        /// Path of the file that supplied _cache, exposed through LoadedPath; null while the
        /// built-in list is in use.
        /// </summary>
        static string _loadedPath;
        public static string LoadedPath { get { return _loadedPath; } }

        // 返回官方图案库；文件不存在或解析失败则返回 null（调用方用内置备份）。
        public static List<HatchPatternDef> Patterns()
        {
            if (_tried) return _cache;
            _tried = true;
            // Candidates are tried in order. A missing file is skipped, and a file that throws
            // while parsing is logged before the next one is tried.
            foreach (var cand in Candidates())
            {
                try
                {
                    if (!File.Exists(cand)) continue;
                    var list = Parse(cand);
                    // The first file with at least one pattern wins, and one that parses to an
                    // empty list is passed over without a log entry. Logging is wrapped so a
                    // failing log cannot abort the load.
                    if (list != null && list.Count > 0) { _cache = list; _loadedPath = cand; try { QuickFillService.Log("加载官方图案库：" + cand + " 共 " + list.Count + " 个图案"); } catch { } return _cache; }
                }
                catch (Exception ex) { try { QuickFillService.Log("解析图案库失败 " + cand + "：" + ex.Message); } catch { } }
            }
            try { QuickFillService.Log("未找到 acadiso.pat，使用内置备份图案"); } catch { }
            return null;
        }

        /// <summary>
        /// Yields paths lazily: first the running assembly's directory (skipped if its location
        /// cannot be read), then fixed locations, and last one built from the system drive root,
        /// with a fixed root if that lookup gives null.
        /// </summary>
        static IEnumerable<string> Candidates()
        {
            // 1) 程序集目录与 Assets 目录
            string dir = null;
            try { dir = Path.GetDirectoryName(typeof(AcadPat).Assembly.Location); } catch { }
            if (!string.IsNullOrEmpty(dir)) yield return Path.Combine(dir, "acadiso.pat");
            yield return @"D:\Start\Assets\acadiso.pat";
            // 2) AutoCAD 安装目录（从新到旧）
            yield return @"D:\CCCC\AutoCAD 2026\UserDataCache\zh-cn\Support\acadiso.pat";
            yield return @"D:\cad\AutoCAD 2023\UserDataCache\zh-cn\Support\acadiso.pat";
            yield return System.IO.Path.Combine(System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Program Files", "Autodesk", "AutoCAD 2026", "UserDataCache", "zh-cn", "Support", "acadiso.pat");
        }

        /// <summary>
        /// Reads the file as code page 936, falling back to the default encoding of
        /// File.ReadAllText if that throws. Lines are normalized to \n and trimmed, and blank or
        /// ';' lines are skipped. A '*' line starts a new pattern, with its text split at the first
        /// comma into name and description; other lines count as families only after a header.
        /// </summary>
        static List<HatchPatternDef> Parse(string path)
        {
            string text;
            try { text = File.ReadAllText(path, System.Text.Encoding.GetEncoding(936)); }
            catch { text = File.ReadAllText(path); }
            var list = new List<HatchPatternDef>();
            string name = null; string desc = "";
            List<HatchLineDef> segs = new List<HatchLineDef>();
            foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                char c0 = line[0];
                if (c0 == ';') continue;
                if (c0 == '*')
                {
                    // A header with no valid family lines is dropped here, so no pattern from the
                    // file has an empty Lines array, including one named SOLID.
                    if (name != null && segs.Count > 0) list.Add(Make(name, desc, segs));
                    segs = new List<HatchLineDef>();
                    string body = line.Substring(1).Trim();
                    int comma = body.IndexOf(',');
                    name = comma >= 0 ? body.Substring(0, comma).Trim() : body.Trim();
                    desc = comma >= 0 ? body.Substring(comma + 1).Trim() : "";
                    continue;
                }
                if (name == null) continue; // 非定义行忽略
                var seg = ParseSeg(line);
                // Lines that ParseSeg rejects are skipped without failing the pattern.
                if (seg != null) segs.Add(seg);
            }
            // Flushes the last pattern, since no following header triggers it.
            if (name != null && segs.Count > 0) list.Add(Make(name, desc, segs));
            return list;
        }

        /// <summary>
        /// A pattern named SOLID loses its family lines, so IsSolid is true for it; an empty
        /// description gets default text.
        /// </summary>
        static HatchPatternDef Make(string name, string desc, List<HatchLineDef> segs)
        {
            if (string.Equals(name, "SOLID", StringComparison.OrdinalIgnoreCase))
                return new HatchPatternDef(name, string.IsNullOrEmpty(desc) ? "实体填充" : desc);
            return new HatchPatternDef(name, desc, segs.ToArray());
        }

        /// <summary>
        /// Splits on commas. Fewer than five fields rejects the line, an empty field counts as 0,
        /// and any field that is not an invariant-culture number rejects the whole line. "45, 0,0,
        /// 0,3.175" gives angle 45, origin (0,0), shift 0, spacing 3.175 and no dashes; "0, 0,0,
        /// 0,6.35, 6.35,-6.35" adds Dashes {6.35, -6.35}.
        /// </summary>
        static HatchLineDef ParseSeg(string l)
        {
            var p = l.Split(',');
            if (p.Length < 5) return null;
            var nums = new List<double>(p.Length);
            for (int k = 0; k < p.Length; k++)
            {
                string t = p[k].Trim();
                if (t.Length == 0) { nums.Add(0); continue; }
                double v; if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return null;
                nums.Add(v);
            }
            // nums[0]=Angle, nums[1..2]=起点, nums[3..4]=步进, nums[5..]=dash-gap 序列
            double angle = nums[0], dx = nums[1], dy = nums[2], kx = nums[3], ky = nums[4];
            double[] dl = null;
            // Everything after the fifth field is the dash sequence, copied in order.
            if (nums.Count > 5) { dl = new double[nums.Count - 5]; for (int k = 5; k < nums.Count; k++) dl[k - 5] = nums[k]; }
            // Passed in the order the pattern-file constructor expects: origin pair, then shift,
            // then spacing.
            return new HatchLineDef(angle, dx, dy, kx, ky, dl);
        }
    }
}
