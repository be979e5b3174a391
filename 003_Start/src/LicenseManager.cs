using Start.Cloud;

namespace Start
{
    /// <summary>公版许可门面 —— 转发到联网验证 <see cref="LicenseGate"/>。</summary>
    public static class LicenseManager
    {
        /// <summary>启动前自检。</summary>
        public static bool EnsureLicensed() => LicenseGate.Ensure();

        /// <summary>许可状态文本。</summary>
        public static string GetStatusText() => LicenseGate.StatusText();
    }
}
