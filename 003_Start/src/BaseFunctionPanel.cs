/*
 * Provides a base WPF panel that ties a ThemeManager's lifetime to the panel being on screen and
 * runs subclass work inside a guarded shell. Each Loaded creates the manager if needed and
 * reapplies the theme, and each Unloaded disposes it. Applying a theme writes shared brush
 * resources, calls OnApplyTheme, then sets the background and forces a refresh. RunAction and
 * TryQuery check the license, log breadcrumbs, report errors through SetStatus, refresh the UI and
 * report elapsed time.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Application = Corel.Interop.VGCore.Application;
using Color = System.Windows.Media.Color;

namespace Start
{
    public abstract class BaseFunctionPanel : UserControl
    {
        protected Application App { get; }
        /// <summary>主题管理器。Loaded 时（重）订阅，Unloaded 时释放，避免面板反复开关导致事件订阅堆积泄漏。</summary>
        protected ThemeManager Theme { get; private set; }
        /// <summary>
        /// Set once disposal has run; EnsureTheme clears it when it creates a new manager, so the
        /// next Unloaded disposes that one too.
        /// </summary>
        private bool _themeDisposed;

        protected BaseFunctionPanel(object app)
        {
            // The as cast leaves App null when the object is not an Application, and that null is
            // still passed to ThemeManager and BatchRunner.
            App = app as Application;
            // 记录面板构造面包屑，便于排查哪个面板出现无响应或异常。
            try { AppGuard.Breadcrumb("面板构造 " + GetType().FullName); } catch { }
            Dpi.ApplyCrisp(this);
            EnsureTheme();
            // Loaded can fire again after Unloaded has disposed the theme, so the manager is
            // recreated before the theme is reapplied.
            Loaded += (s, e) => { EnsureTheme(); ApplyThemeInternal(); };
            Unloaded += (s, e) => DisposeTheme();
        }

        /// <summary>释放主题订阅。可显式调用，重复调用安全。</summary>
        protected void DisposeTheme()
        {
            if (_themeDisposed) return;
            _themeDisposed = true;
            var t = Theme;
            // Theme is cleared before disposing, so the ThemeChanged handler's identity check
            // fails for this manager and EnsureTheme builds a fresh one.
            Theme = null;
            try { t?.Dispose(); } catch { }
        }

        private void EnsureTheme()
        {
            if (Theme != null) return;
            _themeDisposed = false;
            Theme = new ThemeManager(App);
            // 仅当该管理器仍是当前主题管理器时才响应换肤，已被替换或释放的旧实例不再触发刷新。
            var manager = Theme;
            Theme.ThemeChanged += () =>
            {
                // Theme is null after disposal or points to a newer manager after a reload, and in
                // both cases this stale subscription does nothing.
                if (!ReferenceEquals(Theme, manager)) return;
                // Dispatcher.Invoke runs the refresh on the panel's UI thread, whichever thread
                // raised the change.
                try { Dispatcher.Invoke(ApplyThemeInternal); } catch { }
            };
        }

        /// <summary>注入统一资源，调用 OnApplyTheme，再以资源 PnlBg 作为背景并刷新界面。</summary>
        private void ApplyThemeInternal()
        {
            EnsureTheme();
            // Resources go in before OnApplyTheme so overrides can read or replace them, and PnlBg
            // is read back afterwards so a replaced background is the one applied.
            InjectCommonResources();
            try { OnApplyTheme(); } catch (Exception ex) { AppGuard.Report(nameof(OnApplyTheme), ex); }
            try { Background = (Brush)Resources["PnlBg"]; } catch { }
            try { UiRefresh.Force(this); } catch { }
        }

        /// <summary>注入全面板统一颜色资源，子按钮 XAML 通过 DynamicResource 绑定，从根源解决亮/暗模式对比度问题。</summary>
        private void InjectCommonResources()
        {
            bool dark = Theme.IsDark;
            var r = Resources;
            r["PnlBg"]         = Theme.MenuBgBrush;          // 面板底色
            r["PnlText"]       = Theme.TextBrush;            // 一级文字
            r["PnlSubText"]    = new SolidColorBrush(        // 二级文字
                dark ? Color.FromRgb(154,154,154) : Color.FromRgb(102,102,102));
            r["PnlInputBg"]    = new SolidColorBrush(        // 输入框底
                dark ? Color.FromRgb(30,30,30) : Colors.White);
            r["PnlBorder"]     = Theme.MenuBorderBrush;      // 边框
            r["PnlBtnBg"]      = new SolidColorBrush(        // 按钮未选中底
                dark ? Color.FromRgb(58,58,60) : Color.FromRgb(236,236,236));
            r["PnlHover"]      = Theme.HoverBrush;           // 统一悬浮
            r["PnlChecked"]    = Theme.CheckedBrush;         // 统一选中
            r["PnlSep"]        = new SolidColorBrush(        // 分隔线
                dark ? Color.FromRgb(63,63,70) : Color.FromRgb(208,208,208));
        }

        protected virtual void OnApplyTheme() { }
        protected virtual void SetStatus(string text) { }

        /// <summary>
        /// 在撤销组中执行操作：需已授权；异常时上报并显示状态；无论成功失败都刷新界面。
        /// </summary>
        protected bool RunAction(string undoGroupName, Action body)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // A failed license check returns false without calling SetStatus, but the finally
                // block still reports the elapsed time.
                if (!LicenseManager.EnsureLicensed())
                    return false;
                try
                {
                    AppGuard.Breadcrumb("RunAction 开始: " + undoGroupName);
                    // Unlike TryQuery, the body runs through BatchRunner under the undo group
                    // name.
                    BatchRunner.Run(App, undoGroupName, body);
                    AppGuard.Breadcrumb("RunAction 完成: " + undoGroupName);
                    try { UiRefresh.Force(this); } catch { }
                    return true;
                }
                catch (Exception ex)
                {
                    AppGuard.Report(undoGroupName, ex);
                    SetStatus("错误：" + ex.Message);
                    try { UiRefresh.Force(this); } catch { }
                    return false;
                }
            }
            finally
            {
                // 记录操作耗时。
                try { UiRuntime.OperationCompleted(this, undoGroupName, sw.ElapsedMilliseconds); } catch { }
            }
        }

        /// <summary>查询类操作的防护壳：需已授权；异常时上报并显示状态；无论成功失败都刷新界面。</summary>
        protected bool TryQuery(string where, Action body)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                if (!LicenseManager.EnsureLicensed())
                    return false;
                try
                {
                    AppGuard.Breadcrumb("TryQuery 开始: " + where);
                    body();
                    AppGuard.Breadcrumb("TryQuery 完成: " + where);
                    try { UiRefresh.Force(this); } catch { }
                    return true;
                }
                catch (Exception ex)
                {
                    AppGuard.Report(where, ex);
                    SetStatus("错误：" + ex.Message);
                    try { UiRefresh.Force(this); } catch { }
                    return false;
                }
            }
            finally
            {
                try { UiRuntime.OperationCompleted(this, where, sw.ElapsedMilliseconds); } catch { }
            }
        }
    }
}
