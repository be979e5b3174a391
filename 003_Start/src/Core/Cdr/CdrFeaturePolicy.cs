/*
 * Holds a case-insensitive registry of rules that tie a named feature to a risk level, version
 * bounds and the CDR capabilities it depends on. The static constructor seeds six rules, and `Add`
 * can register more or replace them. `IsAllowed` looks a rule up through `Get` and then applies
 * version bounds and safe mode, while `Explain` turns the same rule into a readable line.
 */
using System;
using System.Collections.Generic;

namespace Start.Core.Cdr
{
    /// <summary>
    /// 功能开关不是 UI 按钮状态，而是声明“某个功能依赖哪些 CDR 能力”。
    /// 比如选择相同依赖查找对象，拆单依赖文本对象，尺寸依赖标注对象。
    /// </summary>
    public sealed class CdrFeatureRule
    {
        public string Tag;
        public CdrFeatureRisk Risk;
        public bool RequireVerified;
        public CdrCap RequiredCaps;
        public string Note;
        /// <summary>
        /// MinMajor and MaxMajor use 0 to mean no bound on that side, which is the constructor
        /// default.
        /// </summary>
        public int MinMajor;
        public int MaxMajor;

        public CdrFeatureRule(string tag, CdrFeatureRisk risk, bool requireVerified, CdrCap requiredCaps, string note, int minMajor = 0, int maxMajor = 0)
        {
            Tag = tag;
            Risk = risk;
            RequireVerified = requireVerified;
            RequiredCaps = requiredCaps;
            Note = note;
            MinMajor = minMajor;
            MaxMajor = maxMajor;
        }
    }

    public static class CdrFeaturePolicy
    {
        static readonly Dictionary<string, CdrFeatureRule> Rules;

        static CdrFeaturePolicy()
        {
            // Keys ignore case, so "Dimension" and "dimension" find the same rule.
            Rules = new Dictionary<string, CdrFeatureRule>(StringComparer.OrdinalIgnoreCase);
            Add(new CdrFeatureRule("dimension", CdrFeatureRisk.High, true, CdrCap.NativeDimension, "尺寸标注依赖 CreateLinearDimension / 标注枚举，跨版本差异大。"));
            Add(new CdrFeatureRule("select_same", CdrFeatureRisk.High, true, CdrCap.CqlFind, "选择相同依赖 FindShapes/CQL，旧版本只能走遍历降级。"));
            Add(new CdrFeatureRule("advanced_props", CdrFeatureRisk.High, true, CdrCap.DataFieldsDoc, "高级属性依赖 DataFields / ObjectData / 偏好读取。"));
            Add(new CdrFeatureRule("batch_export", CdrFeatureRisk.High, true, CdrCap.ExportBitmap16, "批量导出依赖 ExportBitmap 参数与导出滤镜，跨版本签名不同。"));
            Add(new CdrFeatureRule("text_split", CdrFeatureRisk.High, true, CdrCap.StorySize, "文字拆单会改写文本对象，必须先验证目标版本文本模型。"));
            Add(new CdrFeatureRule("fix_text_stroke", CdrFeatureRisk.High, true, CdrCap.StorySize, "修复文字笔顺是破坏性操作，未验证版本默认关闭。"));
        }

        public static void Add(CdrFeatureRule rule)
        {
            if (rule == null || string.IsNullOrEmpty(rule.Tag)) return;
            // A rule with a null or empty tag is silently skipped. A repeated tag overwrites the
            // earlier rule instead of throwing.
            Rules[rule.Tag] = rule;
        }

        public static CdrFeatureRule Get(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            CdrFeatureRule r;
            return Rules.TryGetValue(tag, out r) ? r : null;
        }

        public static bool IsAllowed(string tag, CdrVersionProfile profile, CdrCapabilities caps, bool safeMode = false)
        {
            // With no profile or capabilities to check against, every feature is allowed.
            if (profile == null || caps == null) return true;
            CdrFeatureRule r = Get(tag);
            // Tags without a rule count as ordinary features and are always allowed.
            if (r == null) return true;
            // For example, with MinMajor 20 a profile whose MajorVersion is 19 is refused.
            if (r.MinMajor > 0 && profile.MajorVersion < r.MinMajor) return false;
            if (r.MaxMajor > 0 && profile.MajorVersion > r.MaxMajor) return false;
            // In safe mode only Low-risk rules pass, so all six seeded High rules are blocked.
            if (safeMode && r.Risk != CdrFeatureRisk.Low) return false;
            return true;
        }

        public static string Explain(string tag)
        {
            CdrFeatureRule r = Get(tag);
            if (r == null) return "普通功能";
            // Joins the risk enum's name with the rule's note.
            return r.Risk + "；" + r.Note;
        }
    }
}
