/*
 * Gates features on a license. IsAllowed is a quick offline check for display. Ensure requires an
 * online validation and, if that fails, shows the login window once and validates again. A
 * detected clock rollback refuses access in both cases.
 */
using System.Runtime.CompilerServices;

namespace Start.Cloud
{
    /// <summary>
    /// 许可门：本地令牌须经内置公钥验签、未过期、与本机指纹一致，并通过在线校验；
    /// 否则引导登录，登录成功后再判一次。
    /// </summary>
    public static class LicenseGate
    {
        /// <summary>本地判定（界面显示用，不联网）。</summary>
        public static bool IsAllowed()
        {
            return !ClockGuard.IsRolledBack() && CloudSession.HasValidToken();
        }

        public static string StatusText()
        {
            return CloudSession.GetStatusText();
        }

        /// <summary>功能入口前调用：未授权时弹出登录窗口。</summary>
        public static bool Ensure()
        {
            // A rolled-back clock refuses access immediately, without offering a login.
            if (ClockGuard.IsRolledBack()) return false;
            if (CloudSession.ValidateOnline()) return true;
            bool loggedIn;
            try { loggedIn = ShowLogin(); }
            catch { loggedIn = false; }
            // A cancelled login, or any exception while showing the window, gives false. A
            // successful login still has to pass the online check.
            return loggedIn && CloudSession.ValidateOnline();
        }

        // 单独成方法：没有 WPF 的环境里只在这里失败
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ShowLogin()
        {
            var win = new LoginWindow();
            return win.ShowDialog() == true;
        }
    }
}
