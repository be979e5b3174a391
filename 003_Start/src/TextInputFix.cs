using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Start
{
    /// <summary>
    /// 宿主（CorelDRAW）里的 WPF 文本框收不到字符输入：窗口走 WinForms 的无模式键盘互通，
    /// 停靠面板在 WM_GETDLGCODE 上声明要全部按键与字符。Ctrl+V 时剪贴板若是图片，交给 ClipboardImagePaste。
    /// </summary>
    public static class TextInputFix
    {
        private const int WM_GETDLGCODE = 0x0087;
        private const int DLGC_WANTALLKEYS = 0x0004;
        private const int DLGC_WANTCHARS = 0x0080;

        /// <summary>接收图片粘贴的输入框（null = 无）。</summary>
        public static TextBox ClipboardImageTarget;
        /// <summary>剪贴板图片粘贴到 ClipboardImageTarget 时调用。</summary>
        public static Action ClipboardImagePaste;

        public static bool HasClipboardImage()
        {
            try { return Clipboard.ContainsImage(); }
            catch { return false; }
        }

        public static void Attach(FrameworkElement element)
        {
            if (element == null) return;
            var window = element as Window;
            if (window != null)
            {
                try { System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(window); } catch { }
            }
            else
            {
                element.Loaded += delegate
                {
                    var source = PresentationSource.FromVisual(element) as HwndSource;
                    if (source != null) source.AddHook(WantChars);
                };
            }
            element.PreviewKeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.Handled || e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                var target = ClipboardImageTarget;
                if (target == null || ClipboardImagePaste == null || !target.IsKeyboardFocusWithin) return;
                if (!HasClipboardImage()) return;
                e.Handled = true;
                ClipboardImagePaste();
            };
        }

        private static IntPtr WantChars(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_GETDLGCODE) return IntPtr.Zero;
            handled = true;
            return new IntPtr(DLGC_WANTALLKEYS | DLGC_WANTCHARS);
        }
    }
}
