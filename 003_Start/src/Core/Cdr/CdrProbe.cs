/*
 * Locates a COM automation application by trying a fixed ProgID list, then reads its Version
 * property through late binding to derive host details and a capability set. TryConnect returns
 * the live object, while BuildAddonHost describes an object the caller already holds. Both parse
 * the major number, and capabilities come from CdrVersionCatalog through BuildCapabilities.
 */
using System;
using System.Runtime.InteropServices;

namespace Start.Core.Cdr
{
    /// <summary>
    /// 可替换 COM 探测器。
    /// </summary>
    public static class CdrProbe
    {
        /// <summary>
        /// Order matters: the first ProgID that yields an object wins, so higher versions are
        /// preferred and the unversioned ProgID is only the last fallback.
        /// </summary>
        static readonly string[] ProgIds = new[]
        {
            "CorelDRAW.Application.27", "CorelDRAW.Application.26", "CorelDRAW.Application.25",
            "CorelDRAW.Application.24", "CorelDRAW.Application.23", "CorelDRAW.Application.22",
            "CorelDRAW.Application.21", "CorelDRAW.Application.20", "CorelDRAW.Application.19",
            "CorelDRAW.Application.18", "CorelDRAW.Application.17", "CorelDRAW.Application.16",
            "CorelDRAW.Application.15", "CorelDRAW.Application.14", "CorelDRAW.Application"
        };

        /// <summary>
        /// 按 ProgID 顺序连接首个可用版本；全部失败返回 null。
        /// </summary>
        public static object TryConnect(out CdrHostInfo host, out CdrCapabilities caps)
        {
            host = null;
            caps = null;
            foreach (string progId in ProgIds)
            {
                try
                {
                    Type t = Type.GetTypeFromProgID(progId);
                    if (t == null) continue;

                    object app = null;
                    // Attaching to a running instance is tried first; a new instance is started
                    // only if that throws or yields nothing.
                    try { app = Marshal.GetActiveObject(progId); } catch { /* 无运行实例则新建 */ }
                    if (app == null) { try { app = Activator.CreateInstance(t); } catch { } }
                    if (app == null) continue;

                    string ver = "";
                    int major = 0;
                    try { ver = (string)((dynamic)app).Version; } catch { }
                    try
                    {
                        if (!string.IsNullOrEmpty(ver))
                        {
                            string[] p = ver.Split('.');
                            // Only the text before the first dot is parsed, so "26.1.0" gives 26.
                            // An empty or non-numeric version leaves major at 0, which ForMajor
                            // maps to the unknown profile.
                            if (p.Length > 0) int.TryParse(p[0], out major);
                        }
                    }
                    catch { }

                    // Is64Bit is inferred from the major number alone (21 or above), not queried
                    // from the process.
                    host = new CdrHostInfo { Kind = CdrHostKind.ComLateBind, ProgId = progId, Version = ver, MajorVersion = major, Is64Bit = major >= 21 };
                    caps = BuildCapabilities(major, ver);
                    return app;
                }
                catch { continue; }
            }
            return null;
        }

        /// <summary>为传入的 app 构建插件宿主信息 —— 不要与 COM 探测混淆。</summary>
        public static CdrHostInfo BuildAddonHost(object app)
        {
            string ver = "";
            // 26 is kept when the version cannot be read, but a non-numeric first part makes
            // TryParse set major to 0.
            int major = 26;
            try { ver = (string)((dynamic)app).Version; } catch { }
            try
            {
                if (!string.IsNullOrEmpty(ver))
                {
                    string[] p = ver.Split('.');
                    if (p.Length > 0) int.TryParse(p[0], out major);
                }
            }
            catch { }
            return new CdrHostInfo { Kind = CdrHostKind.Addon2025, ProgId = "CorelDRAW.Application." + major, Version = ver, MajorVersion = major, Is64Bit = major >= 21 };
        }

        public static CdrCapabilities BuildCapabilities(int major, string ver)
        {
            CdrVersionProfile pr = CdrVersionCatalog.ForMajor(major);
            return new CdrCapabilities { Caps = pr.BaselineCaps, MajorVersion = major, VersionString = ver, Profile = pr };
        }
    }
}
