/*
 * Part of the ControlUI control, holding helpers for its toolbar and function-library badge. One
 * method takes a background count task and applies its result on the UI thread, showing or hiding
 * a dot and rewording the button tooltip. A small record type describes quick-toolbar entries, and
 * a borderless, topmost spinner window animates when its Tick is called repeatedly. The remaining
 * declarations are Win32 interop shapes: point and rectangle structs and a window-enumeration
 * callback delegate.
 */
using Corel.Interop.VGCore;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using System.Windows.Threading;
using System.Management;
using System.Net.Http;
using System.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WF = System.Windows.Forms;
using Start;
using Start.Cloud;

namespace Start
{
    /// <summary>
    /// UI控件.xaml 的交互逻辑
    /// </summary>
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// The result is applied through the dispatcher, so this can be called from the task's
        /// continuation thread. For example, a result of 3 shows the dot, and the tooltip says 3
        /// packages are waiting.
        /// </summary>
        private void ApplyFunctionSyncCount(System.Threading.Tasks.Task<int> t)
        {
            // 注意：是无参数的 Action，直接 BeginInvoke 不需要传参数
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The polling flag is cleared before the unload check, so it is reset even when
                // the control is gone and nothing else runs.
                _funcSyncPolling = false;
                if (_uiUnloaded) return;
                try
                {
                    // If the task faulted or was cancelled, Result throws, and the empty catch
                    // leaves the dot and tooltip as they were.
                    int n = t.Result;
                    if (FuncLibDot != null) FuncLibDot.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (BtnFunctionLib != null) BtnFunctionLib.ToolTip = n > 0
                        ? "功能库：有 " + n + " 个新功能包待同步，点开后点“同步”即可加载，无需重启 CDR"
                        : "功能库：浏览/搜索/收藏/运行全部功能";
                }
                catch { }
            }));
        }


        // ==================== 快速工具栏（可定制，持久化）====================
        public class QuickBarItem
        {
            public string Tag;      // 稳定标识，用于持久化
            public string Title;    // 悬停提示
            public string IconName; // 矢量图标名（优先渲染）
            public string Fallback; // 图标缺失时的字母兜底
            public Action Action;   // 点击执行
        }
        /// <summary>
        /// Sequential layout keeps X then Y in memory, matching the native POINT that interop calls
        /// expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X, Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }


        /// <summary>
        /// 无边框、始终置顶的菊花 Win 转圈动画加载窗口
        /// </summary>
        public class SpinnerWin : System.Windows.Window
        {
            private readonly System.Windows.Controls.TextBlock _spin;
            private readonly System.Windows.Controls.TextBlock _tb;
            private int _frame;
            /// <summary>
            /// There are ten frames, cycled by Tick.
            /// </summary>
            private static readonly string[] Spin = { "⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏" };

            public SpinnerWin()
            {
                Width = 220; Height = 80;
                WindowStyle = System.Windows.WindowStyle.None;
                // WPF only accepts AllowsTransparency with WindowStyle.None, which is why the
                // style is set on the line above.
                AllowsTransparency = true;
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48));
                Topmost = true;
                ShowInTaskbar = false;
                ResizeMode = System.Windows.ResizeMode.NoResize;

                var panel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                _spin = new System.Windows.Controls.TextBlock
                {
                    Text = Spin[0], FontSize = 28,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 152, 61))
                };
                _tb = new System.Windows.Controls.TextBlock
                {
                    Text = "正在拆单...", FontSize = 16,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(214, 214, 214)),
                    Margin = new System.Windows.Thickness(12, 0, 0, 0)
                };
                panel.Children.Add(_spin);
                panel.Children.Add(_tb);
                Content = panel;

                // 屏幕居中
                Left = (System.Windows.SystemParameters.PrimaryScreenWidth - Width) / 2;
                // The window is centred on the primary screen. On a 1920×1080 screen, Left = (1920
                // − 220) / 2 = 850 and Top = (1080 − 80) / 2 = 500.
                Top = (System.Windows.SystemParameters.PrimaryScreenHeight - Height) / 2;
            }

            public void Tick()
            {
                // The modulo wraps the frame index, so after frame 9 it returns to 0.
                _frame = (_frame + 1) % Spin.Length;
                _spin.Text = Spin[_frame];
                // 让 UI 线程处理一轮消息，动画不卡顿
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }
        }

        /// <summary>
        /// This matches the native EnumWindows callback signature. Returning false from it stops
        /// the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// The field order Left, Top, Right, Bottom must match the native RECT for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
