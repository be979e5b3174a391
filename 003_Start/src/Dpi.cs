/*
 * Makes WPF content render crisply and schedules deferred relayouts to refresh it. ApplyCrisp sets
 * layout rounding, device-pixel snapping, display text formatting and ClearType on a root. It also
 * installs a one-time class handler, so every later-loaded UserControl whose type namespace starts
 * with "Start" gets repaint triggers too. Each element gets one RepaintHook, kept in a weak table,
 * whose flag folds bursts of triggers into a single Render-priority dispatcher callback.
 * MakeIconCrisp applies separate bitmap settings to images.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Start
{
    /// <summary>
    /// 清晰渲染：开启布局取整、像素对齐与 ClearType 文本，
    /// 并在加载、显示、获得焦点或鼠标点击时延迟重绘。
    /// 全局效应（按控件类型挂载加载钩子，只作用于 Start 命名空间下的控件）
    /// </summary>
    public static class Dpi
    {
        private static bool _globalHookInstalled;

        public static void ApplyCrisp(FrameworkElement root)
        {
            if (root == null) return;
            EnsureGlobalHook();

            // ⭐ 整页开启像素对齐与 ClearType 文本渲染
            root.UseLayoutRounding    = true;
            root.SnapsToDevicePixels   = true;
            TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(root, TextRenderingMode.ClearType);

            AttachRepaint(root);
        }

        // 全局钩住 Start 命名空间下所有加载的 UserControl
        private static void EnsureGlobalHook()
        {
            if (_globalHookInstalled) return;
            _globalHookInstalled = true;
            // The final true runs the handler even when Loaded was already marked handled; the
            // handler only attaches repaint triggers and does not set the text or pixel options.
            EventManager.RegisterClassHandler(typeof(UserControl),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
                {
                    FrameworkElement fe = s as FrameworkElement;
                    if (fe != null && IsStartElement(fe)) AttachRepaint(fe);
                }), true);
        }

        private static bool IsStartElement(FrameworkElement fe)
        {
            string ns = fe.GetType().Namespace;
            return ns != null && ns.StartsWith("Start", System.StringComparison.Ordinal);
        }

        private static void AttachRepaint(FrameworkElement root)
        {
            RepaintHook existing;
            // Skipping known elements stops repeated calls, such as ApplyCrisp plus the class
            // handler on the same control, from stacking duplicate event handlers.
            if (RepaintHooks.TryGetValue(root, out existing)) return;

            RepaintHook hook = new RepaintHook();
            RepaintHooks.Add(root, hook);

            root.Loaded += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { RepaintLater(root, hook); });
            root.IsVisibleChanged += new DependencyPropertyChangedEventHandler(delegate (object s, DependencyPropertyChangedEventArgs e)
            {
                if (e.NewValue is bool && (bool)e.NewValue) RepaintLater(root, hook);
            });
            root.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(delegate (object s, KeyboardFocusChangedEventArgs e) { RepaintLater(root, hook); });
            root.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(delegate (object s, MouseButtonEventArgs e) { RepaintLater(root, hook); });
            root.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(delegate (object s, MouseButtonEventArgs e) { RepaintLater(root, hook); });

            RepaintLater(root, hook);
        }

        /// <summary>
        /// Keys are held weakly, so an entry does not keep its element alive.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, RepaintHook> RepaintHooks =
            new ConditionalWeakTable<FrameworkElement, RepaintHook>();

        private sealed class RepaintHook
        {
            public bool Scheduled;
        }

        private static void RepaintLater(FrameworkElement root, RepaintHook hook)
        {
            // Example: focus, mouse down and mouse up before the render pass queue only one
            // callback.
            if (hook.Scheduled) return;
            hook.Scheduled = true;
            root.Dispatcher.BeginInvoke((System.Delegate)new System.Action(() =>
            {
                // The flag is cleared before the work, so triggers raised during the relayout can
                // queue another pass; failures inside are swallowed.
                hook.Scheduled = false;
                try
                {
                    root.InvalidateMeasure();
                    root.InvalidateArrange();
                    root.InvalidateVisual();
                    root.UpdateLayout();
                }
                catch { }
            }), DispatcherPriority.Render);
        }

        public static void MakeIconCrisp(Image img)
        {
            if (img == null) return;
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            img.SnapsToDevicePixels = true;
            img.UseLayoutRounding   = true;
        }
    }
}
