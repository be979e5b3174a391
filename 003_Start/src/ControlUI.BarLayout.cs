/*
 * Lays out the Start toolbar inside CorelDRAW and lets the user reorder its quick buttons by
 * long-press dragging. Reload requests only set pending flags, and one 80 ms DispatcherTimer
 * merges them before the command bar is hidden and shown again 50 ms later. SetupOverflow routes
 * Loaded, size, visibility and source changes into a 120 ms debounced LayoutOverflow. A 400 ms
 * timer watches the host's parent window and adopts a new parent only after two matching ticks.
 * The drag code keeps _quickBarItems and the MainRow children after BtnAddQuick in the same order,
 * measures every position through GetBtnWidth, and a sub-pixel TranslateTransform on MainRow
 * aligns it to whole device pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Corel.Interop.VGCore;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Static entry point for callers without an instance. It forwards to ReloadBar on the
        /// saved MainInstance, does nothing when none is set, and swallows any exception from the
        /// request.
        /// </summary>
        public static void ReloadMainBarForResize()
        {
            var m = MainInstance; // 静态保存的主面板实例
            if (m == null) return;
            try { m.ReloadBar(); }
            catch { }
        }

        /// <summary>
        /// 拖入窗口区后，给 CorelDRAW 主窗口一次 nudge-resize（仅相对主窗口 resize，
        /// 绝不碰对话框），让 CDR 主动重读注册工具条。
        /// </summary>
        public static void NudgeMainWindowResize()
        {
			try
            {
            // A zero handle, a failed GetWindowRect or an empty rectangle ends the call before
            // anything is queued, so no resize is attempted on an unknown window.
            var h = CdrMainHandle();
            if (h == IntPtr.Zero) return;
            RECT rr; if (!GetWindowRect(h, out rr)) return;
            // Width and height are taken from the rectangle. For example, Left 100 and Right 1380
            // give w = 1280.
            int w = rr.Right - rr.Left, hh = rr.Bottom - rr.Top;
            if (w <= 0 || hh <= 0) return;

            int delta = 64; // 尺寸变化量，足以触发 CDR 重读工具条
            // 后台线程做变化+停留 350ms 让 CDR 处理，再恢复，不阻塞主线程。
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            // Runs on a pool thread. It widens the window by delta at the same top-left corner,
            // waits 350 ms, then restores the size captured before queueing, for example 1280 to
            // 1344 and back to 1280. Exceptions are swallowed because an unhandled exception on a
            // pool thread would end the process.
            try {
                SetWindowPos(h, IntPtr.Zero, rr.Left, rr.Top, w + delta, hh, 0x0014);
                System.Threading.Thread.Sleep(350);
                SetWindowPos(h, IntPtr.Zero, rr.Left, rr.Top, w, hh, 0x0014);
            } catch { }
            });
            // Logged right after queueing, so the entry records that the nudge started, not that
            // the restore has happened.
            CuiLog("NudgeMainWindowResize 触发 CDR resize(+" + delta + "px,保持" + 350 + "ms) 重读工具条");
			}
	catch (Exception ex)
	{
		// Only the first line of the message is logged, so one failure gives one log line.
		CuiLog("NudgeMainWindowResize 异常: " + ex.Message.Split(new char[]{'\n'})[0]);
	}
        }

        // —— 贴边判定：用 HwndSource 自身宿主窗口宽度 ——
        private int GetHostWidth()
        {
            // Measures the top-level window that hosts this control through its HwndSource. It
            // returns 0 when there is no source yet, the handle is zero, GetWindowRect fails or
            // anything throws. Callers treat 0 as unknown and skip their width checks.
            try
            {
                var src = PresentationSource.FromVisual(this) as HwndSource;
                RECT rr;
                if (src != null && src.Handle != IntPtr.Zero && GetWindowRect(src.Handle, out rr))
                    return rr.Right - rr.Left; // 挂在 CDR 主窗口时等于主窗宽；独立运行时是独立窗宽
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 判断"宿主窗口是否过窄"—— 用绝对最小值，**绝不能用 CDR 主窗口宽度做对比**。
        /// 真实宽度低于此值时才翻转，避免溢出。放宽到 -200 缓冲，减少不必要的重读循环。
        /// </summary>
        private bool IsCrowded()
        {
            // A floating state and an unknown width both count as not crowded. Otherwise the host
            // is crowded when it is below TargetMinWidth() minus 200. With a target of 900, a 650
            // px host is crowded and a 700 px host is not.
            if (_floatingNow) return false;
            int host = GetHostWidth();
            if (host <= 0) return false;
            return host < TargetMinWidth() - 200;
        }

        // —— 保护开关：Floating 或 宿主过窄 → 不能翻转 ——
        private bool CanFlipSafely()
        {
            // For a known width and a non-floating state, this returns the exact opposite of
            // IsCrowded because both use the same threshold. When floating, or when the width is
            // unknown, both methods return false.
            if (_floatingNow) return false;
            int host = GetHostWidth();
            if (host <= 0) return false;
            return host >= TargetMinWidth() - 200;
        }

        /// <summary>
        /// Needed width is the lead area plus one QuickBtnStep per quick item plus 30, rounded up.
        /// With a lead of 250.4, 5 items and a step of 36, the sum is 460.4, returned as 461. Any
        /// exception gives 400.
        /// </summary>
        private int ContentNeedWidth()
        {
            // 左侧固有区 + 快捷按钮区 + 右侧边距
            try { return (int)Math.Ceiling(LeadWidth() + _quickBarItems.Count * QuickBtnStep + 30); }
            catch { return 400; }
        }

        // —— 悬浮窗口判定：根窗口既非 CDR 主窗口、又明显窄于主窗口时判定为悬浮 ——
        private bool IsFloating()
        {
            try
            {
                var src = PresentationSource.FromVisual(this) as HwndSource;
                if (src == null || src.Handle == IntPtr.Zero) return false;
                // Flag 2 yields the host's root window, which is then compared against the stored
                // CorelDRAW main window handle.
                var anc = GetAncestor(src.Handle, 2);
                // 必须对比 CDR 主窗口而非硬编码 0（裸 0 在挂 CDR 主窗口时也可能误判为悬浮）—— 总判断：
                if (_cdrMainHwnd == IntPtr.Zero) return false; // 主窗口未取到时，不属于悬浮保护场景
                // Being rooted directly in the main window is never treated as floating, whatever
                // the sizes.
                if (anc == _cdrMainHwnd) return false;          // 永远排除主窗口，最高优先
                // 瞬态过滤：CDR 换 Workspace/Page 会短暂重挂工具条到临时窗口。
                // 若挂载窗口宽度达到主窗口一半，判定为瞬态、忽略本轮 Floating；取不到窗口尺寸时也不判悬浮。
                {
                    RECT ar, mr;
                    // If either rectangle cannot be read, the control is not judged floating.
                    if (!GetWindowRect(anc, out ar) || !GetWindowRect(_cdrMainHwnd, out mr)) return false;
                    int vw = ar.Right - ar.Left, mw = mr.Right - mr.Left;
                    // A root at least half as wide as the main window is taken as a temporary
                    // re-hosting. With a 1920 px main window, a 1000 px root is ignored and a 600
                    // px root counts as floating. The root's class name is logged with both
                    // widths.
                    if (mw > 0 && vw >= mw / 2)
                    {
                        var cn = new System.Text.StringBuilder(256);
                        GetClassName(anc, cn, 256);
                        CuiLog("IsFloating 疑似挂载瞬态：根类名=" + cn + " 宽=" + vw + "（主窗=" + mw + "），不判悬浮");
                        return false;
                    }
                }
                // Reached only by a root that is neither the main window nor at least half its
                // width.
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// 悬浮窗口最小宽度阈值，仅作"窄判定"语义用。
        /// </summary>
        private static int FloatMinWidth()
        {
            // Fixed threshold with no dependency on the host or DPI.
            return 320;
        }

        /// <summary>请求重挂载工具条：只设标志，由定时器合并后异步执行。</summary>
        private void ReloadBar()
        {
            // 改动时只设标志，合并到定时器，启动定时器
            _reloadBarPending = true;
            // Several ReloadBar calls within the timer interval collapse into a single DoReloadBar
            // run.
            StartReloadTimer();
        }

        private void StartReloadTimer()
        {
            // A running timer already has a tick scheduled that will read the pending flags, so a
            // second call adds nothing.
            if (_reloadTimer != null) return; // 已在计时中，下次 Tick 会处理挂起的
            _reloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _reloadTimer.Tick += (s, e) =>
            {
                // The timer is one-shot. It is stopped and cleared before the work, so a request
                // made during the work starts a fresh timer instead of being dropped.
                _reloadTimer.Stop();
                _reloadTimer = null;
                // The flags are copied and then reset before acting, so a flag set while
                // DoReloadBar runs stays pending for the next tick.
                bool doBar = _reloadBarPending;
                bool doAdd = _reloadAddBarPending;
                _reloadBarPending = false;
                _reloadAddBarPending = false;
                if (doBar) DoReloadBar();
                if (doAdd)
                {
                    // The add-bar reload waits a further 160 ms, so it starts after the main bar's
                    // 50 ms hide-and-show delay. Each such request creates its own one-shot timer.
                    var t2 = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
                    t2.Tick += (s2, e2) => { t2.Stop(); DoReloadAddBar(); };
                    t2.Start();
                }
            };
            _reloadTimer.Start();
        }
        
        private void DoReloadBar()
        {
            try
            {
                // 先隐藏，50ms 后再显示，让 CDR 重挂载工具条
                ICUICommandBars bar0; ICUIFrameWork fw;
                // Only the bar is used; the command bars collection and the framework come back
                // through out parameters and are ignored.
                var bar = GetStartCommandBar(out bar0, out fw);
                if (bar == null) { CuiLog("重挂载失败 bar=null"); return; }
                // Hiding here and showing on a separate 50 ms timer lets the dispatcher run
                // between the two steps. When the bar is null, nothing is hidden.
                bar.Visible = false;
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                t.Tick += (s2, e2) =>
                {
                    t.Stop();
                    // Errors on the re-show step are swallowed without a log entry, unlike errors
                    // from the hide step, which reach the outer catch.
                    try { bar.Visible = true; CuiLog("重挂载完成 Visible=true"); } catch { }
                };
                t.Start();
            }
            catch (Exception ex)
            {
                CuiLog("重挂载异常: " + ex.Message.Split(new char[]{'\n'})[0]);
            }
        }
        
        /// <summary>
        /// 消除拖入/拆分时CDR原生关闭按钮新增的闪烁：
        /// 设置bar的Protection属性为cuiBarNoCustomize，
        /// 阻止CDR在布局变化时自动插入关闭按钮(IDCANCEL)。
        /// </summary>
        private void ApplyBarProtection()
        {
            try
            {
                // Run from a Loaded handler added in SetupOverflow; both out values are discarded.
                var bar = GetStartCommandBar(out ICUICommandBars _, out ICUIFrameWork _);
                if (bar == null)
                {
                    CuiLog("ApplyBarProtection bar=null（未取得 Start 工具栏）");
                    return;
                }
                bar.Protection = Corel.Interop.VGCore.cuiBarProtection.cuiBarNoCustomize;
                // The property is read back for the log, so the entry shows what the bar reports
                // after the assignment.
                CuiLog("ApplyBarProtection OK Protection=" + bar.Protection.ToString());
            }
            catch (Exception ex)
            {
                CuiLog("ApplyBarProtection FAIL: " + ex.Message);
            }
        }

        /// <summary>把工具条设到目标宽度；与目标相差不足 40 时不动。</summary>
        private bool TryFitBarWidth(int target, out int oldW)
        {
            // oldW stays 0 on every early exit and whenever the Width read fails.
            oldW = 0;
            try
            {
                var bar = GetStartCommandBar(out ICUICommandBars _, out ICUIFrameWork _);
                if (bar == null) { CuiLog("SetWidth：未取到 Start 工具栏"); return false; }
                try { oldW = bar.Width; } catch { /* Width 读取失败按 0 处理 */ }
                // A difference under 40 px counts as a fit and returns true without calling
                // SetWidth. From 510, a target of 540 is left alone and 560 is applied. A failed
                // Width read leaves oldW at 0, so any target of 40 or more is applied.
                if (Math.Abs(oldW - target) < 40) return true; // 已接近目标不动
                bar.SetWidth(target);
                return true;
            }
            catch (Exception ex) { CuiLog("SetWidth 异常: " + ex.Message.Split(new char[]{'\n'})[0]); return false; }
        }

        /// <summary>快捷按钮顺序持久化（order = 逗号分隔 Tag）。</summary>
        private void SaveQuickBarPrefs()
        {
            try
            {
                // Order is the list order of _quickBarItems joined by commas: tags a, b, c save as
                // "a,b,c". Callers run this after each reorder or delete. Failures are swallowed
                // and the in-memory order is kept.
                PanelSettingsStore.Save(QuickBarStorePanel, new Dictionary<string, string>
                {
                    { QuickBarOrderKey, string.Join(",", _quickBarItems.Select(i => i.Tag)) },
                });
            }
            catch { /* 静默，顺序丢失无碍 */ }
        }

        /// <summary>快捷按钮区起始列下标：定位 BtnAddQuick，紧邻其后即快捷按钮区首列；
        /// 消除对"硬编码分类按钮数"的依赖。</summary>
        private int QuickBarRowStart()
        {
            // When BtnAddQuick is missing, the quick area is taken to start at column 0.
            // BtnAddQuick at index 4 puts the first quick button at index 5.
            int i = MainRow.Children.IndexOf(BtnAddQuick);
            return i < 0 ? 0 : i + 1;
        }

        /// <summary>快捷按钮区左侧固有区宽度：MainRow 中 QuickBarRowStart 之前的全部 Visible
        /// 列宽度之和(含边距)，即快捷按钮区起点的 X 坐标。
        /// 拖拽/挪动块换格统一用此值定位。</summary>
        private double LeadWidth()
        {
            double lw = 0;
            int start = QuickBarRowStart();
            // Non-visible lead columns are skipped, matching LayoutXOf, and each width comes from
            // GetBtnWidth, so it includes margins. Visible widths 42, 92 and 92 plus a hidden 42
            // give 226.
            for (int i = 0; i < start; i++)
            {
                var fe = MainRow.Children[i] as FrameworkElement;
                if (fe != null && fe.Visibility == Visibility.Visible)
                    lw += GetBtnWidth(fe);
            }
            return lw;
        }

        /// <summary>xInRow(MainRow局部X) 对应的插入槽下标：遍历当前按钮，
        /// 落在第 n 个按钮中点左侧则插到它之前，全在右侧则取末尾。</summary>
        private int TargetSlotAt(double xInRow)
        {
            int start = QuickBarRowStart();
            int count = _quickBarItems.Count;
            // With no quick buttons the result is 0, which UpdateDrag then rejects as out of
            // range.
            if (count == 0) return 0;
            // Subtracting origin turns a MainRow X into an offset inside the quick area.
            double origin = LeadWidth(); // 内容原点：按钮从此处开始，需减去使 xInRow-origin 为内容坐标
            double acc = 0;
            for (int i = 0; i < count; i++)
            {
                var fe = MainRow.Children[start + i] as FrameworkElement;
                // A non-FrameworkElement child is skipped and adds no width, so later midpoints do
                // not move for it.
                if (fe == null) continue;
                double w = GetBtnWidth(fe);
                // With origin 200 and 40 px buttons, x = 215 gives offset 15, which is below 20,
                // so the result is slot 0. x = 250 gives 50, which is below 40 + 20, so the result
                // is slot 1.
                if (xInRow - origin < acc + w / 2) return i;
                acc += w;
            }
            // A pointer past the middle of the last button maps to count - 1, so for a non-empty
            // list the result is always a valid index.
            return count - 1;
        }

        /// <summary>
        /// Starts a long press. The press point is stored in control coordinates and a one-shot
        /// QuickLongPressMs timer starts. If the timer fires before movement or release cancels it,
        /// BeginDrag takes over. A press during a drag is ignored.
        /// </summary>
        private void QuickBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_dragging) return;
            var btn = (Button)sender;
            _pressPoint = e.GetPosition(this);
            _longPressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(QuickLongPressMs) };
            _longPressTimer.Tick += (s, ev) =>
            {
                _longPressTimer.Stop();
                _longPressTimer = null;
                BeginDrag(btn);
            };
            _longPressTimer.Start();
        }

        private void QuickBtn_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // While dragging, positions are taken relative to MainRow, the coordinate space used
            // by all the slot maths.
            if (_dragging) { UpdateDrag(e.GetPosition(MainRow)); return; }
            // 拖动容忍(±20px)：长按 1 秒期间按下点漂移 >20px 才视为意外取消，
            // 否则一按就扛不住鼠标自然抖动。
            if (_longPressTimer != null && _longPressTimer.IsEnabled)
            {
                var p = e.GetPosition(this);
                // Drift on either axis over 20 px cancels the press. Moving 15 px right and 25 px
                // down cancels; 18 by 18 does not.
                if (Math.Abs(p.X - _pressPoint.X) > 20 || Math.Abs(p.Y - _pressPoint.Y) > 20)
                { _longPressTimer.Stop(); _longPressTimer = null; }
            }
        }

        private void QuickBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing before the timer fires cancels the long press and leaves an ordinary press
            // and release. After a drag, the release is marked handled and ends the drag.
            if (_longPressTimer != null) { _longPressTimer.Stop(); _longPressTimer = null; }
            if (_dragging) { e.Handled = true; EndDrag(); }
        }

        private void BeginDrag(Button btn)
        {
            _dragBtn = btn;
            _dragging = true;
            // The baseline slot is the button's own slot, so UpdateDrag moves nothing until the
            // pointer chooses a different slot.
            _dragTargetSlot = MainRow.Children.IndexOf(btn) - QuickBarRowStart(); // 基线=原slot，挪动才算移动
            var mainPos = Mouse.GetPosition(MainRow);
            var liPos = btn.TranslatePoint(new Point(0, 0), MainRow);
            // The grab offset keeps the same point of the button under the cursor. Pressing 12 px
            // inside the left edge gives 12.
            _dragGrabOffset = mainPos.X - liPos.X; // 抓取点到按钮左缘的偏移
            _dragXform = new TranslateTransform();
            // A new TranslateTransform replaces any RenderTransform on the button; EndDrag resets
            // it to null.
            btn.RenderTransform = _dragXform;
            // Mouse capture keeps move and release events coming to the button even outside it,
            // and ZIndex 20 draws it above its neighbours.
            btn.CaptureMouse();
            Panel.SetZIndex(btn, 20);
            // Control-level preview handlers see moves and the release anywhere on the control;
            // EndDrag removes both.
            PreviewMouseMove += DragRoot_PreviewMouseMove;
            PreviewMouseLeftButtonUp += DragRoot_PreviewMouseLeftButtonUp;
            ShowToast("拖动到目标位置后松开");
        }

        private void DragRoot_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging && _dragBtn != null) UpdateDrag(e.GetPosition(MainRow));
        }

        private void DragRoot_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging) { e.Handled = true; EndDrag(); }
        }

        /// <summary>拖动中：dragBtn 跟手（clamp 不露头）+ 中心线换格 + 噪声阈值 + slot 下标化。
        /// TranslateTransform = 相对布局位置的 visual offset；换位后 dragBtn 在 Children/List 中
        /// 布局位置已变，必须从**新位置**重算 offset，否则 dragBtn 会向邻居原位平移漂移。</summary>
        private void UpdateDrag(Point posInRow)
        {
            if (_dragBtn == null) return;

            // 快捷按钮内容总宽 + 拖动块宽
            double stackW = 0; int start = QuickBarRowStart();
            // Total width of the quick stack. A child that is not a FrameworkElement counts as
            // QuickBtnStep.
            for (int i = 0; i < _quickBarItems.Count; i++)
            {
                var fe = MainRow.Children[start + i] as FrameworkElement;
                stackW += fe != null ? GetBtnWidth(fe) : QuickBtnStep;
            }
            double dragW = GetBtnWidth(_dragBtn);

            // 1) clamp：抓着当前栈内就自由跟手，出栈立刻弹回边界
            double absX = LayoutXOf(_dragBtn);
            // desired is the offset from the button's layout position that keeps the grab point
            // under the cursor. Cursor 300, layout X 260 and grab offset 12 give 28.
            double desired = posInRow.X - absX - _dragGrabOffset;
            // 上限收到栈区宽度
			double stackAreaW = System.Math.Max(0, this.ActualWidth - LeadWidth());
			// The upper bound is the smaller of the stack width and the visible quick area, each
			// minus the dragged width. A stack of 200, an area of 500 and a button of 40 give 160.
			double maxOff = Math.Min(Math.Max(0, stackW - dragW), Math.Max(0, stackAreaW - dragW));
            // The offset is held between 0 and maxOff relative to the button's current layout
            // position.
            _dragXform.X = Math.Max(0, Math.Min(maxOff, desired));

            // 2) 换格：用鼠标自身坐标判"想去哪"(绝不用 dragBtn 视觉中心，clamp 后会死循环) + 中心线
            double pos = Math.Min(posInRow.X, Math.Max(0, ActualWidth - dragW / 2));
            int t = TargetSlotAt(pos);
            // Out-of-range slots and the current slot end the step without moving anything.
            if (t < 0 || t >= _quickBarItems.Count) return;
            if (t == _dragTargetSlot) return;
            // 噪声阈值：目标槽中心须距 dragBtn 当前中心 > 自身半宽，防相邻格互换震荡
            double dragCenter = LayoutXOf(_dragBtn) + GetBtnWidth(_dragBtn) / 2;
            // With a 40 px button, a centre distance of 18 is ignored and 25 triggers the move.
            if (Math.Abs(LeadWidth() + TargetSlotCenter(t) - dragCenter) <= dragW / 2) return;

            MoveDragButtonTo(t);
            // Recording the new slot makes the next move events with the same target return early
            // at the slot comparison.
            _dragTargetSlot = t; // slot 下标
        }

        /// <summary>返回 slot（栈内下标）中心点相对快捷按钮区起点的 X 坐标。</summary>
        private double TargetSlotCenter(int slot)
        {
            int start = QuickBarRowStart();
            double acc = 0;
            // Adds the widths of earlier slots and half of this slot's width. Widths 40, 50 and 40
            // give slot 2 a centre of 90 + 20 = 110. The result is relative to the quick area, so
            // callers add LeadWidth.
            for (int i = 0; i < slot; i++)
            {
                var fe = MainRow.Children[start + i] as FrameworkElement;
                acc += fe != null ? GetBtnWidth(fe) : QuickBtnStep;
            }
            var el = MainRow.Children[start + slot] as FrameworkElement;
            return acc + (el != null ? GetBtnWidth(el) : QuickBtnStep) / 2;
        }

        /// <summary>元素从 MainRow 首列开始的绝对布局 X。</summary>
        private double LayoutXOf(FrameworkElement el)
        {
            double acc = 0;
            int start = QuickBarRowStart();
            // Walks MainRow children in order, summing widths until el is reached. If el is
            // absent, the total of all counted widths is returned.
            for (int i = 0; i < MainRow.Children.Count; i++)
            {
                var fe = MainRow.Children[i] as FrameworkElement;
                if (fe == null) continue;
                if (fe == el) return acc;
                // Lead columns count only when Visible, as in LeadWidth.
                if (i < start && fe.Visibility != Visibility.Visible) continue;
                acc += GetBtnWidth(fe);
            }
            return acc;
        }

        /// <summary>把拖动块移到 slot t：①交换前记受影响邻居绝对坐标 ②交换 ③dragBtn 反向补偿
        /// ④邻居动画补偿。全程用 RenderTransform，不碰 Margin/Width。</summary>
        private void MoveDragButtonTo(int target)
        {
            int start = QuickBarRowStart();
            int dragIdx = MainRow.Children.IndexOf(_dragBtn);
            // A button no longer in MainRow is left where it is.
            if (dragIdx < 0) return;
            int slot = dragIdx - start;
            if (slot == target) return;

            // Only children between the old and new slots change position, so only they are
            // recorded. A move from slot 1 to slot 3 records slots 1 to 3 without the dragged
            // button.
            int lo = Math.Min(slot, target), hi = Math.Max(slot, target);
            var posBefore = new Dictionary<FrameworkElement, double>();
            for (int i = lo; i <= hi; i++)
            {
                var fe = MainRow.Children[start + i] as FrameworkElement;
                if (fe == null || fe == _dragBtn) continue;
                posBefore[fe] = LayoutXOf(fe);
            }
            double dragPrev = LayoutXOf(_dragBtn);

            // The Tag holds the QuickBarItem. The list and the children are moved identically, so
            // list index i keeps matching child start + i.
            var item = (QuickBarItem)_dragBtn.Tag;
            _quickBarItems.RemoveAt(slot);
            _quickBarItems.Insert(target, item);
            MainRow.Children.RemoveAt(dragIdx);
            MainRow.Children.Insert(start + target, _dragBtn);

            double dragNew = LayoutXOf(_dragBtn);
            double dN = dragNew - dragPrev;
            // The layout jump is cancelled in the transform. A layout move from 100 to 180 changes
            // X from 20 to -60, so the button stays under the cursor.
            _dragXform.X -= dN; // 自身反向补偿，光标稳，无闪跳

            foreach (var kv in posBefore)
            {
                // d is the old layout X minus the new one. Each neighbour is drawn at its old
                // place and animates to 0 over 150 ms. Shifts under half a pixel are skipped.
                double d = kv.Value - LayoutXOf(kv.Key);
                if (Math.Abs(d) < 0.5) continue;
                var tt = kv.Key.RenderTransform as TranslateTransform;
                if (tt == null) { tt = new TranslateTransform(); kv.Key.RenderTransform = tt; }
                // Clearing the running animation first lets the local X assignment show; otherwise
                // the animated value would keep overriding it.
                tt.BeginAnimation(TranslateTransform.XProperty, null);
                tt.X = d;
                var ani = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
                tt.BeginAnimation(TranslateTransform.XProperty, ani);
            }
        }

        private void EndDrag()
        {
            // Does nothing when no button is being dragged.
            if (_dragBtn == null) return;
            _dragBtn.ReleaseMouseCapture();
            Panel.SetZIndex(_dragBtn, 0);
            // Removing the transform lets the button sit at the slot it was moved to.
            _dragBtn.RenderTransform = null;
            _dragging = false;
            // Removes the same two handlers BeginDrag added, so later moves no longer reach the
            // drag code.
            PreviewMouseMove -= DragRoot_PreviewMouseMove;
            PreviewMouseLeftButtonUp -= DragRoot_PreviewMouseLeftButtonUp;
            int start = QuickBarRowStart();
            // Neighbour compensation transforms are stopped and removed, so every quick button
            // snaps to its layout position.
            for (int i = start; i < start + _quickBarItems.Count; i++)
            {
                var fe = MainRow.Children[i] as FrameworkElement;
                if (fe == null || fe == _dragBtn) continue;
                var tt = fe.RenderTransform as TranslateTransform;
                if (tt != null)
                {
                    tt.BeginAnimation(TranslateTransform.XProperty, null); // 先停止进行中的补偿动画
                    tt.X = 0;
                    fe.RenderTransform = null;
                }
            }
            // The order is saved once when the drag ends, not on each swap.
            SaveQuickBarPrefs();
            _dragBtn = null;
            _dragXform = null;
        }

        private void QuickBtn_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging) return;
            var btn = (Button)sender;
            var item = btn.Tag as QuickBarItem;
            if (item == null) return;
            if (MessageBox.Show("删除快捷按钮「" + item.Title + "」？", "Start", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The slot comes from the child position. A button outside the quick range is not
                // removed.
                int idx = MainRow.Children.IndexOf(btn) - QuickBarRowStart();
                if (idx >= 0 && idx < _quickBarItems.Count)
                {
                    _quickBarItems.RemoveAt(idx);
                    MainRow.Children.Remove(btn);
                    SaveQuickBarPrefs();
                    RebuildLayoutInfo();
                    // 原地完成删除+后续布局，再 ForceRedraw，不翻转、不重挂载。
                    LayoutOverflow();
                    ScheduleOverflowLayout();
                    ForceRedraw();
                    CuiLog("删除快捷按钮：原地重建+ForceRedraw（不翻转，防共用行/瞬态崩溃）");
                    // QuickBarChanged listeners are notified last, and their exceptions are
                    // swallowed.
                    try { QuickBarChanged?.Invoke(); } catch { }
                }
            }
            // The right-click is handled whether or not the deletion was confirmed.
            e.Handled = true;
        }

        private void SetupOverflow()
        {
            // The width cache is built at once; the layout itself waits for events.
            RebuildLayoutInfo();
            // 布局操作由 Loaded/SizeChanged/IsVisibleChanged 异步触发
            Loaded += (s, e) => ScheduleOverflowLayout();
            Loaded += (s, e) => ApplyBarProtection();
            // Each size, visibility or source change clears the pixel-lock latch, so the next
            // ApplyPixelLock recomputes the offset, and then requests a debounced layout.
            MainRow.SizeChanged += (s, e) =>
            {
                _lockLatched = false;
                OnWidthChangedRelayout(s, e);
            };
            SizeChanged += (s, e) =>
            {
                _lockLatched = false;
                OnWidthChangedRelayout(s, e);
            };
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    _lockLatched = false;
                    ScheduleOverflowLayout();
                }
            };
            // Fires when the control moves to a different presentation source, such as a new host
            // window.
            PresentationSource.AddSourceChangedHandler(this, (s, e) =>
            {
                _lockLatched = false;
                ScheduleOverflowLayout();
            });
            // 父窗口变化需连续确认后才采纳，避免瞬态挂载引起闪烁
            _lastParent = IntPtr.Zero;
            _pendingParent = IntPtr.Zero;
            _pendingParentCount = 0;
            // 定时检测宿主父窗口 — 挂载/解挂载时复位像素锁
            _hostCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _hostCheckTimer.Tick += (s, e) =>
            {
                try
                {
                    // After _uiUnloaded is set, each tick returns before doing any work.
                    if (_uiUnloaded) return;
                    // Runs every tick, so the latched offset is restored if something changed the
                    // transform.
                    ApplyPixelLock();
                    var src = PresentationSource.FromVisual(this) as HwndSource;
                    if (src == null || src.Handle == IntPtr.Zero) return;
                    var parent = GetAncestor(src.Handle, 1); // GA_PARENT
                    // The first parent seen is adopted without confirmation.
                    if (_lastParent == IntPtr.Zero) { _lastParent = parent; return; }
                    if (parent == _lastParent)
                    {
                        _pendingParent = IntPtr.Zero;
                        _pendingParentCount = 0;
                        return;
                    }
                    // A new parent must be seen on two consecutive ticks, 400 to 800 ms. If B
                    // appears the count is 1, and B again makes it 2 and B is adopted. A tick back
                    // on the old parent resets the count.
                    if (_pendingParent != parent)
                    {
                        _pendingParent = parent;
                        _pendingParentCount = 1;
                    }
                    else
                    {
                        _pendingParentCount++;
                    }
                    // 连续 2 次确认再锁，杜绝"工具条换挂载"瞬态
                    if (_pendingParentCount >= 2)
                    {
                        // Adopting clears the latch and reapplies the lock before the layout, so
                        // the new host gets a fresh pixel offset.
                        _lastParent = parent;
                        _lockLatched = false;
                        ApplyPixelLock();
                        _pendingParent = IntPtr.Zero;
                        _pendingParentCount = 0;
                        ScheduleOverflowLayout();
                    }
                }
                catch { }
            };
            _hostCheckTimer.Start();
        }

        /// <summary>从 MainRow 重建按钮宽度缓存，并为各元素挂接悬停像素锁。
        /// CategoryHost 内的子元素单独登记。</summary>
        private void RebuildLayoutInfo()
        {
            // Because the cache is cleared, the ContainsKey checks below only matter for an
            // element met twice.
            _btnWidth.Clear(); // 重建时清掉旧缓存，从当前状态重新标定

            // If MainRow or CategoryHost is not yet created, the cache stays empty and GetBtnWidth
            // fills it later.
            if (MainRow == null || CategoryHost == null) return;

            foreach (var ch in MainRow.Children)
            {
                if (ch == BtnAddQuick || ch is Popup) continue; // 添加按钮与弹窗不参与
                var fe = ch as FrameworkElement;
                if (fe == null) continue;

                // CategoryHost's children are registered in place of the host itself, with a
                // default width of 92, while other columns default to 42.
                if (ReferenceEquals(fe, CategoryHost))
                {
                    foreach (var childCh in CategoryHost.Children)
                    {
                        var childFe = childCh as FrameworkElement;
                        if (childFe == null) continue;
                        AttachHoverPixelLock(childFe);
                        if (!_btnWidth.ContainsKey(childFe))
                            _btnWidth[childFe] = 92;
                    }
                    continue;
                }

                AttachHoverPixelLock(fe);
                if (!_btnWidth.ContainsKey(fe))
                    _btnWidth[fe] = 42; // 默认渲染宽度
            }
        }

        /// <summary>悬浮交互补偿 — 鼠标悬停时锁定 MainRow 整数像素，避免 WPF 亚像素跳变抖动。</summary>
        private void AttachHoverPixelLock(FrameworkElement element)
        {
            // _hoverDiagSet stops an element from getting a second MouseEnter handler when
            // RebuildLayoutInfo runs again.
            if (element == null || _hoverDiagSet.Contains(element)) return;
            _hoverDiagSet.Add(element);
            // force makes entering an element recompute the offset even while a lock is latched.
            element.MouseEnter += (s, e) => ApplyPixelLock(true);
        }

        private void OnWidthChangedRelayout(object sender, SizeChangedEventArgs e)
        {
            ScheduleOverflowLayout(); // 防抖
        }

        /// <summary>带防抖的布局调度 — 合并 Loaded/SizeChanged/IsVisibleChanged 等触发，避免重复排版导致闪烁。</summary>
        private void ScheduleOverflowLayout()
        {
            // The timer is created once and reused. Each call restarts the 120 ms wait, so a burst
            // of calls gives one LayoutOverflow 120 ms after the last call.
            if (_overflowDebounce == null)
            {
                _overflowDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                _overflowDebounce.Tick += (s, e) =>
                {
                    _overflowDebounce.Stop();
                    try
                    {
                        ApplyPixelLock(); // 防抖后复位像素锁
                    }
                    catch { }
                    LayoutOverflow();
                };
            }
            _overflowDebounce.Stop();
            _overflowDebounce.Start();
        }

        // 获取元素实际宽度（用于溢出检测）
        private double GetBtnWidth(FrameworkElement element)
        {
            // Returned widths include the left and right margins. An ActualWidth of 40 with
            // margins of 2 and 2 gives 44.
            double chrome = 0;
            if (element != null)
            {
                var margin = element.Margin;
                chrome = margin.Left + margin.Right;
            }

            double width = element.ActualWidth;
            // A measured width over half a pixel is cached and returned, so the cache follows the
            // latest rendered size.
            if (width > 0.5 && !double.IsNaN(width) && !double.IsInfinity(width))
            {
                _btnWidth[element] = width + chrome;
                return _btnWidth[element];
            }

            // 首次未渲染时尝试用 DesiredSize
            double desired = element.DesiredSize.Width;
            if (desired > 0.5 && !double.IsNaN(desired) && !double.IsInfinity(desired))
            {
                _btnWidth[element] = desired + chrome;
                return _btnWidth[element];
            }

            // 兜底：使用缓存或默认渲染宽度，绝不使用 Width 配置值
            double cached;
            if (_btnWidth.TryGetValue(element, out cached) && cached > 0) return cached;
            return 42;
        }

        // ==================== 双向视觉像素锁（防漂移）====================
        /// <summary>
        /// 将 MainRow 对齐到整数设备像素：鼠标在控件上（或 force）时按光标换算出的设备坐标重新标定偏移并锁存；
        /// 其余时候只把被改动的偏移恢复为锁存值。DPI 变化时解除锁存。
        /// </summary>
        private void ApplyPixelLock(bool force = false)
        {
            try
            {
                var src = PresentationSource.FromVisual(this) as HwndSource;
                // Needs a live HwndSource with a composition target and a root visual; otherwise
                // nothing changes.
                if (src == null || src.Handle == IntPtr.Zero || src.CompositionTarget == null) return;
                var root = src.RootVisual as UIElement;
                if (root == null || MainRow == null) return;

                // Created once and kept on MainRow, replacing any RenderTransform it had.
                if (_pixelLock == null)
                {
                    _pixelLock = new TranslateTransform();
                    MainRow.RenderTransform = _pixelLock;
                }

                var toDevice = src.CompositionTarget.TransformToDevice;
                // M11 and M22 are the logical-to-device scale factors, for example 1.5 at 144 DPI.
                double scaleX = toDevice.M11, scaleY = toDevice.M22;
                // A DPI change drops the latch so the offset is recomputed for the new scale.
                if (Math.Abs(scaleX - _lockScaleX) > 0.0001 || Math.Abs(scaleY - _lockScaleY) > 0.0001)
                    _lockLatched = false;

                // Latched, not forced and not hovered: the stored offset is only put back if it
                // changed.
                if (_lockLatched && !force && !IsMouseOver)
                {
                    if (Math.Abs(_pixelLock.X - _lockDx) > 0.0005 || Math.Abs(_pixelLock.Y - _lockDy) > 0.0005)
                    {
                        _pixelLock.X = _lockDx;
                        _pixelLock.Y = _lockDy;
                    }
                    return;
                }

                POINT cursor;
                // Recomputing needs the cursor over the control because the device origin comes
                // from the cursor position. Without hover, even a forced call changes nothing.
                if (!IsMouseOver || !GetCursorPos(out cursor)) return;

                // 根视觉原点的设备坐标 = 光标屏幕坐标 - 光标在根视觉内的逻辑坐标 × 缩放
                var mouseInRoot = Mouse.GetPosition(root);
                double rootDevX = cursor.X - mouseInRoot.X * scaleX;
                double rootDevY = cursor.Y - mouseInRoot.Y * scaleY;

                // MainRow 未加偏移时的设备坐标
                var rowInRoot = MainRow.TranslatePoint(new Point(0, 0), root);
                double curX = _pixelLock.X, curY = _pixelLock.Y;
                // Subtracting the current offset gives MainRow's unlocked device position, so
                // repeated calls do not accumulate shifts.
                double devX = rootDevX + (rowInRoot.X - curX) * scaleX;
                double devY = rootDevY + (rowInRoot.Y - curY) * scaleY;

                double fracX = devX - Math.Floor(devX);
                double fracY = devY - Math.Floor(devY);
                double dx = 0, dy = 0;
                // A fraction between 0.05 and 0.95 is moved to the nearer whole pixel and
                // converted to logical units. devX 100.3 at scale 1.5 gives -0.2; devX 100.8 gives
                // about 0.133.
                if (fracX > 0.05 && fracX < 0.95)
                    dx = (fracX > 0.5 ? 1 - fracX : -fracX) / scaleX;
                if (fracY > 0.05 && fracY < 0.95)
                    dy = (fracY > 0.5 ? 1 - fracY : -fracY) / scaleY;

                _lockDx = dx;
                _lockDy = dy;
                // The scale is stored with the offsets so the next call can detect a DPI change.
                _lockScaleX = scaleX;
                _lockScaleY = scaleY;
                _lockLatched = true;

                if (Math.Abs(dx - curX) > 0.0005 || Math.Abs(dy - curY) > 0.0005)
                {
                    _pixelLock.X = dx;
                    _pixelLock.Y = dy;
                }
            }
            catch { }
        }

        // 立即重绘宿主窗口及其子窗口
        private void ForceRedraw()
        {
            try
            {
                var src = PresentationSource.FromVisual(this) as HwndSource;
                // Invalidates the host window and all its child windows and repaints them
                // immediately instead of waiting for a later paint.
                if (src != null && src.Handle != IntPtr.Zero)
                    RedrawWindow(src.Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_UPDATENOW);
            }
            catch { }
        }

        // 诊断输出：逐项取值，单项失败只记首行错误
        private static void T(System.Text.StringBuilder sb, string name, Func<object> getter)
        {
            // Each getter runs in its own try, so one failure adds a FAIL line with the first
            // message line and later calls still run. A null value prints nothing after the equals
            // sign.
            try
            {
                sb.AppendLine(name + " = " + getter()?.ToString());
            }
            catch (Exception ex)
            {
                sb.AppendLine(name + " FAIL: " + ex.Message.Split(new char[]{'\n'})[0]);
            }
        }
    }
}
