/*
 * Provides a docked WPF nesting panel: it reads the host document's selected shapes into a
 * NestSelectionData, turns the form's fields into NestRunOptions, solves on a background Task, and
 * shows the results in Preview until one is written back to the document. A solve runs as one or
 * more outer rounds. Each round passes live snapshots through OnLiveSnapshot and ApplyLive, and
 * ends in SettleRun, which adds the result to _results. FinishRun then selects the best entry with
 * IsBetterResult. The flags _solving and _stopRequested are shared by the UI handlers and the
 * worker. Panel settings are saved to two files under LocalApplicationData. On load, the saved
 * settings are restored first, then the selection is read, and only then are the save handlers
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Start
{
    public partial class CNSNestPanel : BaseFunctionPanel
    {
        /// <summary>
        /// Labels for cbOrigin. BuildOptions passes cbOrigin's SelectedIndex straight through as
        /// OriginMode, so the position of each label is the number the solver receives. Reordering
        /// these labels changes the meaning of saved settings and of the solver input.
        /// </summary>
        private static readonly string[] OriginCN = { "左上", "左下", "右上", "右下", "最小面积", "先 X 后 Y", "先 Y 后 X", "智能最小 X", "智能最小 Y" };
        /// <summary>
        /// Labels for cbObjective. The constructor selects index 2, and the index is saved and
        /// restored through SettingControls.
        /// </summary>
        private static readonly string[] ObjectiveCN = { "最小面积", "先 X 后 Y", "先 Y 后 X" };
        /// <summary>
        /// Labels for cbRepeatPref. The selected index becomes RepeatPreference in BuildOptions, so
        /// the label order fixes the value the solver gets.
        /// </summary>
        private static readonly string[] RepeatPrefCN = { "自动", "偏好同尺寸", "不偏好同尺寸" };
        /// <summary>
        /// Labels for cbBestResult. The selected index becomes BestResultMode in BuildOptions, so
        /// the label order fixes the value the solver gets.
        /// </summary>
        private static readonly string[] BestResultCN = { "慢速停止", "不停止", "快速停止" };
        private static readonly double[] StageFractions = { 0.05, 0.12, 0.25, 0.58 };
        private static readonly double[] FullOnly = { 1.0 };
        /// <summary>
        /// Names of the controls that are saved and restored. FindName resolves each name at save
        /// and load time, and any name it does not resolve to a TextBox, ComboBox or CheckBox is
        /// skipped. tbSearchTime is left out on purpose because it is stored in its own file. A new
        /// setting control only persists once its name is added here.
        /// </summary>
        private static readonly string[] SettingControls =
        {
            "tbSheetW", "tbSheetH", "chkUsePage", "chkAllowNest", "chkAllowMirror",
            "cbSearchBest", "tbSearchCount", "tbSpacing", "tbMargin", "cbRotation", "cbStrategy",
            "chkOutline", "tbLineWidth", "tbLineColorIndex", "chkGroupPerSheet", "chkMoveObjects",
            "chkLegend", "tbLegendSuffix", "tbLegendSize",
            "tbBlockSpacing", "tbRowsCols",
            // 搜索设置
            "chkMarkFilename", "chkWithHole", "chkSheetGrain", "chkFloating",
            "chkNoReusable", "chkShearRepulse", "chkHighConsumption",
            "chkStrictPriority", "chkPriorityInter", "chkReorgLongest", "chkReorgBiggest",
            "chkOutputLog", "tbShearGap", "tbMaxIter", "tbLocalMaxIter",
            "tbLocalEngine", "tbNoMix", "tbNoSheetMix", "tbFillLast", "tbPriorityStrength",
            "cbOrigin", "cbObjective", "cbRepeatPref", "cbBestResult",
            "cbBarcode", "cbRotationCenter", "cbHorizontalOrigin", "cbUnits"
        };

        /// <summary>
        /// A 100 ms UI-thread clock that refreshes TimerText from _watch. btnNest_Click starts it;
        /// FinishRun, FinishRunError and Panel_Unloaded stop it.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The engine used when UseCnsCore is false. It also reads the selection and writes results
        /// back to the document in every mode.
        /// </summary>
        private readonly NestService _service = new NestService();
        /// <summary>
        /// The solver used when UseCnsCore is true, which is the default.
        /// </summary>
        private readonly CNSNestService _cnsService = new CNSNestService();
        /// <summary>
        /// Settled results, one per outer round that placed at least one part, in round order.
        /// Prev, Next and Best browse this list, and a new solve or a load clears it.
        /// </summary>
        private readonly List<NestResult> _results = new List<NestResult>();
        /// <summary>
        /// The parts read from the document. It is null until a load succeeds and is reset to null
        /// after a successful apply.
        /// </summary>
        private NestSelectionData _selection;
        /// <summary>
        /// The result currently shown and the one Apply writes back. During a solve it can point at
        /// a live snapshot rather than a settled entry of _results.
        /// </summary>
        private NestResult _result;
        /// <summary>
        /// Position of _result within _results, or -1 when no settled result is shown.
        /// </summary>
        private int _resultIndex = -1;
        /// <summary>
        /// Number of outer rounds settled so far, shown as "done/total" in the status text.
        /// </summary>
        private int _completedRuns;
        /// <summary>
        /// True from the click on Nest until FinishRun or FinishRunError. It is set and cleared
        /// only on the UI thread, and most handlers refuse to change inputs while it is set.
        /// </summary>
        private bool _solving;
        private bool _showOriginal;
        /// <summary>
        /// Started for each solve; Timer_Tick reads its elapsed time.
        /// </summary>
        private Stopwatch _watch;
        /// <summary>
        /// Written by the UI thread and read by the worker between rounds and between retry
        /// attempts, so it is volatile.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// Makes HookPanelSettings attach its handlers only once, however often the panel is loaded
        /// again.
        /// </summary>
        private bool _settingsHooked;
        /// <summary>
        /// True while saved values are being pushed into controls, so the change handlers neither
        /// save nor clear the custom sheet.
        /// </summary>
        private bool _loadingSettings;
        /// <summary>
        /// Makes LoadPanelSettings read the files only once per panel instance.
        /// </summary>
        private bool _settingsLoaded;
        // 用户通过“指定板材”挑出的异形板材
        private NestSheetSpec _customSheet;
        // 程序自己在改板材 W/H 时为真，避免 Param_Changed 把异形板材清掉
        private bool _updatingSheetFields;
        /// <summary>
        /// Reentrancy guard for btnSheetShape_Click, which calls into the host application.
        /// </summary>
        private bool _pickingSheet;
        /// <summary>
        /// The running solve task. It is assigned but not awaited here; completion is reported
        /// through the dispatcher instead.
        /// </summary>
        private Task _solveTask;

        // 边框色轮换：每按一下下一个色
        private static readonly string[] BorderColors = { "#E02020", "#1F1F1F", "#2D9BF0", "#5CB85C" };
        /// <summary>
        /// Index into BorderColors. It is mirrored into tbLineColorIndex so that it is persisted
        /// along with the other settings.
        /// </summary>
        private int _borderColorIndex = 0;
        /// <summary>
        /// The round count from tbSearchCount, clamped to 1..16 when a solve starts.
        /// </summary>
        private int _requestedRuns = 1;
        /// <summary>
        /// The number of outer rounds this solve actually runs: _requestedRuns in the count modes,
        /// otherwise 1. It is used as the denominator of the progress text.
        /// </summary>
        private int _outerRuns = 1;

        /// <summary>
        /// FillCombo selects index 0 on each combo, and the lines that follow override that default
        /// for cbOrigin, cbObjective, cbRotation, cbStrategy and cbSearchBest. Saved settings are
        /// applied later, on Loaded.
        /// </summary>
        public CNSNestPanel(object app)
            : base(app)
        {
            InitializeComponent();
            // Background priority lets the clock's ticks give way to input and rendering work on
            // the dispatcher.
            _timer = new DispatcherTimer(DispatcherPriority.Background);
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += Timer_Tick;
            FillCombo(cbOrigin, OriginCN); cbOrigin.SelectedIndex = 1;
            FillCombo(cbObjective, ObjectiveCN); cbObjective.SelectedIndex = 2;
            FillCombo(cbRepeatPref, RepeatPrefCN);
            FillCombo(cbBestResult, BestResultCN);
            cbRotation.SelectedIndex = 0;
            cbStrategy.SelectedIndex = 0;
            cbSearchBest.SelectedIndex = 2;
            Preview.ShowEmpty(null);
        }

        /// <summary>
        /// Chooses between _cnsService and _service for solving. A subclass can override it to use
        /// the other engine.
        /// </summary>
        protected virtual bool UseCnsCore
        {
            get { return true; }
        }

        /// <summary>
        /// Cancels both engines whichever one is running, swallowing any exception so that stop,
        /// cancel and unload paths never throw from here.
        /// </summary>
        private void CancelSolve()
        {
            try { _service.Cancel(); } catch { }
            try { _cnsService.Cancel(); } catch { }
        }

        /// <summary>
        /// This can fire while InitializeComponent is still building the tree, before the text
        /// boxes exist, which is why it checks for null first. In every mode it enables both the
        /// time box and the count box.
        /// </summary>
        private void cbSearchBest_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tbSearchTime == null || tbSearchCount == null)
            {
                return;
            }
            tbSearchTime.IsEnabled = true;
            tbSearchCount.IsEnabled = true;
        }

        #region 绘制与设置

        // 按明暗主题替换 XAML 中以 DynamicResource 引用的画刷。
        protected override void OnApplyTheme()
        {
            try
            {
                // Each key is replaced with a new brush rather than having its colour changed, so
                // elements bound through DynamicResource pick up the new value. The keys must
                // match the names used in the XAML.
                var r = Resources;
                if (Theme.IsDark)
                {
                    r["EnSettingsBg"] = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2D));
                    r["EnCardBg"] = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2D));
                    r["EnLine"] = new SolidColorBrush(Color.FromRgb(0x45, 0x45, 0x4A));
                    r["EnText"] = new SolidColorBrush(Color.FromRgb(0xD8, 0xD8, 0xD8));
                    r["EnSub"] = new SolidColorBrush(Color.FromRgb(0x92, 0x92, 0x96));
                    r["EnInputBg"] = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
                    r["EnBtnBg"] = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3E));
                    r["EnBtnFg"] = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8));
                    r["EnBtnBorder"] = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x5A));
                    r["EnYellow"] = new SolidColorBrush(Color.FromRgb(0x4A, 0x3F, 0x1A));
                    r["EnYellowText"] = new SolidColorBrush(Color.FromRgb(0xF0, 0xD9, 0x8A));
                    r["EnWarnBg"] = new SolidColorBrush(Color.FromRgb(0x3A, 0x33, 0x20));
                    r["EnWarnLine"] = new SolidColorBrush(Color.FromRgb(0x6A, 0x5A, 0x30));
                    r["EnWarnText"] = new SolidColorBrush(Color.FromRgb(0xE8, 0xC8, 0x7A));
                }
                else
                {
                    r["EnSettingsBg"] = new SolidColorBrush(Color.FromRgb(250, 250, 250));
                    r["EnCardBg"] = new SolidColorBrush(Color.FromRgb(252, 252, 253));
                    r["EnLine"] = new SolidColorBrush(Color.FromRgb(214, 214, 214));
                    r["EnText"] = new SolidColorBrush(Color.FromRgb(51, 51, 51));
                    r["EnSub"] = new SolidColorBrush(Color.FromRgb(122, 122, 122));
                    r["EnInputBg"] = new SolidColorBrush(System.Windows.Media.Colors.White);
                    r["EnBtnBg"] = new SolidColorBrush(System.Windows.Media.Colors.White);
                    r["EnBtnFg"] = new SolidColorBrush(Color.FromRgb(31, 31, 31));
                    r["EnBtnBorder"] = new SolidColorBrush(Color.FromRgb(208, 208, 208));
                    r["EnYellow"] = new SolidColorBrush(Color.FromRgb(255, 242, 168));
                    r["EnYellowText"] = new SolidColorBrush(Color.FromRgb(74, 59, 0));
                    r["EnWarnBg"] = new SolidColorBrush(Color.FromRgb(255, 248, 232));
                    r["EnWarnLine"] = new SolidColorBrush(Color.FromRgb(240, 217, 168));
                    r["EnWarnText"] = new SolidColorBrush(Color.FromRgb(138, 97, 0));
                }
            }
            catch { }
        }

        /// <summary>
        /// Only texts beginning with the error prefix are shown in StatusCounts. Any other status
        /// text coming through this override is dropped, because the panel reports its progress
        /// through UpdateCounts instead.
        /// </summary>
        protected override void SetStatus(string text)
        {
            if (StatusCounts != null && !string.IsNullOrEmpty(text) && text.StartsWith("错误"))
            {
                StatusCounts.Text = text;
            }
        }

        /// <summary>
        /// The directory is created every time the path is read. Any IO failure surfaces to the
        /// caller, and every caller here wraps the access in try.
        /// </summary>
        private static string SettingsFile
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Start");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "nest_panel.settings");  // 部分参数设置
            }
        }

        /// <summary>
        /// Same folder as SettingsFile. The search time lives in its own plain-text file, so it is
        /// saved even when the main settings file is not rewritten.
        /// </summary>
        private static string LastSearchTimeFile
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Start");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "nest_search_time.txt"); // 搜索时间，单独记录
            }
        }
        



        private void LoadPanelSettings()
        {
            if (_settingsLoaded) return;
            _settingsLoaded = true;
            try
            {
                if (File.Exists(SettingsFile))
                {
                    // While this is set, TextChanged from restored values neither triggers saves
                    // nor runs Param_Changed's clearing of the custom sheet.
                    _loadingSettings = true;
                    foreach (string line in File.ReadAllLines(SettingsFile, Encoding.UTF8))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length < 3) continue;
                        if (parts[0] == "tbSearchTime") continue; // 搜索时间已改为单独记录
                        object ctrl = FindName(parts[0]);
                        if (ctrl is TextBox && parts[1] == "T")
                        {
                            ((TextBox)ctrl).Text = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                        }
                        else if (ctrl is ComboBox && parts[1] == "I")
                        {
                            // The index is applied only if it lies within the combo's current
                            // items. For example, a saved 5 for a combo with three items is
                            // ignored and the default selection stays.
                            int idx;
                            if (int.TryParse(parts[2], out idx) && idx >= 0 && idx < ((ComboBox)ctrl).Items.Count)
                            {
                                ((ComboBox)ctrl).SelectedIndex = idx;
                            }
                        }
                        else if (ctrl is CheckBox && parts[1] == "B")
                        {
                            ((CheckBox)ctrl).IsChecked = parts[2] == "1";
                        }
                    }
                }

                // 搜索时间单独记录
                if (tbSearchTime != null && File.Exists(LastSearchTimeFile))
                {
                    // An empty or whitespace-only file leaves the default time in place.
                    string searchTime = File.ReadAllText(LastSearchTimeFile, Encoding.UTF8).Trim();
                    if (searchTime.Length > 0) tbSearchTime.Text = searchTime;
                }
            }
            catch { }
            finally
            {
                // Runs even if reading fails. It restores the border colour from whatever
                // tbLineColorIndex now holds, whether the saved value or the default.
                _loadingSettings = false;
                ApplyBorderColorFromIndex();
            }

            // 显示当前板材类型
            if (_customSheet == null && tbSheetShapeInfo != null)
            {
                // This label is only written when no custom sheet has been picked, since a picked
                // sheet shows its own size text.
                tbSheetShapeInfo.Text = chkUsePage.IsChecked == true ? "当前板材：CDR 版面" : "当前板材：矩形";
            }
        }

        /// <summary>
        /// Every listed control rewrites the whole settings file on each change. The handlers are
        /// attached after LoadPanelSettings, so restoring values does not cause a burst of writes.
        /// </summary>
        private void HookPanelSettings()
        {
            if (_settingsHooked) return;
            _settingsHooked = true;
            foreach (string name in SettingControls)
            {
                object ctrl = FindName(name);
                if (ctrl is TextBox)
                {
                    ((TextBox)ctrl).TextChanged += delegate { SavePanelSettings(); };
                }
                else if (ctrl is ComboBox)
                {
                    ((ComboBox)ctrl).SelectionChanged += delegate { SavePanelSettings(); };
                }
                else if (ctrl is CheckBox)
                {
                    ((CheckBox)ctrl).Checked += delegate { SavePanelSettings(); };
                    ((CheckBox)ctrl).Unchecked += delegate { SavePanelSettings(); };
                }
            }
            if (tbSearchTime != null)
            {   // 搜索时间单独记录
                // tbSearchTime is not in SettingControls, so its changes go only to
                // LastSearchTimeFile.
                tbSearchTime.TextChanged += delegate { SaveLastSearchTime(); };
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark. Write errors are ignored.
        /// </summary>
        private void SaveLastSearchTime()
        {
            if (_loadingSettings) return;
            try
            {
                File.WriteAllText(LastSearchTimeFile, tbSearchTime.Text ?? "", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the whole file from the current control values, in the same format
        /// LoadPanelSettings reads. Base64 keeps tabs and newlines typed into text boxes from
        /// breaking the line layout. For example, a checked chkLegend becomes "chkLegend", tab,
        /// "B", tab, "1".
        /// </summary>
        private void SavePanelSettings()
        {
            if (_loadingSettings) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string name in SettingControls)
                {
                    object ctrl = FindName(name);
                    if (ctrl is TextBox)
                    {
                        sb.Append(name).Append('\t').Append("T").Append('\t')
                          .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(((TextBox)ctrl).Text ?? ""))).Append('\n');
                    }
                    else if (ctrl is ComboBox)
                    {
                        sb.Append(name).Append('\t').Append("I").Append('\t')
                          .Append(((ComboBox)ctrl).SelectedIndex).Append('\n');
                    }
                    else if (ctrl is CheckBox)
                    {
                        sb.Append(name).Append('\t').Append("B").Append('\t')
                          .Append(((CheckBox)ctrl).IsChecked == true ? "1" : "0").Append('\n');
                    }
                }
                File.WriteAllText(SettingsFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        #endregion

        #region 载入 / 读取

        /// <summary>
        /// Settings are restored before the selection is read, so chkUsePage and the sheet fields
        /// are already in their saved state when LoadSelection uses them.
        /// </summary>
        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPanelSettings();
            // Passing false shows a placeholder sheet estimate instead of the original parts on
            // the first load.
            if (_selection == null) LoadSelection(false);
            HookPanelSettings();
        }

        /// <summary>
        /// A reload is refused while solving, because the worker holds a reference to the current
        /// selection.
        /// </summary>
        private void btnLoadSel_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                UpdateCounts("正在排料，先停止再载入");
                return;
            }
            // 重新载入：先清掉旧的选择集与结果，避免新旧混在一起
            if (_selection != null || _results.Count > 0 || _result != null)
            {
                ClearLoaded("正在替换为新的载入…");
            }
            LoadSelection(true);
            if (_selection != null && _selection.Parts.Count > 0)
            {
                UpdateCounts("已载入 " + _selection.Parts.Count + " 件");
                // StatusCounts is written again after UpdateCounts, inside try, so the message
                // stays even if the preview call that follows throws.
                try { StatusCounts.Text = "已载入 " + _selection.Parts.Count + " 件"; } catch { }
                _showOriginal = true;
                try { Preview.ShowOriginal(_selection.Parts); } catch { }
            }
            else
            {
                UpdateCounts("请先在画布上选中要排的对象");
            }
        }

        private void btnClearSel_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                UpdateCounts("正在排料，先停止再清除");
                return;
            }
            ClearLoaded("已清除载入");
        }

        // 把已载入的选择集 / 搜索结果全部清掉，回到“空白”
        private void ClearLoaded(string status)
        {
            // Returns to the empty state without touching the custom sheet or the settings. The
            // live snapshot is dropped as well so it cannot be redrawn.
            _selection = null;
            _results.Clear();
            _result = null;
            _resultIndex = -1;
            _liveSnap = null;
            try { Preview.ShowEmpty(CurrentSheet()); } catch { }
            UpdateCounts("板材数量:0  已排料数量:0");
            UpdateButtons();
            try { StatusCounts.Text = status; } catch { }
        }

        /// <summary>
        /// Saves settings and cancels any running solve. _stopRequested also stops the worker from
        /// starting another round or retry.
        /// </summary>
        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            SavePanelSettings();
            try
            {
                _timer.Stop();
                _stopRequested = true;
                CancelSolve();
            }
            catch { }
        }

        /// <summary>
        /// The picked sheet's source shape is passed to ReadSelection. The message shown when a
        /// sheet is picked tells the user it will be skipped on load. Any read failure resets all
        /// loaded state and shows the error message.
        /// </summary>
        private void LoadSelection(bool showOriginal)
        {
            try
            {
                _selection = _service.ReadSelection(App, _customSheet == null ? null : _customSheet.SourceShape);
                _results.Clear();
                _result = null;
                _resultIndex = -1;
                if (_selection != null && _selection.Parts.Count > 0)
                {
                    // 若用内容页面尺寸，把板材尺寸改成内容页尺寸（用不到时不改）
                    if (chkUsePage.IsChecked == true && _selection.PageWidth > 0 && _selection.PageHeight > 0)
                    {
                        // The "0.##" format keeps at most two decimals, so 210.004 becomes "210"
                        // and 297.125 becomes "297.13".
                        tbSheetW.Text = _selection.PageWidth.ToString("0.##");
                        tbSheetH.Text = _selection.PageHeight.ToString("0.##");
                    }

                    // Computed before the preview call so the placeholder can draw an estimated
                    // number of sheets.
                    int estimate = EstimateSheets();
                    if (showOriginal) Preview.ShowOriginal(_selection.Parts);
                    else Preview.ShowPlaceholder(CurrentSheet(), estimate);
                }
                else
                {
                    Preview.ShowPlaceholder(CurrentSheet(), 1);
                }
                UpdateCounts("板材数量:0  已排料数量:0");
                UpdateButtons();
            }
            catch (Exception error)
            {
                _selection = null;
                _results.Clear();
                _result = null;
                _resultIndex = -1;
                Preview.ShowEmpty(CurrentSheet());
                UpdateCounts("读取选择集失败：" + error.Message);
            }
        }

        /// <summary>
        /// Estimates the sheet count from total part area. It uses the outer outline only, counts
        /// each part as at least 1 unit of area, and assumes 75 % fill. Example: a 1200 by 2400
        /// sheet with a margin of 10 gives 1180 by 2380 = 2,808,400; parts totalling 5,000,000 give
        /// 5,000,000 / 2,808,400 ≈ 1.78, divided by 0.75 ≈ 2.37, rounded up to 3. The result is
        /// always within 1..64.
        /// </summary>
        private int EstimateSheets()
        {
            double sheetWidth = Num(tbSheetW, 1200) - 2 * Num(tbMargin, 0);
            double sheetHeight = Num(tbSheetH, 2400) - 2 * Num(tbMargin, 0);
            // If the margin eats the whole sheet, for example a margin of 600 on a 1200-wide
            // sheet, the estimate falls back to 1 instead of dividing by a zero or negative area.
            if (sheetWidth <= 1 || sheetHeight <= 1) return 1;

            double totalPart = 0;
            for (int i = 0; i < _selection.Parts.Count; i++)
            {
                NestPart part = _selection.Parts[i];
                totalPart += Math.Max(1, Math.Abs(NestGeometry.SignedArea(part.Outer)));
            }
            if (totalPart <= 0) return 1;
            return Math.Max(1, Math.Min(64, (int)Math.Ceiling(totalPart / (sheetWidth * sheetHeight) / 0.75)));
        }

        /// <summary>
        /// Only tbSheetW and tbSheetH are acted on here. Code that sets these boxes itself raises
        /// _updatingSheetFields so the picked sheet survives.
        /// </summary>
        private void Param_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loadingSettings || _updatingSheetFields || _solving) return;
            // 用户手改了板材长/宽，就视为不再用“异形”，回到矩形
            if (sender == (object)tbSheetW || sender == (object)tbSheetH)
            {
                if (_customSheet != null) ClearCustomSheet(false);
            }
        }

        #endregion

        #region 设置页签 / 边框色 / 板材

        private void tabParams_Click(object sender, RoutedEventArgs e) { ShowTab(true); }
        private void tabLayout_Click(object sender, RoutedEventArgs e) { ShowTab(false); }

        /// <summary>
        /// The null check covers calls before the named elements exist. The two tab buttons swap
        /// between the EnTabBtnOn and EnTabBtn styles, so exactly one appears selected.
        /// </summary>
        private void ShowTab(bool showParams)
        {
            if (pageParams == null) return;
            pageParams.Visibility = showParams ? Visibility.Visible : Visibility.Collapsed;
            pageLayout.Visibility = showParams ? Visibility.Collapsed : Visibility.Visible;
            tabParams.Style = (Style)FindResource(showParams ? "EnTabBtnOn" : "EnTabBtn");
            tabLayout.Style = (Style)FindResource(showParams ? "EnTabBtn" : "EnTabBtnOn");
        }

        /// <summary>
        /// Cycles through the colours 0, 1, 2, 3 and back to 0. Writing the index into
        /// tbLineColorIndex fires its hooked TextChanged, which persists the new colour.
        /// </summary>
        private void btnLineColor_Click(object sender, RoutedEventArgs e)
        {
            _borderColorIndex = (_borderColorIndex + 1) % BorderColors.Length;
            try { if (tbLineColorIndex != null) tbLineColorIndex.Text = _borderColorIndex.ToString(); } catch { }
            ApplyBorderColorFromIndex();
            // The placeholder is redrawn only when there are no results, so a displayed result is
            // not replaced.
            if (_results.Count == 0) Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
        }

        /// <summary>
        /// A valid number in tbLineColorIndex overrides the field. Text that does not parse, or
        /// that is out of range, leaves _borderColorIndex as it is. The button background is then
        /// set to the chosen colour.
        /// </summary>
        private void ApplyBorderColorFromIndex()
        {
            try
            {
                int idx;
                if (tbLineColorIndex != null && int.TryParse(tbLineColorIndex.Text, out idx)
                    && idx >= 0 && idx < BorderColors.Length) _borderColorIndex = idx;
                if (btnLineColor != null)
                {
                    btnLineColor.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(BorderColors[_borderColorIndex]));
                }
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the first colour if the index is ever out of range.
        /// </summary>
        private string CurrentBorderColor()
        {
            if (_borderColorIndex < 0 || _borderColorIndex >= BorderColors.Length) return BorderColors[0];
            return BorderColors[_borderColorIndex];
        }

        /// <summary>
        /// Each assignment raises Param_Changed with _updatingSheetFields false, so swapping also
        /// drops any picked custom sheet and returns to a rectangular sheet.
        /// </summary>
        private void btnSwapWH_Click(object sender, RoutedEventArgs e)
        {
            string t = tbSheetW.Text;
            tbSheetW.Text = tbSheetH.Text;
            tbSheetH.Text = t;
            if (_results.Count == 0) Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
        }

        /// <summary>
        /// Returns 1 when nothing is loaded or when the estimate throws, so UI handlers can always
        /// draw a placeholder.
        /// </summary>
        private int EstimateSheetsSafe()
        {
            try { return _selection != null ? EstimateSheets() : 1; } catch { return 1; }
        }

        /// <summary>
        /// Click fires after the checkbox has already toggled, so while solving the toggle is
        /// undone by flipping IsChecked back.
        /// </summary>
        private void chkUsePage_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                UpdateCounts("正在排料，先停止再改板材");
                chkUsePage.IsChecked = !(chkUsePage.IsChecked == true);
                return;
            }
            if (chkUsePage.IsChecked == true)
            {
                // 勾“用CDR版面”就用页面尺寸做板材；若之前指定过异形板材，先清掉，避免二义性
                ClearCustomSheet(false);
                if (_selection != null && _selection.PageWidth > 0)
                {
                    // Raised around the programmatic writes so Param_Changed ignores them.
                    _updatingSheetFields = true;
                    tbSheetW.Text = _selection.PageWidth.ToString("0.##");
                    tbSheetH.Text = _selection.PageHeight.ToString("0.##");
                    _updatingSheetFields = false;
                }
            }
            else if (_customSheet == null && tbSheetShapeInfo != null)
            {
                tbSheetShapeInfo.Text = "当前板材：矩形";
            }
            if (_results.Count == 0) Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
        }

        /// <summary>
        /// Picks one closed outline from the host selection as the sheet. Locked shapes are
        /// skipped, and shapes that NestBoardReader rejects are skipped, with the last error
        /// message kept. Among the rest, the largest bounding area wins unless the currently picked
        /// sheet is among them, in which case that one is kept.
        /// </summary>
        private void btnSheetShape_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                UpdateCounts("正在排料，先停止再指定板材");
                return;
            }
            if (_pickingSheet) return; // 防重入
            _pickingSheet = true;
            try
            {
                Corel.Interop.VGCore.Application app = this.App;
                Corel.Interop.VGCore.ShapeRange sel = (app == null) ? null : app.ActiveSelectionRange;
                if (sel == null || sel.Count <= 0)
                {
                    UpdateCounts("请先在画布上选中异形板材轮廓");
                    return;
                }
                // 多选时自动挑“面积最大且闭合”的作为异形板材；
                // 跳过已锁定的对象。
                NestSheetSpec best = null;
                double bestArea = -1, second = -1;
                bool forced = false;
                string lastErr = "";
                // The host's ShapeRange is indexed from 1 to Count.
                for (int i = 1; i <= sel.Count; i++)
                {
                    dynamic s = null;
                    try { s = sel[i]; } catch { continue; }
                    if (s == null) continue;

                    bool locked = false;
                    // A shape whose Locked property cannot be read is treated as unlocked.
                    try { locked = (bool)s.Locked; } catch { locked = false; }
                    if (locked) continue;

                    try
                    {
                        NestSheetSpec spec = NestBoardReader.ReadSheetShape(app, s);
                        // Compared by bounding-box area, width times height, not by outline area.
                        double area = spec.Width * spec.Height;
                        // 已有指定板材且同一对象 —— 再次应用时优先保留它
                        if (_customSheet != null && _customSheet.SourceShape != null)
                        {
                            try
                            {
                                // Both identity and Equals are tried, because a wrapper returned
                                // by the host for the same shape may not be the same instance. A
                                // match ends the search and skips the size-ratio check.
                                if (object.ReferenceEquals(_customSheet.SourceShape, s) || object.Equals(_customSheet.SourceShape, s))
                                {
                                    best = spec; bestArea = area; forced = true; break;
                                }
                            }
                            catch { }
                        }
                        // Keeps both the largest and the second-largest area so the ambiguity rule
                        // below can compare them.
                        if (area > bestArea)
                        {
                            second = bestArea;
                            best = spec;
                            bestArea = area;
                        }
                        else if (area > second)
                        {
                            second = area;
                        }
                    }
                    catch (Exception sheetError)
                    {
                        lastErr = sheetError.Message;
                    }
                }
                if (best == null)
                {
                    UpdateCounts(string.IsNullOrEmpty(lastErr)
                        ? "选中的对象没有可用的闭合外轮廓"
                        : "不是可用的异形板材：" + lastErr);
                    return;
                }
                // 多选且靠得近：没有一个明显更大的就拒绝，避免把零件当板材
                if (!forced && sel.Count > 1 && second > 0 && bestArea < second * 1.5)
                {
                    UpdateCounts("多选时板材不够明确，请只选中板材再点一次，避免把大零件当成板材");
                    return;
                }

                // Spacing and margin are copied in at pick time. CurrentSheet reads them again
                // from the text boxes whenever it builds a preview sheet.
                _customSheet = best;
                _customSheet.Spacing = Math.Max(0, Num(tbSpacing, 0));
                _customSheet.Margin = Math.Max(0, Num(tbMargin, 0));
                // Without this flag, the two assignments would go through Param_Changed and clear
                // the sheet that was just picked.
                _updatingSheetFields = true;
                tbSheetW.Text = best.Width.ToString("0.##");
                tbSheetH.Text = best.Height.ToString("0.##");
                _updatingSheetFields = false;
                // Setting IsChecked from code does not raise Click, so chkUsePage_Click is not run
                // by this line.
                chkUsePage.IsChecked = false;
                tbSheetShapeInfo.Text = string.Format("当前板材：异形 {0:0.#}×{1:0.#} mm", best.Width, best.Height);
                if (_selection == null || _selection.Parts.Count == 0)
                {
                    Preview.ShowPlaceholder(CurrentSheet(), 1);
                }
                else
                {
                    Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
                }
                UpdateCounts("已指定异形板材，载入选中时会自动跳过它");
            }
            catch (Exception error)
            {
                UpdateCounts("指定异形板材失败：" + error.Message);
            }
            finally
            {
                _pickingSheet = false;
            }
        }

        private void btnSheetShapeClear_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                UpdateCounts("正在排料，先停止再清除板材");
                return;
            }
            ClearCustomSheet(true);
        }

        /// <summary>
        /// Reverts the label to page or rectangle. The refresh flag lets Param_Changed and
        /// chkUsePage_Click skip the redraw that would otherwise be done here.
        /// </summary>
        private void ClearCustomSheet(bool refresh)
        {
            _customSheet = null;
            try
            {
                if (tbSheetShapeInfo != null)
                {
                    tbSheetShapeInfo.Text = (chkUsePage.IsChecked == true) ? "当前板材：CDR 版面" : "当前板材：矩形";
                }
            }
            catch { }
            if (refresh && _results.Count == 0)
            {
                Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
            }
        }

        #endregion

        #region 排料 / 日志

        /// <summary>
        /// Validates the options, loads a selection if none is held, then starts the worker. The
        /// worker runs outerRuns rounds, each a cloned option set, and reports back through the
        /// dispatcher: SettleRun after each round, then FinishRun or FinishRunError once at the
        /// end.
        /// </summary>
        private void btnNest_Click(object sender, RoutedEventArgs e)
        {
            if (_solving) return;
            // 未激活就停在这儿——授权窗口使用模态，不能在后台线程里触发
            if (!LicenseManager.EnsureLicensed()) return;

            string error;
            NestRunOptions opt = BuildOptions(out error);
            if (opt == null)
            {
                UpdateCounts(error);
                return;
            }

            if (_selection == null || _selection.Parts.Count == 0) LoadSelection(true);
            if (_selection == null || _selection.Parts.Count == 0)
            {
                UpdateCounts("请先在文档里选中要排料的图形");
                return;
            }

            // 搜索方式：0 = 按时间，1 = 按次数，2 = 时间和次数都使用，3 = 按时间但不要求填写时间窗口
            int mode = cbSearchBest.SelectedIndex;
            double totalSeconds = Math.Max(0, Num(tbSearchTime, 0));
            bool byCount = (mode == 1);
            bool byBoth = (mode == 2);

            // Modes 0 and 2 need a positive time. Mode 1 ignores the time box, and mode 3 allows
            // it to be empty.
            if (!byCount && mode != 3)
            {
                // 按时间与“时间和次数”都需要时间窗口，没填就提示
                if (totalSeconds <= 0) { UpdateCounts("请先在搜索时间窗口输入时间（秒）"); return; }
            }

            // Earlier results are dropped before starting. UpdateButtons then disables navigation
            // and apply until the solve is finished.
            _results.Clear();
            _result = null;
            _resultIndex = -1;
            _showOriginal = false;
            _solving = true;
            _stopRequested = false;
            _completedRuns = 0;
            // Examples: "3.6" rounds to 4, "0" becomes 1, "40" becomes 16, and unparsable text
            // gives 1.
            _requestedRuns = Math.Max(1, Math.Min(16, (int)Math.Round(Num(tbSearchCount, 1))));
            _watch = Stopwatch.StartNew();
            _timer.Start();
            TimerText.Text = "00:00.000";
            UpdateCounts("正在排料…");
            UpdateButtons();

            // These values are captured at click time so the worker does not read panel fields for
            // them. _stopRequested and _requestedRuns are still read live.
            NestSelectionData selection = _selection;
            NestRunOptions runOptions = opt;
            NestService service = _service;
            CNSNestService cnsService = _cnsService;
            bool useCns = UseCnsCore;
            // Only the count modes, 1 and 2, run several outer rounds; time mode runs a single
            // round.
            int outerRuns = (byCount || byBoth) ? _requestedRuns : 1;
            _outerRuns = outerRuns;
            _solveTask = Task.Run(delegate
            {
                try
                {
                    // 记录本次排料任务的参数，便于在崩溃报告里定位
                    try { AppGuard.Breadcrumb(string.Format("排料任务启动: {0} 件, 搜索 {1} 轮, 按次数={2}, 按时间={3}, 总时间={4}s", selection.Parts.Count, outerRuns, byCount, byBoth, totalSeconds)); } catch { }
                    // Each round starts from a fresh clone of runOptions, so changes made for one
                    // round do not carry into the next.
                    for (int run = 0; run < outerRuns; run++)
                    {
                        if (_stopRequested) break;
                        NestRunOptions run_opt = CloneOptions(runOptions);
                        if (byCount)
                        {
                            // 按次数：每轮只求解一次（一种参数组合）
                            run_opt.SearchMode = NestSearchMode.ByCount;
                            run_opt.TimeSeconds = 0;
                            run_opt.RunDurationSeconds = 0;
                            run_opt.MaximumIterations = 1;
                            run_opt.Generations = 1;
                        }
                        else if (byBoth)
                        {
                            // 时间和次数都使用：把时间窗口平分到每一轮
                            double per = totalSeconds > 0
                                ? Math.Max(1, totalSeconds / _requestedRuns)
                                : 0;
                            run_opt.SearchMode = NestSearchMode.ByTime;
                            run_opt.TimeSeconds = per > 0 ? Math.Min(3600, per) : 1;
                            run_opt.RunDurationSeconds = run_opt.TimeSeconds;
                            run_opt.MaximumIterations = 1;
                            run_opt.Generations = 1;
                        }
                        else
                        {
                            // 按时间：在整个时间窗口内，一直求解到超时或取消
                            run_opt.SearchMode = NestSearchMode.ByTime;
                            // If the time box is empty, which is only possible in mode 3, the
                            // value falls back to the one from BuildOptions, and the line that
                            // follows raises it to at least 1 s.
                            run_opt.TimeSeconds = totalSeconds > 0
                                ? Math.Min(3600, totalSeconds)
                                : Math.Min(3600, runOptions.TimeSeconds);
                            run_opt.RunDurationSeconds = run_opt.TimeSeconds;
                        }
                        if (run_opt.TimeSeconds <= 0 && !byCount) run_opt.TimeSeconds = 1;
                        // Each round gets its own seed: round 0 gets 0, round 1 gets 7919, round 2
                        // gets 15838.
                        run_opt.Seed = run * 7919;
                        // Later count-mode rounds widen fine angle steps. For example, a step of
                        // 15 becomes 17 in round 2. A step of 45 or more, such as 90 or 180, is
                        // never changed.
                        if (run > 0 && (byCount || byBoth) && runOptions.AngleStep < 45)
                        {
                            run_opt.AngleStep = Math.Min(45, runOptions.AngleStep + run);
                        }

                        // 第 1 轮若没把所有零件排完，就把搜索时间加倍（上限 3600 秒）重排这一轮，
                        // 直到排完、连续几次没有进展或达到上限为止。
                        LiveSlot slot = new LiveSlot();
                        NestResult res = null;
                        // This is the length of the current attempt. It starts at the round's
                        // time, but never below 1 s.
                        double attemptSec = Math.Max(1, run_opt.TimeSeconds);
                        int bestPlaced = -1, stalls = 0;
                        while (true)
                        {
                            if (_stopRequested) break;
                            NestRunOptions attempt_opt = CloneOptions(run_opt);
                            attempt_opt.TimeSeconds = attemptSec;
                            attempt_opt.RunDurationSeconds = attemptSec;
                            try { AppGuard.Breadcrumb(string.Format("排料求解提交: 第 {0} 轮 / {1}s / 角度步长 {2:F2}", run + 1, attemptSec, attempt_opt.AngleStep)); } catch { }
                            // The live callback passes the round and its slot so that snapshots
                            // and the settled result stay tied to this round.
                            res = useCns
                                ? cnsService.Solve(selection, attempt_opt, null, snap => OnLiveSnapshot(run, slot, snap))
                                : service.Solve(selection, attempt_opt, null, snap => OnLiveSnapshot(run, slot, snap));
                            // The retry loop ends on a null, cancelled or complete result, on any
                            // round after the first, when the CNS engine already uses 12 or more
                            // sheets, or when the attempt has reached 3600 s.
                            if (res == null || _stopRequested || res.Canceled
                                || res.UnplacedCount <= 0
                                || run != 0 || (useCns && res.SheetCount >= 12) || attemptSec >= 3600) break;
                            // If four retries in a row fail to place more parts than the best seen
                            // so far, the retrying stops.
                            if (res.PlacedInstances <= bestPlaced)
                            {
                                if (++stalls >= 4) break;      // 持续没有更好的结果，再加时间也没有意义，停止
                            }
                            else
                            {
                                stalls = 0;
                            }
                            bestPlaced = res.PlacedInstances;
                            // The time doubles with at least one extra second each time: 1 s
                            // becomes 2 s, then 4 s, 8 s and so on; 2000 s is capped at 3600 s.
                            double nextSec = Math.Min(3600, Math.Max(attemptSec + 1, attemptSec * 2));
                            if (nextSec <= attemptSec + 1e-9) break;
                            attemptSec = nextSec;
                            double shown = attemptSec;
                            // The notice is queued without blocking the worker, and `shown`
                            // captures a copy of the time so the loop can keep changing
                            // attemptSec.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                UpdateCounts("第 1 轮未排完，自动延长搜索时间到 " + (int)shown + " 秒…");
                            }));
                        }
                        // A null result ends all rounds. FinishRun is still queued after the loop.
                        if (res == null) break;
                        // Invoke blocks until SettleRun has run on the UI thread, so _results and
                        // the counters are up to date before the next round starts.
                        Dispatcher.Invoke(new Action(() => SettleRun(run, slot, res)));
                        if (_stopRequested || res.Canceled) break;
                    }
                    // Queued after the last round, or after a stop or cancel has ended the loop.
                    Dispatcher.BeginInvoke(new Action(FinishRun));
                }
                catch (Exception solveError)
                {
                    // 记入崩溃报告，并在界面上显示错误
                    try { AppGuard.Report("排料任务", solveError); } catch { }
                    string message = solveError.Message;
                    // Only the message string is passed to the UI thread. FinishRunError clears
                    // _solving so the panel becomes usable again.
                    Dispatcher.BeginInvoke(new Action(() => FinishRunError(message)));
                }
            });
        }

        // 取一份可修改的选项副本（克隆出来的副本可以分别设置搜索次数/计时窗口）
        private static NestRunOptions CloneOptions(NestRunOptions s)
        {
            // Copies every option field and forces RunCount to 1. A field added to NestRunOptions
            // falls back to its default in every round unless it is also copied here.
            return new NestRunOptions
            {
                SheetWidth = s.SheetWidth, SheetHeight = s.SheetHeight,
                Margin = s.Margin, Spacing = s.Spacing,
                Rotations = s.Rotations, AngleStep = s.AngleStep,
                SearchMode = s.SearchMode, TimeSeconds = s.TimeSeconds, Generations = s.Generations, RunCount = 1,
                UseHoles = s.UseHoles, HighPerformance = s.HighPerformance, Seed = s.Seed,
                XFirst = s.XFirst, PoleMax = s.PoleMax, FinalCompactLevel = s.FinalCompactLevel,
                NStarts = s.NStarts, FillGaps = s.FillGaps, SequentialSheets = s.SequentialSheets,
                OneSheetMaxFill = s.OneSheetMaxFill, OriginMode = s.OriginMode,
                ObjectiveMode = s.ObjectiveMode, RotationModeIndex = s.RotationModeIndex,
                NestingDirection = s.NestingDirection, RepeatPreference = s.RepeatPreference,
                BestResultMode = s.BestResultMode, MaximumIterations = s.MaximumIterations,
                LocalMaximumIterations = s.LocalMaximumIterations, RunDurationSeconds = s.RunDurationSeconds,
                HighConsumption = s.HighConsumption, FloatingMode = s.FloatingMode,
                SheetGrainDirection = s.SheetGrainDirection, ShearNestingGap = s.ShearNestingGap,
                ShearNestingMode = s.ShearNestingMode, ShearNestingSheetEdgeRepulse = s.ShearNestingSheetEdgeRepulse,
                NoMixPreference = s.NoMixPreference, NoSheetMixPreference = s.NoSheetMixPreference,
                FillLastNestingStrategy = s.FillLastNestingStrategy, AllowMirror = s.AllowMirror,
                StrictPrioritiesOnParts = s.StrictPrioritiesOnParts, PriorityInterpenetration = s.PriorityInterpenetration,
                PriorityInterpenetrationStrength = s.PriorityInterpenetrationStrength,
                ReorganizeLongestPartNearOrigin = s.ReorganizeLongestPartNearOrigin, ReorganizeBiggestPartNearOrigin = s.ReorganizeBiggestPartNearOrigin,
                LocalEngine = s.LocalEngine, MoveObjects = s.MoveObjects, OutputLog = s.OutputLog,
                AddLegend = s.AddLegend, LegendSuffix = s.LegendSuffix, LegendFontSize = s.LegendFontSize,
                SheetOutline = s.SheetOutline, SheetHoles = s.SheetHoles, SheetSource = s.SheetSource
            };
        }

        /// <summary>
        /// Returns null and sets an error message when the sheet size is not positive or the margin
        /// or spacing is negative. Otherwise it maps every control to a NestRunOptions field;
        /// fields with no control get fixed values.
        /// </summary>
        private NestRunOptions BuildOptions(out string error)
        {
            error = "";
            double sheetWidth = Num(tbSheetW, 0);
            double sheetHeight = Num(tbSheetH, 0);
            double margin = Num(tbMargin, 0);
            double spacing = Num(tbSpacing, 0);
            if (sheetWidth <= 0 || sheetHeight <= 0)
            {
                error = "板材尺寸必须大于 0";
                return null;
            }
            if (margin < 0 || spacing < 0)
            {
                error = "间距/边距不能小于 0";
                return null;
            }
            NestRunOptions options = new NestRunOptions();
            options.SheetWidth = sheetWidth;
            options.SheetHeight = sheetHeight;
            // 指定的异形板材——传轮廓，求解时用真实形状排料
            if (_customSheet != null)
            {
                options.SheetOutline = _customSheet.Outline;
                options.SheetHoles = _customSheet.Holes;
                options.SheetSource = _customSheet.SourceShape;
            }
            options.Margin = margin;
            options.Spacing = spacing;
            // Rotation choices: index 1 gives 4 positions at 90°, index 2 gives 2 at 180°, index 3
            // gives 1 position with a 15° step, and auto gives 24 at 15°.
            switch (cbRotation.SelectedIndex)
            {
                case 1: options.Rotations = 4; options.AngleStep = 90; break;
                case 2: options.Rotations = 2; options.AngleStep = 180; break;
                case 3: options.Rotations = 1; options.AngleStep = 15; break;
                default: options.Rotations = 24; options.AngleStep = 15; break;   // 自动：细分角度
            }
            options.PoleMax = 24;                  // 全局参数，面板上没有输入框
            options.FinalCompactLevel = 2;
            // Strategy index to ObjectiveMode: 0 maps to 1, 1 maps to 0, and 2 maps to 2. XFirst
            // is true only for mode 0.
            switch (cbStrategy.SelectedIndex)
            {
                case 1: options.ObjectiveMode = 0; break; // 先水平后垂直
                case 2: options.ObjectiveMode = 2; break; // 先垂直后水平
                default: options.ObjectiveMode = 1; break; // 最小面积
            }
            options.XFirst = (options.ObjectiveMode == 0);
            // Math.Max turns -1, meaning nothing selected, into 0.
            options.OriginMode = Math.Max(0, cbOrigin.SelectedIndex);
            options.NestingDirection = 0;
            options.RepeatPreference = Math.Max(0, cbRepeatPref.SelectedIndex);
            options.BestResultMode = Math.Max(0, cbBestResult.SelectedIndex);
            // Only mode 1 is ByCount here. btnNest_Click overrides the search mode again for each
            // round anyway.
            options.SearchMode = (cbSearchBest.SelectedIndex == 1) ? NestSearchMode.ByCount : NestSearchMode.ByTime;
            // Examples: "250.4" gives 250, "0" gives 1, and unparsable text gives 1000.
            options.Generations = (int)Math.Max(1, Math.Round(Num(tbMaxIter, 1000)));
            options.MaximumIterations = options.Generations;
            options.LocalMaximumIterations = (int)Math.Max(1, Math.Round(Num(tbLocalMaxIter, 1000)));
            options.RunCount = 1; // 次数由外层按「搜索方式」控制，每轮只求解一次
            // Clamped to 0..3600 seconds.
            options.TimeSeconds = Math.Min(3600, Math.Max(0, Num(tbSearchTime, 0)));
            options.RunDurationSeconds = options.TimeSeconds;
            // Holes are used if either of the two checkboxes is ticked.
            options.UseHoles = chkAllowNest.IsChecked == true || (chkWithHole.IsChecked == true);
            options.AllowMirror = chkAllowMirror.IsChecked == true;
            options.HighPerformance = false;
            options.HighConsumption = false;           // 高消耗模式不使用
            options.FloatingMode = chkFloating.IsChecked == true;
            options.SheetGrainDirection = chkSheetGrain.IsChecked == true;
            options.ShearNestingGap = Math.Max(0, Num(tbShearGap, 0));
            // 勾选「不可复用」时使用剪切排料模式 1
            options.ShearNestingMode = chkNoReusable.IsChecked == true ? 1 : 0;
            options.ShearNestingSheetEdgeRepulse = chkShearRepulse.IsChecked == true;
            options.ReorganizeLongestPartNearOrigin = chkReorgLongest.IsChecked == true;  // 让最长/最大的零件靠近原点
            options.ReorganizeBiggestPartNearOrigin = chkReorgBiggest.IsChecked == true;
            options.NoMixPreference = Math.Max(0, Num(tbNoMix, 0));
            options.NoSheetMixPreference = Math.Max(0, Num(tbNoSheetMix, 0));
            // The value is rounded but not clamped, so negative numbers pass through to the
            // solver.
            options.FillLastNestingStrategy = (int)Math.Round(Num(tbFillLast, 0));
            options.StrictPrioritiesOnParts = chkStrictPriority.IsChecked == true;
            options.PriorityInterpenetration = chkPriorityInter.IsChecked == true;  // 允许不同优先级的零件互相穿插
            options.PriorityInterpenetrationStrength = Math.Max(0, Num(tbPriorityStrength, 0));
            options.LocalEngine = (int)Math.Round(Num(tbLocalEngine, 0));
            options.MoveObjects = chkMoveObjects.IsChecked == true;
            options.OutputLog = chkOutputLog.IsChecked == true;
            options.AddLegend = chkLegend.IsChecked == true;  // 添加图例标注
            options.LegendSuffix = (tbLegendSuffix.Text ?? "").Trim();
            options.LegendFontSize = Math.Max(4, Num(tbLegendSize, 18));
            return options;
        }

        // 仅用于预览的“当前板材”——不改 TextBox，也不触发任何后续动作
        private NestSheetSpec CurrentSheet()
        {
            double margin = Math.Max(0, Num(tbMargin, 0));
            double space = Math.Max(0, Num(tbSpacing, 0));
            if (_customSheet != null)
            {
                NestSheetSpec c = _customSheet;
                return new NestSheetSpec
                {
                    Width = c.Width, Height = c.Height,
                    Outline = c.Outline, Holes = c.Holes,
                    SourceShape = c.SourceShape,
                    Spacing = space, Margin = margin
                };
            }
            double w = Math.Max(1, Num(tbSheetW, 1200));
            double h = Math.Max(1, Num(tbSheetH, 2400));
            return new NestSheetSpec { Width = w, Height = h, Spacing = space, Margin = margin };
        }

        /// <summary>
        /// Builds the write-back settings. RotateAfter is 90 for origin index 1, 180 for index 2
        /// and 0 otherwise. Barcode is 1 only for index 1, and the block spacing is at least 1.
        /// </summary>
        private NestOutputOptions BuildOutputOptions()
        {
            return new NestOutputOptions
            {
                BoundingBox = chkOutline.IsChecked == true,
                GroupPerSheet = chkGroupPerSheet.IsChecked == true,
                Legend = chkLegend.IsChecked == true,
                LegendSuffix = (tbLegendSuffix.Text ?? "").Trim(),
                LegendFontSize = Math.Max(4, Num(tbLegendSize, 18)),
                BorderWidth = Math.Max(0.01, Num(tbLineWidth, 0.2)),
                BorderColor = CurrentBorderColor(),
                SheetSource = (_customSheet == null ? null : _customSheet.SourceShape),
                MarkWithFilename = chkMarkFilename.IsChecked == true,
                Barcode = cbBarcode.SelectedIndex == 1 ? 1 : 0,
                SheetOrder = 0,
                BlockSpacing = Math.Max(1, Num(tbBlockSpacing, 100)),
                RotateAfter = cbHorizontalOrigin.SelectedIndex == 1 ? 90 : (cbHorizontalOrigin.SelectedIndex == 2 ? 180 : 0),
                OriginRightBottom = false
            };
        }

        /// <summary>
        /// The last live snapshot accepted during the current round, used to reject frames that go
        /// backward. SettleRun and ClearLoaded reset it.
        /// </summary>
        private NestResult _liveSnap;
        /// <summary>
        /// Set through Interlocked, because the solver thread sets it and the UI thread clears it.
        /// </summary>
        private int _livePending;      // =1 表示有一个 UI 刷新任务已经排队，防止淹没 UI 线程

        // 求解线程推送的实时进度（已经是一份独立副本，UI 线程在帧间安全地读取）
        private void OnLiveSnapshot(int run, LiveSlot slot, NestResult snap)
        {
            if (snap == null || snap.Placements.Count == 0) return;
            // 已有一个刷新在排队时丢弃本帧
            if (Interlocked.Exchange(ref _livePending, 1) == 1) return;
            // ApplyLive clears the pending flag when it runs, which lets the next frame queue.
            Dispatcher.BeginInvoke(new Action(() => ApplyLive(run, slot, snap)));
        }

        /// <summary>
        /// The pending flag is cleared first, so the engine can queue a new frame while this one
        /// draws. Frames that arrive after FinishRun has cleared _solving are ignored.
        /// </summary>
        private void ApplyLive(int run, LiveSlot slot, NestResult snap)
        {
            Interlocked.Exchange(ref _livePending, 0);
            if (!_solving) return;
            // 退化帧：板数更多但排完的零件反而更少 = 引擎在回滚/摸索，别把用户带偏；
            // 正常的探索（板数增、零件数不减）则照常显示，否则就看不到进展了。
            if (_liveSnap != null && snap.SheetCount > _liveSnap.SheetCount
                && snap.PlacedInstances <= _liveSnap.PlacedInstances) return;
            _liveSnap = snap;
            _result = snap;
            _showOriginal = false;
            Preview.ShowResult(snap);
            UpdateCounts("板材数量:" + snap.SheetCount + "  已排料数量:" + snap.PlacedInstances
                + (snap.UnplacedCount > 0 ? "  未排:" + snap.UnplacedCount : ""));
            UpdateButtons();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke once a round finishes. A result with no placements
        /// is not stored, and in that case _completedRuns and the slot index stay unchanged.
        /// </summary>
        private void SettleRun(int run, LiveSlot slot, NestResult res)
        {
            // 本轮求解已经完成，实时快照在此作废，
            // 否则迟到的快照会把定稿覆盖成退化结果。
            _liveSnap = null;
            if (res == null) return;
            if (res.Placements.Count == 0) return;
            _results.Add(res);
            // Records where this round's result landed in _results.
            slot.Index = _results.Count - 1;
            _completedRuns = run + 1;
            _resultIndex = slot.Index;
            _result = res;
            _showOriginal = false;
            Preview.ShowResult(res);
            UpdateCounts("板材数量:" + res.SheetCount + "  已排料数量:" + res.PlacedInstances
                + (res.UnplacedCount > 0 ? "  未排:" + res.UnplacedCount : "")
                + "  搜索 " + _completedRuns + "/" + _outerRuns + "  结果 " + _results.Count + " 条");
            UpdateButtons();
        }

        /// <summary>
        /// Clears _solving before choosing the best result, so UpdateButtons re-enables the
        /// controls. The best entry replaces whatever live or last-round result was shown.
        /// </summary>
        private void FinishRun()
        {
            _solving = false;
            _timer.Stop();
            UpdateButtons();
            if (_results.Count == 0)
            {
                UpdateCounts("未产生结果");
                return;
            }
            int bestIndex = FindBestIndex();
            if (bestIndex >= 0)
            {
                _resultIndex = bestIndex;
                _result = _results[bestIndex];
                Preview.ShowResult(_result);
                UpdateCounts("板材数量:" + _result.SheetCount + "  已排料数量:" + _result.PlacedInstances);
            }
        }

        /// <summary>
        /// Earlier settled results stay in _results and can still be browsed.
        /// </summary>
        private void FinishRunError(string message)
        {
            _solving = false;
            _timer.Stop();
            UpdateButtons();
            UpdateCounts("排料失败：" + message);
        }

        /// <summary>
        /// Minutes come from TotalMinutes so they keep growing past 59. For example, 75.5 s is
        /// shown as "01:15.500".
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_watch == null) return;
            TimeSpan span = _watch.Elapsed;
            TimerText.Text = string.Format("{0:00}:{1:00}.{2:000}", (int)span.TotalMinutes, span.Seconds, span.Milliseconds);
        }

        /// <summary>
        /// Modes 0 and 3 cancel the engine at once. Modes 1 and 2 let the current round finish and
        /// stop before the next one. Without cbSearchBest, the panel behaves as mode 2.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            if (!_solving) return;
            _stopRequested = true;
            // 第 1、4 项立即取消求解；其余模式等当前一轮完成后再停止
            int mode = (cbSearchBest == null) ? 2 : cbSearchBest.SelectedIndex;
            if (mode == 0 || mode == 3)
            {
                CancelSolve();
            }
            btnStop.IsEnabled = false;
            string stopText = (mode == 0 || mode == 3) ? "正在停止…" : "正在完成当前一轮，收完后停止…";
            UpdateCounts(stopText);
        }

        /// <summary>
        /// A linear scan that keeps the earlier entry on ties. It returns -1 for an empty list.
        /// </summary>
        private int FindBestIndex()
        {
            int bestIndex = -1;
            for (int i = 0; i < _results.Count; i++)
            {
                if (bestIndex < 0 || IsBetterResult(_results[i], _results[bestIndex])) bestIndex = i;
            }
            return bestIndex;
        }

        private static bool IsBetterResult(NestResult candidate, NestResult current)
        {
            // Ranking order: complete beats incomplete. Among incomplete results, more placed
            // parts wins. Then fewer sheets, then a lower last-sheet used height with a 1e-6
            // tolerance, then more placed parts, then higher utilization.
            bool candidateComplete = candidate.UnplacedCount == 0;
            bool currentComplete = current.UnplacedCount == 0;
            if (candidateComplete != currentComplete) return candidateComplete;

            if (!candidateComplete && candidate.PlacedInstances != current.PlacedInstances)
                return candidate.PlacedInstances > current.PlacedInstances;

            if (candidate.SheetCount != current.SheetCount) return candidate.SheetCount < current.SheetCount;
            double candidateActualHeight = candidate.LastSheetActualHeight;
            double currentActualHeight = current.LastSheetActualHeight;
            // Heights within 1e-6 of each other count as equal. For example, 500.0000005 against
            // 500 falls through to the placed-count and utilisation checks.
            if (candidateActualHeight < currentActualHeight - 1e-6) return true;
            if (candidateActualHeight > currentActualHeight + 1e-6) return false;

            if (candidate.PlacedInstances != current.PlacedInstances) return candidate.PlacedInstances > current.PlacedInstances;
            return candidate.Utilization > current.Utilization;
        }

        /// <summary>
        /// Ignores out-of-range indexes, including -1 from FindBestIndex on an empty list.
        /// </summary>
        private void ShowIndex(int index)
        {
            if (index < 0 || index >= _results.Count) return;
            _resultIndex = index; _result = _results[index]; _showOriginal = false;
            Preview.ShowResult(_result);
            UpdateCounts("板材数量:" + _result.SheetCount + "  已排料数量:" + _result.PlacedInstances);
        }

        private void btnBest_Click(object sender, RoutedEventArgs e) { ShowIndex(FindBestIndex()); }
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0) return;
            // Wraps around: from index 0 with 3 results it goes to 2.
            ShowIndex(_resultIndex <= 0 ? _results.Count - 1 : _resultIndex - 1);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0) return;
            // Wraps around: from the last index it goes back to 0.
            ShowIndex(_resultIndex >= _results.Count - 1 ? 0 : _resultIndex + 1);
        }

        /// <summary>
        /// Drops the results but keeps the loaded selection and the custom sheet, so the
        /// placeholder can still estimate sheets.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            _results.Clear(); _result = null; _resultIndex = -1; _showOriginal = false;
            Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
            UpdateCounts("板材数量:0  已排料数量:0");
            UpdateButtons();
        }

        /// <summary>
        /// Toggles between the original parts and whatever is in _result. With no result, it shows
        /// the placeholder sheet.
        /// </summary>
        private void btnShowOrig_Click(object sender, RoutedEventArgs e)
        {
            if (_selection == null || _selection.Parts.Count == 0) return;
            _showOriginal = !_showOriginal;
            if (_showOriginal) Preview.ShowOriginal(_selection.Parts);
            else if (_result != null) Preview.ShowResult(_result);
            else Preview.ShowPlaceholder(CurrentSheet(), EstimateSheetsSafe());
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            if (_solving || _result == null) return;
            ApplyCurrent();
        }

        // 返回 true 表示写回成功；成功后清掉已载入的选择集
        private bool ApplyCurrent()
        {
            int applied = 0;
            string applyError = null;
            bool ok = RunAction("超级排料", delegate
            {
                applied = _service.Apply(App, _result, !(chkMoveObjects.IsChecked == true), BuildOutputOptions(), out applyError);
                if (applied <= 0) throw new InvalidOperationException(string.IsNullOrEmpty(applyError) ? "没有可写回的对象" : applyError);
            });
            if (ok)
            {
                // 写回后自动清除已载入的选择，下次使用不会误排已完成的零件
                string msg = "已应用：板材数量:" + _result.SheetCount + "  已排料数量:" + applied + "  " + applyError;
                ClearLoaded(msg + "（已自动清除载入）");
            }
            return ok;
        }

        /// <summary>
        /// While solving this cancels the engine immediately in every search mode, unlike btnStop.
        /// Otherwise it hides the docker.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                _stopRequested = true;
                CancelSolve();
            }
            else
            {
                CloseDocker();
            }
        }

        // 关闭本停靠窗口
        private void CloseDocker()
        {
            // Any failure from the host's framework object is reported through AppGuard instead of
            // being thrown from the click handler.
            try
            {
                string dockerId = CustomDockerIds.DockerGuidStr("nestfab");  // 自定义停靠窗口 ID 来自 CustomDockerIds.DockerGuidStr
                dynamic framework = App.FrameWork;
                framework.HideDocker(dockerId);
            }
            catch (Exception error)
            {
                AppGuard.Report("CloseDocker", error);
            }
        }

        #endregion

        #region 界面辅助

        /// <summary>
        /// The summary area is shown only while solving or when results exist.
        /// </summary>
        private void UpdateCounts(string text)
        {
            if (StatusCounts != null) StatusCounts.Text = text;
            if (bdSummary != null)
            {
                bdSummary.Visibility = (_solving || _results.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Browsing needs at least two settled results and no solve in progress. Clear needs only
        /// results, even during a solve.
        /// </summary>
        private void UpdateButtons()
        {
            bool has = _results.Count > 0;
            btnStop.IsEnabled = _solving;
            btnNest.IsEnabled = !_solving;
            btnApply.IsEnabled = has && !_solving;
            btnBest.IsEnabled = has && !_solving;
            btnPrev.IsEnabled = _results.Count > 1 && !_solving;
            btnNext.IsEnabled = _results.Count > 1 && !_solving;
            btnClear.IsEnabled = has;   // 清除按钮只在有排料结果时才可用
        }

        /// <summary>
        /// Replaces all items and selects the first one. A null box is skipped.
        /// </summary>
        private static void FillCombo(ComboBox box, string[] items)
        {
            if (box == null) return;
            box.Items.Clear();
            foreach (string item in items)
            {
                box.Items.Add(item);
            }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Converts a full-width comma to a dot before parsing with the current culture, so "12，5"
        /// reads as 12.5. Empty or unparsable text returns the fallback.
        /// </summary>
        private static double Num(TextBox box, double fallback)
        {
            if (box == null) return fallback;
            double value;
            if (double.TryParse((box.Text ?? "").Replace("，", "."), out value)) return value;
            return fallback;
        }

        /// <summary>
        /// One instance is shared between a round's live callbacks and its SettleRun. Index stays
        /// -1 until the round's result is stored.
        /// </summary>
        private sealed class LiveSlot
        {
            public int Index = -1;
        }

        #endregion
    }
}
