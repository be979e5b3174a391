/*
 * Maps a host major version to a profile holding its support level, baseline capabilities,
 * verification state and notes. CdrVersionCatalog.ForMajor builds a new profile on every call,
 * choosing it by range checks. CdrVersionProfile exposes the result plus two derived flags and a
 * display string.
 */
namespace Start.Core.Cdr
{
    public sealed class CdrVersionProfile
    {
        public int MajorVersion;
        public string DisplayName;
        public CdrSupportLevel SupportLevel;
        /// <summary>
        /// Copied into CdrCapabilities.Caps by CdrProbe.BuildCapabilities.
        /// </summary>
        public CdrCap BaselineCaps;
        public bool Verified;

        /// <summary>
        /// 兼容模式默认开启。敢用就让用户用：功能先放开，
        /// 真实用户用一遍就把已知崩溃/缺失暴露出来 —— 崩溃就修、白名单就擦。
        /// 这比预先收窄能力、让用户看到少能力更接近“可用性恢复优先”。
        /// </summary>
        public bool AllowHighRiskFeatures;

        public string Notes;

        /// <summary>
        /// True only when the level is Stable and Verified is set; in ForMajor that combination
        /// occurs for StableMajor alone.
        /// </summary>
        public bool IsStable { get { return SupportLevel == CdrSupportLevel.Stable && Verified; } }
        public bool IsCompat { get { return SupportLevel == CdrSupportLevel.Compat; } }

        public override string ToString()
        {
            // Appends an unverified or verified suffix after the support level, so Compat and
            // Experimental profiles always show as unverified.
            return string.Format("{0}（主版本 {1}，{2}{3}）", DisplayName, MajorVersion, SupportLevel, Verified ? "，已验证" : "，未验证");
        }
    }

    public static class CdrVersionCatalog
    {
        /// <summary>当前主版本。改它就是真正的“版本分支”决策 —— 必须有实机验证依据。</summary>
        public const int StableMajor = 26; // CDR 2025

        /// <summary>
        /// Branch order is significant. The exact StableMajor match is taken first, then 21–25,
        /// 14–20, 27, any other value above StableMajor, and finally everything else. Every branch
        /// sets AllowHighRiskFeatures to true, so only SupportLevel, Verified, BaselineCaps,
        /// DisplayName and Notes vary between branches.
        /// </summary>
        public static CdrVersionProfile ForMajor(int major)
        {
            if (major == StableMajor)
            {
                return new CdrVersionProfile
                {
                    MajorVersion = major,
                    DisplayName = "CDR 2025",
                    SupportLevel = CdrSupportLevel.Stable,
                    BaselineCaps = CdrCapTable.All2025,
                    Verified = true,
                    AllowHighRiskFeatures = true,
                    Notes = "当前主版本，所有功能默认开放；任何兼容改动不得改变这条路径。"
                };
            }

            // 默认放开实验性能力：功能先放开 -> 真实用户暴露已知崩溃 / 缺失
            // -> 已知崩溃才改白名单原因，未知问题继续日志分析。
            if (major >= 21 && major <= 25)
                return new CdrVersionProfile
                {
                    MajorVersion = major, DisplayName = "CDR 主版本 " + major, SupportLevel = CdrSupportLevel.Compat,
                    BaselineCaps = CdrCapTable.ModernBase, Verified = false, AllowHighRiskFeatures = true,
                    Notes = "兼容模式：默认放行所有功能，让真实用户使用暴露问题；已知崩溃后才加版本区间或 safe-mode。"
                };

            if (major >= 14 && major <= 20)
                return new CdrVersionProfile
                {
                    MajorVersion = major, DisplayName = "CDR 主版本 " + major, SupportLevel = CdrSupportLevel.Compat,
                    BaselineCaps = CdrCapTable.LegacyBase, Verified = false, AllowHighRiskFeatures = true,
                    Notes = "旧签名体系：基础能力保守，但功能默认放行用于真机测试；崩溃后按日志修。"
                };

            // CDR 2026 is v27. Keep it in experimental mode: LateBind
            // detection already tries 27 first; never silently treat unknown as stable.
            if (major == 27)
                return new CdrVersionProfile
                {
                    MajorVersion = major, DisplayName = "CDR 2026", SupportLevel = CdrSupportLevel.Experimental,
                    BaselineCaps = CdrCapTable.ModernBase, Verified = false, AllowHighRiskFeatures = true,
                    Notes = "官方 2026 = v27.x（截至 2026-09 为 v27.2）；API 仍按保守基线，功能默认放行，真实差异以用户日志为准。"
                };

            // Because 27 is handled above, this branch covers 28 and later; for example, 30
            // becomes Experimental with the modern baseline and a generic display name.
            if (major > StableMajor)
                return new CdrVersionProfile
                {
                    MajorVersion = major, DisplayName = "CDR 主版本 " + major, SupportLevel = CdrSupportLevel.Experimental,
                    BaselineCaps = CdrCapTable.ModernBase, Verified = false, AllowHighRiskFeatures = true,
                    Notes = "未来新版本：能力基线保守，但功能默认放行用于反馈；不预关闭。"
                };

            // Reached for major values up to 13, including the 0 left by a failed parse and any
            // negative number.
            return new CdrVersionProfile
            {
                MajorVersion = major, DisplayName = "未知 CDR 版本", SupportLevel = CdrSupportLevel.Unknown,
                BaselineCaps = CdrCapTable.LegacyBase, Verified = false, AllowHighRiskFeatures = true,
                Notes = "版本识别失败：按最保守能力运行，但保留功能入口，靠日志定位实际版本。"
            };
        }
    }
}
