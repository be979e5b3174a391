/*
 * Makes sure the current user's WinINet proxy exception list holds corel.com and *.corel.com, and
 * reports a status string instead of throwing. EnsureCorelBypass reads ProxyOverride, appends any
 * missing entry, writes the list back, then calls RefreshWinInet so running WinINet clients reload
 * their settings.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Start
{
    internal static class ProxyBypass
    {
        private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string ProxyOverrideName = "ProxyOverride";
        private const string AutoConfigUrlName = "AutoConfigURL";
        private const int InternetOptionRefresh = 37;
        private const int InternetOptionSettingsChanged = 39;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static string EnsureCorelBypass()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsPath))
                {
                    if (key == null) return "失败：无法打开 Internet Settings";
                    // Reads the raw text without expanding environment names; a missing value
                    // yields the empty default.
                    string existing = Convert.ToString(key.GetValue(ProxyOverrideName, "", RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
                    string autoConfig = Convert.ToString(key.GetValue(AutoConfigUrlName, ""));
                    // Splitting "a; ;b" gives "a", " ", "b"; trimming and the length filter leave
                    // [a, b].
                    var items = existing.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
                    bool changed = false;
                    foreach (string token in new[] { "corel.com", "*.corel.com" })
                    {
                        // The case-insensitive match means an existing "Corel.com" counts and is
                        // not added again.
                        if (!items.Any(t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase)))
                        {
                            items.Add(token);
                            changed = true;
                        }
                    }
                    // A non-empty AutoConfigURL means a PAC script is set, and that script may
                    // ignore this list.
                    string pacNote = (autoConfig ?? "").Trim().Length > 0 ? "（当前使用 PAC，绕过列表可能不生效）" : "";
                    // Nothing is written or refreshed when both entries were already present.
                    if (!changed)
                        return "Corel 代理绕过已存在" + pacNote;
                    key.SetValue(ProxyOverrideName, string.Join(";", items), RegistryValueKind.String);
                    RefreshWinInet();
                    return "已追加 Corel 代理绕过" + pacNote;
                }
            }
            catch (Exception ex)
            {
                // Registry or access errors come back as a failure-prefixed message.
                return "失败：" + ex.Message;
            }
        }

        private static void RefreshWinInet()
        {
            try
            {
                // Settings-changed comes before refresh; the null handle applies to the whole
                // process, and both results are ignored.
                InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
            }
            catch { }
        }
    }
}
