/*
 * Runs an interactive nesting panel. Settings controls are filled from string tables and a named
 * preset store, turned into run options in millimetres, and passed to a solver service on a
 * background task. ReadSelection captures the parts from the document. StartSolve runs one or more
 * seeded solves, or one solve per colour or layer group, and sends each result back through the
 * dispatcher to AddRunResult; FinishRunBatch then picks the best. Results collect in a list the
 * user can browse, delete or clear, and ApplyCurrent writes the shown result back to the document.
 * The handlers share the _loading, _solving, _resultStale and _stopRequested flags, which decide
 * which events react and which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Start
{
    public partial class NestingPanel : BaseFunctionPanel
    {
        /// <summary>
        /// One service instance serves the whole panel. It reads the selection, runs every solve on
        /// the background task, cancels a running solve and applies a result back to the document.
        /// </summary>
        private readonly NestService _service = new NestService();
        /// <summary>
        /// Ticks every 100 ms only while a batch is solving. StartSolve starts it and
        /// FinishRunBatch or unloading stops it. It moves the progress bar between results, which
        /// otherwise only change when a run finishes.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Restarted for every batch in StartSolve. Timer_Tick checks only that it exists before
        /// updating progress.
        /// </summary>
        private Stopwatch _watch;
        /// <summary>
        /// Results of the current batch, in the order they arrived. _resultIndex and _appliedIndex
        /// are positions in this list, so removing an entry must shift both.
        /// </summary>
        private readonly List<NestResult> _results = new List<NestResult>();
        private readonly NestPresetStore _presets = new NestPresetStore();
        /// <summary>
        /// Null until a read succeeds, and set back to null when a read throws. Its Parts list is
        /// what StartSolve nests, after any multiplying.
        /// </summary>
        private NestSelectionData _selection;
        private NestResult _result;
        /// <summary>
        /// -1 means no result is shown. Otherwise it is always the position of _result inside
        /// _results.
        /// </summary>
        private int _resultIndex = -1;
        /// <summary>
        /// Number of runs reported so far. Timer_Tick uses it with _requestedRuns to work out the
        /// progress fraction.
        /// </summary>
        private int _completedRuns;
        /// <summary>
        /// Planned number of solves in the batch. The background loop reads it on every pass, and
        /// it is also the denominator for the progress text and bar.
        /// </summary>
        private int _requestedRuns = 1;
        /// <summary>
        /// Volatile because the UI thread sets it from the Stop and Cancel buttons while the
        /// background loop and SolveByGroups poll it between solves.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// True when a parameter changed after a result existed. Apply and OK then start a new
        /// solve instead of writing the old result.
        /// </summary>
        private bool _resultStale;
        private bool _solving;
        /// <summary>
        /// Remembered from StartSolve so that FinishRunBatch applies the best result automatically.
        /// It does so only when the batch was not stopped.
        /// </summary>
        private bool _applyAfterSolve;
        private System.Threading.Tasks.Task _solveTask;
        /// <summary>
        /// Starts true so that change events raised while the constructor fills and selects
        /// controls neither mark results stale nor convert units. It is set to false at the end of
        /// the constructor.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Position of the result already written to the document. ApplyCurrent returns early for
        /// this index, so the same result is not inserted twice.
        /// </summary>
        private int _appliedIndex = -1;
        /// <summary>
        /// Millimetres per displayed unit. Text boxes hold values in the displayed unit and are
        /// multiplied by this to reach millimetres. For example, 25.4 when inches are selected.
        /// </summary>
        private double _unitFactor = 1.0;

        /// <summary>
        /// Each setting has a pair of tables of equal length. The CN list is what the combo box
        /// shows; the EN entry at the same index is what the preset store saves and matches on
        /// load. Reordering one table without the other changes what saved presets select.
        /// </summary>
        private static readonly string[] FittingEN = { "Bottom (best)", "Corner", "Side" };
        private static readonly string[] FittingCN = { "底部（最优）", "角落", "侧边" };
        private static readonly string[] RotateEN = { "Auto", "90 deg.", "180 deg.", "Do not rotate" };
        private static readonly string[] RotateCN = { "自动", "90°", "180°", "不旋转" };
        private static readonly string[] ApproxEN = { "Auto", "High", "Middle (text)", "Draft (boxes)" };
        private static readonly string[] ApproxCN = { "自动", "高", "中（文字）", "草稿（外框）" };
        private static readonly string[] ByColorEN = { "No", "On different sheets", "On same sheet", "On same sheet without mix", "Divide by layer" };
        private static readonly string[] ByColorCN = { "否", "不同板材分开", "同板混排", "同板不混排", "按图层" };
        private static readonly string[] OriginEN = { "Left-bottom", "Right-bottom" };
        private static readonly string[] OriginCN = { "左下", "右下" };
        private static readonly string[] GeneticsEN = { "No", "Yes (slower)", "Yes, using search timer", "Yes, use timer+count" };
        private static readonly string[] GeneticsCN = { "否", "是（较慢）", "是（按搜索时间）", "是（时间+次数）" };
        private static readonly string[] OrientationEN = { "Left -> Right", "Right -> Left", "Bottom -> Top", "Top -> Bottom", "Put selection on page" };
        private static readonly string[] OrientationCN = { "从左到右", "从右到左", "从下到上", "从上到下", "放入当前页面" };
        private static readonly string[] UnitsEN = { "mm", "M", "inch", "cm" };
        private static readonly string[] UnitsCN = { "毫米", "米", "英寸", "厘米" };
        private static readonly string[] HorizontalOriginEN = { "No", "90 deg", "180 deg" };
        private static readonly string[] HorizontalOriginCN = { "否", "90°", "180°" };
        private static readonly string[] ContainerEN = { "No", "Last", "First", "Biggest" };
        private static readonly string[] ContainerCN = { "否", "最后一个", "第一个", "最大" };
        private static readonly string[] RotationCenterEN = { "Center of object", "Center of mass" };
        private static readonly string[] RotationCenterCN = { "对象中心", "形心" };
        private static readonly string[] BarcodeEN = { "no", "BarCodeEAN128B" };
        private static readonly string[] BarcodeCN = { "无", "EAN128B 条码" };
        private static readonly string[] RowShiftEN = { "Auto", "Yes", "No" };
        private static readonly string[] RowShiftCN = { "自动", "是", "否" };
        /// <summary>
        /// These tables have no EN counterpart. The combos they fill are not saved in presets, and
        /// their selected index goes straight into the run options in BuildOptions.
        /// </summary>
        private static readonly string[] CNSOriginCN = { "左上", "左下", "右上", "右下", "最小面积", "先 X 后 Y", "先 Y 后 X", "智能最小 X", "智能最小 Y" };
        private static readonly string[] CNSObjectiveCN = { "最小面积", "先 X 后 Y", "先 Y 后 X" };
        private static readonly string[] BestResultCN = { "慢速停止", "不停止", "快速停止" };
        private static readonly string[] NestDirectionCN = { "纵向优先", "横向优先" };
        private static readonly string[] RepeatPrefCN = { "自动", "偏好同尺寸", "不偏好同尺寸" };

        /// <summary>
        /// The order matters. The combos are filled before presets load because SelectEN picks an
        /// index among existing items, and _loading stays true until all values are in place.
        /// </summary>
        public NestingPanel(object app)
            : base(app)
        {
            InitializeComponent();
            // Background priority keeps the progress updates from getting ahead of input and
            // layout work on the UI thread.
            _timer = new DispatcherTimer(DispatcherPriority.Background);
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += Timer_Tick;

            // FillCombo selects index 0, so every combo has a valid selection even when no preset
            // value matches.
            FillCombo(Fitting_CB, FittingCN);
            FillCombo(Rotate_90, RotateCN);
            FillCombo(Approximation_CB, ApproxCN);
            FillCombo(Media_ByColor, ByColorCN);
            FillCombo(Origin_point, OriginCN);
            FillCombo(Genetics_Check, GeneticsCN);
            FillCombo(Orientation_CB, OrientationCN);
            FillCombo(ecUnits, UnitsCN);
            FillCombo(Horizontal_Origin, HorizontalOriginCN);
            FillCombo(Use_Last_As_Container, ContainerCN);
            FillCombo(Rotation_Center, RotationCenterCN);
            FillCombo(Media_BarcodeMethod, BarcodeCN);
            FillCombo(MultiplyRowShift, RowShiftCN);
            FillCombo(cbbOrigin, CNSOriginCN);
            FillCombo(cbbObjective, CNSObjectiveCN);
            FillCombo(cbbBestResult, BestResultCN);
            FillCombo(cbbNestingDirection, NestDirectionCN);
            FillCombo(cbbRepeatPreference, RepeatPrefCN);

            // Defaults for the engine combos that presets do not store. They are applied on every
            // construction.
            if (cbbOrigin != null) cbbOrigin.SelectedIndex = 1;
            if (cbbObjective != null) cbbObjective.SelectedIndex = 2;
            if (cbbBestResult != null) cbbBestResult.SelectedIndex = 0;

            // The store must load before RefreshPresetCombo reads its names and selected index.
            // LoadPresetValues then fills the controls from that selected profile.
            _presets.Load();
            RefreshPresetCombo();
            LoadPresetValues();

            // 预览上下文菜单
            BuildPreviewMenu();

            // Only from here on do the change handlers react. The following calls bring the chip,
            // buttons and preview in line with the loaded values.
            _loading = false;
            UpdateSheetChip();
            UpdateButtons();
            SyncPreviewLayout();
            // With no result yet, the preview shows an empty sheet built from the current width,
            // height, spacing and margin in millimetres.
            Preview.ShowPlaceholder(CurrentSheetSpec(), 1);
        }

        /// <summary>
        /// Replaces the named brush resources with dark or light variants and passes the mode on to
        /// the preview. Any exception is swallowed, so a failed theme switch leaves the earlier
        /// brushes in place.
        /// </summary>
        protected override void OnApplyTheme()
        {
            try
            {
                var d = Theme.IsDark;
                var r = this.Resources;
                r["PnlPreviewBg"] = new SolidColorBrush(d ? Color.FromRgb(27, 27, 29) : Color.FromRgb(246, 246, 248));
                r["PnlPreviewBorder"] = new SolidColorBrush(d ? Color.FromRgb(58, 58, 60) : Color.FromRgb(218, 218, 223));
                r["PnlChipBg"] = new SolidColorBrush(d ? Color.FromRgb(36, 36, 40) : Color.FromRgb(239, 239, 242));
                r["PnlChipBorder"] = new SolidColorBrush(d ? Color.FromRgb(56, 56, 59) : Color.FromRgb(221, 221, 226));
                r["PnlGroupBg"] = new SolidColorBrush(d ? Color.FromRgb(35, 35, 38) : Color.FromRgb(247, 247, 249));
                r["PnlGroupBorder"] = new SolidColorBrush(d ? Color.FromRgb(60, 60, 64) : Color.FromRgb(220, 220, 224));
                r["PnlTabBg"] = new SolidColorBrush(d ? Color.FromRgb(38, 38, 42) : Color.FromRgb(242, 242, 245));
                r["PnlTabActive"] = new SolidColorBrush(d ? Color.FromRgb(47, 47, 52) : Colors.White);
                r["PnlAccentText"] = new SolidColorBrush(d ? Color.FromRgb(53, 215, 122) : Color.FromRgb(23, 151, 74));
                if (Preview != null) Preview.SetTheme(d);
            }
            catch { }
        }

        protected override void SetStatus(string text)
        {
            // Empty text leaves the status line unchanged. Text that starts with the error prefix
            // also opens the red notice bar; FinishRunBatch relies on this by sending its messages
            // with that prefix.
            if (PreviewStatusText != null && !string.IsNullOrEmpty(text)) PreviewStatusText.Text = text;
            if (!string.IsNullOrEmpty(text) && text.StartsWith("错误"))
                ShowNotice(text, true);
        }

        /// <summary>
        /// Reads the document selection once, the first time the panel loads with no selection.
        /// ReadSelection reports its own failures in the notice bar, so the extra catch only guards
        /// against faults outside it.
        /// </summary>
        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateSheetChip();
            UpdateButtons();
            if (_selection == null)
            {
                try { ReadSelection(true); }
                catch { }
            }
        }

        /// <summary>
        /// Stops progress updates, asks the service to cancel any running solve, and stores the
        /// current settings. Errors are ignored so that unloading always completes.
        /// </summary>
        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _timer.Stop();
                _service.Cancel();
                SavePresetValues();
            }
            catch { }
        }

        /// <summary>
        /// Replaces all items and selects the first one. A missing control is skipped, which is why
        /// every later access also checks for null.
        /// </summary>
        private static void FillCombo(ComboBox box, string[] items)
        {
            if (box == null) return;
            box.Items.Clear();
            foreach (var item in items) box.Items.Add(item);
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets _loading while rebuilding so that the SelectionChanged event from Clear and Add
        /// does not reload values. It restores the previous flag rather than false, so a caller
        /// that is already loading keeps suppression. The index is clamped into range: a stored
        /// index of 5 with three names selects 2.
        /// </summary>
        private void RefreshPresetCombo()
        {
            if (preset_CB == null) return;
            var wasLoading = _loading;
            _loading = true;
            preset_CB.Items.Clear();
            foreach (var name in _presets.Names) preset_CB.Items.Add(name);
            preset_CB.SelectedIndex = Math.Max(0, Math.Min(preset_CB.Items.Count - 1, _presets.SelectedIndex));
            _loading = wasLoading;
        }

        // ---------------------------------------------------------------
        // 取值 / 置值帮助
        // ---------------------------------------------------------------

        private string Txt(TextBox box) => box != null ? (box.Text ?? "").Trim() : "";

        /// <summary>
        /// Returns the fallback when the box is missing or its trimmed text does not parse as a
        /// double with the current culture. For example, "12.5" gives 12.5 and "abc" gives the
        /// fallback.
        /// </summary>
        private static double Num(TextBox box, double fallback)
        {
            if (box == null) return fallback;
            double v;
            return double.TryParse((box.Text ?? "").Trim(), out v) ? v : fallback;
        }

        /// <summary>
        /// Maps "no selection" (-1) to 0, so callers always get the first option's meaning instead
        /// of a negative index.
        /// </summary>
        private static int Idx(ComboBox box) => box != null ? Math.Max(0, box.SelectedIndex) : 0;

        private static string Item(ComboBox box) => box == null ? "" : (box.SelectedItem != null ? box.SelectedItem.ToString() : "");

        /// <summary>
        /// Case-insensitive match on the displayed text. When nothing matches, the current
        /// selection is left unchanged.
        /// </summary>
        private static void Select(ComboBox box, string value)
        {
            if (box == null) return;
            for (var i = 0; i < box.Items.Count; i++)
            {
                if (string.Equals(box.Items[i].ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedIndex = i;
                    return;
                }
            }
        }

        private static void SelectIndex(ComboBox box, int index)
        {
            if (box == null) return;
            // Clamps into the item range. For example, index 7 on a four-item combo selects 3.
            box.SelectedIndex = Math.Max(0, Math.Min(box.Items.Count - 1, index));
        }

        /// <summary>
        /// Turns the displayed selection into the language-independent EN text that is stored in
        /// presets. An index beyond the table falls back to the first entry.
        /// </summary>
        private static string SelectedEN(string[] en, ComboBox box)
        {
            var i = Idx(box);
            return i >= 0 && i < en.Length ? en[i] : en[0];
        }

        /// <summary>
        /// Looks up the stored EN value case-insensitively. An unknown or missing value selects
        /// index 0, the first option.
        /// </summary>
        private static void SelectEN(ComboBox box, string[] en, string value)
        {
            if (box == null) return;
            var i = Array.FindIndex(en, s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
            box.SelectedIndex = i >= 0 && i < box.Items.Count ? i : 0;
        }

        private static void Check(CheckBox box, bool value) { if (box != null) box.IsChecked = value; }
        private static bool IsChecked(CheckBox box) => box != null && box.IsChecked == true;

        /// <summary>
        /// Fills every preset-backed control from the selected profile. It holds _loading so these
        /// writes neither mark results stale nor trigger unit conversion. Lengths are stored in the
        /// unit that was shown when they were saved.
        /// </summary>
        private void LoadPresetValues()
        {
            _loading = true;
            var p = _presets;
            Media_Width.Text = p.GetDouble("Media_W", 1000).ToString("0.###");
            Media_Height.Text = p.GetDouble("Media_H", 1000).ToString("0.###");
            MarginSpin.Text = p.GetDouble("Margin", 0).ToString("0.###");
            PaddingSpin.Text = p.GetDouble("Padding", 3).ToString("0.###");
            Distance.Text = p.GetDouble("Distance", 5).ToString("0.###");
            Check(Use_Paper_Size, p.GetBool("Use_Paper_Size", false));
            Check(Inside_Check, p.GetBool("Inside_Check", false));
            Check(Rotate_NoToAll, p.GetBool("Rotate_NoToAll", false));
            Check(Media_OutLine, p.GetBool("Media_OutLine", false));
            Check(Media_Legend, p.GetBool("Media_Legend", false));
            Check(Media_MarkWithFilename, p.GetBool("Media_MarkWithFilename", false));
            Check(Group_Each_Block, p.GetBool("Group_Each_Block", false));
            Check(MultiplyFill, p.GetBool("MultiplyFill", false));
            Media_LegendSuffix.Text = p.Get("Media_LegendSuffix", "");
            Genetics_Time.Text = p.GetInt("Genetics_Time", 0).ToString();
            Genetics_NestCount.Text = p.GetInt("Genetics_NestCount", 1).ToString();
            Orientation_distance.Text = p.GetDouble("Orientation_distance", 100).ToString("0.###");
            DistanceTol.Text = p.GetDouble("DistanceTol", 0.15).ToString("0.###");
            DistanceTolToProcess.Text = p.GetDouble("DistanceTolToProcess", 0.99).ToString("0.###");
            MultiplyCount.Text = p.GetInt("MultiplyCount", 1).ToString();

            SelectEN(Fitting_CB, FittingEN, p.Get("Fitting_CB", "Bottom (best)"));
            SelectEN(Rotate_90, RotateEN, p.Get("Rotate_90", "Auto"));
            SelectEN(Approximation_CB, ApproxEN, p.Get("Approximation_CB", "Auto"));
            SelectEN(Media_ByColor, ByColorEN, p.Get("Media_ByColor", "No"));
            SelectEN(Origin_point, OriginEN, p.Get("Origin_point", "Left-bottom"));
            SelectEN(Genetics_Check, GeneticsEN, p.Get("Genetics_Check", "No"));
            SelectEN(Orientation_CB, OrientationEN, p.Get("Orientation_CB", "Left -> Right"));
            SelectEN(ecUnits, UnitsEN, p.Get("ecUnits", "mm"));
            SelectEN(Horizontal_Origin, HorizontalOriginEN, p.Get("Horizontal_Origin", "No"));
            SelectEN(Use_Last_As_Container, ContainerEN, p.Get("Use_Last_As_Container", "No"));
            SelectEN(Rotation_Center, RotationCenterEN, p.Get("Rotation_Center", "Center of object"));
            SelectEN(Media_BarcodeMethod, BarcodeEN, p.Get("Media_BarcodeMethod", "no"));
            SelectEN(MultiplyRowShift, RowShiftEN, p.Get("MultiplyRowShift", "Auto"));

            // The stored numbers already belong to the restored unit, so this only adopts the new
            // factor and relabels. Passing true would rescale them a second time.
            ApplyUnitFactor(false);
            _loading = false;
            UpdateSheetChip();
            UpdateButtons();
        }

        /// <summary>
        /// Writes every preset-backed control into the selected profile and saves. Lengths are kept
        /// in the displayed unit with up to three decimals; counts and seconds are rounded to whole
        /// numbers. Failures are swallowed, since this also runs while unloading.
        /// </summary>
        private void SavePresetValues()
        {
            try
            {
                var p = _presets;
                p.Set("Media_W", Num(Media_Width, 1000).ToString("0.###"));
                p.Set("Media_H", Num(Media_Height, 1000).ToString("0.###"));
                p.Set("Margin", Num(MarginSpin, 0).ToString("0.###"));
                p.Set("Padding", Num(PaddingSpin, 3).ToString("0.###"));
                p.Set("Distance", Num(Distance, 5).ToString("0.###"));
                p.Set("Use_Paper_Size", IsChecked(Use_Paper_Size).ToString());
                p.Set("Inside_Check", IsChecked(Inside_Check).ToString());
                p.Set("Rotate_NoToAll", IsChecked(Rotate_NoToAll).ToString());
                p.Set("Media_OutLine", IsChecked(Media_OutLine).ToString());
                p.Set("Media_Legend", IsChecked(Media_Legend).ToString());
                p.Set("Media_MarkWithFilename", IsChecked(Media_MarkWithFilename).ToString());
                p.Set("Group_Each_Block", IsChecked(Group_Each_Block).ToString());
                p.Set("MultiplyFill", IsChecked(MultiplyFill).ToString());
                p.Set("Media_LegendSuffix", Txt(Media_LegendSuffix));
                p.Set("Genetics_Time", Num(Genetics_Time, 0).ToString("0"));
                // A text such as "2.6" is saved as "3" because of the "0" format. The same
                // rounding happens in BuildOptions.
                p.Set("Genetics_NestCount", Num(Genetics_NestCount, 1).ToString("0"));
                p.Set("Orientation_distance", Num(Orientation_distance, 100).ToString("0.###"));
                p.Set("DistanceTol", Num(DistanceTol, 0.15).ToString("0.###"));
                p.Set("DistanceTolToProcess", Num(DistanceTolToProcess, 0.99).ToString("0.###"));
                p.Set("MultiplyCount", Num(MultiplyCount, 1).ToString("0"));
                p.Set("Fitting_CB", SelectedEN(FittingEN, Fitting_CB));
                p.Set("Rotate_90", SelectedEN(RotateEN, Rotate_90));
                p.Set("Approximation_CB", SelectedEN(ApproxEN, Approximation_CB));
                p.Set("Media_ByColor", SelectedEN(ByColorEN, Media_ByColor));
                p.Set("Origin_point", SelectedEN(OriginEN, Origin_point));
                p.Set("Genetics_Check", SelectedEN(GeneticsEN, Genetics_Check));
                p.Set("Orientation_CB", SelectedEN(OrientationEN, Orientation_CB));
                p.Set("ecUnits", SelectedEN(UnitsEN, ecUnits));
                p.Set("Horizontal_Origin", SelectedEN(HorizontalOriginEN, Horizontal_Origin));
                p.Set("Use_Last_As_Container", SelectedEN(ContainerEN, Use_Last_As_Container));
                p.Set("Rotation_Center", SelectedEN(RotationCenterEN, Rotation_Center));
                p.Set("Media_BarcodeMethod", SelectedEN(BarcodeEN, Media_BarcodeMethod));
                p.Set("MultiplyRowShift", SelectedEN(RowShiftEN, MultiplyRowShift));
                p.Save();
            }
            catch { }
        }

        /// <summary>
        /// Ignored while the combo is being rebuilt. A real change stores the chosen index, reloads
        /// all values from that profile, and marks an existing result as out of date.
        /// </summary>
        private void preset_CB_Change(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            _presets.SelectedIndex = Math.Max(0, preset_CB.SelectedIndex);
            _presets.Save();
            LoadPresetValues();
            _resultStale = _result != null;
            UpdateButtons();
        }

        /// <summary>
        /// Builds the settings menu anew on every click and opens it under the button.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();

            var presetMenu = new MenuItem { Header = "预设" };
            var addPreset = new MenuItem { Header = "新增预设" };
            addPreset.Click += (s, args) =>
            {
                // The suggested name counts the existing profiles. With two profiles it offers "预设
                // #3". An empty or cancelled answer adds nothing.
                var name = Prompt.Ask("预设名称", "预设 #" + (_presets.Names.Count + 1), Theme);
                if (string.IsNullOrEmpty(name)) return;
                // The current values are saved into the old profile first, so switching to the new
                // one does not lose edits.
                SavePresetValues();
                _presets.AddProfile(name);
                _presets.Save();
                RefreshPresetCombo();
                LoadPresetValues();
            };
            var removePreset = new MenuItem { Header = "删除预设" };
            removePreset.Click += (s, args) =>
            {
                // Only a successful removal saves and refreshes. After that the combo and controls
                // show whichever profile the store now has selected.
                if (_presets.RemoveProfile(_presets.SelectedIndex))
                {
                    _presets.Save();
                    RefreshPresetCombo();
                    LoadPresetValues();
                }
            };
            var renamePreset = new MenuItem { Header = "重命名预设" };
            renamePreset.Click += (s, args) =>
            {
                // Offers the current profile name as the default. An empty answer leaves the name
                // unchanged.
                var name = Prompt.Ask("预设名称", _presets.Names[_presets.SelectedIndex], Theme);
                if (string.IsNullOrEmpty(name)) return;
                if (_presets.RenameProfile(_presets.SelectedIndex, name))
                {
                    _presets.Save();
                    RefreshPresetCombo();
                }
            };
            presetMenu.Items.Add(addPreset);
            presetMenu.Items.Add(removePreset);
            presetMenu.Items.Add(renamePreset);

            var extraMenu = new MenuItem { Header = "附加设置" };
            var colorPick = new MenuItem { Header = "取色来源" };
            foreach (var item in new[] { "自动", "填充", "轮廓" })
                colorPick.Items.Add(new MenuItem { Header = item, IsCheckable = true });
            extraMenu.Items.Add(colorPick);
            extraMenu.Items.Add(new MenuItem { Header = "显示提示", IsCheckable = true });
            extraMenu.Items.Add(new MenuItem { Header = "显示旋转中心", IsCheckable = true });

            menu.Items.Add(presetMenu);
            menu.Items.Add(extraMenu);
            menu.PlacementTarget = Button1;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds the preview's context menu once. Its entries change the panel's own combo boxes
        /// and checkboxes, so they act on the whole run rather than on the object under the cursor.
        /// </summary>
        private void BuildPreviewMenu()
        {
            if (Preview == null) return;
            var cm = new ContextMenu();

            var handleObject = new MenuItem { Header = "处理该对象", IsCheckable = true, IsChecked = true };
            cm.Items.Add(handleObject);

            var outlinePrecision = new MenuItem { Header = "轮廓精度" };
            for (var i = 0; i < ApproxCN.Length; i++)
            {
                var idx = i;
                // Entry 0 is labelled as the default, while entries 1 to 3 reuse the approximation
                // labels. A click selects that same index in Approximation_CB.
                var item = new MenuItem { Header = i == 0 ? "默认" : ApproxCN[i] };
                item.Click += (s, a) => SelectIndex(Approximation_CB, idx);
                outlinePrecision.Items.Add(item);
            }
            cm.Items.Add(outlinePrecision);

            var fixedAngle = new MenuItem { Header = "固定角度" };
            var defAngle = new MenuItem { Header = "默认" };
            defAngle.Click += (s, a) => SelectIndex(Rotate_90, 0);
            fixedAngle.Items.Add(defAngle);
            var angles = new[] { "不旋转", "90°", "180°", "360°" };
            for (var i = 0; i < angles.Length; i++)
            {
                // Maps each label to its Rotate_90 index: "不旋转" selects 3, 90° selects 1, 180°
                // selects 2, and 360° selects 0, the Auto entry.
                var idx = new[] { 3, 1, 2, 0 }[i];
                var item = new MenuItem { Header = angles[i] };
                item.Click += (s, a) => SelectIndex(Rotate_90, idx);
                fixedAngle.Items.Add(item);
            }
            var allLocked = new MenuItem { Header = "全部不固定" };
            // Checks Rotate_NoToAll and resets rotation to Auto. BuildOptions turns both of these
            // into 24 rotations.
            allLocked.Click += (s, a) => { Rotate_NoToAll.IsChecked = true; SelectIndex(Rotate_90, 0); };
            fixedAngle.Items.Add(allLocked);
            cm.Items.Add(fixedAngle);

            var asContainer = new MenuItem { Header = "用作容器" };
            // Sets the container choice to "Last" through its EN value. It then marks any current
            // result stale directly.
            asContainer.Click += (s, a) =>
            {
                SelectEN(Use_Last_As_Container, ContainerEN, "Last");
                Param_Touched();
            };
            cm.Items.Add(asContainer);

            var thisColor = new MenuItem { Header = "此颜色" };
            var colorPrecision = new MenuItem { Header = "轮廓精度" };
            // Same precision and angle entries as above, repeated under the colour submenu. They
            // change the same panel-wide controls.
            for (var i = 0; i < ApproxCN.Length; i++)
            {
                var idx = i;
                var item = new MenuItem { Header = i == 0 ? "默认" : ApproxCN[i] };
                item.Click += (s, a) => SelectIndex(Approximation_CB, idx);
                colorPrecision.Items.Add(item);
            }
            var colorAngle = new MenuItem { Header = "固定角度" };
            for (var i = 0; i < angles.Length; i++)
            {
                var idx = new[] { 3, 1, 2, 0 }[i];
                var item = new MenuItem { Header = angles[i] };
                item.Click += (s, a) => SelectIndex(Rotate_90, idx);
                colorAngle.Items.Add(item);
            }
            thisColor.Items.Add(colorPrecision);
            thisColor.Items.Add(colorAngle);
            var colorLast = new MenuItem { Header = "该颜色最后排版" };
            colorLast.Click += (s, a) => ShowNotice("已记录：该颜色最后排版", false);
            thisColor.Items.Add(colorLast);
            cm.Items.Add(thisColor);

            Preview.ContextMenu = cm;
        }

        // ---------------------------------------------------------------
        // 单位
        // ---------------------------------------------------------------

        private void ecUnits_Change(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while loading so that restoring a preset does not convert values. A user
            // change rescales the length boxes into the new unit.
            if (_loading) return;
            ApplyUnitFactor(true);
            UpdateSheetChip();
            UpdateButtons();
        }

        /// <summary>
        /// With convert set, length boxes are multiplied by old factor ÷ new factor. For example,
        /// millimetres to centimetres gives k = 1/10 = 0.1, so 1000 becomes 100. Counts, seconds
        /// and MultiplyCount are not scaled. The factor and unit labels are updated in both cases.
        /// </summary>
        private void ApplyUnitFactor(bool convert)
        {
            var factor = UnitFactor(Idx(ecUnits));
            // Skips rescaling when the unit did not change, and guards the division against an
            // unset factor.
            if (convert && Math.Abs(factor - _unitFactor) > 1e-9 && _unitFactor > 0)
            {
                var k = _unitFactor / factor;
                // Stops each rewritten box from raising Param_Changed and marking the result
                // stale.
                _loading = true;
                ScaleBox(Media_Width, k);
                ScaleBox(Media_Height, k);
                ScaleBox(MarginSpin, k);
                ScaleBox(PaddingSpin, k);
                ScaleBox(Distance, k);
                ScaleBox(Orientation_distance, k);
                ScaleBox(DistanceTol, k);
                ScaleBox(DistanceTolToProcess, k);
                _loading = false;
            }
            _unitFactor = factor;
            var label = UnitShort(Idx(ecUnits));
            foreach (var u in new[] { UnitLabel1, UnitLabel2, UnitLabel3, UnitLabel4 })
                if (u != null) u.Text = label;
            if (UnitLabel5 != null) UnitLabel5.Text = label;
        }

        /// <summary>
        /// Millimetres per unit. The index follows the order of UnitsEN and UnitsCN, and anything
        /// unknown is treated as millimetres.
        /// </summary>
        private static double UnitFactor(int index)
        {
            switch (index)
            {
                case 1: return 1000.0;     // 米
                case 2: return 25.4;       // 英寸
                case 3: return 10.0;       // 厘米
                default: return 1.0;       // 毫米
            }
        }

        private static string UnitShort(int index)
        {
            switch (index)
            {
                case 1: return "米";
                case 2: return "英寸";
                case 3: return "厘米";
                default: return "毫米";
            }
        }

        /// <summary>
        /// Rewrites the box with at most three decimals. Text that does not parse is left as it is.
        /// </summary>
        private static void ScaleBox(TextBox box, double k)
        {
            if (box == null) return;
            double v;
            if (!double.TryParse((box.Text ?? "").Trim(), out v)) return;
            box.Text = (v * k).ToString("0.###");
        }

        // ---------------------------------------------------------------
        // 读取选择 / 排版（后台线程）
        // ---------------------------------------------------------------

        private bool ReadSelection(bool showOriginal)
        {
            if (_solving) return false;
            var cursor = Cursor;
            try
            {
                Cursor = Cursors.Wait;
                _selection = _service.ReadSelection(App, null);
                ResetResults();
                _resultStale = false;
                // The original shapes are shown only when asked. StartSolve reads with false
                // because it will show results straight away.
                if (_selection.Parts.Count > 0 && showOriginal)
                    Preview.ShowOriginal(_selection.Parts);
                UpdateSheetChip();
                UpdateButtons();
                UtilText.Text = "—";
                SheetUtilText.Text = "";
                SheetUtilText.ToolTip = null;
                RunStateText.Text = "已读取";
                SetStatus("已读取 " + _selection.Parts.Count + " 件");
                // Shows at most the first two read warnings, joined into one notice.
                if (_selection.Warnings.Count > 0)
                    ShowNotice(string.Join("；", System.Linq.Enumerable.Take(_selection.Warnings, 2)), false);
                else HideNotice();
                return true;
            }
            catch (Exception ex)
            {
                // After a failed read there is no selection. Show-original is disabled and the
                // next solve tries to read again.
                _selection = null;
                ResetResults();
                _resultStale = false;
                UpdateButtons();
                ShowNotice(Friendly(ex, "读取失败"), true);
                return false;
            }
            finally
            {
                Cursor = cursor;
            }
        }

        /// <summary>
        /// Starts a batch. It checks the licence, validates and builds options, reads the selection
        /// if none is held, and saves settings. It then resets the batch state, starts the progress
        /// timer and runs the solves on a thread-pool task. Results come back only through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void StartSolve(bool applyAfter)
        {
            if (_solving) return;
            if (!LicenseManager.EnsureLicensed()) return;
            string error;
            var options = BuildOptions(out error);
            if (options == null)
            {
                ShowNotice(error, true);
                return;
            }
            if (_selection == null || _selection.Parts.Count == 0)
            {
                // Reads the selection without showing the originals. If the read fails, its own
                // notice explains why and the solve is abandoned.
                if (!ReadSelection(false)) return;
            }
            if (_selection == null || _selection.Parts.Count == 0)
            {
                ShowNotice("请先在文档里选中要排版的图形", true);
                return;
            }
            SavePresetValues();
            HideNotice();
            _appliedIndex = -1;
            _solving = true;
            _applyAfterSolve = applyAfter;
            _stopRequested = false;
            _resultStale = false;
            _result = null;
            _resultIndex = -1;
            _results.Clear();
            // Colour and layer modes (indexes 1 and 4) produce one merged result, so the batch
            // counts one run whatever Genetics_NestCount says.
            _requestedRuns = (Idx(Media_ByColor) == 1 || Idx(Media_ByColor) == 4) ? 1 : Math.Max(1, options.RunCount);
            _completedRuns = 0;
            _watch = Stopwatch.StartNew();
            ProgressBar1.Value = 0;
            RunStateText.Text = "正在生成 0 / " + _requestedRuns;
            UtilText.Text = "—";
            SheetUtilText.Text = "";
            PreviewStatusText.Text = "正在排版…";
            UpdateResultSwitchUi();
            UpdateButtons();
            _timer.Start();

            // The task works on this local reference, which may be replaced by the multiplied copy
            // below. The field itself keeps the unmultiplied parts.
            var selection = _selection;
            // 阵列：把对象按数量复制后一并排版
            var mult = (int)Math.Round(Num(MultiplyCount, 1));
            // Fill estimate: the usable sheet area, with options.Margin already including padding,
            // is divided by the summed bounding-box areas of the parts. For example, a 1000×1000
            // sheet with margin 5 gives 990×990 = 980100. Parts totalling 50000 mm² then give
            // floor(19.6) = 19 copies, kept between 1 and 100.
            if (IsChecked(MultiplyFill) && mult <= 1)
            {
                // 填充：按板材面积与图形面积估算可放份数
                var sheetArea = (options.SheetWidth - 2 * options.Margin) * (options.SheetHeight - 2 * options.Margin);
                double used = 0;
                // Each part contributes at least 1e-6, so the total is never zero when parts
                // exist.
                foreach (var p in selection.Parts) used += Math.Max(1e-6, p.Width * p.Height);
                if (used > 0) mult = (int)Math.Min(100.0, Math.Max(1.0, Math.Floor(sheetArea / used)));
            }
            // An explicit count is capped at 100 copies as well.
            if (mult > 1) selection = ExpandMultiply(selection, Math.Min(100, mult));

            var opt = options;
            var colorMode = Idx(Media_ByColor);

            // Every UI update is posted to the dispatcher. FinishRunBatch is queued after the
            // result posts at the same priority, so it always sees the last result already added.
            _solveTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (colorMode == 1 || colorMode == 4)
                    {
                        // 按颜色 / 图层：分别排版后合并为一个结果
                        var merged = SolveByGroups(selection, opt, colorMode);
                        if (merged != null)
                        {
                            Dispatcher.BeginInvoke((Action)(() => AddRunResult(merged, 1)));
                            _requestedRuns = 1;
                        }
                        Dispatcher.BeginInvoke((Action)(() => FinishRunBatch(null)));
                        return;
                    }
                    // Each run uses a copy of the options whose seed is offset by the run number,
                    // so repeated runs search differently. The loop ends early when a stop is
                    // requested, the service returns null, or a run reports it was cancelled.
                    for (int run = 0; run < _requestedRuns; run++)
                    {
                        if (_stopRequested) break;
                        var runOptions = CloneRunOptions(opt, run);
                        var res = _service.Solve(selection, runOptions, null, null);
                        if (res == null) break;
                        // A copy per iteration, so each posted callback reports its own run number
                        // rather than the loop's final value.
                        var completed = run + 1;
                        Dispatcher.BeginInvoke((Action)(() => AddRunResult(res, completed)));
                        if (_stopRequested || res.Canceled) break;
                    }
                    Dispatcher.BeginInvoke((Action)(() => FinishRunBatch(null)));
                }
                catch (Exception ex)
                {
                    // Failures are also routed to FinishRunBatch on the UI thread, which clears
                    // _solving and the timer instead of leaving the panel busy.
                    Dispatcher.BeginInvoke((Action)(() => FinishRunBatch(ex)));
                }
            });
        }

        /// <summary>
        /// Builds a selection that lists the same part objects count times, keeping page size, leaf
        /// count and warnings. For example, three parts with count 4 give twelve entries.
        /// </summary>
        private static NestSelectionData ExpandMultiply(NestSelectionData src, int count)
        {
            if (src == null || count <= 1) return src;
            var res = new NestSelectionData();
            res.PageWidth = src.PageWidth; res.PageHeight = src.PageHeight;
            res.LeafCount = src.LeafCount;
            res.Warnings.AddRange(src.Warnings);
            for (var k = 0; k < count; k++)
                for (var i = 0; i < src.Parts.Count; i++)
                    res.Parts.Add(src.Parts[i]);
            return res;
        }

        /// <summary>
        /// Solves each colour or layer group on its own, with one run, and merges the placements
        /// into a single result. Part indexes are mapped back to positions in the full selection,
        /// and sheet ids are offset so that each group follows the sheets already used. For
        /// example, if the first group took two sheets, the next group's sheet ids are increased by
        /// 2.
        /// </summary>
        private NestResult SolveByGroups(NestSelectionData selection, NestRunOptions options, int mode)
        {
            var groups = BuildPartGroups(selection, mode);
            // A single group needs no merging, so the whole selection is solved directly with the
            // batch options.
            if (groups.Count <= 1) return _service.Solve(selection, options, null, null); // 只有一种颜色/层直接排
            var merged = new NestResult();
            merged.Parts = selection.Parts;
            // The merged result describes the sheet from the batch options, since every group was
            // solved on that same sheet.
            merged.Sheet = new NestSheetSpec { Width = options.SheetWidth, Height = options.SheetHeight, Margin = options.Margin, Spacing = options.Spacing };
            var sheetOffset = 0;
            var map = new Dictionary<NestPart, int>();
            // Matches parts by object reference. Placements from a group result can then be traced
            // back to their index in the full list.
            for (var i = 0; i < selection.Parts.Count; i++) map[selection.Parts[i]] = i;
            var total = groups.Count;
            var shown = 0;
            foreach (var kv in groups)
            {
                if (_stopRequested) break;
                var sel = new NestSelectionData();
                sel.Parts = kv.Value;
                sel.PageWidth = selection.PageWidth;
                sel.PageHeight = selection.PageHeight;
                sel.LeafCount = selection.LeafCount;
                for (var i = 0; i < selection.Warnings.Count; i++) sel.Warnings.Add(selection.Warnings[i]);
                var o = CloneRunOptions(options, 0);
                o.RunCount = 1;
                var part = _service.Solve(sel, o, null, null);
                shown++;
                // A group that yields no result still counts towards the progress text, but it
                // adds no sheets, so the offset is unchanged.
                if (part == null) continue;
                for (var i = 0; i < part.Placements.Count; i++)
                {
                    var pl = part.Placements[i];
                    int oldIndex;
                    // Placements whose index falls outside the group's parts, or whose part is not
                    // in the full selection, are dropped from the merge.
                    if (pl.PartIndex >= 0 && pl.PartIndex < part.Parts.Count
                        && map.TryGetValue(part.Parts[pl.PartIndex], out oldIndex))
                    {
                        pl.PartIndex = oldIndex;
                        pl.SheetId += sheetOffset;
                        merged.Placements.Add(pl);
                    }
                }
                merged.SheetCount += part.SheetCount;
                merged.TotalInstances += part.TotalInstances;
                merged.PlacedInstances += part.PlacedInstances;
                merged.ElapsedMs += part.ElapsedMs;
                merged.Fitness += part.Fitness;
                for (var i = 0; i < part.Warnings.Count; i++) merged.Warnings.Add(part.Warnings[i]);
                merged.RequestedSheets += part.RequestedSheets;
                // The next group's sheet ids start after every sheet used so far.
                sheetOffset += part.SheetCount;
                // A snapshot of the counter, so the posted status text shows this group's position
                // even if the loop has moved on before it runs.
                var shownSnapshot = shown;
                Dispatcher.BeginInvoke((Action)(() =>
                    PreviewStatusText.Text = "按" + (mode == 4 ? "图层" : "颜色") + "分组排版 " + shownSnapshot + " / " + total + " · " + kv.Key));
                if (_stopRequested) break;
            }
            // Returns null when no group placed anything. StartSolve then adds no result and the
            // batch ends with "no result".
            return merged.Placements.Count > 0 ? merged : null;
        }

        /// <summary>
        /// Groups parts by layer name in mode 4, otherwise by colour key. Keys are compared without
        /// regard to case. Groups stay in the order their first part appears, and parts with no key
        /// share one group named "未指定".
        /// </summary>
        private List<KeyValuePair<string, List<NestPart>>> BuildPartGroups(NestSelectionData selection, int mode)
        {
            var list = new List<KeyValuePair<string, List<NestPart>>>();
            var byKey = new Dictionary<string, List<NestPart>>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < selection.Parts.Count; i++)
            {
                var p = selection.Parts[i];
                var key = mode == 4 ? LayerKey(p) : ColorKey(p);
                if (string.IsNullOrEmpty(key)) key = "未指定";
                List<NestPart> items;
                if (!byKey.TryGetValue(key, out items))
                {
                    items = new List<NestPart>();
                    byKey[key] = items;
                    list.Add(new KeyValuePair<string, List<NestPart>>(key, items));
                }
                items.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Builds a colour key through late binding on the document shape. The fill is tried first,
        /// then the outline, each only when its Type equals 1. The hex value is used, or the colour
        /// name when there is no hex. Prefixes keep the same colour used as a fill and as an
        /// outline in separate groups. Any failure yields an empty key.
        /// </summary>
        private static string ColorKey(NestPart part)
        {
            try
            {
                dynamic shape = part.SourceShape;
                if (shape == null) return "";
                string key = "";
                try
                {
                    dynamic f = shape.Fill;
                    if (f != null && (int)f.Type == 1)
                    {
                        dynamic color = f.UniformColor;
                        try
                        {
                            key = (string)color.HexValue;
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(key)) key = ColorName(color);
                        // The text is upper-cased, so hex values that differ only in letter case
                        // join one group.
                        if (!string.IsNullOrEmpty(key)) return "F:" + key.ToUpperInvariant();
                    }
                }
                catch { }
                try
                {
                    dynamic o = shape.Outline;
                    if (o != null && (int)o.Type == 1)
                    {
                        dynamic c = o.Color;
                        try { key = (string)c.HexValue; } catch { }
                        if (string.IsNullOrEmpty(key)) key = ColorName(c);
                        if (!string.IsNullOrEmpty(key)) return "O:" + key.ToUpperInvariant();
                    }
                }
                catch { }
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Fallback when no hex value could be read. It returns an empty string if the colour
        /// object has no readable Name.
        /// </summary>
        private static string ColorName(object color)
        {
            try { return (string)((dynamic)color).Name; } catch { return ""; }
        }

        /// <summary>
        /// The name of the layer the shape is on. A missing shape or layer ends in the catch and
        /// returns an empty key.
        /// </summary>
        private static string LayerKey(NestPart part)
        {
            try
            {
                dynamic shape = part.SourceShape;
                dynamic layer = shape.Layer;
                return (string)layer.Name;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Copies the options field by field, so a new option must be added here or later runs will
        /// use its default. The seed is the source seed, treated as 0 when negative, plus the run
        /// index. For example, seed 10 on run 2 becomes 12, and seed -1 on run 2 becomes 2.
        /// </summary>
        private static NestRunOptions CloneRunOptions(NestRunOptions source, int index)
        {
            return new NestRunOptions
            {
                SheetWidth = source.SheetWidth,
                SheetHeight = source.SheetHeight,
                Margin = source.Margin,
                Spacing = source.Spacing,
                Rotations = source.Rotations,
                AngleStep = source.AngleStep,
                SearchMode = source.SearchMode,
                TimeSeconds = source.TimeSeconds,
                Generations = source.Generations,
                UseHoles = source.UseHoles,
                HighPerformance = source.HighPerformance,
                Seed = (source.Seed >= 0 ? source.Seed : 0) + index,
                XFirst = source.XFirst,
                PoleMax = source.PoleMax,
                FinalCompactLevel = source.FinalCompactLevel,
                NStarts = source.NStarts,
                FillGaps = source.FillGaps,
                SequentialSheets = source.SequentialSheets,
                OneSheetMaxFill = source.OneSheetMaxFill,
                RunCount = source.RunCount,
                OriginMode = source.OriginMode,
                ObjectiveMode = source.ObjectiveMode,
                NestingDirection = source.NestingDirection,
                RepeatPreference = source.RepeatPreference,
                LocalEngine = source.LocalEngine,
                BestResultMode = source.BestResultMode,
                MaximumIterations = source.MaximumIterations,
                LocalMaximumIterations = source.LocalMaximumIterations,
                RunDurationSeconds = source.RunDurationSeconds,
                HighConsumption = source.HighConsumption,
                FloatingMode = source.FloatingMode,
                SheetGrainDirection = source.SheetGrainDirection,
                ShearNestingGap = source.ShearNestingGap,
                ShearNestingMode = source.ShearNestingMode,
                ShearNestingSheetEdgeRepulse = source.ShearNestingSheetEdgeRepulse,
                ReorganizeLongestPartNearOrigin = source.ReorganizeLongestPartNearOrigin,
                ReorganizeBiggestPartNearOrigin = source.ReorganizeBiggestPartNearOrigin,
                NoMixPreference = source.NoMixPreference,
                NoSheetMixPreference = source.NoSheetMixPreference,
                FillLastNestingStrategy = source.FillLastNestingStrategy,
                StrictPrioritiesOnParts = source.StrictPrioritiesOnParts,
                PriorityInterpenetration = source.PriorityInterpenetration,
                PriorityInterpenetrationStrength = source.PriorityInterpenetrationStrength,
                MoveObjects = source.MoveObjects,
                OutputLog = source.OutputLog,
                AddLegend = source.AddLegend,
                LegendSuffix = source.LegendSuffix
            };
        }

        /// <summary>
        /// Runs on the UI thread for each finished solve. Null or cancelled results are ignored.
        /// Otherwise the newest result becomes the shown one. The best result is chosen only in
        /// FinishRunBatch.
        /// </summary>
        private void AddRunResult(NestResult result, int completed)
        {
            if (result == null || result.Canceled) return;
            _completedRuns = completed;
            _results.Add(result);
            _result = result;
            _resultIndex = _results.Count - 1;
            _resultStale = false;
            Preview.ShowResult(result, true);
            RunStateText.Text = "已生成 " + completed + " / " + _requestedRuns;
            UtilText.Text = result.Utilization.ToString("0.0") + "%";
            SheetUtilText.Text = result.SheetUtilizationText;
            SheetUtilText.ToolTip = result.SheetUtilizationText;
            var sec = result.ElapsedMs / 1000.0;
            PreviewStatusText.Text = "已排 " + result.PlacedInstances + " / " + result.TotalInstances + " · " + result.SheetCount + " 张板 · " + sec.ToString("0.0") + "s";
            if (result.Warnings.Count > 0)
                ShowNotice(string.Join("；", System.Linq.Enumerable.Take(result.Warnings, 2)), false);
            else HideNotice();
            // Progress after a run, such as 2 of 4 runs giving 50, is clamped to 0–100.
            ProgressBar1.Value = Math.Max(0.0, Math.Min(100.0, completed * 100.0 / _requestedRuns));
            UpdateResultSwitchUi();
            UpdateButtons();
        }

        /// <summary>
        /// Ends a batch on the UI thread. It clears the busy state, reports an error or an empty
        /// batch, and switches to the best result if it is not already shown. It applies that
        /// result when the batch was started from Apply or OK and was not stopped.
        /// </summary>
        private void FinishRunBatch(Exception error)
        {
            _solving = false;
            _timer.Stop();
            ProgressBar1.Value = 0;
            UpdateButtons();

            if (error != null)
            {
                RunStateText.Text = "排版失败";
                // The error prefix makes SetStatus also raise the notice; the explicit ShowNotice
                // that follows sets the same text.
                SetStatus("错误：" + Friendly(error, "排版失败"));
                ShowNotice(Friendly(error, "排版失败"), true);
                return;
            }
            if (_results.Count == 0)
            {
                RunStateText.Text = "未产生结果";
                UpdateButtons();
                return;
            }
            var best = FindBestResultIndex();
            // Only re-renders when the best result differs from the one already shown, usually the
            // last one to arrive.
            if (best >= 0 && best != _resultIndex)
            {
                _resultIndex = best;
                _result = _results[best];
                SyncPreviewLayout();
                Preview.ShowResult(_result, true);
                UpdateResultSummary();
            }
            RunStateText.Text = _stopRequested ? "已停止 · 保留 " + _results.Count + " 个结果" : "已完成 " + _results.Count + " 个结果";
            UpdateResultSwitchUi();
            UpdateButtons();

            if (_applyAfterSolve && !_stopRequested)
            {
                _applyAfterSolve = false;
                ApplyCurrent();
            }
        }

        private void UpdateResultSummary()
        {
            if (_result == null) return;
            UtilText.Text = _result.Utilization.ToString("0.0") + "%";
            SheetUtilText.Text = _result.SheetUtilizationText;
            SheetUtilText.ToolTip = _result.SheetUtilizationText;
            var sec = _result.ElapsedMs / 1000.0;
            PreviewStatusText.Text = "已排 " + _result.PlacedInstances + " / " + _result.TotalInstances + " · " + _result.SheetCount + " 张板 · " + sec.ToString("0.0") + "s";
        }

        /// <summary>
        /// Scans every result. Because only a strictly better candidate replaces the current best,
        /// the earliest of equal results wins.
        /// </summary>
        private int FindBestResultIndex()
        {
            var best = -1;
            for (var i = 0; i < _results.Count; i++)
            {
                if (best < 0 || IsBetterResult(_results[i], _results[best])) best = i;
            }
            return best;
        }

        /// <summary>
        /// Fewer sheets wins first. With equal sheets, more placements wins, then higher
        /// utilization. For example, two sheets with 32 placements beats two sheets with 30.
        /// </summary>
        private static bool IsBetterResult(NestResult candidate, NestResult current)
        {
            if (current == null) return true;
            if (candidate.SheetCount != current.SheetCount) return candidate.SheetCount < current.SheetCount;
            if (candidate.Placements.Count != current.Placements.Count) return candidate.Placements.Count > current.Placements.Count;
            return candidate.Utilization > current.Utilization;
        }

        /// <summary>
        /// Shows the run in progress and a bar of the completed fraction plus 4, capped at 96, so
        /// it moves before any result arrives. For example, 1 of 4 runs done shows 29. A null
        /// stopwatch means no batch was ever started.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_solving || _watch == null) return;
            var currentRun = Math.Min(_requestedRuns, _completedRuns + 1);
            if (!_stopRequested) RunStateText.Text = "正在生成 " + currentRun + " / " + _requestedRuns;
            var fraction = _requestedRuns <= 0 ? 0 : (_completedRuns * 100.0 / _requestedRuns);
            ProgressBar1.Value = Math.Max(0.0, Math.Min(96.0, fraction + 4));
        }

        /// <summary>
        /// Asks the loop to end after the current solve and asks the service to cancel that solve.
        /// Results already received are kept, and FinishRunBatch reports them as stopped.
        /// </summary>
        private void ButtonStop_Click(object sender, RoutedEventArgs e)
        {
            if (!_solving) return;
            _stopRequested = true;
            ButtonStop.IsEnabled = false;
            PreviewStatusText.Text = "正在停止…";
            _service.Cancel();
        }

        /// <summary>
        /// Jumps to the result with the fewest sheets, using the same ranking as the end of a
        /// batch.
        /// </summary>
        private void ButtonNestingResultBest_Click(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0) return;
            var best = FindBestResultIndex();
            if (best >= 0) ShowResultIndex(best);
        }

        private void ButtonNestingResultPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0) return;
            // Wraps around. From the first of three results it goes to the third, and with no
            // current index it goes to the last.
            var next = _resultIndex <= 0 ? _results.Count - 1 : _resultIndex - 1;
            ShowResultIndex(next);
        }

        private void ButtonNestingResultNext_Click(object sender, RoutedEventArgs e)
        {
            if (_results.Count == 0) return;
            // Wraps around to the first result after the last.
            var next = _resultIndex >= _results.Count - 1 ? 0 : _resultIndex + 1;
            ShowResultIndex(next);
        }

        /// <summary>
        /// Makes one stored result the current one and redraws the preview with the current layout
        /// options. Out-of-range indexes are ignored.
        /// </summary>
        private void ShowResultIndex(int index)
        {
            if (index < 0 || index >= _results.Count) return;
            _resultIndex = index;
            _result = _results[index];
            SyncPreviewLayout();
            Preview.ShowResult(_result, true);
            UpdateResultSummary();
            UpdateResultSwitchUi();
            UpdateButtons();
        }

        private void UpdateResultSwitchUi()
        {
            var has = _results.Count > 0;
            // Browsing buttons appear only when there is more than one result and no batch is
            // running. Best, clear and delete appear once any result exists.
            var show = _results.Count > 1 && !_solving ? Visibility.Visible : Visibility.Collapsed;
            if (ButtonNestingResultPrev != null) ButtonNestingResultPrev.Visibility = show;
            if (ButtonNestingResultNext != null) ButtonNestingResultNext.Visibility = show;
            if (ButtonNestingResultBest != null) ButtonNestingResultBest.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (ButtonNestingResultClear != null) ButtonNestingResultClear.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (ButtonNestingResultDelete != null) ButtonNestingResultDelete.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (ButtonStop != null) ButtonStop.Visibility = _solving ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the result list and indexes only. Callers reset the preview, texts and
        /// _resultStale themselves.
        /// </summary>
        private void ResetResults()
        {
            _results.Clear();
            _result = null;
            _resultIndex = -1;
            _completedRuns = 0;
            _appliedIndex = -1;
            UpdateResultSwitchUi();
        }

        private void ButtonNestingResultClear_Click(object sender, RoutedEventArgs e)
        {
            ResetResults();
            _resultStale = false;
            SyncPreviewLayout();
            Preview.ShowPlaceholder(CurrentSheetSpec(), 1);
            RunStateText.Text = "就绪";
            UtilText.Text = "—";
            SheetUtilText.Text = "";
            SheetUtilText.ToolTip = null;
            PreviewStatusText.Text = "已排 0 / 0 · 0 张板 · 0s";
            HideNotice();
            UpdateButtons();
        }

        /// <summary>
        /// Removes the shown result and keeps _appliedIndex pointing at the same applied entry. For
        /// example, if result 3 was applied and result 1 is deleted, it becomes 2. The result now
        /// at the same position, or the new last one, is shown next.
        /// </summary>
        private void ButtonNestingResultDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_resultIndex < 0 || _resultIndex >= _results.Count) return;
            _results.RemoveAt(_resultIndex);
            if (_appliedIndex == _resultIndex) _appliedIndex = -1;
            else if (_appliedIndex > _resultIndex) _appliedIndex--;
            if (_results.Count == 0) { ButtonNestingResultClear_Click(sender, e); return; }
            ShowResultIndex(Math.Min(_resultIndex, _results.Count - 1));
        }

        /// <summary>
        /// Toggles between the current result and the original shapes. Going back to the result
        /// also restores its summary texts.
        /// </summary>
        private void ButtonShowOriginal_Click(object sender, RoutedEventArgs e)
        {
            if (Preview.IsShowingOriginal)
            {
                if (_result != null) { Preview.ShowResult(_result, true); UpdateResultSummary(); }
            }
            else if (_selection != null && _selection.Parts.Count > 0)
            {
                Preview.ShowOriginal(_selection.Parts);
                RunStateText.Text = "原稿";
                UtilText.Text = "—";
                SheetUtilText.Text = "";
            }
            UpdateButtons();
        }

        /// <summary>
        /// Writes the current result to the document. It returns false when there is no result, the
        /// result is stale, the action wrapper fails, or the service adds nothing. It returns true
        /// without writing when this result index was already applied.
        /// </summary>
        private bool ApplyCurrent()
        {
            if (_result == null || _resultStale) return false;
            if (_appliedIndex == _resultIndex) return true;
            // With move objects unchecked, the service is asked to keep the original shapes.
            var keepOriginal = !IsChecked(chkMoveObjects);
            var added = 0;
            var message = "";
            var ok = RunAction("异形排版", () =>
            {
                added = _service.Apply(App, _result, keepOriginal, BuildOutputOptions(), out message);
            });
            if (!ok) return false;
            // A count of zero or less is treated as failure, and the service's message explains
            // why.
            if (added <= 0)
            {
                ShowNotice(message, true);
                SetStatus(message);
                return false;
            }
            _appliedIndex = _resultIndex;
            HideNotice();
            SetStatus(message);
            PreviewStatusText.Text = message;
            return true;
        }

        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            if (_solving) return;
            // A fresh result is applied directly. Otherwise a new batch runs and applies its best
            // result when it finishes.
            if (_result != null && !_resultStale) { ApplyCurrent(); return; }
            StartSolve(true);
        }

        /// <summary>
        /// Like Apply, but after a successful apply it also clears the results and returns the
        /// preview to an empty sheet.
        /// </summary>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            if (_solving) return;
            if (_result == null || _resultStale) { StartSolve(true); return; }
            if (ApplyCurrent())
            {
                ResetResults();
                SyncPreviewLayout();
                Preview.ShowPlaceholder(CurrentSheetSpec(), 1);
                RunStateText.Text = "就绪";
                UtilText.Text = "—";
                SheetUtilText.Text = "";
                UpdateButtons();
            }
        }

        /// <summary>
        /// Always enabled. It stops any running batch, discards every result and resets the preview
        /// and texts.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_solving)
            {
                _stopRequested = true;
                _service.Cancel();
            }
            ResetResults();
            _resultStale = false;
            if (_selection != null && _selection.Parts.Count > 0) Preview.ShowOriginal(_selection.Parts);
            else SyncPreviewLayout();
            Preview.ShowPlaceholder(CurrentSheetSpec(), 1);
            RunStateText.Text = "就绪";
            UtilText.Text = "—";
            SheetUtilText.Text = "";
            HideNotice();
            UpdateButtons();
        }

        /// <summary>
        /// Only reports what will happen. The count and the fill option are read again in
        /// StartSolve, which does the multiplying.
        /// </summary>
        private void ButtonMultiply_Click(object sender, RoutedEventArgs e)
        {
            var count = (int)Math.Round(Num(MultiplyCount, 1));
            if (count <= 1 && !IsChecked(MultiplyFill))
            {
                ShowNotice("数量为 1 且未勾选填充，无需阵列", false);
                return;
            }
            ShowNotice("阵列已生效：下次排版会按 " + (IsChecked(MultiplyFill) ? "填充估算" : count.ToString()) + " 份参与", false);
        }

        /// <summary>
        /// Text edits refresh the size chip and mark any current result stale. They are ignored
        /// while values are being loaded or rescaled.
        /// </summary>
        private void Param_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            UpdateSheetChip();
            Param_Touched();
        }

        private void Param_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            Param_Touched();
        }

        private void Rotate_90_Change(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            Param_Touched();
        }

        /// <summary>
        /// The time box is enabled from mode 2 and the count box from mode 1, never while solving.
        /// </summary>
        private void Genetics_Check_Change(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            var mode = Idx(Genetics_Check);
            if (Genetics_Time != null) Genetics_Time.IsEnabled = mode >= 2 && !_solving;
            if (Genetics_NestCount != null) Genetics_NestCount.IsEnabled = mode >= 1 && !_solving;
            Param_Touched();
        }

        private void Rotation_Center_Change(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            Param_Touched();
        }

        /// <summary>
        /// Pushes the current output options to the preview so that sheet order, spacing and
        /// rotation match what Apply would produce.
        /// </summary>
        private void SyncPreviewLayout()
        {
            if (Preview != null) Preview.Layout = BuildOutputOptions();
        }

        /// <summary>
        /// Marks the result stale only the first time, and only when a result exists. The status
        /// line then asks for a new solve.
        /// </summary>
        private void Param_Touched()
        {
            if (_result != null && !_resultStale)
            {
                _resultStale = true;
                PreviewStatusText.Text = "参数已变更，需重新排版";
            }
            UpdateButtons();
        }

        private void SpeedButton1_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the width and height texts unless the size is locked to the page.
            if (_loading || IsChecked(Use_Paper_Size)) return;
            var w = Media_Width.Text;
            Media_Width.Text = Media_Height.Text;
            Media_Height.Text = w;
            UpdateSheetChip();
            Param_Touched();
        }

        /// <summary>
        /// When checked, reads the active page size in millimetres and writes it in the displayed
        /// unit. For example, 210 mm with centimetres selected becomes 21. A read failure or a
        /// non-positive size unchecks the box under _loading so that this handler does not run
        /// again.
        /// </summary>
        private void UsePage_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (IsChecked(Use_Paper_Size))
            {
                double w, h;
                try
                {
                    var doc = App.ActiveDocument;
                    if (doc == null) throw new InvalidOperationException("没有打开的文档");
                    w = doc.FromUnits(doc.ActivePage.SizeWidth, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                    h = doc.FromUnits(doc.ActivePage.SizeHeight, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                }
                catch (Exception ex)
                {
                    _loading = true;
                    Use_Paper_Size.IsChecked = false;
                    _loading = false;
                    ShowNotice(Friendly(ex, "读取版面大小失败"), true);
                    return;
                }
                if (w <= 0 || h <= 0)
                {
                    _loading = true;
                    Use_Paper_Size.IsChecked = false;
                    _loading = false;
                    ShowNotice("版面尺寸无效", true);
                    return;
                }
                _loading = true;
                Media_Width.Text = (w / _unitFactor).ToString("0.###");
                Media_Height.Text = (h / _unitFactor).ToString("0.###");
                _loading = false;
            }
            UpdateSheetChip();
            UpdateButtons();
        }

        // ---------------------------------------------------------------
        // 排版参数
        // ---------------------------------------------------------------

        private NestRunOptions BuildOptions(out string error)
        {
            error = "";
            // 内部一律用 mm，界面按所选单位换算
            var w = Num(Media_Width, 0) * _unitFactor;
            var h = Num(Media_Height, 0) * _unitFactor;
            var margin = Num(MarginSpin, 0) * _unitFactor;
            var padding = Num(PaddingSpin, 0) * _unitFactor;
            var spacing = Num(Distance, 0) * _unitFactor;
            if (w <= 0) { error = "Sheet width 必须大于 0"; return null; }
            if (h <= 0) { error = "Sheet height 必须大于 0"; return null; }
            if (margin < 0 || padding < 0) { error = "边距不能小于 0"; return null; }
            if (spacing < 0) { error = "Minimum distance 不能小于 0"; return null; }

            var options = new NestRunOptions();
            options.SheetWidth = w;
            options.SheetHeight = h;
            options.Margin = margin + padding;
            options.Spacing = spacing;

            // 允许旋转角度
            var rot = Idx(Rotate_90);
            // Rotation choices map to a number of allowed orientations: 90° gives 4, 180° gives 2,
            // no rotation gives 1, and Auto gives 24 steps of 15° (24 × 15 = 360). Rotate_NoToAll
            // also gives 24.
            if (IsChecked(Rotate_NoToAll)) options.Rotations = 24;
            else if (rot == 1) options.Rotations = 4;
            else if (rot == 2) options.Rotations = 2;
            else if (rot == 3) options.Rotations = 1;
            else options.Rotations = 24;
            options.AngleStep = 15;

            // 轮廓精度 → 内部精度
            switch (Idx(Approximation_CB))
            {
                case 1: options.PoleMax = 32; break;
                case 2: options.PoleMax = 20; break;
                case 3: options.PoleMax = 12; break;
                default: options.PoleMax = 24; break;
            }

            options.UseHoles = IsChecked(Inside_Check);

            switch (Idx(Fitting_CB))
            {
                case 1: options.XFirst = true; break;   // 角落 → 先排 X
                case 2: options.XFirst = false; break;  // 侧边 → 先排 Y
                default: options.XFirst = false; break;  // 底部（最优）
            }

            // 搜索策略
            options.SearchMode = NestSearchMode.ByTime;
            var timeSec = (int)Math.Round(Num(Genetics_Time, 0));
            // Zero or negative seconds become 1, and the value is capped at 3600.
            options.TimeSeconds = timeSec > 0 ? Math.Min(3600, timeSec) : 1;
            options.Generations = 100;
            var runs = (int)Math.Round(Num(Genetics_NestCount, 1));
            // Clamped to 1–16 runs. For example, 0 becomes 1 and 40 becomes 16.
            options.RunCount = Math.Max(1, Math.Min(16, runs));
            switch (Idx(Genetics_Check))
            {
                case 1: options.NStarts = 4; break;
                case 2: options.NStarts = 6; break;
                // In mode 3 the start count follows the run count but stays within 2–8.
                case 3: options.NStarts = Math.Max(2, Math.Min(8, options.RunCount)); break;
                default: options.NStarts = 1; break;
            }
            options.FillGaps = false;
            options.SequentialSheets = true;
            options.OneSheetMaxFill = false;
            options.HighPerformance = false;
            options.FinalCompactLevel = 2;
            options.OriginMode = Idx(cbbOrigin);
            options.ObjectiveMode = Idx(cbbObjective);
            // Objective 1 forces X first, objective 0 keeps the fitting choice, and objective 2
            // turns it off.
            options.XFirst = (options.ObjectiveMode == 1) || (options.ObjectiveMode == 0 && options.XFirst);
            options.NestingDirection = Idx(cbbNestingDirection);
            options.RepeatPreference = Idx(cbbRepeatPreference);
            options.LocalEngine = (int)Math.Round(Num(sbLocalEngine, 0));
            options.BestResultMode = Idx(cbbBestResult);
            options.MaximumIterations = (int)Math.Max(1, Math.Round(Num(sbMaximumIterations, 1000)));
            options.LocalMaximumIterations = (int)Math.Max(1, Math.Round(Num(sbLocalMaximumIterations, 1000)));
            var runDuration = Num(sbRunDuration, 100);
            // A positive run duration, 100 when the box is empty, replaces the genetics time. For
            // example, Genetics_Time 30 with an empty duration box gives 100 seconds. The genetics
            // time only counts when the duration is zero or less.
            if (runDuration > 0) options.TimeSeconds = Math.Min(3600.0, runDuration);
            options.RunDurationSeconds = options.TimeSeconds;
            options.HighConsumption = IsChecked(chkHighConsumption);
            // Overwrites the false set above, so high performance follows the high-consumption
            // checkbox.
            options.HighPerformance = options.HighConsumption;
            options.FloatingMode = IsChecked(chkFloatingMode);
            // Either hole checkbox turns hole use on.
            options.UseHoles = IsChecked(chkWithHole) || IsChecked(Inside_Check);
            options.SheetGrainDirection = IsChecked(chkSheetGrainDirection);
            // Like the sheet lengths, the gap is typed in the displayed unit and converted to
            // millimetres.
            options.ShearNestingGap = Math.Max(0, Num(sbShearNestingGap, 0.0)) * _unitFactor;
            options.ShearNestingMode = IsChecked(chkNoReusableOffcut) ? 1 : 0;
            options.ShearNestingSheetEdgeRepulse = IsChecked(chkShearNestingSheetEdgeRepulse);
            options.ReorganizeLongestPartNearOrigin = IsChecked(chkReorganizeLongestPartNearOrigin);
            options.ReorganizeBiggestPartNearOrigin = IsChecked(chkReorganizeBiggestPartNearOrigin);
            options.NoMixPreference = Math.Max(0, Num(sbNoMixPreference, 0.0));
            options.NoSheetMixPreference = Math.Max(0, Num(sbNoSheetMixPreference, 0.0));
            options.FillLastNestingStrategy = (int)Math.Round(Num(sbFillLastNestingStrategy, 0));
            options.StrictPrioritiesOnParts = IsChecked(chkStrictPrioritiesOnParts);
            options.PriorityInterpenetration = IsChecked(chkPriorityInterpenetration);
            options.PriorityInterpenetrationStrength = Math.Max(0, Num(sbPriorityInterpenetration, 0.0));
            options.MoveObjects = IsChecked(chkMoveObjects);
            options.OutputLog = IsChecked(chkOutputLog);
            options.AddLegend = IsChecked(chkAddLegend);
            options.LegendSuffix = Txt(leLegendSuffix);
            return options;
        }

        /// <summary>
        /// Swaps the width and height texts and refreshes the chip and the preview layout.
        /// </summary>
        private void btnSwitchWH_Click(object sender, RoutedEventArgs e)
        {
            var w = Media_Width.Text;
            Media_Width.Text = Media_Height.Text;
            Media_Height.Text = w;
            UpdateSheetChip();
            SyncPreviewLayout();
        }

        /// <summary>
        /// Sheet description for the empty preview. Unparsable or negative values fall back to
        /// defaults instead of failing as BuildOptions does, so a placeholder can always be drawn.
        /// </summary>
        private NestSheetSpec CurrentSheetSpec()
        {
            var w = Num(Media_Width, 1000) * _unitFactor;   // 换成 mm
            var h = Num(Media_Height, 1000) * _unitFactor;
            var spacing = Num(Distance, 5) * _unitFactor;
            var margin = (Num(MarginSpin, 0) + Num(PaddingSpin, 3)) * _unitFactor;
            return new NestSheetSpec
            {
                Width = w > 0 ? w : 1000,
                Height = h > 0 ? h : 1000,
                Spacing = spacing >= 0 ? spacing : 5,
                Margin = margin >= 0 ? margin : 3
            };
        }

        /// <summary>
        /// Output options shared by the preview and Apply. Either legend checkbox turns the legend
        /// on. The suffix from leLegendSuffix wins over Media_LegendSuffix when it is not empty.
        /// Block spacing is converted to millimetres.
        /// </summary>
        private NestOutputOptions BuildOutputOptions()
        {
            return new NestOutputOptions
            {
                BoundingBox = IsChecked(Media_OutLine),
                GroupPerSheet = IsChecked(Group_Each_Block),
                Legend = IsChecked(Media_Legend) || IsChecked(chkAddLegend),
                LegendSuffix = Txt(leLegendSuffix).Length > 0 ? Txt(leLegendSuffix) : Txt(Media_LegendSuffix),
                MarkWithFilename = IsChecked(Media_MarkWithFilename),
                Barcode = Idx(Media_BarcodeMethod) == 1 ? 1 : 0,
                SheetOrder = Idx(Orientation_CB),
                BlockSpacing = Num(Orientation_distance, 100) * _unitFactor,
                RotateAfter = Idx(Horizontal_Origin) == 1 ? 90 : (Idx(Horizontal_Origin) == 2 ? 180 : 0),
                OriginRightBottom = Idx(Origin_point) == 1
            };
        }

        /// <summary>
        /// Shows the raw text of both boxes, not the parsed numbers, with a dash for an empty box.
        /// </summary>
        private void UpdateSheetChip()
        {
            if (SheetSizeChip == null) return;
            var unit = UnitShort(Idx(ecUnits));
            var w = Txt(Media_Width);
            var h = Txt(Media_Height);
            if (string.IsNullOrEmpty(w)) w = "—";
            if (string.IsNullOrEmpty(h)) h = "—";
            SheetSizeChip.Text = w + " × " + h + " " + unit;
        }

        private void UpdateButtons()
        {
            if (ButtonApply == null) return;
            var enabled = !_solving;
            ButtonApply.IsEnabled = enabled;
            ButtonOK.IsEnabled = enabled;
            // Cancel stays enabled during a solve because it also stops the batch.
            ButtonCancel.IsEnabled = true;
            ButtonShowOriginal.IsEnabled = enabled && _selection != null && _selection.Parts.Count > 0;
            if (ButtonStop != null) ButtonStop.IsEnabled = _solving;
            SetParamsEnabled(enabled);
            UpdateResultSwitchUi();
        }

        /// <summary>
        /// Enables or disables all parameter controls together. Width, height and the swap button
        /// also stay locked while the page size is used. The genetics boxes are set last so that
        /// their mode rule overrides the blanket loop.
        /// </summary>
        private void SetParamsEnabled(bool enabled)
        {
            var unlockPage = IsChecked(Use_Paper_Size);
            foreach (var box in new[] { Media_Width, Media_Height, MarginSpin, PaddingSpin, Distance, Genetics_Time, Genetics_NestCount, Orientation_distance, DistanceTol, DistanceTolToProcess, MultiplyCount })
                if (box != null) box.IsEnabled = enabled;
            if (Media_Width != null) Media_Width.IsEnabled = enabled && !unlockPage;
            if (Media_Height != null) Media_Height.IsEnabled = enabled && !unlockPage;
            if (SpeedButton1 != null) SpeedButton1.IsEnabled = enabled && !unlockPage;
            foreach (var box in new[] { Fitting_CB, Rotate_90, Approximation_CB, Media_ByColor, Origin_point, Genetics_Check, Orientation_CB, ecUnits, Horizontal_Origin, Use_Last_As_Container, Rotation_Center, Media_BarcodeMethod, MultiplyRowShift })
                if (box != null) box.IsEnabled = enabled;
            foreach (var c in new[] { Use_Paper_Size, Inside_Check, Rotate_NoToAll, Media_OutLine, Media_Legend, Media_MarkWithFilename, Group_Each_Block, MultiplyFill })
                if (c != null) c.IsEnabled = enabled;
            if (Media_LegendSuffix != null) Media_LegendSuffix.IsEnabled = enabled;
            if (ButtonMultiply != null) ButtonMultiply.IsEnabled = enabled;
            if (Genetics_Time != null) Genetics_Time.IsEnabled = enabled && Idx(Genetics_Check) >= 2;
            if (Genetics_NestCount != null) Genetics_NestCount.IsEnabled = enabled && Idx(Genetics_Check) >= 1;
        }

        /// <summary>
        /// Uses the exception message, or the fallback when there is no message, and cuts it to 120
        /// characters for the notice bar.
        /// </summary>
        private static string Friendly(Exception ex, string fallback)
        {
            if (ex == null) return fallback;
            var msg = ex.Message ?? "";
            if (string.IsNullOrEmpty(msg)) msg = fallback;
            return msg.Length > 120 ? msg.Substring(0, 120) : msg;
        }

        /// <summary>
        /// The same bar shows errors and warnings; the error flag picks the red colour set,
        /// otherwise the amber one.
        /// </summary>
        private void ShowNotice(string text, bool error)
        {
            if (ErrorBar == null || ErrorText == null) return;
            ErrorText.Text = text ?? "";
            ErrorBar.Background = new SolidColorBrush(error ? Color.FromRgb(74, 32, 32) : Color.FromRgb(74, 59, 30));
            ErrorBar.BorderBrush = new SolidColorBrush(error ? Color.FromRgb(122, 58, 58) : Color.FromRgb(122, 97, 48));
            ErrorText.Foreground = new SolidColorBrush(error ? Color.FromRgb(242, 184, 184) : Color.FromRgb(240, 212, 138));
            ErrorBar.Visibility = Visibility.Visible;
        }

        private void HideNotice()
        {
            if (ErrorBar != null) ErrorBar.Visibility = Visibility.Collapsed;
        }
    }
}
