// 剖面线图案中英对照 —— 留痕「剖面图案」标签与查找框都用它。
// 键是图案的英文名（不区分大小写），值是中文显示名。
namespace Start {
    /// <summary>
    /// Maps pattern names to Chinese display names through a case-insensitive dictionary filled
    /// once by the static constructor; Of looks a name up, Label builds display text from it, and
    /// Hit matches a search key against name, Chinese name and description.
    /// </summary>
    internal static class PatNames {
        private static readonly System.Collections.Generic.Dictionary<string, string> Map;

        static PatNames() {
            // OrdinalIgnoreCase makes "ansi31" and "ANSI31" the same key, both for lookups and for
            // Put.
            Map = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);

            // Different keys may share a display name, as ANSI35 and BRASS do.
            Put("SOLID",  "实心");
            Put("ANGLE",  "角钢");
            Put("ANSI31", "铁砖石");
            Put("ANSI32", "钢");
            Put("ANSI33", "铜");
            Put("ANSI34", "青铜");
            Put("ANSI35", "黄铜");
            Put("ANSI36", "大理石石板玻璃");
            Put("ANSI37", "铅锌铝");
            Put("ANSI38", "铝");
            Put("AR-B816",  "砖 8x16");
            Put("AR-B816C", "砖 8x16 带浆");
            Put("AR-B88",   "砖 8x8");
            Put("AR-BRELM", "砖 花纹");
            Put("AR-BRSTD", "砖 标准");
            Put("AR-CONC",  "混凝土");
            Put("AR-HBONE", "人字砖");
            Put("AR-PARQ1", "镶木地板");
            Put("AR-RROOF", "屋面瓦");
            Put("AR-RSHKE", "木瓦");
            Put("AR-SAND",  "砂");
            Put("BOX",    "方框");
            Put("BRASS",  "黄铜");
            Put("BRICK",  "砖");
            Put("BRSTONE", "毛石");
            Put("CLAY",   "粘土");
            Put("CORK",   "软木");
            Put("CROSS",  "十字");
            Put("DASH",   "虚线");
            Put("DOLMIT", "白云石");
            Put("DOTS",   "点");
            Put("EARTH",  "泥土");
            Put("ESCHER", "埃舍尔");
            Put("FLEX",   "柔性");
            Put("GOST_GLASS",  "玻璃 俄标");
            Put("GOST_WOOD",   "木材 俄标");
            Put("GOST_GROUND", "地面 俄标");
            Put("GRASS",  "草");
            Put("GRATE",  "格栅");
            Put("GRAVEL", "砾石");
            Put("HEX",    "六边形");
            Put("HONEY",  "蜂窝");
            Put("HOUND",  "猎犬齿");
            Put("INSUL",  "隔热");
            Put("JIS_LC_20",  "日标 20");
            Put("JIS_LC_20A", "日标 20A");
            Put("JIS_LC_8",  "日标 8");
            Put("JIS_LC_8A", "日标 8A");
            Put("JIS_RC_10", "日标 RC10");
            Put("JIS_RC_15", "日标 RC15");
            Put("JIS_RC_18", "日标 RC18");
            Put("JIS_RC_30", "日标 RC30");
            Put("JIS_STN_1E",  "日标 石 1E");
            Put("JIS_STN_2.5", "日标 石 2.5");
            Put("JIS_WOOD", "日标 木");
            Put("LINE",   "直线");
            Put("MUDST",  "泥地");
            Put("NET",    "网格");
            Put("NET3",   "网格 交错");
            Put("PLAST",  "塑料");
            Put("PLASTI", "塑料 交错");
            Put("SACNCR", "素混凝土");
            Put("SQUARE", "方块");
            Put("STARS",  "星");
            Put("STEEL",  "钢");
            Put("SWAMP",  "沼泽");
            Put("TRANS",  "透明");
            Put("TRIANG", "三角");
            Put("ZIGZAG", "锯齿");
        }

        /// <summary>
        /// Assignment through the indexer, not Add, so a repeated key overwrites the earlier value
        /// instead of throwing.
        /// </summary>
        private static void Put(string en, string cn) { Map[en] = cn; }

        /// <summary>英文名对应的中文显示名；表里没有这个名字时返回空串。</summary>
        internal static string Of(string name) {
            // Null is handled here because a Dictionary lookup rejects a null key.
            if (string.IsNullOrEmpty(name)) return "";
            string v;
            return Map.TryGetValue(name, out v) ? v : "";
        }

        /// <summary>留痕标签用：表里有 → 「中文   英文」；否则有描述 → 「英文   描述」；都没有 → 原样显示。</summary>
        internal static string Label(string name, string desc) {
            // Examples: ("ANSI31", anything) gives "铁砖石   ANSI31", ("FOO", "bar") gives "FOO
            // bar" and ("FOO", null) gives "FOO"; the separator is three spaces.
            string cn = Of(name);
            if (cn.Length > 0) return cn + "   " + name;
            if (!string.IsNullOrEmpty(desc)) return name + "   " + desc;
            return name;
        }

        /// <summary>查找框过滤用：中英文、图案名、描述任一命中即算。</summary>
        internal static bool Hit(string name, string desc, string key) {
            // An empty key matches every pattern, so a cleared search box shows the whole list.
            if (string.IsNullOrEmpty(key)) return true;
            // All three checks are case-insensitive substring tests: key "砖" matches AR-B816 only
            // through its Chinese name, while "ansi" matches ANSI31 through the name.
            if (name != null && name.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string cn = Of(name);
            if (cn.Length > 0 && cn.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // A null description is skipped, so a pattern that matches neither name nor Chinese
            // name returns false.
            if (!string.IsNullOrEmpty(desc) && desc.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
