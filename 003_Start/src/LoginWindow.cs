/*
 * A WPF login and registration dialog that returns a result to its caller. It checks phone,
 * password and, in register mode, the six-digit code locally. It then runs the CloudSession call
 * on a thread-pool task and posts the result back through Dispatcher.BeginInvoke before touching
 * any control. On success it asks for a nickname, sets DialogResult to true and closes.
 * _registerMode decides what the main button does and which labels show; _codeLeft and _codeTimer
 * drive a cooldown on the send-code button, which SetBusy has to respect. ChangePasswordWindow
 * follows the same validate, background call, dispatch pattern for a token holder changing their
 * password.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Start.Cloud;

namespace Start
{
    /// <summary>
    /// 登录 / 注册窗口。登录成功返回 true，关闭或 Esc 返回 false。
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// False means login mode. Only BtnSwitchMode_Click flips it; BtnLogin_Click, SetBusy and
        /// the labels read it.
        /// </summary>
        private bool _registerMode;
        /// <summary>
        /// Seconds left in the send-code cooldown. While it is above zero, BtnSendCode_Click
        /// returns early and SetBusy keeps the button disabled.
        /// </summary>
        private int _codeLeft;
        /// <summary>
        /// Created on the first countdown and reused afterwards, so its Tick handler is attached
        /// once.
        /// </summary>
        private DispatcherTimer _codeTimer;

        public LoginWindow()
        {
            InitializeComponent();
            // 兼容虚拟键盘等合成文本输入
            Start.TextInputFix.Attach(this);
            // Everything below sits in one empty catch, so a failure leaves the window usable with
            // default texts. A throw here also skips registering the Loaded and Closed handlers
            // further down.
            try
            {
                CloudConfig.Load();
                TxtServer.Text = "服务器：" + CloudConfig.BaseUrl;
                
                // 加载之前保存的手机号
                if (!string.IsNullOrEmpty(CloudSession.Phone))
                {
                    TxtPhone.Text = CloudSession.Phone;
                }

                if (!string.IsNullOrEmpty(CloudSession.LastError))
                {
                    TxtStatus.Text = CloudSession.LastError;
                    // FindResource throws if the WErr brush cannot be found; the outer catch
                    // absorbs that.
                    TxtStatus.Foreground = (Brush)FindResource("WErr");
                }

                // 异步算机器码
                System.Threading.Tasks.Task.Run(() => MachineFingerprint.Get())
                  .ContinueWith(t =>
                  {
                      // The continuation runs off the UI thread, so the control update is posted
                      // to the dispatcher. t.Result rethrows a failure from Get, and Substring(0,
                      // 12) throws on a code shorter than 12 characters. Both land in the catch
                      // and show the unavailable text.
                      Dispatcher.BeginInvoke(new Action(() =>
                      {
                          try
                          {
                              var fp = t.Result;
                              TxtMachine.Text = "本机指纹：" + fp.MachineCode.Substring(0, 12) + "…";
                              TxtMachine.ToolTip = fp.MachineCode;
                          }
                          catch { TxtMachine.Text = "本机指纹：不可用"; }
                      }));
                  });

                Loaded += (s, e) =>
                {
                    try { TxtPhone.Focus(); } catch { }
                };

                Closed += (s, e) =>
                {
                    // Stops the timer so Tick no longer fires after the window has closed.
                    try { if (_codeTimer != null) _codeTimer.Stop(); } catch { }
                };
            }
            catch { }
        }

        // ------------- 登录 / 注册 -------------
        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Window_KeyDown also calls this on Enter with null arguments. Because SetBusy
            // disables the button, this guard blocks a second submit while a request is running.
            if (!BtnLogin.IsEnabled) return;
            if (_registerMode)
            {
                DoRegister();
                return;
            }
            // Only the length is checked. Any 11 characters left after trimming pass, digits or
            // not.
            string phone = (TxtPhone.Text ?? "").Trim();
            string pwd = TxtPwd.Password;
            if (phone.Length != 11) { ShowMsg("请输入 11 位手机号"); return; }
            if (string.IsNullOrEmpty(pwd)) { ShowMsg("请输入密码"); return; }
            SetBusy(true, "正在登录…");
            System.Threading.Tasks.Task.Run(() => CloudSession.Login(phone, pwd))
              .ContinueWith(t =>
              {
                  Dispatcher.BeginInvoke(new Action(() =>
                  {
                      try
                      {
                          // If Login threw, Result raises an AggregateException. The catch below
                          // then shows that wrapper's message and restores the idle state.
                          var r = t.Result;
                          if (r != null && r.Ok)
                          {
                              // 首次登录没昵称就问一次（可取消，不挡主流程）
                              PromptNickname(false);
                              // PromptNickname has already returned by this point, whether or not
                              // a name was saved, so a nickname failure never blocks the login.
                              DialogResult = true;
                              Close();
                          }
                          else
                          {
                              ShowMsg(r != null ? r.Message : "登录失败");
                              SetBusy(false, "请使用手机号登录");
                          }
                      }
                      catch (Exception ex) { ShowMsg("登录异常：" + ex.Message); SetBusy(false, "请使用手机号登录"); }
                  }));
              });
        }

        private void DoRegister()
        {
            string phone = (TxtPhone.Text ?? "").Trim();
            string pwd = TxtPwd.Password;
            string code = (TxtCode.Text ?? "").Trim();
            if (phone.Length != 11) { ShowMsg("请输入 11 位手机号"); return; }
            // The password must be 6 to 32 characters inclusive. A length of 5 or 33 is rejected;
            // 6 and 32 pass.
            if (pwd.Length < 6 || pwd.Length > 32) { ShowMsg("密码长度需为 6-32 位"); return; }
            // Only the length of the code is checked here.
            if (code.Length != 6) { ShowMsg("请输入 6 位数字验证码"); return; }
            SetBusy(true, "正在注册…");
            System.Threading.Tasks.Task.Run(() => CloudSession.Register(phone, pwd, code))
              .ContinueWith(t =>
              {
                  Dispatcher.BeginInvoke(new Action(() =>
                  {
                      try
                      {
                          var r = t.Result;
                          if (r != null && r.Ok)
                          {
                              // 注册即登录：先欢迎+起昵称，再进主窗口
                              PromptNickname(true);
                              DialogResult = true;
                              Close();
                          }
                          else
                          {
                              ShowMsg(r != null ? r.Message : "注册失败");
                              // On failure the status line goes back to the register-mode hint,
                              // matching what BtnSwitchMode_Click shows.
                              SetBusy(false, "注册后自动获得 7 天试用");
                          }
                      }
                      catch (Exception ex) { ShowMsg("注册异常：" + ex.Message); SetBusy(false, "注册后自动获得 7 天试用"); }
                  }));
              });
        }

        private void BtnSwitchMode_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a request is in flight, so the mode cannot change under a running
            // login or register call.
            if (!BtnLogin.IsEnabled) return;
            _registerMode = !_registerMode;
            CodeRow.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
            TxtPwdLabel.Text = _registerMode ? "设置密码" : "密码";
            BtnLogin.Content = _registerMode ? "注册并登录" : "登  录";
            BtnSwitchMode.Content = _registerMode ? "返回登录" : "注册账号";
            ShowMsg("");
            TxtStatus.Foreground = (Brush)FindResource("WSub");
            TxtStatus.Text = _registerMode ? "注册后自动获得 7 天试用" : "请使用手机号登录";
            // Password and code are cleared on every switch; the phone number is kept.
            TxtPwd.Password = "";
            TxtCode.Text = "";
            // Register mode focuses the phone box; login mode focuses the password box, since the
            // phone may already be filled from the session.
            try { if (_registerMode) TxtPhone.Focus(); else TxtPwd.Focus(); } catch { }
        }

        private void BtnSendCode_Click(object sender, RoutedEventArgs e)
        {
            // Ignored during the cooldown.
            if (_codeLeft > 0) return;
            string phone = (TxtPhone.Text ?? "").Trim();
            if (phone.Length != 11) { ShowMsg("请先输入 11 位手机号"); return; }
            ShowMsg("");
            // Disabled for the length of the request. The failure paths re-enable it; on success
            // StartCodeCountdown keeps it disabled.
            BtnSendCode.IsEnabled = false;
            BtnSendCode.Content = "发送中…";
            System.Threading.Tasks.Task.Run(() => CloudSession.SendRegisterCode(phone))
              .ContinueWith(t =>
              {
                  Dispatcher.BeginInvoke(new Action(() =>
                  {
                      try
                      {
                          var r = t.Result;
                          if (r != null && r.Ok)
                          {
                              TxtStatus.Foreground = (Brush)FindResource("WSub");
                              TxtStatus.Text = "验证码已发送，5 分钟内有效";
                              // The 60-second resend cooldown is separate from the 5-minute
                              // validity shown in the status text.
                              StartCodeCountdown(60);
                          }
                          else
                          {
                              ShowMsg(r != null ? r.Message : "验证码发送失败");
                              BtnSendCode.Content = "获取验证码";
                              BtnSendCode.IsEnabled = true;
                          }
                      }
                      catch (Exception ex)
                      {
                          ShowMsg("发送异常：" + ex.Message);
                          BtnSendCode.Content = "获取验证码";
                          BtnSendCode.IsEnabled = true;
                      }
                  }));
              });
        }

        /// <summary>
        /// For example, with seconds = 60 the button shows "60 秒". Each one-second tick subtracts
        /// one. After 60 ticks _codeLeft reaches 0, the timer stops and the button reads "重新获取".
        /// Calling this again only resets _codeLeft and restarts the same timer.
        /// </summary>
        private void StartCodeCountdown(int seconds)
        {
            _codeLeft = seconds;
            BtnSendCode.IsEnabled = false;
            BtnSendCode.Content = _codeLeft + " 秒";
            if (_codeTimer == null)
            {
                _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _codeTimer.Tick += (s, e) =>
                {
                    _codeLeft--;
                    if (_codeLeft <= 0)
                    {
                        _codeTimer.Stop();
                        _codeLeft = 0;
                        BtnSendCode.Content = "重新获取";
                        // The button is re-enabled only if no login or register call is running,
                        // the same rule SetBusy uses.
                        BtnSendCode.IsEnabled = BtnLogin.IsEnabled ? true : false;
                    }
                    else
                    {
                        BtnSendCode.Content = _codeLeft + " 秒";
                    }
                };
            }
            _codeTimer.Start();
        }

        // ------------- 昵称（调取报价时显示）-------------
        /// <summary>
        /// 登录/注册成功后：首次没起昵称就弹一次起名窗口（允许"暂不设置"跳过）。
        /// afterRegister=true 表示是刚注册 → 多做一层欢迎（档位/试用到期）。
        /// 失败静默，绝不挡住主流程。
        /// </summary>
        private void PromptNickname(bool afterRegister)
        {
            // In the register path, a null or empty name from the welcome dialog means skip, and
            // no length check is made. In the login path, the loop trims the name and asks again
            // until it has 2 to 20 characters or the user cancels (null). For example, "A" gets a
            // warning and the dialog reopens prefilled with "A".
            string name;
            if (afterRegister)
            {
                name = RegisterWelcomeDialog.Show(this, CloudSession.Exp,
                    CloudSession.RoleName(CloudSession.Role),
                    CloudSession.TrialUnlimited, CloudSession.ExpText);
                if (string.IsNullOrEmpty(name)) return;   // 用户取消 → 保持未设置
            }
            else
            {
                if (!string.IsNullOrEmpty(CloudSession.Nickname)) return;   // 已有 → 不问
                name = RenameDialog.Show("设置中文昵称", "", "以后调取报价时会显示这个名字（2-20 个字），客户能看清是谁家的价");
                while (name != null)
                {
                    name = name.Trim();
                    if (name.Length >= 2 && name.Length <= 20) break;
                    MessageBox.Show("昵称需 2-20 个字。", "Start", MessageBoxButton.OK, MessageBoxImage.Warning);
                    name = RenameDialog.Show("设置中文昵称", name, "2-20 个字");
                }
                if (name == null) return;   // 用户取消
            }
            try
            {
                // The JSON is built by hand. Backslashes are doubled before quotes are escaped, so
                // the backslash added for a quote is not doubled again: a"b becomes
                // {"nickname":"a\"b"}.
                string body = "{\"nickname\":\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                // This call is made directly on the UI thread, not in a task. The local nickname
                // changes only when the server reports Ok; any exception is swallowed.
                var r = CloudClient.Post("/account/nickname", body, CloudSession.Token, 8000);
                if (r.Ok) CloudSession.SetNickname(name);
            }
            catch { }
        }

        // ------------- UI 辅助 -------------
        private void ShowMsg(string msg)
        {
            // An empty or null message hides the line altogether.
            TxtMsg.Text = msg;
            TxtMsg.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
            // "别的地方已登录" 提示用醒目红字
            if (msg != null && msg.Contains("其他设备")) error_highlight();
        }
        private void error_highlight()
        {
            // Nothing in this class sets TxtMsg's foreground back, so once this has run, later
            // messages also show in the WErr brush.
            try { TxtMsg.Foreground = (Brush)FindResource("WErr"); } catch { }
        }

        private void SetBusy(bool busy, string status)
        {
            // While busy, the login, mode-switch and send-code buttons are disabled. The send-code
            // button also stays disabled while the countdown is running.
            BtnLogin.IsEnabled = !busy;
            BtnLogin.Content = busy ? (_registerMode ? "注册中…" : "登录中…") : (_registerMode ? "注册并登录" : "登  录");
            BtnSwitchMode.IsEnabled = !busy;
            BtnSendCode.IsEnabled = !busy && !(_codeLeft > 0);
            // An empty status leaves the current status text and colour as they are.
            if (!string.IsNullOrEmpty(status)) { TxtStatus.Foreground = (Brush)FindResource("WSub"); TxtStatus.Text = status; }
            // Starting a request hides any earlier error message.
            if (busy) TxtMsg.Visibility = Visibility.Collapsed;
        }

        // ------------- 修改密码（登录态）-------------
        private void BtnChangePwd_Click(object sender, RoutedEventArgs e)
        {
            // The change-password dialog opens only when the session already holds a valid token.
            if (!CloudSession.HasValidToken())
            {
                ShowMsg("请先在本机登录，再修改密码");
                return;
            }
            // Shown as a modal child of this window; its result is not used here.
            var w = new ChangePasswordWindow { Owner = this };
            w.ShowDialog();
        }

        // ------------- 窗口事件 -------------
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Tells the caller the user cancelled.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove can throw when the left button is not held down; that is ignored.
            try { DragMove(); } catch { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits in whichever mode is active; Escape cancels exactly like the close
            // button.
            if (e.Key == Key.Return) { BtnLogin_Click(null, null); }
            else if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        }
    }

    /// <summary>登录态下修改密码：原密码 + 新密码。</summary>
    public partial class ChangePasswordWindow : Window
    {
        public ChangePasswordWindow()
        {
            InitializeComponent();
            // 兼容虚拟键盘等合成文本输入
            Start.TextInputFix.Attach(this);
            // The current phone is shown only when the session has one.
            try { if (!string.IsNullOrEmpty(CloudSession.Phone)) TxtWho.Text = "当前账号：" + CloudSession.Phone; } catch { }
            Loaded += (s, e) => { try { TxtOld.Focus(); } catch { } };
        }

        /// <summary>
        /// The checks run in order: the old password must not be empty, the new one must be 6 to 32
        /// characters, and the two must differ. For example, a new password "abc" stops at the
        /// second check.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string oldPwd = TxtOld.Password;
            string newPwd = TxtNew.Password;
            if (string.IsNullOrEmpty(oldPwd)) { ShowMsg("请输入原密码"); return; }
            if (newPwd.Length < 6) { ShowMsg("新密码至少 6 位"); return; }
            if (newPwd.Length > 32) { ShowMsg("新密码最多 32 位"); return; }
            if (newPwd == oldPwd) { ShowMsg("新密码不能与原密码相同"); return; }
            // The button stays disabled until the request fails; on success the window closes.
            BtnSave.IsEnabled = false;
            BtnSave.Content = "提交中…";
            System.Threading.Tasks.Task.Run(() => CloudSession.ChangePassword(oldPwd, newPwd))
              .ContinueWith(t =>
              {
                  Dispatcher.BeginInvoke(new Action(() =>
                  {
                      try
                      {
                          var r = t.Result;
                          if (r != null && r.Ok)
                          {
                              // The server's success message is shown in a modal box first; the
                              // dialog then closes with true.
                              MessageBox.Show(r.Message, "修改密码", MessageBoxButton.OK, MessageBoxImage.Information);
                              DialogResult = true;
                              Close();
                          }
                          else
                          {
                              ShowMsg(r != null ? r.Message : "修改失败");
                              BtnSave.IsEnabled = true;
                              BtnSave.Content = "确认修改";
                          }
                      }
                      catch (Exception ex)
                      {
                          ShowMsg("修改异常：" + ex.Message);
                          BtnSave.IsEnabled = true;
                          BtnSave.Content = "确认修改";
                      }
                  }));
              });
        }

        private void ShowMsg(string msg)
        {
            TxtMsg.Text = msg;
            TxtMsg.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits and Escape cancels, as in LoginWindow.
            if (e.Key == Key.Return) { BtnSave_Click(null, null); }
            else if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        }
    }
}
