/*
 * Builds frames around selected shapes in the host drawing application. It reads mode, margin,
 * corner and color choices from the panel controls into a FrameOptions object and passes that
 * object to ObjectFrameService.Apply. Outline and fill colors come from a screen eyedropper: it
 * switches the host to its eyedropper tool and installs a process-wide low-level mouse hook. On a
 * left click outside the panel it samples the document color, and if that fails it reads the
 * clicked shape's fill or outline. A dispatcher timer ends the pick on Escape or after 60 seconds,
 * and the exit paths that end a started pick restore the previous tool, selection and cursor.
 * Settings, including a user-editable row of quick-action buttons, are saved on Unloaded and
 * reloaded on Loaded through PanelSettingsStore, while a ThemeManager triggers a repaint of brush
 * resources when the host theme changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Color = System.Drawing.Color;

namespace Start
{
    public partial class ObjectFramePanel
    {
        /// <summary>The low-level mouse hook id that InstallPickHook passes to SetWindowsHookEx.</summary>
        private const int WH_MOUSE_LL = 14;
        /// <summary>
        /// Maps quick-action tags to docker GUID strings. RunQuickAction falls back to this table
        /// when neither the quick-ops list nor the function catalog handles an action. It looks up
        /// the button's tag first, then its caption, and opens the matching docker through
        /// FrameWork.ShowDocker. Four entries take their GUID from CustomDockerIds.DockerGuidStr
        /// rather than from a literal.
        /// </summary>
        private static readonly Dictionary<string, string> ControlGuids = new Dictionary<string, string> { { "select_same", "fd794426-292d-4c06-a8bc-5394c9c6bf0d" }, { "uniform_size", "d36b2c4e-16be-45e5-b49f-8403435052cf" }, { "dimension", "c4d5e6f7-1111-4a22-b333-888899990000" }, { "align_distribute", "f5a1b2c3-4d5e-6f70-8a9b-0c1d2e3f4a6b" }, { "batch_export", "a8b2c3d4-5e6f-7a8b-9c0d-1e2f3a4b5c6d" }, { "qops_bitmap", CustomDockerIds.DockerGuidStr("qops_bitmap") }, { "qops_color", CustomDockerIds.DockerGuidStr("qops_color") }, { "qops_group", CustomDockerIds.DockerGuidStr("qops_group") }, { "qops_object", CustomDockerIds.DockerGuidStr("qops_object") }, { "close_path", "e3f4a5b6-7c8d-9e0f-1a2b-3c4d5e6f7081" }, { "convert_to_x4", "c9d8e7f6-5a4b-3c2d-1e0f-9a8b7c6d5e4f" }, { "advanced_props", "b2c3d4e5-6f7a-8b9c-0d1e-2f3a4b5c6d7e" }, { "quote", "d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a" }, { "text_processor", "e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b" }, { "advanced_rotate", "f8367221-c42d-4893-9ff9-ca95fad0ad48" }, { "object_frame", "d8e9f0a1-2b3c-4d5e-6f7a-8b9c0d1e2f3a" }, { "quick_fillet", "95626dce-c859-4321-a594-a2b4184b4cfc" } };

        /// <summary>
        /// Host application object. It is null when the constructor argument is not the interop
        /// Application type, because the constructor uses an as-cast, and the host calls below all
        /// go through it.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        /// <summary>
        /// Created lazily by EnsureTheme and set to null by DisposeTheme. ApplyTheme returns early
        /// while it is null, so a late theme event after unload changes nothing.
        /// </summary>
        private ThemeManager _theme;
        /// <summary>
        /// Makes DisposeTheme run at most once per theme instance. EnsureTheme resets it when it
        /// creates a new ThemeManager, so the panel can be unloaded and loaded again.
        /// </summary>
        private bool _themeDisposed;
        /// <summary>
        /// Quick-operations service created from _app in the constructor.
        /// </summary>
        private readonly QuickOpsService _qsvc;
        /// <summary>
        /// Polls every 200 ms while a pick is running. The timeout or Escape branch and
        /// CancelPicking stop it and set it to null.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _pickTimer;
        /// <summary>
        /// Tool that was active before the pick, kept as an int so CancelPicking can pass it to
        /// FinishNativePick. It stays -1 when reading ActiveTool failed.
        /// </summary>
        private int _pickOldTool = -1;
        /// <summary>
        /// True only when GetCursorPos succeeded at pick start. FinishNativePick moves the cursor
        /// back to _pickOldPos only in that case.
        /// </summary>
        private bool _pickHasOldPos;
        private POINT _pickOldPos;
        /// <summary>
        /// Default outline is opaque black. Only the R, G and B channels reach the swatches and
        /// ColorToHex, so alpha is never stored or shown.
        /// </summary>
        private Color _outline = Color.Black;
        /// <summary>
        /// Default fill is opaque white, given with an explicit alpha of 255.
        /// </summary>
        private Color _fill = Color.FromArgb(255, 255, 255, 255);
        /// <summary>
        /// Set by right-clicking the outline color button. It draws a red cross on the swatch and
        /// becomes FrameOptions.NoOutline on apply, while the stored outline color is kept.
        /// </summary>
        private bool _outlineNo;
        /// <summary>
        /// Fill counterpart of _outlineNo, toggled by right-clicking the fill color button and
        /// passed as FrameOptions.NoFill.
        /// </summary>
        private bool _fillNo;
        /// <summary>
        /// True while LoadPrefs writes the margin boxes. SideBox_Changed then returns at once, so
        /// restoring the left value does not overwrite the saved right value before it is loaded.
        /// </summary>
        private bool _loadingPrefs;
        /// <summary>
        /// True while SideBox_Changed writes the partner box. The TextChanged raised by that write
        /// then returns immediately instead of copying the value back again.
        /// </summary>
        private bool _syncingLock;
        /// <summary>
        /// True when the last picked outline color came from a CMYK or spot color. The four
        /// components below hold values only in that case and stay zero otherwise.
        /// </summary>
        private bool _outlineCmyk;
        private double _outlineC;
        private double _outlineM;
        private double _outlineY;
        private double _outlineK;
        /// <summary>
        /// Fill counterpart of the outline CMYK fields, filled by the fill eyedropper callback and
        /// restored by LoadPrefs.
        /// </summary>
        private bool _fillCmyk;
        private double _fillC;
        private double _fillM;
        private double _fillY;
        private double _fillK;
        /// <summary>
        /// True from StartScreenEyedropper until a color is taken, Escape or the timeout ends the
        /// pick, or CancelPicking runs. While it is true a new pick cannot start, and once it is
        /// false HandlePick ignores further hook clicks.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// Swatch that the current pick targets. It is set at pick start and set to null by
        /// CancelPicking.
        /// </summary>
        private System.Windows.Controls.Border _pickSwatch;
        /// <summary>
        /// Shapes that were selected when the pick started, kept as late-bound objects so
        /// FinishNativePick can add them back to the selection. It is null when capture failed or
        /// after a restore has used it.
        /// </summary>
        private List<object> _selSnap;

        /// <summary>
        /// Handle of the low-level mouse hook, or zero when none is installed. It is static, so all
        /// panel instances share one hook, and the zero check makes install and uninstall safe to
        /// call repeatedly.
        /// </summary>
        private static IntPtr _mouseHook = IntPtr.Zero;
        /// <summary>
        /// Keeps the managed delegate handed to SetWindowsHookEx reachable, so the garbage
        /// collector cannot collect it while native code still calls it.
        /// </summary>
        private static MouseHookProc _mouseHookProc = null;
        /// <summary>
        /// Log file path, resolved on the first Log call and reused after that.
        /// </summary>
        private static string _logPath = null;
        /// <summary>
        /// Serializes appends to the shared log file across all panel instances.
        /// </summary>
        private static object _logLock = new object();
        /// <summary>
        /// Sends hook clicks to the panel and callback that started the pick. StartScreenEyedropper
        /// sets it and UninstallPickHook always clears it, so a click after teardown reaches no
        /// handler.
        /// </summary>
        private static Action<POINT> _hookPickHandler = null;

        /// <summary>
        /// Reads the cursor position in screen pixels. It is used to remember the position at pick
        /// start, to find the click point in the hook, and to test whether the cursor is over the
        /// panel.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out POINT lp);

        /// <summary>
        /// Moves the cursor back to its position from before the pick, in FinishNativePick.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        private static extern bool SetCursorPos(int X, int Y);

        /// <summary>
        /// Gives the screen rectangle of the window that hosts the panel, used by
        /// IsMouseOutsidePanel.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Installs the hook. With thread id 0 and a module handle, the WH_MOUSE_LL hook sees mouse
        /// input for the whole desktop.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
        private static extern IntPtr SetWindowsHookEx(int idHook, MouseHookProc lpfn, IntPtr hMod, uint dwThreadId);

        /// <summary>
        /// Removes the hook installed by SetWindowsHookEx, given its handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        /// <summary>
        /// Passes each hooked event to the next hook so other hooks and the target window still
        /// receive it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Called with null, it returns the handle of the host process's executable module, which
        /// is used as hMod for SetWindowsHookEx.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetModuleHandle")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Polled by the pick timer. The high bit of the result, 32768, is set while the key is
        /// down at the moment of the call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Wires the panel after its XAML is loaded. If InitializeComponent throws, the message and
        /// stack trace are shown and the constructor returns early, leaving _app, the theme and
        /// every handler unset. The mode and lock handlers are attached before the default check
        /// states are set, so setting ChkRect, LockLR and LockTB to true runs the same exclusion
        /// and caption code as a user click.
        /// </summary>
        public ObjectFramePanel(object app)
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show("对象加框面板加载失败：\n" + ex.Message + "\n\n" + ex.StackTrace, "对象加框");
                return;
            }
            // The as-cast yields null instead of throwing when the argument is some other type.
            this._app = (app as Corel.Interop.VGCore.Application);
            this._qsvc = new QuickOpsService(this._app);
            // The theme is created here and again in Loaded, because Unloaded disposes it and the
            // same panel instance can be loaded again.
            this.EnsureTheme();
            this.ChkRect.Checked += this.ChkMode_Checked;
            this.ChkRect.Unchecked += this.ChkMode_Unchecked;
            this.ChkContour.Checked += this.ChkMode_Checked;
            this.ChkContour.Unchecked += this.ChkMode_Unchecked;
            this.LockLR.Checked += this.LockLR_Toggled;
            this.LockLR.Unchecked += this.LockLR_Toggled;
            this.LockTB.Checked += this.LockTB_Toggled;
            this.LockTB.Unchecked += this.LockTB_Toggled;
            // These assignments come after the subscriptions, so they raise ChkMode_Checked and
            // the lock handlers, which set the lock buttons' captions from their state.
            this.ChkRect.IsChecked = new bool?(true);
            this.LockLR.IsChecked = new bool?(true);
            this.LockTB.IsChecked = new bool?(true);
            // Called directly so the enabled state of the rectangle and contour inputs matches the
            // default mode even when setting IsChecked raised no Checked event because the value
            // did not change.
            this.Mode_Checked(null, null);
            // Right-click on a color button switches "no outline" on or off. The Click handlers
            // further down start the eyedropper instead.
            this.BtnOutlineColor.MouseRightButtonUp += delegate (object s2, System.Windows.Input.MouseButtonEventArgs e2)
            {
                this.ToggleNoOutline();
            };
            this.BtnFillColor.MouseRightButtonUp += delegate (object s2, System.Windows.Input.MouseButtonEventArgs e2)
            {
                this.ToggleNoFill();
            };
            // On each load this recreates the theme if Unloaded disposed it, paints the brush
            // resources, and then restores saved settings, which override the defaults set in the
            // constructor.
            this.Loaded += delegate (object s, RoutedEventArgs e)
            {
                this.EnsureTheme();
                this.ApplyTheme();
                this.LoadPrefs();
            };
            // On unload the settings are saved first, while the controls still hold their values.
            // Any running pick is then cancelled, which unhooks the mouse and restores the tool,
            // and finally the theme listener is released.
            this.Unloaded += delegate (object s, RoutedEventArgs e)
            {
                this.SavePrefs();
                this.CancelPicking();
                this.DisposeTheme();
            };
        }
        /// <summary>
        /// Creates the ThemeManager once per load cycle and subscribes to its change event. The
        /// handler runs ApplyTheme through Dispatcher.Invoke so the resource writes happen on the
        /// panel's UI thread. Any exception from that call is discarded, so a theme event arriving
        /// while the panel is torn down cannot throw into the ThemeManager.
        /// </summary>
        private void EnsureTheme()
        {
            if (this._theme != null)
            {
                return;
            }
            this._themeDisposed = false;
            this._theme = new ThemeManager(this._app);
            this._theme.ThemeChanged += delegate
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(this.ApplyTheme));
                }
                catch
                {
                }
            };
        }
        /// <summary>
        /// Releases the theme at most once. The field is set to null before Dispose, so a
        /// ThemeChanged arriving during or after disposal makes ApplyTheme return at once. Errors
        /// thrown by Dispose are discarded.
        /// </summary>
        private void DisposeTheme()
        {
            if (this._themeDisposed)
            {
                return;
            }
            this._themeDisposed = true;
            ThemeManager theme = this._theme;
            this._theme = null;
            try
            {
                if (theme != null)
                {
                    theme.Dispose();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Aborts a pick from outside, as on unload. The poll timer is stopped first so a tick
        /// cannot run its own teardown in parallel. With no active pick it still unhooks in case a
        /// hook is installed, but skips FinishNativePick so the user's current tool and selection
        /// are left alone. With an active pick, the flag is cleared before unhooking so HandlePick
        /// ignores any late click, and then the saved tool, selection and cursor are restored.
        /// </summary>
        private void CancelPicking()
        {
            try
            {
                if (this._pickTimer != null)
                {
                    this._pickTimer.Stop();
                    this._pickTimer = null;
                }
            }
            catch
            {
            }
            if (!this._picking)
            {
                try
                {
                    this.UninstallPickHook();
                }
                catch
                {
                }
                return;
            }
            this._picking = false;
            this._pickSwatch = null;
            try
            {
                this.UninstallPickHook();
            }
            catch
            {
            }
            try
            {
                this.FinishNativePick(this._app, this._pickOldTool, this._pickHasOldPos, this._pickOldPos);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Flips the no-outline flag and refreshes the swatch. The flag only reaches a frame on the
        /// next apply.
        /// </summary>
        private void ToggleNoOutline()
        {
            this._outlineNo = !this._outlineNo;
            this.UpdateSwatches();
        }
        /// <summary>
        /// Flips the no-fill flag and refreshes the fill swatch, like ToggleNoOutline.
        /// </summary>
        private void ToggleNoFill()
        {
            this._fillNo = !this._fillNo;
            this.UpdateSwatches();
        }
        /// <summary>
        /// Rewrites the panel's brush resources for the current light or dark theme. The background
        /// comes from the theme's menu brush, each other key gets a fixed hex color per mode, and
        /// PnlGreen is the same in both modes. The swatches are refreshed last. Any failure is
        /// swallowed, so a theme change cannot raise an error from this handler.
        /// </summary>
        private void ApplyTheme()
        {
            try
            {
                if (this._theme == null)
                {
                    return;
                }
                // Resources is the panel's own dictionary, so these keys override same-named keys
                // from outer scopes for this panel only.
                System.Windows.ResourceDictionary r = base.Resources;
                bool dark = this._theme.IsDark;
                r["PnlBg"] = this._theme.MenuBgBrush;
                this.SetColor(r, "PnlText", dark ? "#D6D6D6" : "#1F1F1F");
                this.SetColor(r, "PnlSubText", dark ? "#9A9A9A" : "#6E6E6E");
                this.SetColor(r, "PnlInputBg", dark ? "#000000" : "#FFFFFF");
                base.Background = this._theme.MenuBgBrush;
                this.SetColor(r, "PnlBorder", dark ? "#555555" : "#C8C8C8");
                this.SetColor(r, "PnlBtnBg", dark ? "#3A3A3C" : "#E4E4E4");
                this.SetColor(r, "PnlHover", dark ? "#4A4A4A" : "#D4D4D4");
                this.SetColor(r, "PnlChecked", dark ? "#003C78" : "#B0D0F0");
                this.SetColor(r, "PnlGreen", "#2E9E4F");
                this.UpdateSwatches();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Parses a "#RRGGBB" string with the WPF ColorConverter and stores a new SolidColorBrush
        /// under the key. If the string cannot be parsed, the old resource stays in place and no
        /// error escapes.
        /// </summary>
        private void SetColor(ResourceDictionary r, string key, string hex)
        {
            try
            {
                r[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Paints both swatches from the stored System.Drawing colors, dropping alpha, and then
        /// adds or removes the cross mark. The picked color stays painted under the cross, so
        /// turning "none" off shows the last chosen color again.
        /// </summary>
        private void UpdateSwatches()
        {
            try
            {
                this.OutlineSwatch.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(this._outline.R, this._outline.G, this._outline.B));
                this.FillSwatch.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(this._fill.R, this._fill.G, this._fill.B));
                SetSwatchMark(this.OutlineSwatch, this._outlineNo);
                SetSwatchMark(this.FillSwatch, this._fillNo);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Shows the "none" state by replacing the Border's single child. An existing TextBlock
        /// child is kept, so repeated calls do not rebuild it. Clearing sets Child to null, which
        /// removes whatever child the border held.
        /// </summary>
        private static void SetSwatchMark(System.Windows.Controls.Border sw, bool no)
        {
            try
            {
                if (no)
                {
                    if (sw.Child as System.Windows.Controls.TextBlock == null)
                    {
                        sw.Child = new System.Windows.Controls.TextBlock
                        {
                            Text = "×",
                            FontSize = 14.0,
                            FontWeight = System.Windows.FontWeights.Bold,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            Foreground = System.Windows.Media.Brushes.Red
                        };
                    }
                }
                else
                {
                    sw.Child = null;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Makes the two mode checkboxes act like radio buttons, so checking one unchecks the
        /// other. Unchecking the other box fires ChkMode_Unchecked, which finds one box still
        /// checked and only refreshes the enabled inputs, and this method then refreshes them once
        /// more.
        /// </summary>
        private void ChkMode_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == this.ChkRect && this.ChkRect.IsChecked.GetValueOrDefault())
            {
                this.ChkContour.IsChecked = new bool?(false);
            }
            else if (sender == this.ChkContour && this.ChkContour.IsChecked.GetValueOrDefault())
            {
                this.ChkRect.IsChecked = new bool?(false);
            }
            this.Mode_Checked(null, null);
        }
        /// <summary>
        /// Keeps at least one mode on. If the user unchecks one box while the other is also off,
        /// the other box gets checked instead. That check fires ChkMode_Checked, which updates the
        /// inputs, so this path returns without calling Mode_Checked. For example, with ChkRect on
        /// and ChkContour off, unchecking ChkRect leaves both off, so ChkContour is checked and the
        /// contour inputs become enabled.
        /// </summary>
        private void ChkMode_Unchecked(object sender, RoutedEventArgs e)
        {
            bool? isChecked = this.ChkRect.IsChecked;
            if (!isChecked.GetValueOrDefault())
            {
                isChecked = this.ChkContour.IsChecked;
                if (!isChecked.GetValueOrDefault())
                {
                    if (sender == this.ChkRect)
                    {
                        this.ChkContour.IsChecked = new bool?(true);
                        return;
                    }
                    this.ChkRect.IsChecked = new bool?(true);
                    return;
                }
            }
            this.Mode_Checked(null, null);
        }
        /// <summary>
        /// Enables only the inputs of the active mode. Rectangle mode enables corner style, radius,
        /// the four side margins, both locks and the overall option. Contour mode enables contour
        /// corner, offset and hole removal, and grouping stays enabled in both. The parameters are
        /// not read, which is why callers pass nulls.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            bool rect = this.ChkRect.IsChecked.GetValueOrDefault();
            this.CbRectCorner.IsEnabled = rect;
            this.BoxRectRadius.IsEnabled = rect;
            this.BoxLeft.IsEnabled = rect;
            this.BoxRight.IsEnabled = rect;
            this.BoxTop.IsEnabled = rect;
            this.BoxBottom.IsEnabled = rect;
            this.LockLR.IsEnabled = rect;
            this.LockTB.IsEnabled = rect;
            this.ChkOverall.IsEnabled = rect;
            this.ChkGroup.IsEnabled = true;
            this.CbContourCorner.IsEnabled = !rect;
            this.BoxContourOffset.IsEnabled = !rect;
            this.ChkRemoveHoles.IsEnabled = !rect;
        }
        /// <summary>
        /// Copies a side margin into the opposite box while that axis is locked: left and right
        /// under LockLR, top and bottom under LockTB. Text is copied only when it parses as a
        /// number, so partial input such as "-" or "." is not copied until it becomes valid. The
        /// write into the partner box raises TextChanged again, and _syncingLock makes that nested
        /// call return at once. For example, with LockLR on, typing 5 in BoxLeft sets BoxRight to
        /// 5, and BoxRight's handler returns early.
        /// </summary>
        private void SideBox_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (this._loadingPrefs || this._syncingLock)
            {
                return;
            }
            try
            {
                // The parsed value is discarded, because TryNum only serves as a validity check
                // here.
                double dummy;
                if (sender == this.BoxLeft)
                {
                    bool? isChecked = this.LockLR.IsChecked;
                    if (isChecked.GetValueOrDefault() && TryNum(this.BoxLeft.Text, out dummy))
                    {
                        this._syncingLock = true;
                        try
                        {
                            this.BoxRight.Text = this.BoxLeft.Text;
                            // The return inside try still runs the finally block, so the flag is
                            // reset before the method leaves.
                            return;
                        }
                        finally
                        {
                            this._syncingLock = false;
                        }
                    }
                }
                if (sender == this.BoxRight)
                {
                    bool? isChecked = this.LockLR.IsChecked;
                    if (isChecked.GetValueOrDefault() && TryNum(this.BoxRight.Text, out dummy))
                    {
                        this._syncingLock = true;
                        try
                        {
                            this.BoxLeft.Text = this.BoxRight.Text;
                            return;
                        }
                        finally
                        {
                            this._syncingLock = false;
                        }
                    }
                }
                if (sender == this.BoxTop)
                {
                    bool? isChecked = this.LockTB.IsChecked;
                    if (isChecked.GetValueOrDefault() && TryNum(this.BoxTop.Text, out dummy))
                    {
                        this._syncingLock = true;
                        try
                        {
                            this.BoxBottom.Text = this.BoxTop.Text;
                            return;
                        }
                        finally
                        {
                            this._syncingLock = false;
                        }
                    }
                }
                if (sender == this.BoxBottom)
                {
                    bool? isChecked = this.LockTB.IsChecked;
                    if (isChecked.GetValueOrDefault() && TryNum(this.BoxBottom.Text, out dummy))
                    {
                        this._syncingLock = true;
                        try
                        {
                            this.BoxTop.Text = this.BoxBottom.Text;
                        }
                        finally
                        {
                            this._syncingLock = false;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Filters typed characters for numeric boxes before they reach the text. Digits and "."
        /// are always allowed, and "-" is allowed only in boxes that may hold negative values.
        /// Setting Handled to true drops the whole input chunk.
        /// </summary>
        private void NumBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            System.Windows.Controls.TextBox tb = sender as System.Windows.Controls.TextBox;
            if (tb == null || string.IsNullOrEmpty(e.Text))
            {
                return;
            }
            // The four side margins and the contour offset may be negative, so only these boxes
            // accept a minus sign.
            bool negCapable = object.ReferenceEquals(tb, this.BoxLeft) || object.ReferenceEquals(tb, this.BoxRight) || object.ReferenceEquals(tb, this.BoxTop) || object.ReferenceEquals(tb, this.BoxBottom) || object.ReferenceEquals(tb, this.BoxContourOffset);
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c) && c != '.' && !(c == '-' && negCapable))
                {
                    e.Handled = true;
                    return;
                }
            }
            // A decimal point is refused when the text already has one or when the caret is at
            // position 0. For example, typing "." into "12" with the caret at the end gives "12.",
            // but typing it into empty text is refused.
            if (e.Text.Contains("."))
            {
                if (tb.Text.Contains("."))
                {
                    e.Handled = true;
                    return;
                }
                if (tb.SelectionStart == 0)
                {
                    e.Handled = true;
                    return;
                }
            }
            // A minus sign is accepted only at position 0 and only when the text has none yet. For
            // example, with "12" and the caret at 0, "-" gives "-12".
            if (e.Text.Contains("-") && (tb.Text.Contains("-") || tb.SelectionStart != 0))
            {
                e.Handled = true;
                return;
            }
        }
        /// <summary>
        /// Sets the lock button's caption from its state. When the lock turns on and the left value
        /// is numeric, left is copied into right at once, so left wins and both sides start equal.
        /// Turning the lock off leaves both values unchanged. During LoadPrefs the copy still runs,
        /// but SideBox_Changed ignores it because _loadingPrefs is set.
        /// </summary>
        private void LockLR_Toggled(object sender, RoutedEventArgs e)
        {
            this.LockLR.Content = ((this.LockLR.IsChecked.GetValueOrDefault()) ? "锁" : "开");
            bool? isChecked = this.LockLR.IsChecked;
            double dummy;
            if (isChecked.GetValueOrDefault() && TryNum(this.BoxLeft.Text, out dummy))
            {
                this.BoxRight.Text = this.BoxLeft.Text;
            }
        }
        /// <summary>
        /// Top and bottom counterpart of LockLR_Toggled. When the lock turns on and the top value
        /// is numeric, top is copied into bottom.
        /// </summary>
        private void LockTB_Toggled(object sender, RoutedEventArgs e)
        {
            this.LockTB.Content = ((this.LockTB.IsChecked.GetValueOrDefault()) ? "锁" : "开");
            bool? isChecked = this.LockTB.IsChecked;
            double dummy;
            if (isChecked.GetValueOrDefault() && TryNum(this.BoxTop.Text, out dummy))
            {
                this.BoxBottom.Text = this.BoxTop.Text;
            }
        }
        /// <summary>
        /// Starts a pick for the outline swatch. The callback stores the RGB for display together
        /// with the CMYK flag and components, which BtnApply_Click later puts into FrameOptions.
        /// </summary>
        private void BtnOutlineColor_Click(object sender, RoutedEventArgs e)
        {
            this.StartScreenEyedropper(this.OutlineSwatch, delegate (PickedColor pc)
            {
                this._outline = pc.Rgb;
                this._outlineCmyk = pc.IsCmyk;
                this._outlineC = pc.C;
                this._outlineM = pc.M;
                this._outlineY = pc.Y;
                this._outlineK = pc.K;
                this.UpdateSwatches();
            });
        }
        /// <summary>
        /// Starts a pick for the fill swatch. It stores the fill RGB and CMYK values the same way
        /// the outline button does.
        /// </summary>
        private void BtnFillColor_Click(object sender, RoutedEventArgs e)
        {
            this.StartScreenEyedropper(this.FillSwatch, delegate (PickedColor pc)
            {
                this._fill = pc.Rgb;
                this._fillCmyk = pc.IsCmyk;
                this._fillC = pc.C;
                this._fillM = pc.M;
                this._fillY = pc.Y;
                this._fillK = pc.K;
                this.UpdateSwatches();
            });
        }
        /// <summary>
        /// Begins a screen color pick, or does nothing if one is already running. It records the
        /// active tool and cursor position, saves the selection, switches the host to its
        /// eyedropper tool, registers a click handler for the global mouse hook, and installs the
        /// hook. The locals are captured by the handler and the timer, and the same values are
        /// copied into fields for CancelPicking. A 200 ms timer then watches for Escape and the
        /// timeout.
        /// </summary>
        private void StartScreenEyedropper(System.Windows.Controls.Border swatch, Action<PickedColor> onPick)
        {
            try
            {
                if (this._picking)
                {
                    return;
                }
                this._picking = true;
                this._pickSwatch = swatch;
                try
                {
                    Corel.Interop.VGCore.Application app = this._app;
                    // It stays -1 if the host will not report its tool. Setting that value back
                    // later is attempted inside try blocks and any error is discarded.
                    int oldTool = -1;
                    try
                    {
                        oldTool = (int)app.ActiveTool;
                    }
                    catch
                    {
                    }
                    POINT oldPos;
                    bool hasOldPos = GetCursorPos(out oldPos);
                    // The selection is saved before the tool switch, so FinishNativePick restores
                    // what was selected at this moment.
                    this.SaveSelectionSnapshot();
                    this._pickOldTool = oldTool;
                    this._pickHasOldPos = hasOldPos;
                    this._pickOldPos = oldPos;
                    try
                    {
                        // A failure to switch tools is only logged, and the pick still continues
                        // through the hook.
                        app.ActiveTool = Corel.Interop.VGCore.cdrTools.cdrToolEyeDropper;
                    }
                    catch (Exception ex)
                    {
                        Log("切吸管工具异常: " + ex.Message);
                    }
                    // The handler captures this pick's callback and saved state. UninstallPickHook
                    // sets the static field to null, which detaches it.
                    ObjectFramePanel._hookPickHandler = delegate (POINT p)
                    {
                        this.HandlePick(app, p, onPick, oldTool, hasOldPos, oldPos);
                    };
                    this.InstallPickHook();
                    // Start time for the 60-second timeout, checked on each tick.
                    DateTime start = DateTime.Now;
                    this._pickTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(200.0)
                    };
                    // Each tick ends the pick if Escape is held (virtual key 27 with the high bit
                    // set) or if more than 60 seconds have passed. Ending the pick stops and drops
                    // the timer, clears _picking, unhooks, and restores the tool, selection and
                    // cursor. Only a timeout is logged. If a successful pick has already cleared
                    // _picking, the tick just stops the timer.
                    this._pickTimer.Tick += delegate (object s3, EventArgs e3)
                    {
                        try
                        {
                            if (!this._picking)
                            {
                                this._pickTimer.Stop();
                            }
                            else
                            {
                                DateTime now = DateTime.Now;
                                if ((GetAsyncKeyState(27) & 32768) != 0 || (now - start).TotalSeconds > 60.0)
                                {
                                    this._pickTimer.Stop();
                                    this._pickTimer = null;
                                    this._picking = false;
                                    this.UninstallPickHook();
                                    this.FinishNativePick(app, oldTool, hasOldPos, oldPos);
                                    if ((now - start).TotalSeconds > 60.0)
                                    {
                                        Log("取色超时取消");
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    };
                    this._pickTimer.Start();
                }
                catch (Exception ex)
                {
                    // Clearing the flag on a startup error lets the user start a new pick
                    // afterwards.
                    this._picking = false;
                    System.Windows.Forms.MessageBox.Show("取色启动失败: " + ex.Message, "对象加框");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Maps a screen click to document coordinates through the active window and tries to read
        /// a color at that point. It first uses the document's sampled color, requested as CMYK. If
        /// that fails or gives no readable color, it reads the fill or outline of the shape found
        /// at the point. On success it clears _picking before calling the callback, restores the
        /// tool, selection and cursor, unhooks, and sets the tool again 600 ms later. If nothing
        /// usable is found, the pick stays active and the next click tries again.
        /// </summary>
        private void TryPickAt(Corel.Interop.VGCore.Application app, POINT screen, Action<PickedColor> onPick, int oldTool, bool hasOldPos, POINT oldPos)
        {
            try
            {
                Log(string.Format("取色点击: 屏幕({0},{1})", screen.X, screen.Y));
                Corel.Interop.VGCore.Window win = app.ActiveWindow;
                double dx = 0.0;
                double dy = 0.0;
                try
                {
                    // The host call takes short pixel coordinates. If the conversion fails, this
                    // click is dropped but the pick keeps running.
                    win.ScreenToDocument((short)screen.X, (short)screen.Y, out dx, out dy);
                }
                catch (Exception exStd)
                {
                    Log("ScreenToDocument 异常: " + exStd.Message);
                    return;
                }
                Log(string.Format("   → 文档({0:0.###},{1:0.###})", dx, dy));
                // Set to true only after a sampled color was delivered. It tells the shape
                // fallback below whether it still needs to run.
                bool done = false;
                try
                {
                    Corel.Interop.VGCore.Color sc = app.ActiveDocument.SampleColorAtPoint(dx, dy, Corel.Interop.VGCore.cdrColorType.cdrColorCMYK);
                    Color rgb;
                    bool isCmyk;
                    double c;
                    double m;
                    double y;
                    double k;
                    if (sc != null && this.TryReadColorObj(sc, out rgb, out isCmyk, out c, out m, out y, out k))
                    {
                        Log(string.Format("取色成功(采样): isCmyk={0} C={1:0.#} M={2:0.#} Y={3:0.#} K={4:0.#} R={5} G={6} B={7}", new object[]
                        {
                            isCmyk,
                            c,
                            m,
                            y,
                            k,
                            rgb.R,
                            rgb.G,
                            rgb.B
                        }));
                        // _picking is cleared before the callback, so clicks that arrive while the
                        // tool is being restored are ignored.
                        this._picking = false;
                        onPick(new PickedColor
                        {
                            Rgb = rgb,
                            IsCmyk = isCmyk,
                            C = c,
                            M = m,
                            Y = y,
                            K = k
                        });
                        // Restores the tool first, then the selection and cursor. The hook is
                        // removed only afterwards.
                        this.FinishNativePick(app, oldTool, hasOldPos, oldPos);
                        this.UninstallPickHook();
                        // A one-shot timer sets the old tool a second time 600 ms later, as a
                        // repeat of FinishNativePick's immediate set. It stops itself on its first
                        // tick, and any error from the set is discarded.
                        System.Windows.Threading.DispatcherTimer restore = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(600.0)
                        };
                        restore.Tick += delegate (object s5, EventArgs e5)
                        {
                            restore.Stop();
                            try
                            {
                                app.ActiveTool = (Corel.Interop.VGCore.cdrTools)oldTool;
                            }
                            catch
                            {
                            }
                        };
                        restore.Start();
                        done = true;
                    }
                }
                catch (Exception exSample)
                {
                    Log("SampleColorAtPoint 异常: " + exSample.Message);
                }
                // Fallback path when sampling threw or returned no readable color.
                if (!done)
                {
                    Corel.Interop.VGCore.Shape sh = null;
                    try
                    {
                        // The shape search uses the same document coordinates as the sample, and a
                        // failure is only logged, leaving sh null.
                        sh = app.ActivePage.FindShapeAtPoint(dx, dy, true);
                    }
                    catch (Exception exHit)
                    {
                        Log("FindShapeAtPoint 异常: " + exHit.Message);
                    }
                    if (sh != null)
                    {
                        Color rgb;
                        bool isCmyk;
                        double c;
                        double m;
                        double y;
                        double k;
                        // Reads the shape's fill, or its outline when there is no uniform fill.
                        if (this.TryReadHitColor(sh, out rgb, out isCmyk, out c, out m, out y, out k))
                        {
                            Log(string.Format("取色成功(命中对象): isCmyk={0} C={1:0.#} M={2:0.#} Y={3:0.#} K={4:0.#} R={5} G={6} B={7}", new object[]
                            {
                                isCmyk,
                                c,
                                m,
                                y,
                                k,
                                rgb.R,
                                rgb.G,
                                rgb.B
                            }));
                            this._picking = false;
                            onPick(new PickedColor
                            {
                                Rgb = rgb,
                                IsCmyk = isCmyk,
                                C = c,
                                M = m,
                                Y = y,
                                K = k
                            });
                            this.FinishNativePick(app, oldTool, hasOldPos, oldPos);
                            this.UninstallPickHook();
                            System.Windows.Threading.DispatcherTimer restore = new System.Windows.Threading.DispatcherTimer
                            {
                                Interval = TimeSpan.FromMilliseconds(600.0)
                            };
                            restore.Tick += delegate (object s5, EventArgs e5)
                            {
                                restore.Stop();
                                try
                                {
                                    app.ActiveTool = (Corel.Interop.VGCore.cdrTools)oldTool;
                                }
                                catch
                                {
                                }
                            };
                            restore.Start();
                        }
                        else
                        {
                            // The shape was found but gave no color, so the pick stays active for
                            // another click.
                            Log("   → 命中对象但读色失败（对象可能无填充无描边），继续取色");
                        }
                    }
                    else
                    {
                        Log("   → 未命中对象，继续取色");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("TryPickAt 异常: " + ex.Message);
            }
        }
        /// <summary>
        /// Reads a shape's color for the fallback pick: its uniform fill if present, otherwise its
        /// outline color. Each property read is guarded on its own, so a shape whose fill throws
        /// still gets its outline tried. It returns false with all outputs zeroed when neither
        /// gives a color or the color cannot be converted.
        /// </summary>
        private bool TryReadHitColor(Corel.Interop.VGCore.Shape sh, out Color rgb, out bool isCmyk, out double c, out double m, out double y, out double k)
        {
            rgb = default(Color);
            isCmyk = false;
            c = (m = (y = (k = 0.0)));
            try
            {
                Corel.Interop.VGCore.Color col = null;
                try
                {
                    col = sh.Fill.UniformColor;
                }
                catch
                {
                }
                if (col == null)
                {
                    try
                    {
                        col = sh.Outline.Color;
                    }
                    catch
                    {
                    }
                    if (col == null)
                    {
                        return false;
                    }
                }
                return this.TryReadColorObj(col, out rgb, out isCmyk, out c, out m, out y, out k);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Turns a host color object into an RGB value plus optional CMYK components. CMYK is read
        /// when the color reports IsCMYK or IsSpot, or when its Type is CMYK or spot, and a failed
        /// read leaves isCmyk false with zero components. Success depends only on getting RGB, so a
        /// color with CMYK values but no readable RGB returns false.
        /// </summary>
        private bool TryReadColorObj(Corel.Interop.VGCore.Color col, out Color rgb, out bool isCmyk, out double c, out double m, out double y, out double k)
        {
            rgb = default(Color);
            isCmyk = false;
            c = (m = (y = (k = 0.0)));
            try
            {
                bool cmyk = false;
                bool spot = false;
                try
                {
                    cmyk = col.IsCMYK;
                }
                catch
                {
                }
                try
                {
                    spot = col.IsSpot;
                }
                catch
                {
                }
                // Type is checked only when both flags were false or unreadable. It gives a second
                // way to detect a CMYK or spot color.
                if (!cmyk && !spot)
                {
                    try
                    {
                        Corel.Interop.VGCore.cdrColorType ct = col.Type;
                        if (ct == Corel.Interop.VGCore.cdrColorType.cdrColorCMYK || ct == Corel.Interop.VGCore.cdrColorType.cdrColorSpot)
                        {
                            cmyk = true;
                        }
                    }
                    catch
                    {
                    }
                }
                // The four components are read together. If any read throws, isCmyk stays false,
                // although the components read before the failure keep their values.
                if (cmyk || spot)
                {
                    try
                    {
                        c = col.CMYKCyan;
                        m = col.CMYKMagenta;
                        y = col.CMYKYellow;
                        k = col.CMYKBlack;
                        isCmyk = true;
                    }
                    catch
                    {
                    }
                }
                int r = 0;
                int g = 0;
                int b = 0;
                // The nullable starts as null, and GetValueOrDefault treats null as false, meaning
                // no RGB yet.
                bool? rgbOk = default(bool?);
                try
                {
                    r = col.RGBRed;
                    g = col.RGBGreen;
                    b = col.RGBBlue;
                    rgbOk = new bool?(true);
                }
                catch
                {
                }
                // Fallback to the hex string. For example, "#1A2B3C" is trimmed to "1A2B3C",
                // giving r=26, g=43 and b=60. A string that passes the length test but has fewer
                // than six digits after the "#" throws in Substring, which is caught, so rgbOk
                // stays false.
                if (!rgbOk.GetValueOrDefault())
                {
                    try
                    {
                        string hex = col.HexValue;
                        if (hex != null && hex.Length >= 6)
                        {
                            hex = hex.TrimStart(new char[]
                            {
                                '#'
                            });
                            r = Convert.ToInt32(hex.Substring(0, 2), 16);
                            g = Convert.ToInt32(hex.Substring(2, 2), 16);
                            b = Convert.ToInt32(hex.Substring(4, 2), 16);
                            rgbOk = new bool?(true);
                        }
                    }
                    catch
                    {
                    }
                }
                if (!rgbOk.GetValueOrDefault())
                {
                    return false;
                }
                // The result is always fully opaque, whatever transparency the source color had.
                rgb = Color.FromArgb(255, r, g, b);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Undoes the pick's side effects in three independent steps, so one failure does not block
        /// the others. It sets the previous tool, adds the saved shapes back to the selection, and
        /// moves the cursor back if its position was recorded. It is called from the success paths,
        /// the timer and CancelPicking.
        /// </summary>
        private void FinishNativePick(Corel.Interop.VGCore.Application app, int oldTool, bool hasOldPos, POINT oldPos)
        {
            try
            {
                app.ActiveTool = (Corel.Interop.VGCore.cdrTools)oldTool;
            }
            catch
            {
            }
            try
            {
                this.RestoreSelectionSnapshot();
            }
            catch
            {
            }
            if (hasOldPos)
            {
                try
                {
                    SetCursorPos(oldPos.X, oldPos.Y);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Tests the current cursor position against the screen rectangle of the window that hosts
        /// the panel. Every failure, whether no cursor, no window, no rectangle or an exception,
        /// counts as outside. Points on the edge count as inside because the comparisons are
        /// strict.
        /// </summary>
        private bool IsMouseOutsidePanel()
        {
            try
            {
                POINT pt;
                if (!GetCursorPos(out pt))
                {
                    return true;
                }
                Window w = Window.GetWindow(this);
                if (w == null)
                {
                    return true;
                }
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                RECT r;
                if (!GetWindowRect(hwnd, out r))
                {
                    return true;
                }
                return pt.X < r.Left || pt.X > r.Right || pt.Y < r.Top || pt.Y > r.Bottom;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Copies the current selection's shapes into _selSnap through late-bound dynamic calls,
        /// using the host's 1-based Item index. Any error discards the partial list and sets it to
        /// null, so nothing is restored later.
        /// </summary>
        private void SaveSelectionSnapshot()
        {
            try
            {
                this._selSnap = new List<object>();
                dynamic sel = this._app.ActiveSelection;
                dynamic shapes = sel.Shapes;
                int n = (int)shapes.Count;
                for (int i = 1; i <= n; i++)
                {
                    this._selSnap.Add(shapes.Item(i));
                }
            }
            catch
            {
                this._selSnap = null;
            }
        }
        /// <summary>
        /// Builds a shape range from the saved shapes and adds it to the current selection without
        /// clearing what is selected now. The saved list is dropped afterwards whether or not the
        /// restore worked, so each snapshot is used at most once.
        /// </summary>
        private void RestoreSelectionSnapshot()
        {
            try
            {
                if (this._selSnap == null || this._selSnap.Count == 0)
                {
                    return;
                }
                dynamic range = this._app.CreateShapeRange();
                foreach (object sh in this._selSnap)
                {
                    range.Add(sh);
                }
                range.AddToSelection();
            }
            catch
            {
            }
            this._selSnap = null;
        }
        /// <summary>
        /// Appends a timestamped line to a debug log. The path is chosen once: a fixed directory if
        /// it exists, otherwise the user's temp folder. The static lock serializes appends from
        /// every panel instance, and any I/O error is discarded so logging never interrupts a pick.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                if (ObjectFramePanel._logPath == null)
                {
                    string dir = "D:\\Start";
                    if (!Directory.Exists(dir))
                    {
                        dir = Path.GetTempPath();
                    }
                    ObjectFramePanel._logPath = Path.Combine(dir, "ObjectFrame_debug.log");
                }
                lock (ObjectFramePanel._logLock)
                {
                    File.AppendAllText(ObjectFramePanel._logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + "\r\n");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Low-level mouse hook procedure. When nCode is non-negative it reacts only to message
        /// 513, the Win32 left-button-down message. It then reads the cursor position and passes it
        /// to the registered pick handler. Every event, including the click, is passed on with
        /// CallNextHookEx, and exceptions from the handler are discarded before that call.
        /// </summary>
        private static IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                if (nCode >= 0)
                {
                    if (wParam == (IntPtr)513)
                    {
                        POINT pt;
                        if (ObjectFramePanel._hookPickHandler != null && GetCursorPos(out pt))
                        {
                            ObjectFramePanel._hookPickHandler(pt);
                        }
                    }
                }
            }
            catch
            {
            }
            return CallNextHookEx(ObjectFramePanel._mouseHook, nCode, wParam, lParam);
        }
        /// <summary>
        /// Installs one global low-level mouse hook if none exists. The delegate is stored in a
        /// static field first so it stays alive as long as the hook. The returned handle is logged,
        /// and a zero handle leaves _mouseHook zero, so a later call tries again.
        /// </summary>
        private void InstallPickHook()
        {
            try
            {
                if (ObjectFramePanel._mouseHook == IntPtr.Zero)
                {
                    ObjectFramePanel._mouseHookProc = new MouseHookProc(ObjectFramePanel.MouseHookCallback);
                    ObjectFramePanel._mouseHook = SetWindowsHookEx(WH_MOUSE_LL, ObjectFramePanel._mouseHookProc, GetModuleHandle(null), 0U);
                    Log("取色钩子安装: hook=" + ObjectFramePanel._mouseHook.ToString());
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Removes the hook if one is installed. It always clears the pick handler, even when no
        /// hook existed, so no leftover closure is called after a pick ends.
        /// </summary>
        private void UninstallPickHook()
        {
            try
            {
                if (ObjectFramePanel._mouseHook != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(ObjectFramePanel._mouseHook);
                    ObjectFramePanel._mouseHook = IntPtr.Zero;
                    Log("取色钩子卸载");
                }
            }
            catch
            {
            }
            ObjectFramePanel._hookPickHandler = null;
        }
        /// <summary>
        /// Receives clicks from the hook. Clicks after the pick ended are dropped, and clicks
        /// inside the panel window are logged and ignored, so pressing panel controls does not
        /// sample a color. Any other click goes to TryPickAt.
        /// </summary>
        private void HandlePick(Corel.Interop.VGCore.Application app, POINT screen, Action<PickedColor> onPick, int oldTool, bool hasOldPos, POINT oldPos)
        {
            try
            {
                if (!this._picking)
                {
                    return;
                }
                if (!this.IsMouseOutsidePanel())
                {
                    Log("点击在面板窗口内，忽略");
                    return;
                }
                this.TryPickAt(app, screen, onPick, oldTool, hasOldPos, oldPos);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Gathers the panel state into FrameOptions and calls ObjectFrameService.Apply. A
        /// non-empty returned string is shown as an error. Values for both modes are collected
        /// whichever mode is active. Unparsable numbers become 0, and an unselected combo box
        /// becomes index 0.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FrameOptions opt = new FrameOptions();
                bool? isChecked = this.ChkRect.IsChecked;
                opt.RectMode = isChecked.GetValueOrDefault();
                opt.RectCorner = ((this.CbRectCorner.SelectedIndex < 0) ? 0 : this.CbRectCorner.SelectedIndex);
                opt.RectRadius = ParseNum(this.BoxRectRadius.Text, 0.0);
                opt.L = ParseNum(this.BoxLeft.Text, 0.0);
                opt.R = ParseNum(this.BoxRight.Text, 0.0);
                opt.T = ParseNum(this.BoxTop.Text, 0.0);
                opt.B = ParseNum(this.BoxBottom.Text, 0.0);
                isChecked = this.ChkOverall.IsChecked;
                opt.Overall = isChecked.GetValueOrDefault();
                isChecked = this.ChkGroup.IsChecked;
                // Grouping is forced off when source deletion is checked. For example, with both
                // boxes checked the options get Group=false and DeleteSource=true.
                opt.Group = (isChecked.GetValueOrDefault() && !(this.ChkDeleteSource.IsChecked ?? false));
                opt.ContourCorner = ((this.CbContourCorner.SelectedIndex < 0) ? 0 : this.CbContourCorner.SelectedIndex);
                opt.ContourOffset = ParseNum(this.BoxContourOffset.Text, 0.0);
                isChecked = this.ChkRemoveHoles.IsChecked;
                opt.RemoveHoles = isChecked.GetValueOrDefault();
                isChecked = this.ChkDeleteSource.IsChecked;
                opt.DeleteSource = isChecked.GetValueOrDefault();
                isChecked = this.ChkFrameAfter.IsChecked;
                opt.FrameAfter = isChecked.GetValueOrDefault();
                opt.FrameAfterDist = ParseNum(this.BoxFrameAfterDist.Text, 0.0);
                opt.NoFill = this._fillNo;
                opt.NoOutline = this._outlineNo;
                opt.Outline = this._outline;
                opt.Fill = this._fill;
                opt.OutlineIsCmyk = this._outlineCmyk;
                opt.OutlineC = this._outlineC;
                opt.OutlineM = this._outlineM;
                opt.OutlineY = this._outlineY;
                opt.OutlineK = this._outlineK;
                opt.FillIsCmyk = this._fillCmyk;
                opt.FillC = this._fillC;
                opt.FillM = this._fillM;
                opt.FillY = this._fillY;
                opt.FillK = this._fillK;
                FrameOptions o = opt;
                string err = ObjectFrameService.Apply(this._app, o);
                if (!string.IsNullOrEmpty(err))
                {
                    MessageBox.Show(err, "对象加框");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("对象加框失败: " + ex.Message, "对象加框");
            }
        }
        /// <summary>
        /// Cleans a stored number for display. Null or empty becomes "0"; otherwise surrounding
        /// spaces and any "mm" or "MM" text are removed, without checking that the rest is numeric.
        /// For example, " 2.5 mm " becomes "2.5".
        /// </summary>
        private static string NormalizeNum(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "0";
            }
            return s.Trim().Replace("mm", "").Replace("MM", "").Trim();
        }
        /// <summary>
        /// Parses a box value after the same unit stripping, using the current culture's number
        /// format. Blank input returns false with v set to 0. For example, "3mm" becomes "3" and
        /// parses to 3, while mixed-case units such as "Mm" are not stripped, so parsing fails.
        /// </summary>
        private static bool TryNum(string s, out double v)
        {
            v = 0.0;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            s = s.Trim().Replace("mm", "").Replace("MM", "").Trim();
            return double.TryParse(s, out v);
        }
        /// <summary>
        /// Returns the parsed value, or def when TryNum fails. For example, an empty box with def
        /// 0.0 gives 0.
        /// </summary>
        private static double ParseNum(string s, double def)
        {
            double v;
            if (!TryNum(s, out v))
            {
                return def;
            }
            return v;
        }
        /// <summary>
        /// Runs a quick button's function, using its caption as the name and its Tag as the
        /// identifier. Content that is not a string gives an empty name.
        /// </summary>
        private void QuickBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            if (b == null)
            {
                return;
            }
            string tag = ((b.Tag != null) ? b.Tag.ToString() : null);
            string name = (b.Content as string) ?? "";
            this.RunQuickAction(name, tag);
        }
        /// <summary>
        /// Right-click removes a quick button from the grid, but untagged buttons and the add
        /// button (tag "__add__") are kept. The removal persists because SavePrefs rebuilds the
        /// list from the tags still in the grid.
        /// </summary>
        private void QuickBtn_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            if (b == null)
            {
                return;
            }
            if (b.Tag == null || b.Tag.ToString() == "__add__")
            {
                return;
            }
            this.QuickGrid.Children.Remove(b);
        }
        /// <summary>
        /// Fills the popup with one entry per catalog function, except this panel's own
        /// "object_frame", and opens it under the clicked button. The list is rebuilt on each open.
        /// Choosing an entry closes the popup and appends a quick button. The foreach variable is
        /// captured per iteration, so each entry adds its own function.
        /// </summary>
        private void AddQuick_Click(object sender, RoutedEventArgs e)
        {
            this.AddFuncList.Children.Clear();
            foreach (FunctionDef f in FunctionCatalog.All)
            {
                if (!(f.Tag == "object_frame"))
                {
                    System.Windows.Controls.Button ib = new System.Windows.Controls.Button
                    {
                        Style = (System.Windows.Style)base.Resources["QuickBtn"],
                        Content = f.Name,
                        Tag = f.Tag,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        Padding = new Thickness(8.0, 0.0, 8.0, 0.0)
                    };
                    ib.Click += delegate (object s2, RoutedEventArgs e2)
                    {
                        this.AddFuncPopup.IsOpen = false;
                        this.AddQuickButton(f.Name, f.Tag);
                    };
                    this.AddFuncList.Children.Add(ib);
                }
            }
            this.AddFuncPopup.PlacementTarget = (sender as System.Windows.Controls.Button);
            this.AddFuncPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            this.AddFuncPopup.IsOpen = true;
        }
        /// <summary>
        /// Creates a quick button with the shared style and both click handlers. It is inserted
        /// before the last child, which keeps the add button last when it is the final child, as
        /// LoadPrefs arranges. For example, [A, +] becomes [A, B, +] after adding B.
        /// </summary>
        private void AddQuickButton(string name, string tag)
        {
            System.Windows.Controls.Button nb = new System.Windows.Controls.Button
            {
                Style = (System.Windows.Style)base.Resources["QuickBtn"],
                Content = name,
                Tag = tag
            };
            nb.Click += this.QuickBtn_Click;
            nb.MouseRightButtonUp += this.QuickBtn_RightClick;
            this.QuickGrid.Children.Insert(this.QuickGrid.Children.Count - 1, nb);
        }
        /// <summary>
        /// Dispatches a quick action in three tiers. A name that matches a quick-ops entry among
        /// the catalog's search extras runs directly through QuickOpsPanel. Otherwise the catalog
        /// resolves tag and name to a function id, which the main control window runs if it exists.
        /// Failing that, the tag and then the name are looked up in ControlGuids and that docker is
        /// shown. When nothing matches, nothing happens, and errors are shown in a message box.
        /// </summary>
        private void RunQuickAction(string name, string tag)
        {
            try
            {
                foreach (FunctionDef x in FunctionCatalog.SearchExtras)
                {
                    if (FunctionCatalog.IsQuickOpsTag(x.Tag) && x.Name == name)
                    {
                        QuickOpsPanel.ExecuteDirect(name, this._app);
                        return;
                    }
                }
                string resolved = FunctionCatalog.ResolveTag(tag, name);
                if (!string.IsNullOrEmpty(resolved) && !(resolved == "__add__") && ControlUI.MainInstance != null)
                {
                    ControlUI.MainInstance.RunFunctionExternal(resolved);
                }
                else
                {
                    string g;
                    if (ObjectFramePanel.ControlGuids.TryGetValue(tag, out g) || (!string.IsNullOrEmpty(name) && ObjectFramePanel.ControlGuids.TryGetValue(name, out g)))
                    {
                        this._app.FrameWork.ShowDocker(g);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("快捷功能执行失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Writes every control value and color field as strings under the panel's settings key.
        /// Booleans become "1" or "0", the mode becomes "rect" or "contour", and colors become
        /// "#RRGGBB" without alpha. CMYK values use the invariant culture so they parse back on any
        /// locale, while box texts are stored exactly as typed. Failures are discarded.
        /// </summary>
        private void SavePrefs()
        {
            try
            {
                Dictionary<string, string> items = new Dictionary<string, string>
                {
                    {
                        "mode",
                        ((!this.ChkRect.IsChecked.GetValueOrDefault()) ? "contour" : "rect")
                    },
                    {
                        "rectCorner",
                        this.CbRectCorner.SelectedIndex.ToString()
                    },
                    {
                        "rectRadius",
                        this.BoxRectRadius.Text
                    },
                    {
                        "left",
                        this.BoxLeft.Text
                    },
                    {
                        "right",
                        this.BoxRight.Text
                    },
                    {
                        "top",
                        this.BoxTop.Text
                    },
                    {
                        "bottom",
                        this.BoxBottom.Text
                    },
                    {
                        "lockLR",
                        ((!this.LockLR.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "lockTB",
                        ((!this.LockTB.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "contourCorner",
                        this.CbContourCorner.SelectedIndex.ToString()
                    },
                    {
                        "offset",
                        this.BoxContourOffset.Text
                    },
                    {
                        "overall",
                        ((!this.ChkOverall.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "group",
                        ((!this.ChkGroup.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "removeHoles",
                        ((!this.ChkRemoveHoles.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "deleteSource",
                        ((!this.ChkDeleteSource.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "frameAfter",
                        ((!this.ChkFrameAfter.IsChecked.GetValueOrDefault()) ? "0" : "1")
                    },
                    {
                        "frameAfterDist",
                        this.BoxFrameAfterDist.Text
                    },
                    {
                        "outline",
                        ColorToHex(this._outline)
                    },
                    {
                        "fill",
                        ColorToHex(this._fill)
                    },
                    {
                        "outlineNo",
                        (this._outlineNo ? "1" : "0")
                    },
                    {
                        "fillNo",
                        (this._fillNo ? "1" : "0")
                    },
                    {
                        "outlineCmyk",
                        (this._outlineCmyk ? "1" : "0")
                    },
                    {
                        "outlineC",
                        this._outlineC.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "outlineM",
                        this._outlineM.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "outlineY",
                        this._outlineY.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "outlineK",
                        this._outlineK.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "fillCmyk",
                        (this._fillCmyk ? "1" : "0")
                    },
                    {
                        "fillC",
                        this._fillC.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "fillM",
                        this._fillM.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "fillY",
                        this._fillY.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "fillK",
                        this._fillK.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    {
                        "quick",
                        string.Join(",", this.QuickGrid.Children.OfType<System.Windows.Controls.Button>().Where(delegate (System.Windows.Controls.Button b)
                        {
                            // Keeps only buttons with a tag other than the add button, so the
                            // saved list is the user's quick functions in grid order, joined with
                            // commas.
                            string tag = (b.Tag != null) ? b.Tag.ToString() : null;
                            return tag != null && !(tag == "__add__");
                        }).Select(delegate (System.Windows.Controls.Button b)
                        {
                            string text = b.Tag.ToString();
                            return text;
                        }))
                    }
                };
                PanelSettingsStore.Save("对象加框", items);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Restores settings written by SavePrefs; an empty store leaves the constructor defaults.
        /// Each key is optional, and invalid combo indices or colors are skipped, keeping the
        /// current value. _loadingPrefs is set during the writes so SideBox_Changed does not copy
        /// one side over the other mid-restore, and finally clears it. Mode_Checked and
        /// UpdateSwatches run last to match the enabled inputs and swatches to the loaded values.
        /// </summary>
        private void LoadPrefs()
        {
            try
            {
                Dictionary<string, string> p = PanelSettingsStore.Load("对象加框");
                if (p.Count == 0)
                {
                    return;
                }
                this._loadingPrefs = true;
                try
                {
                    if (p.ContainsKey("mode"))
                    {
                        // Any stored value other than "contour" means rectangle mode. For example,
                        // with "contour" ChkRect becomes false, ChkMode_Unchecked finds both boxes
                        // off, and it checks ChkContour.
                        this.ChkRect.IsChecked = new bool?(p["mode"] != "contour");
                    }
                    int ci;
                    // The index is applied only when it falls inside the current item list, so a
                    // saved -1 or an index past the end leaves the selection unchanged.
                    if (p.ContainsKey("rectCorner") && int.TryParse(p["rectCorner"], out ci) && ci >= 0 && ci < this.CbRectCorner.Items.Count)
                    {
                        this.CbRectCorner.SelectedIndex = ci;
                    }
                    if (p.ContainsKey("rectRadius"))
                    {
                        this.BoxRectRadius.Text = NormalizeNum(p["rectRadius"]);
                    }
                    if (p.ContainsKey("left"))
                    {
                        this.BoxLeft.Text = NormalizeNum(p["left"]);
                    }
                    if (p.ContainsKey("right"))
                    {
                        this.BoxRight.Text = NormalizeNum(p["right"]);
                    }
                    if (p.ContainsKey("top"))
                    {
                        this.BoxTop.Text = NormalizeNum(p["top"]);
                    }
                    if (p.ContainsKey("bottom"))
                    {
                        this.BoxBottom.Text = NormalizeNum(p["bottom"]);
                    }
                    if (p.ContainsKey("lockLR"))
                    {
                        this.LockLR.IsChecked = new bool?(p["lockLR"] == "1");
                    }
                    if (p.ContainsKey("lockTB"))
                    {
                        this.LockTB.IsChecked = new bool?(p["lockTB"] == "1");
                    }
                    int ci2;
                    if (p.ContainsKey("contourCorner") && int.TryParse(p["contourCorner"], out ci2) && ci2 >= 0 && ci2 < this.CbContourCorner.Items.Count)
                    {
                        this.CbContourCorner.SelectedIndex = ci2;
                    }
                    if (p.ContainsKey("offset"))
                    {
                        this.BoxContourOffset.Text = NormalizeNum(p["offset"]);
                    }
                    if (p.ContainsKey("overall"))
                    {
                        this.ChkOverall.IsChecked = new bool?(p["overall"] == "1");
                    }
                    if (p.ContainsKey("group"))
                    {
                        this.ChkGroup.IsChecked = new bool?(p["group"] == "1");
                    }
                    if (p.ContainsKey("removeHoles"))
                    {
                        this.ChkRemoveHoles.IsChecked = new bool?(p["removeHoles"] == "1");
                    }
                    if (p.ContainsKey("deleteSource"))
                    {
                        this.ChkDeleteSource.IsChecked = new bool?(p["deleteSource"] == "1");
                    }
                    if (p.ContainsKey("frameAfter"))
                    {
                        this.ChkFrameAfter.IsChecked = new bool?(p["frameAfter"] == "1");
                    }
                    if (p.ContainsKey("frameAfterDist"))
                    {
                        this.BoxFrameAfterDist.Text = NormalizeNum(p["frameAfterDist"]);
                    }
                    if (p.ContainsKey("outline"))
                    {
                        Color? c = HexToColor(p["outline"]);
                        if (c != null)
                        {
                            this._outline = c.Value;
                        }
                    }
                    if (p.ContainsKey("fill"))
                    {
                        Color? c2 = HexToColor(p["fill"]);
                        if (c2 != null)
                        {
                            this._fill = c2.Value;
                        }
                    }
                    if (p.ContainsKey("outlineNo"))
                    {
                        this._outlineNo = (p["outlineNo"] == "1");
                    }
                    if (p.ContainsKey("fillNo"))
                    {
                        this._fillNo = (p["fillNo"] == "1");
                    }
                    if (p.ContainsKey("outlineCmyk"))
                    {
                        this._outlineCmyk = (p["outlineCmyk"] == "1");
                    }
                    if (p.ContainsKey("outlineC"))
                    {
                        // When parsing fails, TryParse writes 0 into the field, so a damaged value
                        // resets that component to zero.
                        double.TryParse(p["outlineC"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._outlineC);
                    }
                    if (p.ContainsKey("outlineM"))
                    {
                        double.TryParse(p["outlineM"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._outlineM);
                    }
                    if (p.ContainsKey("outlineY"))
                    {
                        double.TryParse(p["outlineY"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._outlineY);
                    }
                    if (p.ContainsKey("outlineK"))
                    {
                        double.TryParse(p["outlineK"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._outlineK);
                    }
                    if (p.ContainsKey("fillCmyk"))
                    {
                        this._fillCmyk = (p["fillCmyk"] == "1");
                    }
                    if (p.ContainsKey("fillC"))
                    {
                        double.TryParse(p["fillC"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._fillC);
                    }
                    if (p.ContainsKey("fillM"))
                    {
                        double.TryParse(p["fillM"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._fillM);
                    }
                    if (p.ContainsKey("fillY"))
                    {
                        double.TryParse(p["fillY"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._fillY);
                    }
                    if (p.ContainsKey("fillK"))
                    {
                        double.TryParse(p["fillK"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out this._fillK);
                    }
                    // Rebuilds the quick grid. It keeps only the add buttons, then adds one quick
                    // button per stored tag that still exists in the catalog, in saved order.
                    // Unknown tags are dropped without notice.
                    if (p.ContainsKey("quick"))
                    {
                        List<System.Windows.Controls.Button> keepAdd = (from b in this.QuickGrid.Children.OfType<System.Windows.Controls.Button>()
                                                                        where b.Tag != null && b.Tag.ToString() == "__add__"
                                                                        select b).ToList<System.Windows.Controls.Button>();
                        this.QuickGrid.Children.Clear();
                        foreach (System.Windows.Controls.Button x in keepAdd)
                        {
                            this.QuickGrid.Children.Add(x);
                        }
                        string[] tags = p["quick"].Split(new char[]
                        {
                            ','
                        });
                        for (int i = 0; i < tags.Length; i++)
                        {
                            string tag = tags[i];
                            // The lambda captures a tag variable declared inside the loop, so each
                            // lookup uses its own tag.
                            FunctionDef fd = FunctionCatalog.All.FirstOrDefault((FunctionDef x) => x.Tag == tag);
                            if (fd != null)
                            {
                                this.AddQuickButton(fd.Name, fd.Tag);
                            }
                        }
                    }
                    // Refreshes the enabled inputs after the mode and combo values have been
                    // restored.
                    this.Mode_Checked(null, null);
                }
                finally
                {
                    this._loadingPrefs = false;
                }
                // Runs after _loadingPrefs is cleared so the swatches show the loaded colors and
                // "none" marks.
                this.UpdateSwatches();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Formats a color as "#RRGGBB" in uppercase hex and drops alpha. For example, R=255,
        /// G=128, B=0 gives "#FF8000".
        /// </summary>
        private static string ColorToHex(System.Drawing.Color c)
        {
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }
        /// <summary>
        /// Parses the first six hex digits after any leading "#" into an opaque color. Input that
        /// is null, too short or not hex returns null, and characters after the sixth digit are
        /// ignored. For example, "#FF8000" gives (255, 128, 0).
        /// </summary>
        private static Color? HexToColor(string hex)
        {
            try
            {
                hex = hex.TrimStart(new char[]
                {
                    '#'
                });
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return new Color?(Color.FromArgb(255, r, g, b));
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Carries one pick result from TryPickAt to the swatch callback: the display RGB, plus
        /// CMYK components that hold values only when IsCmyk is true.
        /// </summary>
        private sealed class PickedColor
        {
            public Color Rgb;
            public bool IsCmyk;
            public double C;
            public double M;
            public double Y;
            public double K;
        }

        /// <summary>
        /// Signature of the native hook procedure, matching the callback that SetWindowsHookEx
        /// expects.
        /// </summary>
        private delegate IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Screen coordinates in pixels, laid out sequentially like the Win32 POINT so it can be
        /// passed to GetCursorPos.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Screen rectangle in pixels, with fields in the Win32 RECT order, filled by
        /// GetWindowRect.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
