/*
 * Detects a system clock set back to an earlier day by keeping the latest day seen in a signed
 * file under the roaming application data folder. VerifyAndStamp checks today against that record
 * and moves it forward, while IsRolledBack only checks. Read and Write share the file format:
 * Base64 of UTF-8 text holding the date, a bar, then a signature from Sig.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Start
{
    /// <summary>
    /// 简易防时钟回拨：记录程序见过的最晚日期，若当前日期早于它，
    /// 视为用户回拨了系统时间（常用于延长授权期），后续功能性查询返回失败。
    /// 不依赖网络（离线可用）；记录文件用固定盐加 SHA256 防手改。
    /// </summary>
    public static class ClockGuard
    {
        private const string Salt = "CLOCK_GUARD_SALT_PLACEHOLDER";

        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Start", ".clock");
            }
        }

        /// <summary>读取记录的最晚日期并更新；返回当前是否通过校验。false 表示检测到回拨。</summary>
        public static bool VerifyAndStamp()
        {
            try
            {
                DateTime now = DateTime.Today;
                DateTime? last = Read();
                // The same day passes without a write; a later day passes and is written; a day
                // earlier than the record fails and leaves the record unchanged.
                if (last != null && now < last.Value)
                    return false;
                if (last == null || now > last.Value)
                    Write(now);
                return true;
            }
            catch
            {
                return true; // 记录故障不影响正常使用
            }
        }

        public static bool IsRolledBack()
        {
            try
            {
                DateTime? last = Read();
                return last != null && DateTime.Today < last.Value;
            }
            catch
            {
                return false;
            }
        }

        private static DateTime? Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                string content = Encoding.UTF8.GetString(
                    Convert.FromBase64String(File.ReadAllText(FilePath).Trim()));
                int bar = content.LastIndexOf('|');
                // A bar at index 0, or no bar at all, means an empty or missing date, which is
                // treated like no record.
                if (bar <= 0) return null;
                string date = content.Substring(0, bar);
                string sig = content.Substring(bar + 1);
                // A tampered or unreadable record reads as null, so the next VerifyAndStamp passes
                // and overwrites it with today.
                if (Sig(date) != sig) return null; // 手改过
                DateTime d;
                return DateTime.TryParse(date, out d) ? (DateTime?)d : null;
            }
            catch
            {
                return null;
            }
        }

        private static void Write(DateTime date)
        {
            try
            {
                string d = date.ToString("yyyy-MM-dd");
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string content = d + "|" + Sig(d);
                File.WriteAllText(FilePath, Convert.ToBase64String(Encoding.UTF8.GetBytes(content)));
            }
            catch { }
        }

        private static string Sig(string date)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(date + Salt));
                var sb = new StringBuilder();
                // Only the first 8 hash bytes are kept, giving 16 uppercase hex characters that
                // Read compares exactly.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
