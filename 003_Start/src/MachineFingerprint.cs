/*
 * Reads board UUID, board serial, CPU ID and the C: volume serial through WMI, plus the registry
 * MachineGuid, and caches the result for the process. Get computes the fingerprint once under a
 * double-checked lock, and WarmUp runs that work on the thread pool. Any missing field is replaced
 * by a placeholder built from MachineGuid. BuildMachineCode hashes the four hardware fields into a
 * 32-character uppercase hex code. ToRequestJson serialises the five raw fields without the code.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Start
{
    /// <summary>
    /// 本机硬件指纹：主板UUID + 主板序列号 + CPU ID + 硬盘序列号，
    /// 加上 MachineGuid 作为兜底防止主板 OEM 字段为空。
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Stays null until the first Get call and is never replaced afterwards.
        /// </summary>
        private static FpInfo _cached;
        private static readonly object _lock = new object();

        public class FpInfo
        {
            public string BoardUuid;
            public string BoardSn;
            public string CpuId;
            public string DiskSn;
            public string MachineGuid;
            public string MachineCode;
        }

        /// <summary>获取当前机器指纹。</summary>
        public static FpInfo Get()
        {
            // The lock-free read is the fast path. The second check inside the lock stops two
            // racing threads from both running the slow WMI queries.
            if (_cached != null) return _cached;
            lock (_lock)
            {
                if (_cached != null) return _cached;
                _cached = Compute();
                return _cached;
            }
        }

        /// <summary>异步预热硬件指纹缓存（WMI 查询在后台执行）。</summary>
        public static void WarmUp()
        {
            // Fire-and-forget: any failure to queue the work item is ignored, and Get simply
            // computes on first real use.
            try { System.Threading.ThreadPool.QueueUserWorkItem(_ => { Get(); }); } catch { }
        }

        private static FpInfo Compute()
        {
            var fp = new FpInfo();
            // Read first because every placeholder below is built from it.
            string machineGuid = SafeMachineGuid();
            fp.MachineGuid = machineGuid;

            // 各 WMI 查询走 try/catch，个别字段读不到仍然继续
            fp.BoardUuid = Query("Win32_ComputerSystemProduct", "UUID");
            fp.BoardSn   = Query("Win32_BaseBoard", "SerialNumber");
            fp.CpuId     = Query("Win32_Processor", "ProcessorId");
            // This value is the VolumeSerialNumber of logical drive C:, filtered by the WHERE
            // clause.
            fp.DiskSn    = Query("Win32_LogicalDisk", "VolumeSerialNumber", "DeviceID='C:'");

            // 如果关键硬件字段缺失，则使用 MachineGuid 保底
            if (string.IsNullOrWhiteSpace(fp.BoardUuid)) fp.BoardUuid = "NA_" + machineGuid + "_uuid";
            // The per-field suffixes keep placeholders distinct, for example "NA_<guid>_board" and
            // "NA_<guid>_cpu". This means the hashes still differ when all hardware fields are
            // missing.
            if (string.IsNullOrWhiteSpace(fp.BoardSn))   fp.BoardSn   = "NA_" + machineGuid + "_board";
            if (string.IsNullOrWhiteSpace(fp.CpuId))     fp.CpuId   = "NA_" + machineGuid + "_cpu";
            if (string.IsNullOrWhiteSpace(fp.DiskSn))    fp.DiskSn  = "NA_" + machineGuid + "_disk";

            // 由各字段的 SHA256 摘要求 MachineCode
            fp.MachineCode = BuildMachineCode(fp);

            return fp;
        }

        /// <summary>构造 MachineCode（各字段 SHA256 截取 16 位后拼接，再求 SHA256 截取 32 位）。</summary>
        public static string BuildMachineCode(FpInfo info)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Each field's 64-character hash is cut to 16 characters. Four parts joined with "|"
            // make 67 characters, which are hashed again and cut to 32. MachineGuid affects the
            // code only through placeholders.
            foreach (var item in new[] { info.BoardUuid, info.BoardSn, info.CpuId, info.DiskSn })
                parts.Add(Sha256Hex(item).Substring(0, 16));
            return Sha256Hex(string.Join("|", parts)).Substring(0, 32).ToUpperInvariant();
        }

        public static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                // A null input hashes as the empty string. The result is always 64 lowercase hex
                // characters.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) sb.Append(b.ToString("X2"));
                return sb.ToString().ToLowerInvariant();
            }
        }

        /// <summary>打包为 JSON，供 API 传输。</summary>
        public static string ToRequestJson()
        {
            var fp = Get();
            // Built by string concatenation. Each value passes through Esc, and MachineCode is
            // left out.
            return "{\"board_uuid\":\"" + Esc(fp.BoardUuid) + "\"," +
                   "\"board_sn\":\"" + Esc(fp.BoardSn) + "\"," +
                   "\"cpu_id\":\"" + Esc(fp.CpuId) + "\"," +
                   "\"disk_sn\":\"" + Esc(fp.DiskSn) + "\"," +
                   "\"machine_guid\":\"" + Esc(fp.MachineGuid) + "\"}";
        }

        private static string Esc(string s)
        {
            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Query(string wmiClass, string prop, string where = null)
        {
            try
            {
                string sql = "SELECT " + prop + " FROM " + wmiClass;
                if (where != null) sql += " WHERE " + where;
                using (var s = new ManagementObjectSearcher(sql))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        var v = o[prop];
                        // Only the first returned object counts. A null or placeholder value
                        // breaks out and gives null. For example, " 0 " trims to "0" and is
                        // rejected.
                        if (v == null) break;
                        string val = v.ToString().Trim();
                        // OEM 镜像经常把字段填成 0 / None / 占位文本，视为未取到
                        if (val == "" || val == "0" || val == "None" || val == "To be filled by O.E.M.")
                            break;
                        return val;
                    }
                }
            }
            catch { /* 忽略，走 MachineGuid 兜底 */ }
            // Null when there are no rows, the value is rejected, or the query throws. Compute
            // then substitutes the MachineGuid placeholder.
            return null;
        }

        private static string SafeMachineGuid()
        {
            try
            {
                // Registry64 reads the 64-bit hive even from a 32-bit process. A missing subkey
                // gives null, which bk?. handles.
                using (var bk = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var v = bk?.GetValue("MachineGuid");
                    if (v != null) return v.ToString();
                }
            }
            catch { }
            // If MachineGuid cannot be read, the machine name is used, then "UNKNOWN".
            try { return Environment.MachineName; } catch { return "UNKNOWN"; }
        }
    }
}
