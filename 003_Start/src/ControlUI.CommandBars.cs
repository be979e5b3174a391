/*
 * Handles the command-bar side of the control: cleaning the current document, adding functions to
 * the quick bar, locating the two CorelDRAW toolbars, logging, and a polling tick that keeps the
 * docked bar as wide as the main window. AddQuickFunction appends to _quickBarItems, saves, and
 * then calls RebuildQuickBarButtons, which turns that list into buttons in MainRow; it may then
 * reload the bar. The width helpers share the cached _cdrMainHwnd. WindowFitTick keeps its
 * floating-probe and fit counters in fields between ticks, so each tick's decision depends on the
 * ones before it.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Text;
using System.Web;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;


using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SkiaSharp;
using Window = System.Windows.Window;
using SWF = System.Windows.Forms;

using System.Drawing;




using static System.Windows.Forms.AxHost;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        // 清理当前 CDR：强制清撤销记录且文档有未保存修改时先确认
        public void CleanCdr(bool forceUndoClear)
        {
            // Any exception, including one from the cleanup service, ends as a toast that shows
            // only the first line of its message.
            try
            {
                if (_app == null)
                {
                    ShowToast("CDR 未就绪");
                    return;
                }
                dynamic doc = null;
                bool dirty = false;
                // The document and its Dirty flag are read in separate guards. If there is no
                // document, doc stays null; if the flag cannot be read, dirty stays false. In
                // either case no confirmation is asked.
                try { doc = _app.ActiveDocument; } catch { }
                try
                {
                    if (doc != null) dirty = (bool)doc.Dirty;
                }
                catch { }
                // Confirmation is asked only when undo history will be cleared and the document
                // has unsaved changes. Any answer other than Yes returns before the cleanup runs.
                if (forceUndoClear && doc != null && dirty
                    && MessageBox.Show("清空撤销记录后无法再 Ctrl+Z 撤回，继续清理？", "清理 CDR", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    return;
                }
                // The service's returned text is shown to the user as is, whether it reports
                // success or not.
                string result = CdrCleanupService.Clean(_app, forceUndoClear);
                ShowToast(result);
            }
            catch (Exception ex)
            {
                ShowToast("清理失败: " + ex.Message.Split('\n')[0]);
            }
        }

        private void AddQuickPopup_Closed(object sender, EventArgs e)
        {
            // Keeps the toggle button unchecked however the popup closes.
            BtnAddQuick.IsChecked = false;
        }

        /// <summary>功能管理里点「添加到快捷栏」后调用：加入目标行并持久化。</summary>
        private void AddQuickFunction(FunctionDef fn)
        {
            AddQuickPopup.IsOpen = false;
            BtnAddQuick.IsChecked = false;
            // Duplicates are detected by Tag. Adding the same function again only shows a toast
            // and leaves the list, the saved prefs and the buttons unchanged.
            if (_quickBarItems.Any((QuickBarItem i) => i.Tag == fn.Tag))
            {
                ShowToast("「" + fn.Name + "」已在快捷栏");
                return;
            }
            // 仅加 Tag，样式在渲染时按「左目标行 / 右固定 Button」模式套（见 QuickBarRowStart）
            QuickBarItem item = MakeItemFromFn(fn);
            // The closure captures the function's Tag, so a click later runs it through
            // RunFunction by that tag.
            item.Action = () => RunFunction(fn.Tag);
            // 统一手动命令：添加只把控件放入 WPF（不再 WM_ADD/EXECUTE，由 CDR .lnk 唯一驱动 EXECUTE）
            _quickBarItems.Add(item);
            // The list is saved before the rebuild, so the stored prefs and the rebuilt buttons
            // come from the same item list.
            SaveQuickBarPrefs();
            RebuildQuickBarButtons();
            ForceRedraw();
            // === 独占行 + 条空间不足才翻转 ===
            bool excl = CanFlipSafely();
            // The flip needs a confirmed exclusive row and a host narrower than the content by
            // more than 40. With content 900, a host of 850 reloads the bar (850 < 860), while a
            // host of 870 does not.
            if (excl)
            {
                int content = ContentNeedWidth();
                int hostW = GetHostWidth();
                if (hostW < content - 40)
                {
                    CuiLog("添加后独占确认 hostW=" + hostW + " < need=" + content + "，翻转加宽");
                    ReloadBar();
                }
                else
                {
                    CuiLog("添加后 host 足够 hostW=" + hostW + " need=" + content + "，无需翻转");
                }
            }
            else
            {
                CuiLog("添加后未确认独占（共用行/瞬态测不到），跳过翻转防崩溃（原地重建已生效）");
            }
            // 同步刷新「清理快捷栏」列表
            try { QuickBarChanged?.Invoke(); } catch { }
        }

        // 公开包装：仅保留 UI 同步 + 存储（不再触发 WM_ADD/WM_EXECUTE，统一唯一通道）
        public void AddQuickFunctionExternal(FunctionDef fn)
        {
            AddQuickFunction(fn);
        }

        // 按 _quickBarItems 重建目标行按钮（样式由 CreateQuickButton 按模式套）
        // 右固定 Button 控件在添加前同步删除，添加后同步重建 —— 唯一 WPF 控件变更点，无竞态
        private void RebuildQuickBarButtons()
        {
            // Every child from QuickBarRowStart() to the end of MainRow counts as a quick-bar
            // button, and children before that index are never touched. The children are collected
            // first so that removing them does not shift the indices being walked.
            int insertAt = QuickBarRowStart();
            // 删除目标行内 insertAt 起的所有控件，在 insertAt 起始点重建
            var toRemove = new List<FrameworkElement>();
            for (int j = insertAt; j < MainRow.Children.Count; j++)
            {
                FrameworkElement el = MainRow.Children[j] as FrameworkElement;
                if (el != null) toRemove.Add(el);
            }
            foreach (FrameworkElement el in toRemove) MainRow.Children.Remove(el);
            // Items go in list order, so item k lands at insertAt + k. With insertAt 3 and two
            // items, they take indexes 3 and 4.
            for (int k = 0; k < _quickBarItems.Count; k++)
            {
                MainRow.Children.Insert(insertAt + k, CreateQuickButton(_quickBarItems[k]));
            }
            // Row and control are marked for re-layout before RebuildLayoutInfo and LayoutOverflow
            // run. A delayed pass is then scheduled to recheck the overflow.
            MainRow.InvalidateMeasure();
            MainRow.InvalidateArrange();
            this.InvalidateMeasure();
            this.InvalidateArrange();
            RebuildLayoutInfo();
            LayoutOverflow();          // 紧凑展开 + 折叠识别
            ScheduleOverflowLayout();  // 延迟复核（跨 DPI 偶发）
        }

        // 取主工具栏（先按名称，再按 GUID）
        private ICUICommandBar GetStartCommandBar(out ICUICommandBars bars, out ICUIFrameWork fw)
        {
            // Both out parameters are set to null first, so every early return leaves them
            // defined. Any failure gives null, which callers must check.
            bars = null;
            fw = null;
            try
            {
                object frame = _app.FrameWork;
                fw = (ICUIFrameWork)frame;
                if (fw == null) return null;
                bars = (ICUICommandBars)fw.CommandBars;
                if (bars == null) return null;
                CommandBar cb = null;
                // A lookup by name that throws is treated as not found, and the fixed identifier
                // is tried next.
                try { cb = bars["Start"]; } catch { }
                if (cb == null)
                {
                    try { cb = bars["42dae6eb-36a5-429e-9683-830050b0ab79"]; } catch { }
                }
                if (cb == null) return null;
                return cb;
            }
            catch
            {
                return null;
            }
        }

        // 取添加栏（先按名称，再按 GUID）
        private ICUICommandBar GetAddCommandBar(out ICUICommandBars bars, out ICUIFrameWork fw)
        {
            // Works the same way as GetStartCommandBar, but for the bar named StartAdd and its own
            // fallback identifier.
            bars = null;
            fw = null;
            try
            {
                object frame = _app.FrameWork;
                fw = (ICUIFrameWork)frame;
                if (fw == null) return null;
                bars = (ICUICommandBars)fw.CommandBars;
                if (bars == null) return null;
                CommandBar cb = null;
                try { cb = bars["StartAdd"]; } catch { }
                if (cb == null)
                {
                    try { cb = bars["9a8b7c6d-5e4f-3a2b-1c0d-9e8f7a6b5c4d"]; } catch { }
                }
                if (cb == null) return null;
                return cb;
            }
            catch
            {
                return null;
            }
        }

        public void RefreshAddBar()
        {
            CuiLog("RefreshAddBar 已禁用翻转（AddBar wpfhost 翻转=CDR 原生崩溃）");
        }

        public void ReloadAddBar()
        {
            CuiLog("ReloadAddBar 已禁用（AddBar wpfhost 翻转=CDR 原生崩溃）");
        }

        private void DoReloadAddBar()
        {
            CuiLog("AddBar 重挂载已禁用（防 CDR 原生崩溃）");
        }

        // 添加栏独立重挂载：先隐藏，50ms 后再显示
        public void ReloadAddBarSelf()
        {
            // Hides the add bar, then shows it again from a one-shot 50 ms DispatcherTimer. The
            // timer stops itself on its first tick, so the bar is shown exactly once.
            try
            {
                ICUICommandBars bars; ICUIFrameWork fw;
                ICUICommandBar bar = GetAddCommandBar(out bars, out fw);
                if (bar == null)
                {
                    CuiLog("AddBar 独立重挂载失败 bar=null");
                    return;
                }
                bar.Visible = false;
                DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                t.Tick += (s2, e2) =>
                {
                    t.Stop();
                    try
                    {
                        bar.Visible = true;
                        CuiLog("AddBar 独立重挂载完成 Visible=true");
                    }
                    catch { }
                };
                t.Start();
            }
            catch (Exception ex)
            {
                CuiLog("AddBar 独立重挂载异常: " + ex.Message.Split('\n')[0]);
            }
        }

        private static void CuiLog(string msg)
        {
            try
            {
                // Logs go to cuiprobe.log under the roaming AppData CDRPlugin folder. Past 2 MB
                // the old .1 file is deleted and the current file renamed to it, so at most one
                // backup exists. All errors are swallowed, so logging never throws to its caller.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDRPlugin");
                Directory.CreateDirectory(folder);
                string f = Path.Combine(folder, "cuiprobe.log");
                try { FileInfo fi0 = new FileInfo(f); if (fi0.Exists && fi0.Length > 2 * 1024 * 1024) { try { File.Delete(f + ".1"); } catch { } File.Move(f, f + ".1"); } } catch { }
                File.AppendAllText(f, msg + Environment.NewLine);
            }
            catch { }
        }

        // ---------- AddBar 宽度控制：SetWidth（免退出悬浮）----------

        public static bool SetAddBarWidth(int target)
        {
            // This static entry point forwards to MainInstance and returns false when there is
            // none.
            ControlUI inst = MainInstance;
            if (inst == null) return false;
            return inst.SetAddBarWidthInternal(target);
        }

        private bool SetAddBarWidthInternal(int target)
        {
            try
            {
                ICUICommandBars bars; ICUIFrameWork fw;
                var cb = GetAddCommandBar(out bars, out fw);
                if (cb == null) { CuiLog("AddBar SetWidth：未取到 StartAdd 工具栏"); return false; }
                int cur = 0;
                // If the Width read fails, cur stays 0, so the bar is resized unless the target is
                // under 40.
                try { cur = cb.Width; } catch { }
                // Within 40 of the target counts as done without calling SetWidth. With cur 1000
                // and target 1030, it returns true unchanged.
                if (Math.Abs(cur - target) < 40) return true;   // 已够宽
                cb.SetWidth(target);
                CuiLog("AddBar SetWidth(" + target + ") 原宽=" + cur);
                return true;
            }
            catch (Exception ex) { CuiLog("AddBar SetWidth 异常: " + ex.Message.Split('\n')[0]); return false; }
        }

        // 目标最小宽度 = CDR 窗口宽度 - 90（工具箱~45 + 右缘临界余量~45），至少 400
        private static int TargetMinWidth()
        {
            // A 1920-wide window gives 1830. Because the window-width helper rejects widths of 500
            // or less, the floor of 400 matters only for the work-area fallback.
            return Math.Max(400, GetMainWindowWidth() - 90);
        }

        // CorelDRAW 主窗口宽度（Win32 枚举窗口直接取，不依赖 Current 上下文）
        public static int CdrMainWidth() { return GetMainWindowWidth(); }

        // 缓存的 CDR 主窗口句柄（重排/改宽时避免重复枚举，且第三方窗口打开时仍指向主窗口）
        public static IntPtr CdrMainHandle()
        {
            RECT rc;
            // The cached handle is reused only while its rect can still be read and it is wider
            // than 500; otherwise the windows are enumerated again.
            if (_cdrMainHwnd != IntPtr.Zero && GetWindowRect(_cdrMainHwnd, out rc) && rc.Right - rc.Left > 500)
                return _cdrMainHwnd;
            return FindCdrMainWindowHandle();
        }

        // 枚举 CDR 主窗口（类名以 "CorelDRAW" 开头且可见，取宽度最大者）
        private static IntPtr FindCdrMainWindowHandle()
        {
            // The callback returns true every time so that enumeration visits every top-level
            // window. It keeps the widest visible window over 500 px whose class starts with
            // CorelDRAW. The cache is updated only on a match, and the method returns IntPtr.Zero
            // when there is none.
            IntPtr best = IntPtr.Zero; int bestW = 0;
            try
            {
                EnumWindows(delegate (IntPtr hwnd, IntPtr lp)
                {
                    if (!IsWindowVisible(hwnd)) return true;
                    System.Text.StringBuilder cls = new System.Text.StringBuilder(256);
                    GetClassName(hwnd, cls, 256);
                    if (cls.ToString().StartsWith("CorelDRAW", StringComparison.OrdinalIgnoreCase))
                    {
                        RECT r;
                        if (GetWindowRect(hwnd, out r))
                        {
                            int w = r.Right - r.Left;
                            if (w > 500 && w > bestW) { bestW = w; best = hwnd; }
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            if (best != IntPtr.Zero) _cdrMainHwnd = best;
            return best;
        }

        // CDR 主窗口宽度（缓存句柄优先）
        private static int GetMainWindowWidth()
        {
            RECT rc;
            if (_cdrMainHwnd != IntPtr.Zero && GetWindowRect(_cdrMainHwnd, out rc))
            {
                int w = rc.Right - rc.Left;
                if (w > 500) return w;
            }
            IntPtr h = FindCdrMainWindowHandle();
            if (h != IntPtr.Zero && GetWindowRect(h, out rc))
            {
                int w = rc.Right - rc.Left;
                if (w > 500) return w;
            }
            // If no CorelDRAW window qualifies, the width falls back to the primary work area that
            // WPF reports.
            return (int)SystemParameters.WorkArea.Width;
        }

        private void WindowFitTick(object sender, EventArgs e)
        {
            try
            {
                // === 吸附/悬浮 跳变可靠性补强 ===
                // 原「立即提交单次采样」会被 FindWindowEx(CDR6764) 间歇测量/窗口动画误判，
                // 在非悬浮态错误进入悬浮→解除约束→布局跳变（原生崩溃主因②，小窗时尤甚）。
                // 用滞后确认：同一状态须连续 3 次采样（约 750ms）才提交，单次误判被吸收。
                bool floatNew = IsFloating();
                // A state change is committed only after three readings in a row. For example,
                // with _floatingNow false, true readings move the count to 1, then 2, then 3 and
                // commit on the third tick. A reading that matches the current state resets the
                // count further down, so the run must be unbroken.
                if (floatNew != _floatingNow)
                {
                    if (floatNew != _floatingProbe)
                    { _floatingProbe = floatNew; _floatingProbeCount = 1; return; }
                    if (++_floatingProbeCount < 3) return;
                    _floatingProbeCount = 0;
                    _floatingNow = floatNew;
                    if (floatNew)
                    {
                        CuiLog("进入悬浮：解除整行约束（连续确认）");
                        // When floating, MinWidth drops to FloatMinWidth. The bar is reloaded only
                        // if the host width is unknown (0 or less) or more than 120 above the new
                        // minimum.
                        this.MinWidth = FloatMinWidth();
                        _appliedMinWidth = this.MinWidth;
                        int hostW = GetHostWidth();
                        if (hostW <= 0 || hostW > _appliedMinWidth + 120) ReloadBar();
                        else CuiLog("悬浮态 CDR 已自动跟随 hostW=" + hostW + "，无需翻转");
                    }
                    else
                    {
                        CuiLog("回到吸附：恢复整行霸占 MinWidth（连续确认）");
                        // When docked, the bar is reloaded if the host width is unknown or more
                        // than 120 below the target. With a target of 1830, a host of 1600 reloads
                        // and 1750 does not.
                        int t = TargetMinWidth();
                        _appliedMinWidth = t;
                        this.MinWidth = t;
                        int hostW = GetHostWidth();
                        if (hostW <= 0 || hostW < t - 120) ReloadBar();
                        else CuiLog("吸附态 CDR 已自动跟随 hostW=" + hostW + "，无需翻转");
                    }
                    return;
                }

                _floatingProbeCount = 0;
                if (_floatingNow) return;   // 悬浮态：放手，宽度由 CDR 自决

                // === 吸附态：维持 MinWidth 约束 + 独占补偿 ===
                int target = TargetMinWidth();
                // A new target restarts the settle timer and the attempt count, and resets the fit
                // marker to -999 so this target can be fitted once.
                if (target != _lastTarget)
                {
                    _lastTarget = target;
                    _lastSizeChangeUtc = DateTime.UtcNow;   // 尺寸变化重置稳定计时
                    _fitAttempts = 0;
                    _fitDoneTarget = -999;        // 新 target → 允许重新 fit
                    if ((int)this.MinWidth != target) this.MinWidth = target;  // 窗口变大时抬高/继续约束
                }
                // 防抖判停：最近 0.5s 尺寸变化 → 等「停稳」再 SetWidth（双击/最大化动画中重挂载 → CDR 崩溃主因）
                if ((DateTime.UtcNow - _lastSizeChangeUtc).TotalSeconds < 0.5) return;

                int host = GetHostWidth();                  // 独立测量：自然（非悬浮）WPF 宽度（隐藏工具栏返回 0）

                // 宿主已跟上（吸附霸占/工具箱等状态一致）
                if (host > 0 && Math.Abs(host - target) < 60)
                {
                    if (_fitAttempts > 0) CuiLog("宿主已跟随 host=" + host + " target=" + target);
                    _fitAttempts = 0;
                    _appliedMinWidth = target;
                    return;
                }

                // 吸附态：拉到整行霸占 target
                this.MinWidth = target;
                _appliedMinWidth = target;
                // Attempts reset only on a new target or when the host catches up, so each target
                // gets at most three tries.
                if (_fitAttempts >= 3) return;
                _fitAttempts++;
                // The first try calls TryFitBarWidth. Later tries reload the bar at most once
                // every 1.5 s and clear the marker, so the next try calls SetWidth again.
                if (_fitDoneTarget != target)
                {
                    // 窗口已停稳：做一次 SetWidth(target)
                    _fitDoneTarget = target;
                    int cur; bool ok = TryFitBarWidth(target, out cur);
                    CuiLog("窗口停稳：SetWidth(" + target + ") 原宽=" + cur + " ok=" + ok + " host=" + host);
                }
                else
                {
                    // 已 fit 但宿主未跟上 → SetWidth 未生效，重挂载一次（防抖 1.5s）
                    if ((DateTime.UtcNow - _lastReloadUtc).TotalSeconds >= 1.5)
                    {
                        _lastReloadUtc = DateTime.UtcNow;
                        _fitDoneTarget = -999;
                        CuiLog("SetWidth 未生效 host=" + host + " target=" + target + "，重挂载一次");
                        ReloadBar();
                    }
                }
            }
            catch (Exception ex)
            {
                CuiLog("轮询异常: " + ex.Message.Split('\n')[0]);
            }
        }
    }
}
