/*
 * Holds one row of pasted item text plus module-specific settings, and turns it into a display
 * summary, a keyword match, equality checks, a content key, and a pipe-delimited key=value string
 * that can be read back. Serialize and Deserialize pair up through Escape and Unescape so that
 * '|', '=' and '\' inside values survive a round trip. Deserialize starts from a fresh object and
 * overwrites only the fields whose keys appear, so missing or unknown keys leave the field
 * defaults. EqualsAll and ContentKey both ignore Seq, and ContentKey also ignores Priority.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Start
{
    // ========== 高级模块 · 道具 数据模型 ==========

    /// <summary>
    /// 高级模块·道具 一行数据（点☆展开 / 已加入）
    /// </summary>
    public class AdvancedPropsData
    {
        // 采集文字（只粘贴）
        public int Seq = 0;              // 序号
        public string Name = "";         // 品名
        public string Material = "";     // 材质
        public string Craft = "";        // 工艺
        public string Price = "";        // 单价
        public string Quantity = "";     // 数量
        public string Remark = "";       // 备注

        // 模块专属字段（不粘贴）
        public string CalcMode = "㎡";     // 计算方式：㎡ / 米 / 无
        public string LoadImage = "是";    // 下载图片：是 / 否
        public int Priority = 1;           // 优先
        public string MergeQty = "是";     // 合并数量：是 / 否

        /// <summary>头部可见摘要：品名_材质_工艺_单价_数量_（末尾加_）</summary>
        public string Summary()
        {
            // Blank fields are skipped rather than left as empty slots, and a trailing "_" is
            // always added; e.g. Name "A", Price "5", rest blank gives "A_5¥_", and an all-blank
            // row gives just "_".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Name)) parts.Add(Name);
            if (!string.IsNullOrWhiteSpace(Material)) parts.Add(Material);
            if (!string.IsNullOrWhiteSpace(Craft)) parts.Add(Craft);
            if (!string.IsNullOrWhiteSpace(Price)) parts.Add(Price + "¥");
            if (!string.IsNullOrWhiteSpace(Quantity)) parts.Add(Quantity + "个");
            return string.Join("_", parts) + "_";
        }

        /// <summary>搜索匹配：任意字段含关键词（不区分大小写）</summary>
        public bool Match(string keyword)
        {
            // An empty or whitespace keyword matches every row, so clearing the search shows
            // everything; LoadImage, MergeQty, Priority and Seq are not searched.
            if (string.IsNullOrWhiteSpace(keyword)) return true;
            keyword = keyword.Trim();
            return (Name ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (Material ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (Craft ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (Price ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (Quantity ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (Remark ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (CalcMode ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>全字段精确相等（不含序号）</summary>
        public bool EqualsAll(AdvancedPropsData other)
        {
            if (other == null) return false;
            // String fields compare ordinally with ==, so a null field and an empty one count as
            // different.
            return Name == other.Name && Material == other.Material && Craft == other.Craft &&
                   Price == other.Price && Quantity == other.Quantity && Remark == other.Remark &&
                   CalcMode == other.CalcMode && LoadImage == other.LoadImage &&
                   Priority == other.Priority && MergeQty == other.MergeQty;
        }

        /// <summary>持久化序列化（保存/加载时使用，含全部 11 字段）</summary>
        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("N=").Append(Escape(Name)).Append('|');
            sb.Append("M=").Append(Escape(Material)).Append('|');
            sb.Append("C=").Append(Escape(Craft)).Append('|');
            sb.Append("P=").Append(Escape(Price)).Append('|');
            sb.Append("Q=").Append(Escape(Quantity)).Append('|');
            sb.Append("R=").Append(Escape(Remark)).Append('|');
            sb.Append("CM=").Append(Escape(CalcMode)).Append('|');
            sb.Append("LI=").Append(Escape(LoadImage)).Append('|');
            // Priority and Seq are written unescaped because an int's text cannot contain '|' or
            // '='.
            sb.Append("PR=").Append(Priority).Append('|');
            sb.Append("MQ=").Append(Escape(MergeQty)).Append('|');
            sb.Append("SQ=").Append(Seq);
            return sb.ToString();
        }

        public static AdvancedPropsData Deserialize(string s)
        {
            var d = new AdvancedPropsData();
            if (string.IsNullOrEmpty(s)) return d;
            // Splitting on '|' is sound only because Escape turned every '|' inside a value into
            // "\p"; likewise the first '=' is the key separator because value '=' became "\e".
            foreach (var kv in s.Split('|'))
            {
                int i = kv.IndexOf('=');
                if (i < 0) continue;
                string k = kv.Substring(0, i);
                string v = Unescape(kv.Substring(i + 1));
                switch (k)
                {
                    case "N": d.Name = v; break;
                    case "M": d.Material = v; break;
                    case "C": d.Craft = v; break;
                    case "P": d.Price = v; break;
                    case "Q": d.Quantity = v; break;
                    case "R": d.Remark = v; break;
                    // A blank value falls back to the same default as the field initializer, so an
                    // empty saved setting does not leave the field blank.
                    case "CM": d.CalcMode = string.IsNullOrWhiteSpace(v) ? "㎡" : v; break;
                    case "LI": d.LoadImage = string.IsNullOrWhiteSpace(v) ? "是" : v; break;
                    // Non-numeric, zero or negative priorities are ignored and the default of 1
                    // stays.
                    case "PR": if (int.TryParse(v, out var pr) && pr > 0) d.Priority = pr; break;
                    case "MQ": d.MergeQty = string.IsNullOrWhiteSpace(v) ? "是" : v; break;
                    case "SQ": if (int.TryParse(v, out var sq)) d.Seq = sq; break;
                }
            }
            return d;
        }

        /// <summary>内容键（不含 Seq，用于判断「同品名内容相同」）</summary>
        public string ContentKey()
        {
            return Name + "\u0001" + Material + "\u0001" + Craft + "\u0001" + Price + "\u0001" +
                   Quantity + "\u0001" + Remark + "\u0001" + CalcMode + "\u0001" + LoadImage + "\u0001" + MergeQty;
        }

        private static string Escape(string s)
        {
            if (s == null) return "";
            // The backslash must be doubled first, otherwise the backslashes added by "\p" and
            // "\e" would be doubled too; e.g. "a|b=c\" becomes "a\pb\ec\\".
            return s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("=", "\\e");
        }

        private static string Unescape(string s)
        {
            if (s == null) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A lone trailing backslash, or one followed by any other character, is copied
                // as-is, so "\x" stays "\x".
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'p') { sb.Append('|'); i++; }
                    else if (n == 'e') { sb.Append('='); i++; }
                    else if (n == '\\') { sb.Append('\\'); i++; }
                    else sb.Append(s[i]);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
