/*
 * Is the per-session snapshot that Ensure builds. Allows permits any tag while Profile or
 * Capabilities is missing, and otherwise delegates the decision, including safe mode, to
 * CdrFeaturePolicy.
 */
using Corel.Interop.VGCore;

namespace Start.Core.Cdr
{
    /// <summary>
    /// 一次会话的 CDR 兼容快照：宿主 + 能力 + 版本画像 + 安全模式。
    /// 由 <see cref="CdrCompatibility.Ensure"/> 建立。
    /// </summary>
    public sealed class CdrCompatibilityState
    {
        public CdrHostInfo Host;
        public CdrCapabilities Capabilities;
        public CdrVersionProfile Profile;
        public bool SafeMode;

        /// <summary>诊断摘要（写日志用）。</summary>
        public string Summary;

        public bool Allows(string tag)
        {
            if (Profile == null || Capabilities == null)
                return true;
            return CdrFeaturePolicy.IsAllowed(tag, Profile, Capabilities, SafeMode);
        }

        public override string ToString()
        {
            // Summary is preferred, then the profile text, then a not-initialized notice.
            return Summary ?? (Profile == null ? "CDR 兼容状态未初始化" : Profile.ToString());
        }
    }
}
