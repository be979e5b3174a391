/*
 * Keeps the signed-in account's session in static properties, saves it to a per-user
 * DPAPI-encrypted JSON file under CloudConfig.Dir, and keeps it in step with the server through
 * CloudClient calls. Start loads the file. When the token passes HasValidToken, Start also starts
 * a timer whose Tick refreshes the signed token every 6 hours and sends a heartbeat. Login,
 * Register, ForceRefresh, ValidateOnline and TrySilentRefresh merge server replies into the same
 * fields. VerifyAndParse checks a token against the embedded RSA public key before its plan, exp,
 * dev and mc claims are used. Any 401 from a session endpoint goes through HandleRevoked, which
 * wipes memory and the file before raising events.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Start.Cloud
{
    /// <summary>登录会话（内存 + 本机加密文件）与在线校验/心跳。</summary>
    public static class CloudSession
    {
        /// <summary>
        /// Public key that VerifyAndParse loads to check the RSA-SHA256 signature of every token; a
        /// token not signed by the matching private key is rejected.
        /// </summary>
        internal const string ServerPublicKeyXml = "<RSAKeyValue><Modulus>owP0UzbzBviqoYbgzFwaNYfer92CaR8fm/Q8TIngpUBhQ7KPhrI9Uj3PBJCcfpqhQV8Ca9l8tmhRC6QQ2nhm8SqwHYiudnmJdpdjPSd/+Dnl7e0rbK+uEVlceQkleL3RzJFSLHcfmAVccZcRz8hRaXaEpPFqJysoc1ad0uCokbh1VX7pOkvKIigTdMgrF0p54PdmnYTr1Ad61HyryvEsjpGNMZyys8nvvcqe4tDoZmnta0Fo5lfOYM3yVFtQJEsnFgClmbzorkHEnBLAp5WOnlNINx2FCNdb/CJZG9qpi8mEjYoqafCKq0zjQQXYBJ7EuM4Ltq2z3rp0krl5e2dC+EYJNjHgOVQnewXPReztgGezysKxJhUzvUsWAH8jSbfXBIWhdS408tHFxRVNtDXwOuavukodXRuW8SYTwTSHIVIge6YNm0FeT4m91LhXPhwx6GnXnNCUVkdSXTw90+1nLXHwyqa2OAbVL1QQ68QUGq2/h/fqHwXO0I3g/bUOrER82EBt0qfDR4H3q0xyuY1WyUDWFZiaBF5pf4ie+t/KEsKp60XT4PZf5GfijrVJEmkt/eFCYNZD2k11KGYdvuSd6HtZoKbcsteclqw1e2DIH94D3a3mlBuUq/N2N8zre/ugu8y+dyjNkqf3k9cZehWH7NW1ucKaAzShGqQHwu/zB6E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal const string UpdatePublicKeyXml = "<RSAKeyValue><Modulus>owP0UzbzBviqoYbgzFwaNYfer92CaR8fm/Q8TIngpUBhQ7KPhrI9Uj3PBJCcfpqhQV8Ca9l8tmhRC6QQ2nhm8SqwHYiudnmJdpdjPSd/+Dnl7e0rbK+uEVlceQkleL3RzJFSLHcfmAVccZcRz8hRaXaEpPFqJysoc1ad0uCokbh1VX7pOkvKIigTdMgrF0p54PdmnYTr1Ad61HyryvEsjpGNMZyys8nvvcqe4tDoZmnta0Fo5lfOYM3yVFtQJEsnFgClmbzorkHEnBLAp5WOnlNINx2FCNdb/CJZG9qpi8mEjYoqafCKq0zjQQXYBJ7EuM4Ltq2z3rp0krl5e2dC+EYJNjHgOVQnewXPReztgGezysKxJhUzvUsWAH8jSbfXBIWhdS408tHFxRVNtDXwOuavukodXRuW8SYTwTSHIVIge6YNm0FeT4m91LhXPhwx6GnXnNCUVkdSXTw90+1nLXHwyqa2OAbVL1QQ68QUGq2/h/fqHwXO0I3g/bUOrER82EBt0qfDR4H3q0xyuY1WyUDWFZiaBF5pf4ie+t/KEsKp60XT4PZf5GfijrVJEmkt/eFCYNZD2k11KGYdvuSd6HtZoKbcsteclqw1e2DIH94D3a3mlBuUq/N2N8zre/ugu8y+dyjNkqf3k9cZehWH7NW1ucKaAzShGqQHwu/zB6E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Guards only the creation of _timer in EnsureTimer; the session fields are written from
        /// timer and caller threads without this lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Signed token in the form payload.signature, both base64url; null when signed out. It is
        /// sent as the credential on every session request.
        /// </summary>
        public static string Token { get; private set; }
        public static string Phone { get; private set; }
        /// <summary>
        /// First taken from the signed payload, then overwritten by heartbeat replies, so it can
        /// differ from the exp claim that HasValidToken and DaysLeft read.
        /// </summary>
        public static string Exp { get; private set; }
        public static string Plan { get; private set; }
        /// <summary>
        /// Set by Start when above 0; it selects the per-version session file name and prefixes
        /// ClientKey.
        /// </summary>
        public static int CdrMajor { get; private set; }
        /// <summary>
        /// When true and ExpText is non-empty, status texts show ExpText instead of the "至 Exp"
        /// form.
        /// </summary>
        public static bool TrialUnlimited { get; private set; }
        public static long DeviceId { get; private set; }
        /// <summary>
        /// mc claim of the current token; HasValidToken re-reads mc from the token itself rather
        /// than this copy.
        /// </summary>
        public static string TokenMachineCode { get; private set; }
        /// <summary>
        /// Set by ForceRefresh, Login's callers and HandleRevoked to explain the last failure;
        /// Login clears it on success.
        /// </summary>
        public static string LastError { get; private set; }
        // 角色/地址/联系人字段
        public static string Role { get; private set; } = "individual";
        public static string RoleText { get; private set; } = "";
        public static string ExpText { get; private set; } = "";
        public static string Location { get; private set; } = "";
        public static string Contact { get; private set; } = "";
        /// <summary>
        /// Receives readable status lines through Raise; handler exceptions are swallowed there.
        /// </summary>
        public static event Action<string> StatusChanged;
        /// <summary>
        /// Raised by HandleRevoked after the session is already cleared, with the server message or
        /// a default text.
        /// </summary>
        public static event Action<string> Revoked;

        /// <summary>
        /// Created once by EnsureTimer; later logins reuse it, and while Token is empty each Tick
        /// returns at once.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Time of the last successful server contact. HasValidToken refuses a token when this is
        /// MinValue or more than 14 days old, so a loaded session works offline for up to 14 days
        /// after its stored lastContact.
        /// </summary>
        private static DateTime _lastContact = DateTime.MinValue;
        private static DateTime _lastRefresh = DateTime.MinValue;   // 签名令牌刷新时间（间隔节流）
        private static DateTime _lastValidate = DateTime.MinValue;  // 服务端在线校验时间（短缓存）
        /// <summary>
        /// With _lastValidate this forms ValidateOnline's 8-second cache; set true on success and
        /// on non-401 outcomes, false on 401 and by Clear.
        /// </summary>
        private static bool _lastValidateOk;

        public static string SessionPath
        {
            // With CdrMajor 24 the file is cloud_session_24.json; with 0 it is cloud_session.json.
            // Changing CdrMajor later points reads and writes at another file.
            get { return Path.Combine(CloudConfig.Dir, CdrMajor > 0 ? "cloud_session_" + CdrMajor + ".json" : "cloud_session.json"); }
        }

        /// <summary>
        /// Builds "major:processId", e.g. "24:5120", sent with Login; "0" is used for an unset
        /// major, and process id 0 if the current process can't be read.
        /// </summary>
        private static string ClientKey()
        {
            try
            {
                return (CdrMajor > 0 ? CdrMajor.ToString() : "0") + ":" + System.Diagnostics.Process.GetCurrentProcess().Id;
            }
            catch { return (CdrMajor > 0 ? CdrMajor.ToString() : "0") + ":0"; }
        }
        /// <summary>
        /// 0 when idle, 1 while Tick runs; swapped with Interlocked so timer callbacks and SyncOnce
        /// never run Tick concurrently.
        /// </summary>
        private static int _tickBusy;
        /// <summary>
        /// Set by the first Start call; later calls can still change CdrMajor but do nothing else.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Marks files written by WriteFile; Load treats content without this prefix as plain JSON.
        /// </summary>
        private const string DpapiPrefix = "DPAPI1:";

        // 应用启动时调用：加载本机会话 → 立即唤起后台协程对齐服务端授权 → 每 30s 心跳一次
        public static void Start(int cdrMajor = 0)
        {
            // Applied before the _started check, so a second call with another major changes
            // SessionPath even though nothing is reloaded.
            if (cdrMajor > 0) CdrMajor = cdrMajor;
            if (_started) return;          // 幂等：只启动一次后台协程
            _started = true;
            try
            {
                // Migration runs before Load so that a moved file is the one read.
                MigrateLegacySession();
                MachineFingerprint.WarmUp();
                CloudAgentClient.EnsureRunning();
                Load();
                // The timer and immediate sync start only for a token that verifies, matches this
                // machine, is unexpired and has contact within 14 days; otherwise Login starts the
                // timer later.
                if (HasValidToken())
                {
                    Raise("已登录：" + Phone + "（" + PlanName(Plan) + "，" + (TrialUnlimited && !string.IsNullOrEmpty(ExpText) ? ExpText : "至 " + Exp) + "）");
                    EnsureTimer();
                    // Runs Tick on the thread pool now instead of waiting 15 seconds for the first
                    // timer callback.
                    SyncOnce();
                }
                else Raise("未登录");
            }
            catch { }
        }

        /// <summary>当前是否持有任意会话令牌。业务流程的授权判定必须使用 HasValidToken。</summary>
        public static bool HasToken()
        {
            // True for any non-empty string, including an expired or unverifiable token.
            return !string.IsNullOrEmpty(Token);
        }

        // 历史版本所有 CDR 版本共用 cloud_session.json，而免费/付费许可按版本隔离。
        // 仅当当前进程之外没有其它 CDR 版本且目标文件不存在时一次性迁移，避免双开串号。
        private static void MigrateLegacySession()
        {
            // Without a known major the unversioned file is left where it is.
            if (CdrMajor <= 0) return;
            try
            {
                // Skipped when another major is running or installed, since either could still be
                // using the unversioned file.
                if (OtherCdrMajorRunning() || OtherCdrMajorInstalled()) return;
                var old = Path.Combine(CloudConfig.Dir, "cloud_session.json");
                var target = SessionPath;
                // Never overwrites an existing versioned file; if Move still fails, the catch
                // ignores it.
                if (!File.Exists(target) && File.Exists(old))
                    File.Move(old, target);
            }
            catch { }
        }

        /// <summary>
        /// Treats a sibling directory with an integer name other than CdrMajor that holds the
        /// program executable under Programs64 as another installed major. Any I/O error yields
        /// false.
        /// </summary>
        private static bool OtherCdrMajorInstalled()
        {
            try
            {
                // Four levels up from the assembly file: for R\24\A\B\x.dll the root is R, and a
                // sibling R\25 with Programs64 and the executable counts.
                var root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(
                    Path.GetDirectoryName(typeof(CloudSession).Assembly.Location))));
                foreach (var dir in Directory.GetDirectories(root))
                {
                    int major;
                    if (int.TryParse(Path.GetFileName(dir), out major) && major != CdrMajor &&
                        File.Exists(Path.Combine(dir, "Programs64", "CorelDRW.exe")))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scans processes with this process's name, skipping itself and any whose main module path
        /// can't be read; a different version number in the path means another major is running.
        /// </summary>
        private static bool OtherCdrMajorRunning()
        {
            try
            {
                var self = System.Diagnostics.Process.GetCurrentProcess();
                foreach (var p in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
                {
                    if (p.Id == self.Id) continue;
                    string path = null;
                    try { path = p.MainModule.FileName; } catch { }
                    if (string.IsNullOrEmpty(path)) continue;
                    // Captures the digits of the directory right after the suite folder, e.g.
                    // ...\25\... yields 25.
                    var m = System.Text.RegularExpressions.Regex.Match(path, @"CorelDRAW Graphics Suite\\(\d+)\\");
                    int major;
                    if (m.Success && int.TryParse(m.Groups[1].Value, out major) && major != CdrMajor)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>本地令牌是否签名有效、未过期、且与本机硬件指纹一致。</summary>
        public static bool HasValidToken()
        {
            try
            {
                // Checks in order: signature, mc claim equal to the current MachineFingerprint
                // code, exp parses and isn't before today, and last server contact within 14 days;
                // any exception counts as invalid.
                if (string.IsNullOrEmpty(Token)) return false;
                var p = VerifyAndParse(Token);
                if (p == null) return false;
                if (Str(p, "mc") != MachineFingerprint.Get().MachineCode) return false;
                var exp = Str(p, "exp");
                if (string.IsNullOrEmpty(exp)) return false;
                DateTime expDay;
                if (!DateTime.TryParse(exp, out expDay)) return false;
                // Compared against today's date, so a token whose exp falls today stays valid for
                // that whole day.
                if (expDay < DateTime.Today) return false;
                // A session loaded without lastContact, or one after Clear, fails here until the
                // next successful server reply.
                if (_lastContact == DateTime.MinValue) return false;
                // Example: last contact 15 days ago gives TotalDays 15 > 14, so the token is
                // refused even if exp is months away.
                if ((DateTime.Now - _lastContact).TotalDays > 14) return false;
                return true;
            }
            catch { return false; }
        }

        // 关键功能前的在线校验：仅 401 视为登录失效；网络异常或其它状态码时放行，结果短缓存 8 秒。
        public static bool ValidateOnline(int timeoutMs = 1200)
        {
            if (!HasValidToken()) return false;
            // 8 秒内已确认放行 → 沿用（短缓存，吸收密集点击）
            if (_lastValidateOk && (DateTime.Now - _lastValidate).TotalSeconds < 8) return true;
            try
            {
                var hb = CloudClient.Post("/session/heartbeat", "{}", Token, timeoutMs);
                if (hb.Ok)
                {
                    ApplyHeartbeat(hb);
                    _lastValidate = DateTime.Now;
                    _lastValidateOk = true;
                    return true;
                }
                // HandleRevoked clears the token, so later HasValidToken calls also fail and the
                // cache is not consulted.
                if (hb.Status == 401)
                {
                    _lastValidateOk = false;
                    HandleRevoked(hb.Message);
                    return false;
                }
                _lastValidate = DateTime.Now;
                _lastValidateOk = true;
                return true;
            }
            catch
            {
                _lastValidate = DateTime.Now;
                _lastValidateOk = true;
                return true;
            }
        }

        /// <summary>
        /// Merges a heartbeat reply: non-empty exp, role and roleText replace current values, while
        /// trialUnlimited, expText, location and contact replace them whenever the key is present,
        /// even when empty. Renewing _lastContact keeps HasValidToken's 14-day window open, and the
        /// file is rewritten.
        /// </summary>
        private static void ApplyHeartbeat(CloudClient.Resp hb)
        {
            _lastContact = DateTime.Now;
            var nExp = hb.Get("exp");
            if (!string.IsNullOrEmpty(nExp)) Exp = nExp;
            var nRole = hb.Get("role");
            if (!string.IsNullOrEmpty(nRole)) Role = NormalizeRole(nRole);
            var nRoleText = hb.Get("roleText");
            if (!string.IsNullOrEmpty(nRoleText)) RoleText = nRoleText;
            var nTrial = hb.Get("trialUnlimited");
            if (nTrial != null) TrialUnlimited = IsTrue(nTrial);
            var nExpText = hb.Get("expText");
            if (nExpText != null) ExpText = nExpText;
            var nLocation = hb.Get("location");
            if (nLocation != null) Location = nLocation;
            var nContact = hb.Get("contact");
            if (nContact != null) Contact = nContact;
            _lastValidate = DateTime.Now;   // 与 _lastContact 同时刷新，保持短缓存一致
            _lastValidateOk = true;
            TouchFile();
        }

        /// <summary>
        /// User-triggered heartbeat with a longer timeout. With CloudConfig.UseAgent set, it
        /// restarts a stopped local agent first, or restarts once after a status -1 if it hasn't
        /// restarted yet, so there are at most one restart and two posts. Failures return false
        /// with LastError set.
        /// </summary>
        public static bool ForceRefresh(int timeoutMs = 3500)
        {
            // Cleared first so no message from an earlier call survives a success.
            LastError = null;
            try
            {
                if (!HasToken()) { LastError = "请先登录"; return false; }
                var restarted = false;
                if (CloudConfig.UseAgent && !CloudAgentClient.IsRunning())
                    restarted = CloudAgentClient.Restart();
                var hb = CloudClient.Post("/session/heartbeat", "{}", Token, timeoutMs);
                if (hb.Status == -1 && CloudConfig.UseAgent && !restarted && CloudAgentClient.Restart())
                {
                    restarted = true;
                    hb = CloudClient.Post("/session/heartbeat", "{}", Token, timeoutMs);
                }
                if (hb.Ok)
                {
                    ApplyHeartbeat(hb);
                    return true;
                }
                if (hb.Status == 401)
                {
                    _lastValidateOk = false;
                    HandleRevoked(hb.Message);
                    // HandleRevoked has already set LastError to the server message or default, so
                    // this ?? keeps that text.
                    LastError = LastError ?? "登录状态已失效，请重新登录";
                    return false;
                }
                // Status -1 marks an unreachable server; other statuses are shown with the
                // optional server message.
                LastError = hb.Status == -1
                    ? "网络不可达，已尝试重启本地连接代理"
                    : "服务端返回 " + hb.Status + (string.IsNullOrEmpty(hb.Message) ? "" : "：" + hb.Message);
                return false;
            }
            catch (Exception e) { LastError = "刷新异常：" + e.Message; return false; }
        }

        /// <summary>令牌剩余可用天数（基于签名 exp）；无有效令牌返回 0。供界面显示，不参与放行判定。</summary>
        public static int DaysLeft()
        {
            try
            {
                var p = Token != null ? VerifyAndParse(Token) : null;
                if (p == null) return 0;
                DateTime exp;
                if (!DateTime.TryParse(Str(p, "exp"), out exp)) return 0;
                // Whole days from today to exp: an exp three days ahead gives 3, exp today gives
                // 0, a past exp gives a negative number.
                return (int)(exp - DateTime.Today).TotalDays;
            }
            catch { return 0; }
        }

        /// <summary>供主菜单显示的授权说明。</summary>
        public static string GetStatusText()
        {
            try
            {
                if (!string.IsNullOrEmpty(Token) && HasValidToken())
                {
                    // life and forever plans show a permanent label regardless of Exp.
                    var exp = Plan == "life" || Plan == "forever" ? "永久有效" :
                        (TrialUnlimited && !string.IsNullOrEmpty(ExpText) ? ExpText : "至 " + Exp);
                    return "已登录 " + Phone + "（" + PlanName(Plan) + "，" + exp + "）";
                }
                // A non-empty token that fails HasValidToken (expired, other machine, stale
                // contact, bad signature) gets the re-login text.
                if (!string.IsNullOrEmpty(Token))
                    return "登录已失效，请重新登录";
                return "未登录";
            }
            catch { return "授权状态未知"; }
        }

        // ---------------- 登录/退出 ----------------

        /// <summary>登录结果。</summary>
        public class LoginResult
        {
            public bool Ok;
            /// <summary>
            /// Server error code or a local one such as EMPTY, BAD_PHONE, NETWORK or EXCEPTION.
            /// </summary>
            public string Code;       // ERR_*
            public string Message;
            /// <summary>
            /// Filled only by Login when the server answers ALREADY_ONLINE.
            /// </summary>
            public string OtherDevice;
            public string OtherLastSeen;
        }

        // ---------------- 修改密码 ----------------

        /// <summary>修改已登录账号的密码。</summary>
        public static LoginResult ChangePassword(string oldPwd, string newPwd)
        {
            // Validates locally before posting: a valid token, both passwords present, new length
            // 6 to 32. The stored token is left unchanged on success.
            var r = new LoginResult();
            try
            {
                if (string.IsNullOrEmpty(Token) || !HasValidToken())
                { r.Code = "NO_TOKEN"; r.Message = "请先登录后再修改密码"; return r; }
                if (string.IsNullOrEmpty(oldPwd)) { r.Code = "EMPTY"; r.Message = "请输入原密码"; return r; }
                if (string.IsNullOrEmpty(newPwd)) { r.Code = "EMPTY"; r.Message = "请输入新密码"; return r; }
                if (newPwd.Length < 6 || newPwd.Length > 32)
                { r.Code = "BAD_REQUEST"; r.Message = "新密码长度需为 6-32 位"; return r; }

                var ser = new JavaScriptSerializer();
                var body = ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "oldPwd", oldPwd },
                    { "newPwd", newPwd }
                });
                var resp = CloudClient.Post("/account/password", body, Token, 8000);
                if (resp.Ok)
                {
                    r.Ok = true;
                    var backMsg = resp.Get("message");
                    r.Message = string.IsNullOrEmpty(backMsg) ? "密码已修改" : backMsg;
                    Raise("密码已修改");
                    return r;
                }
                r.Code = resp.Code;
                r.Message = resp.Message;
                if (string.IsNullOrEmpty(r.Message))
                    r.Message = resp.Status == 0 ? "无法连接服务器" : "修改失败（HTTP " + resp.Status + "）";
                return r;
            }
            catch (Exception e) { r.Code = "NETWORK"; r.Message = "网络异常：" + e.Message; return r; }
        }

        /// <summary>注册前发送短信验证码。</summary>
        public static LoginResult SendRegisterCode(string phone)
        {
            // Posts the trimmed phone without a token; -1 means unreachable, and other failures
            // keep the server code or fall back to HTTP_status, e.g. HTTP_429.
            var r = new LoginResult();
            try
            {
                phone = (phone ?? "").Trim();
                if (!IsChinaMobile(phone)) { r.Code = "BAD_PHONE"; r.Message = "请输入 11 位中国大陆手机号"; return r; }
                CloudAgentClient.EnsureRunning();
                var ser = new JavaScriptSerializer();
                var body = ser.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "phone", phone } });
                var resp = CloudClient.Post("/auth/register/send-code", body, null, 10000);
                if (resp.Status == -1)
                {
                    r.Code = "NETWORK";
                    r.Message = "连接服务器失败，请检查网络";
                    return r;
                }
                if (!resp.Ok)
                {
                    r.Code = resp.Code ?? ("HTTP_" + resp.Status);
                    r.Message = resp.Message ?? "验证码发送失败";
                    return r;
                }
                r.Ok = true;
                r.Message = "验证码已发送，5 分钟内有效";
                return r;
            }
            catch (Exception e) { r.Code = "EXCEPTION"; r.Message = "发送异常：" + e.Message; return r; }
        }

        /// <summary>注册账号；成功后自动登录并绑定本机。</summary>
        public static LoginResult Register(string phone, string pwd, string code)
        {
            // Checks phone format, password length 6 to 32 and a six-character code before
            // posting; on success it calls Login with the same credentials, so the timer starts as
            // for a normal login.
            var r = new LoginResult();
            try
            {
                phone = (phone ?? "").Trim();
                code = (code ?? "").Trim();
                if (!IsChinaMobile(phone)) { r.Code = "BAD_PHONE"; r.Message = "请输入 11 位中国大陆手机号"; return r; }
                if (pwd == null || pwd.Length < 6 || pwd.Length > 32) { r.Code = "BAD_PWD"; r.Message = "密码长度需为 6-32 位"; return r; }
                if (code.Length != 6) { r.Code = "BAD_CODE"; r.Message = "请输入 6 位数字验证码"; return r; }
                CloudAgentClient.EnsureRunning();

                var ser = new JavaScriptSerializer();
                var body = ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "phone", phone },
                    { "pwd", pwd },
                    { "code", code }
                });
                var resp = CloudClient.Post("/auth/register", body, null, 10000);
                if (resp.Status == -1)
                {
                    r.Code = "NETWORK";
                    r.Message = "连接服务器失败，请检查网络";
                    return r;
                }
                if (!resp.Ok)
                {
                    r.Code = resp.Code ?? ("HTTP_" + resp.Status);
                    r.Message = resp.Message ?? "注册失败";
                    return r;
                }
                // 注册成功 → 使用相同手机号/口令自动登录（服务端绑定本机）
                r = Login(phone, pwd);
                if (r.Ok) r.Message = "注册成功，已为你绑定本机并登录";
                else if (string.IsNullOrEmpty(r.Message)) r.Message = "账号已注册，但自动登录失败，请手动登录";
                return r;
            }
            catch (Exception e) { r.Code = "EXCEPTION"; r.Message = "注册异常：" + e.Message; return r; }
        }
        /// <summary>
        /// Accepts exactly 11 ASCII digits starting with 1 whose second digit is 3 to 9; a number
        /// starting 12, or one with 10 digits, fails.
        /// </summary>
        private static bool IsChinaMobile(string phone)
        {
            if (string.IsNullOrEmpty(phone) || phone.Length != 11) return false;
            if (phone[0] != '1') return false;
            if (phone[1] < '3' || phone[1] > '9') return false;
            for (int i = 0; i < phone.Length; i++)
                if (phone[i] < '0' || phone[i] > '9') return false;
            return true;
        }
        /// <summary>
        /// Posts credentials without a token and accepts the returned token only if VerifyAndParse
        /// succeeds. On success it fills the account fields, saves the token-derived plan, exp, dev
        /// and mc, marks contact and refresh as now, and starts the timer.
        /// </summary>
        public static LoginResult Login(string phone, string pwd)
        {
            var r = new LoginResult();
            try
            {
                CloudAgentClient.EnsureRunning();
                if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(pwd))
                { r.Message = "请输入手机号和密码"; r.Code = "EMPTY"; return r; }
                // The result is discarded; the call runs before ToRequestJson builds the
                // fingerprint part of the body.
                MachineFingerprint.Get();

                // Esc escapes only backslash and double quote for the JSON string literals; the fp
                // value is inserted as raw JSON.
                var body = "{\"phone\":\"" + Esc(phone.Trim()) + "\",\"pwd\":\"" + Esc(pwd) + "\",\"deviceName\":\"" + Esc(DeviceAlias()) + "\",\"clientKey\":\"" + Esc(ClientKey()) + "\",\"fp\":" + MachineFingerprint.ToRequestJson() + "}";
                var resp = CloudClient.Post("/auth/login", body, null, 8000);
                if (resp.Status == -1) { r.Code = "NETWORK"; r.Message = "连接服务器失败，请检查网络（" + CloudConfig.BaseUrl + "）"; return r; }
                if (!resp.Ok)
                {
                    r.Code = resp.Code ?? ("HTTP_" + resp.Status);
                    r.Message = resp.Message ?? "登录失败";
                    var j = resp.Json;
                    // ALREADY_ONLINE means the account is active on another device; the message
                    // then shows that device and its last-seen time, with fallbacks for missing
                    // values.
                    if (r.Code == "ALREADY_ONLINE" && j != null)
                    {
                        r.OtherDevice = resp.Get("device");
                        r.OtherLastSeen = resp.Get("lastSeen");
                        r.Message = "账号正在其他设备登录，请先退出后登录本机。\n\n在线设备：" + (r.OtherDevice ?? "未知") +
                            "\n最后活跃：" + (r.OtherLastSeen ?? "未知");
                    }
                    return r;
                }
                var token = resp.Get("token");
                var payload = VerifyAndParse(token);
                if (payload == null) { r.Code = "BAD_TOKEN"; r.Message = "服务端返回的令牌验签失败"; return r; }
                var acc = resp.Obj("account");
                // Nickname, location and contact come from the nested account object and become
                // empty strings when it or the key is missing.
                Nickname = (acc != null && acc.ContainsKey("nickname") && acc["nickname"] != null) ? acc["nickname"].ToString() : "";
                Location = (acc != null && acc.ContainsKey("location") && acc["location"] != null) ? acc["location"].ToString() : "";
                Contact = (acc != null && acc.ContainsKey("contact") && acc["contact"] != null) ? acc["contact"].ToString() : "";
                var roleFromResp = resp.Get("role");
                Role = string.IsNullOrEmpty(roleFromResp) ? "individual" : NormalizeRole(roleFromResp);
                RoleText = resp.Get("roleText") ?? "";
                TrialUnlimited = IsTrue(resp.Get("trialUnlimited"));
                ExpText = resp.Get("expText") ?? "";
                // Payload claims win over the reply's top-level plan and exp. Save writes the
                // file, so the fields set above must be assigned first to be stored.
                Save(token, Str(payload, "plan") ?? resp.Get("plan"), Str(payload, "exp") ?? resp.Get("exp"),
                     phone.Trim(), Num(payload, "dev"), Str(payload, "mc"));
                _lastContact = DateTime.Now;
                // Setting _lastRefresh now puts the first token refresh in Tick 6 hours after
                // login.
                _lastRefresh = DateTime.Now;
                LastError = null;
                r.Ok = true; r.Message = "登录成功";
                Raise("登录成功：" + Phone + "（" + PlanName(Plan) + "，" + (TrialUnlimited && !string.IsNullOrEmpty(ExpText) ? ExpText : "至 " + Exp) + "）");
                EnsureTimer();
                return r;
            }
            catch (Exception e) { r.Code = "EXCEPTION"; r.Message = "登录异常：" + e.Message; return r; }
        }

        public static void Logout(bool notifyServer = true)
        {
            try
            {
                // The server call is best effort: failures are ignored and local state is cleared
                // either way; notifyServer false skips it.
                if (notifyServer && !string.IsNullOrEmpty(Token))
                    CloudClient.Post("/session/logout", "{}", Token, 5000);
            }
            catch { }
            Clear();
            Raise("已退出登录");
        }

        private static void Clear()
        {
            // Resets the session fields to their signed-out defaults and deletes the file;
            // Nickname, LastError and _lastRefresh are not touched.
            Token = null; Phone = null; Exp = null; Plan = null; DeviceId = 0; TokenMachineCode = null;
            Role = "individual"; RoleText = ""; TrialUnlimited = false; ExpText = ""; Location = "";
            Contact = ""; _lastContact = DateTime.MinValue; _lastValidate = DateTime.MinValue; _lastValidateOk = false;
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
        }

        private static void EnsureTimer()
        {
            lock (_lock)
            {
                // After the first call this returns at once, so the schedule is set once per
                // process.
                if (_timer != null) return;
                // First Tick 15 seconds after creation, then every 30 seconds.
                _timer = new Timer(_ => Tick(), null,
                    TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
            }
        }

        // 首次 15 秒后、之后每 30 秒：签名过 6 小时时刷新令牌 + 心跳维持在线（被顶掉即退出）
        private static void Tick()
        {
            // If a previous Tick is still running, e.g. waiting on an 8-second request, this
            // callback is dropped rather than queued.
            if (Interlocked.Exchange(ref _tickBusy, 1) != 0) return;
            try
            {
                if (string.IsNullOrEmpty(Token)) return;

                // 签名令牌 6 小时刷新一次（换取新的签名令牌及地址/联系人）
                if ((DateTime.Now - _lastRefresh).TotalHours >= 6)
                {
                    // A non-OK refresh other than 401 is ignored and the heartbeat still runs;
                    // _lastRefresh isn't advanced, so the refresh is retried next tick.
                    var rr = CloudClient.Post("/license/refresh", "{}", Token, 8000);
                    if (rr.Ok && !string.IsNullOrEmpty(rr.Get("token")))
                    {
                        var rtok = rr.Get("token");
                        var p = VerifyAndParse(rtok);
                        // A refreshed token whose signature fails is dropped and the old token
                        // stays.
                        if (p != null)
                        {
                            var rLoc = rr.Get("location"); if (rLoc != null) Location = rLoc;
                            var rCon = rr.Get("contact"); if (rCon != null) Contact = rCon;
                            // Phone is carried over from the current session.
                            Save(rtok, Str(p, "plan"), Str(p, "exp"), Phone, Num(p, "dev"), Str(p, "mc"));
                            _lastRefresh = DateTime.Now;
                            _lastContact = DateTime.Now;
                        }
                    }
                    else if (rr.Status == 401)
                    {
                        HandleRevoked(rr.Message);
                        // Returns after revocation so no heartbeat is sent with the cleared token.
                        return;
                    }
                }

                // Handled like ApplyHeartbeat, except that _lastValidate and _lastValidateOk are
                // left alone.
                var hb = CloudClient.Post("/session/heartbeat", "{}", Token, 8000);
                if (hb.Ok)
                {
                    _lastContact = DateTime.Now;
                    var nExp = hb.Get("exp");
                    if (!string.IsNullOrEmpty(nExp)) Exp = nExp;
                    var nRole = hb.Get("role");
                    // Writes the file early only when the normalized role changes; TouchFile below
                    // writes it again after the other fields.
                    if (!string.IsNullOrEmpty(nRole) && NormalizeRole(nRole) != Role)
                    {
                        Role = NormalizeRole(nRole);
                        TouchFile();
                    }
                    var nRoleText = hb.Get("roleText");
                    if (!string.IsNullOrEmpty(nRoleText)) RoleText = nRoleText;
                    var nTrial = hb.Get("trialUnlimited");
                    if (nTrial != null) TrialUnlimited = IsTrue(nTrial);
                    var nExpText = hb.Get("expText");
                    if (nExpText != null) ExpText = nExpText;
                    var nLocation = hb.Get("location");
                    if (nLocation != null) Location = nLocation;
                    var nContact = hb.Get("contact");
                    if (nContact != null) Contact = nContact;
                    TouchFile();
                }
                else if (hb.Status == 401)
                {
                    HandleRevoked(hb.Message);
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _tickBusy, 0); }
        }

        private static void HandleRevoked(string message)
        {
            // LastError is set first so ForceRefresh can keep it; Clear then wipes state and file,
            // and StatusChanged and Revoked both receive the message.
            LastError = message ?? "登录状态已失效，请重新登录";
            Clear();
            Raise(LastError);
            try { if (Revoked != null) Revoked(LastError); } catch { }
        }

        /// <summary>加载会话后尝试换取新的签名令牌；成功则本地令牌更新，失败返回 false（不清空现有令牌）。</summary>
        public static bool TrySilentRefresh()
        {
            // Unlike Tick's refresh, this also merges role, roleText, trialUnlimited and expText,
            // only when non-empty. It returns HasValidToken after saving, so a refreshed token for
            // another machine or already expired still gives false. Non-401 failures and
            // exceptions keep the current token.
            try
            {
                if (string.IsNullOrEmpty(Token)) return false;
                var rr = CloudClient.Post("/license/refresh", "{}", Token, 8000);
                if (rr.Ok)
                {
                    var p = VerifyAndParse(rr.Get("token"));
                    if (p == null) return false;
                    var rRole = rr.Get("role");
                    if (!string.IsNullOrEmpty(rRole)) Role = NormalizeRole(rRole);
                    var rRoleText = rr.Get("roleText");
                    if (!string.IsNullOrEmpty(rRoleText)) RoleText = rRoleText;
                    var rTrial = rr.Get("trialUnlimited");
                    if (!string.IsNullOrEmpty(rTrial)) TrialUnlimited = IsTrue(rTrial);
                    var rExpText = rr.Get("expText");
                    if (!string.IsNullOrEmpty(rExpText)) ExpText = rExpText;
                    var rLoc = rr.Get("location"); if (rLoc != null) Location = rLoc;
                    var rCon = rr.Get("contact"); if (rCon != null) Contact = rCon;
                    Save(rr.Get("token"), Str(p, "plan"), Str(p, "exp"), Phone, Num(p, "dev"), Str(p, "mc"));
                    _lastContact = DateTime.Now;
                    _lastRefresh = DateTime.Now;
                    return HasValidToken();
                }
                if (rr.Status == 401)
                    HandleRevoked(rr.Message);
                return false;
            }
            catch { return false; }
        }

        private static void SyncOnce()
        {
            // Queues one Tick; _tickBusy stops it overlapping a timer callback.
            try { ThreadPool.QueueUserWorkItem(delegate { Tick(); }); }
            catch { }
        }

        /// <summary>
        /// Sets all token-derived fields together, renews _lastContact and writes the file;
        /// WriteFile swallows its errors, so memory can hold a session that isn't on disk.
        /// </summary>
        private static void Save(string token, string plan, string exp, string phone, long deviceId, string mc)
        {
            Token = token; Plan = plan; Exp = exp; Phone = phone; DeviceId = deviceId; TokenMachineCode = mc;
            _lastContact = DateTime.Now;
            WriteFile();
        }

        /// <summary>
        /// Set by Login, Load and SetNickname; Clear leaves it as is.
        /// </summary>
        public static string Nickname { get; private set; }

        public static void SetNickname(string nick)
        {
            Nickname = nick ?? "";
            TouchFile();   // 把昵称持久化到本机加密会话文件，下次启动直接读到
        }

        /// <summary>
        /// Lets callers persist after any field change without handling errors.
        /// </summary>
        private static void TouchFile()
        {
            try { WriteFile(); } catch { }
        }

        /// <summary>
        /// Serializes all session fields, encrypts them with DPAPI for the current Windows user,
        /// and writes "DPAPI1:" plus base64 as UTF-8 without BOM. Another user account can't
        /// decrypt the file, so Load there silently keeps the defaults.
        /// </summary>
        private static void WriteFile()
        {
            try
            {
                Directory.CreateDirectory(CloudConfig.Dir);
                var ser = new JavaScriptSerializer();
                // lastContact is written as yyyy-MM-dd HH:mm:ss local time and read back with
                // DateTime.TryParse in Load.
                var json = ser.Serialize(new Dictionary<string, object>
                {
                    { "token", Token ?? "" }, { "plan", Plan ?? "" }, { "exp", Exp ?? "" },
                    { "phone", Phone ?? "" }, { "nickname", Nickname ?? "" },
                    { "location", Location ?? "" }, { "contact", Contact ?? "" },
                    { "role", Role ?? "individual" }, { "roleText", RoleText ?? "" },
                    { "trialUnlimited", TrialUnlimited }, { "expText", ExpText ?? "" },
                    { "deviceId", DeviceId }, { "lastContact", _lastContact.ToString("yyyy-MM-dd HH:mm:ss") }
                });
                var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(SessionPath, DpapiPrefix + Convert.ToBase64String(enc), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Decrypts when the prefix is present, otherwise parses the text as plain JSON; any read,
        /// decrypt or parse error leaves the defaults.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!File.Exists(SessionPath)) return;
                var raw = File.ReadAllText(SessionPath, Encoding.UTF8).Trim();
                bool legacyPlain = !raw.StartsWith(DpapiPrefix, StringComparison.Ordinal);
                string json;
                if (legacyPlain)
                {
                    json = raw;
                }
                else
                {
                    var plain = ProtectedData.Unprotect(Convert.FromBase64String(raw.Substring(DpapiPrefix.Length)), null, DataProtectionScope.CurrentUser);
                    json = Encoding.UTF8.GetString(plain);
                }
                var ser = new JavaScriptSerializer();
                var o = ser.Deserialize<Dictionary<string, object>>(json);
                if (o == null) return;
                // Missing keys give null for token, plan, exp and phone, but empty strings for the
                // display fields.
                Token = S(o, "token"); Plan = S(o, "plan"); Exp = S(o, "exp");
                Phone = S(o, "phone"); Nickname = S(o, "nickname") ?? ""; Location = S(o, "location") ?? "";
                Contact = S(o, "contact") ?? "";
                // NormalizeRole turns a missing role into individual.
                Role = NormalizeRole(S(o, "role"));
                // trialUnlimited is stored as a JSON boolean, so S returns "True", which IsTrue
                // accepts through its case-insensitive compare.
                RoleText = S(o, "roleText") ?? ""; TrialUnlimited = IsTrue(S(o, "trialUnlimited"));
                ExpText = S(o, "expText") ?? ""; DeviceId = L(o, "deviceId");
                DateTime lc;
                if (DateTime.TryParse(S(o, "lastContact"), out lc)) _lastContact = lc;
                // The token isn't rejected here; even an unverifiable one stays in Token, and only
                // TokenMachineCode depends on verification.
                var p = VerifyAndParse(Token);
                if (p != null) { TokenMachineCode = Str(p, "mc"); }
                // A plain file holding a token is rewritten encrypted straight away.
                if (legacyPlain && Token != null) WriteFile();
            }
            catch { }
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }

        private static long L(Dictionary<string, object> d, string k)
        {
            object v; if (!d.TryGetValue(k, out v) || v == null) return 0;
            // deviceId comes back as a number; ToString and TryParse turn it into a long, or 0
            // when missing or unparsable.
            long x; return long.TryParse(v.ToString(), out x) ? x : 0;
        }

        // ---------------- 令牌校验（RSA-SHA256，服务端公钥写死客户端） ----------------
        private static Dictionary<string, object> VerifyAndParse(string token)
        {
            // Expects two base64url parts, payload and signature. The PKCS#1 SHA-256 signature
            // covers the UTF-8 bytes of the encoded payload text, not the decoded JSON; only after
            // it verifies is the payload decoded. Wrong part count, bad base64, bad signature or
            // bad JSON all give null.
            try
            {
                if (string.IsNullOrEmpty(token)) return null;
                var parts = token.Split('.');
                if (parts.Length != 2) return null;
                var sig = FromBase64Url(parts[1]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(ServerPublicKeyXml);
                    var ok = rsa.VerifyData(Encoding.UTF8.GetBytes(parts[0]), CryptoConfig.MapNameToOID("SHA256"), sig);
                    if (!ok) return null;
                }
                var json = Encoding.UTF8.GetString(FromBase64Url(parts[0]));
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        private static byte[] FromBase64Url(string s)
        {
            // Restores the standard alphabet and padding: a length of 22 (22 mod 4 = 2) gets "==",
            // 23 gets "=". A remainder of 1 is left alone and Convert throws.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // Null-safe on the dictionary, so it can read claims straight from a failed
            // VerifyAndParse.
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }

        private static long Num(Dictionary<string, object> d, string k)
        {
            var s = Str(d, k);
            long x;
            // A claim such as dev 42 becomes "42" and then 42; missing or non-numeric values give
            // 0.
            return s != null && long.TryParse(s, out x) ? x : 0;
        }

        // ---------------- 服务端签发凭据的本地兼容表达（显示/分支使用，服务端仍是授权判定权威） ----------------
        public static string PlanName(string plan)
        {
            // Maps trimmed, lower-cased codes; null and empty show the not-set label, any unknown
            // code falls to a generic label.
            switch ((plan ?? "").Trim().ToLowerInvariant())
            {
                case "trial": return "试用期";
                case "m1": return "月付会员";
                case "q3": return "季度会员";
                case "y1": return "年度会员";
                case "life": return "终身";
                case "forever": case "permanent": return "终身";
                case "free": return "免费版";
                case "pro": return "专业版";
                case "ultimate": return "旗舰版";
                case "basic": return "基础版";
                case "": return "未设置";
                default: return "特殊";
            }
        }

        /// <summary>
        /// store_a/b collapse to store, factory_a/b/c to factory, designer to individual, empty to
        /// individual; other values come back trimmed with their casing, e.g. " Store " becomes
        /// "Store".
        /// </summary>
        public static string NormalizeRole(string role)
        {
            var canonical = (role ?? "").Trim();
            switch (canonical.ToLowerInvariant())
            {
                case "store_a": case "store_b": return "store";
                case "factory_a": case "factory_b": case "factory_c": return "factory";
                case "designer": return "individual";
                default: return string.IsNullOrEmpty(canonical) ? "individual" : canonical;
            }
        }

        public static string RoleName(string role)
        {
            // Whenever RoleText is set the role argument is ignored; unknown roles display as
            // individual.
            if (!string.IsNullOrEmpty(RoleText)) return RoleText; // 服务端 roleText 优先
            switch ((role ?? "").Trim().ToLowerInvariant())
            {
                case "store": case "store_a": case "store_b": return "门店";
                case "factory": case "factory_a": case "factory_b": case "factory_c": return "工厂";
                case "individual": case "designer": return "个人";
                default: return "个人";
            }
        }

        /// <summary>
        /// Both return HasValidToken alone; the role isn't consulted.
        /// </summary>
        public static bool CanUseFactoryQuote() { return HasValidToken(); }
        public static bool CanBeQuotedAsFactory() { return HasValidToken(); }

        private static bool IsTrue(string s)
        {
            // Accepts "1" or "true" in any case; "True" from a serialized boolean counts, "yes"
            // and "0" don't.
            return !string.IsNullOrEmpty(s) && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        private static string DeviceAlias()
        {
            try
            {
                var name = Environment.MachineName;
                // Falls back to a fixed label when the machine name is empty or unreadable.
                return string.IsNullOrEmpty(name) ? "这台电脑" : name;
            }
            catch { return "这台电脑"; }
        }
        private static string Esc(string s)
        {
            // Null becomes an empty string; only backslash and double quote are escaped.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static void Raise(string msg)
        {
            // Copies the delegate before invoking so a concurrent unsubscribe can't null it
            // between check and call; a throwing subscriber stops later ones in the list.
            try { var e = StatusChanged; if (e != null) e(msg); } catch { }
        }

        /// <summary>当前登录账号是否拥有指定功能（读取令牌 feat 列表，如 "quote", "order"）</summary>
        public static bool HasFeature(string feat)
        {
            // Re-verifies the token on every call and looks for an exact, case-sensitive match in
            // the feat array, which JavaScriptSerializer yields as an ArrayList; a missing claim
            // or non-array value gives false.
            try
            {
                var p = Token != null ? VerifyAndParse(Token) : null;
                if (p == null) return false;
                object v;
                if (!p.TryGetValue("feat", out v)) return false;
                var feats = v as ArrayList;
                if (feats != null)
                {
                    foreach (var x in feats)
                        if (x != null && x.ToString() == feat) return true;
                }
                return false;
            }
            catch { return false; }
        }
    }
}
