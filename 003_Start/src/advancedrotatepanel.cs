/*
 * Rotates the shapes selected in the Corel VGCore application, each around one of nine points on
 * its own bounding box, chosen in a nine-button grid. The angle comes from a text box, one of four
 * editable preset buttons, or a four-slot history of recent angles. Two mutually exclusive options
 * order the shapes by row or by column and rotate runs of selStep shapes, then skip skipStep
 * shapes. A clone option rotates duplicates instead of the originals. The pivot name, presets,
 * history, checkboxes and step boxes are loaded from PanelSettingsStore at construction and saved
 * when the panel unloads. A row of user-editable quick buttons sends other functions to quick-ops,
 * to the main UI, or to a docker by GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Start
{
    public partial class AdvancedRotatePanel : System.Windows.Controls.UserControl
    {
        // 快捷功能标签 → 对应 Docker 的 GUID
        private static readonly Dictionary<string, string> ControlGuids = new Dictionary<string, string> {
            { "select_same",     "fd794426-292d-4c06-a8bc-5394c9c6bf0d" },
            { "uniform_size",    "d36b2c4e-16be-45e5-b49f-8403435052cf" },
            { "dimension",       "c4d5e6f7-1111-4a22-b333-888899990000" },
            { "uniform_font",    "5fc8f392-b39f-40ed-bec0-64ed2222929a" },
            { "perimeter",       "95a7fe45-968d-4aa7-950e-735b90855956" },
            { "align_distribute", "f5a1b2c3-4d5e-6f70-8a9b-0c1d2e3f4a6b" },
            { "batch_export",    "a8b2c3d4-5e6f-7a8b-9c0d-1e2f3a4b5c6d" },
            { "qops_bitmap",     CustomDockerIds.DockerGuidStr("qops_bitmap") },
            { "qops_color",      CustomDockerIds.DockerGuidStr("qops_color") },
            { "qops_group",      CustomDockerIds.DockerGuidStr("qops_group") },
            { "qops_object",     CustomDockerIds.DockerGuidStr("qops_object") },
            { "close_path",      "e3f4a5b6-7c8d-9e0f-1a2b-3c4d5e6f7081" },
            { "convert_to_x4",   "c9d8e7f6-5a4b-3c2d-1e0f-9a8b7c6d5e4f" },
            { "advanced_props",  "b2c3d4e5-6f7a-8b9c-0d1e-2f3a4b5c6d7e" },
            { "quote",           "d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a" },
            { "text_processor",  "e5f6a7b8-9c0d-1e2f-3a4b-5c6d7e8f9a0b" },
            { "advanced_rotate", "f8367221-c42d-4893-9ff9-ca95fad0ad48" },
            { "quick_fillet",    "95626dce-c859-4321-a594-a2b4184b4cfc" },
        };

        /// <summary>
        /// Null when the constructor argument is not a VGCore Application; every selection and
        /// docker call below goes through this field.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application _app;
        private readonly ThemeManager _theme;
        private readonly QuickOpsService _qsvc;

        /// <summary>
        /// Current pivot label, matched against the Tag of each NineGrid button; GetOwnPoint treats
        /// any label it does not list as the centre.
        /// </summary>
        private string _center = "中心";

        // 自定义 4 个快捷角度 + 历史（面板设置持久化）
        private int[] _presets = new[] { 15, 30, 45, 180 };
        /// <summary>
        /// Recent angles with index 0 newest; RefreshHistory shows them on _histBtns, and SavePrefs
        /// stores them as a comma list.
        /// </summary>
        private readonly double[] _histVals = new[] { 15.0, 30.0, 45.0, 180.0 };
        /// <summary>
        /// Filled in the constructor from the four XAML history buttons so that the history can be
        /// indexed by slot.
        /// </summary>
        private readonly System.Windows.Controls.Button[] _histBtns =
            new System.Windows.Controls.Button[4];

        public AdvancedRotatePanel(object app)
        {
            // InitializeComponent must run first because ApplyTheme, SelectPoint and LoadPrefs all
            // touch named XAML elements.
            InitializeComponent();
            _app = app as Corel.Interop.VGCore.Application;
            _theme = new ThemeManager(_app);
            // Subscribing lets a later theme switch rebuild the brush resources on this panel.
            _theme.ThemeChanged += ApplyTheme;
            // This first SelectPoint runs with the default centre; the call after LoadPrefs
            // repaints the grid for the restored pivot.
            ApplyTheme();

            _qsvc = new QuickOpsService(_app);

            // These assignments must come before LoadPrefs, because LoadPrefs ends in
            // RefreshHistory, which writes to every _histBtns slot.
            _histBtns[0] = HistBtn0; _histBtns[1] = HistBtn1;
            _histBtns[2] = HistBtn2; _histBtns[3] = HistBtn3;

            LoadPrefs();
            SelectPoint(_center);

            // Preferences are written only on Unloaded, so changes made while the panel is open
            // stay in memory until then.
            Unloaded += (s2, e2) => SavePrefs(); // 关闭即保存
        }

        /// <summary>深/浅色跟随主题</summary>
        private void ApplyTheme()
        {
            // Entries are replaced by key. Controls that bind these keys dynamically, including
            // the grid buttons through SetResourceReference, pick up the new brushes without being
            // rebuilt.
            var res = this.Resources;
            bool dark = _theme.IsDark;
            res["PnlBg"]         = _theme.MenuBgBrush;
            res["PnlText"]       = _theme.TextBrush;
            res["PnlSubText"]    = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A)
                : System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            res["PnlInputBg"]    = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E)
                : System.Windows.Media.Colors.White);
            res["PnlBorder"]     = _theme.MenuBorderBrush;
            res["PnlBtnBg"]      = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x3C)
                : System.Windows.Media.Color.FromRgb(0xEC, 0xEC, 0xEC));
            res["PnlHover"]      = _theme.HoverBrush;
            res["PnlChecked"]    = _theme.CheckedBrush;
            res["PnlGreen"]      = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2E, 0x9E, 0x4F));
            res["PntBg"]         = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x3C) : System.Windows.Media.Color.FromRgb(0xEC, 0xEC, 0xEC));
            res["PntBorder"]     = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(0x6E, 0x6E, 0x6E) : System.Windows.Media.Color.FromRgb(0xA8, 0xA8, 0xA8));
            res["PntDot"]        = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(0xA8, 0xA8, 0xA8) : System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x5A));
            res["PntHover"]      = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(0x4C, 0x4C, 0x4C) : System.Windows.Media.Color.FromRgb(0xD8, 0xD8, 0xD8));
            res["PntPress"]      = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(0x3D, 0x6E, 0x4E) : System.Windows.Media.Color.FromRgb(0x8F, 0xCB, 0xA5));
            res["PntSel"]        = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x9E, 0x4F));

            // The panel background takes the same menu brush that is stored as PnlBg.
            this.Background = _theme.MenuBgBrush;
            // Re-applies the selected and unselected resource keys to the grid after the brushes
            // are swapped.
            SelectPoint(_center); // 重刷选中态
        }

        private void Point_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag carries the pivot label; a button without a Tag is ignored.
            if (sender is System.Windows.Controls.Button b && b.Tag != null)
                SelectPoint(b.Tag as string);
        }

        /// <summary>选中旋转基准点（默认中心）</summary>
        private void SelectPoint(string name)
        {
            _center = name;
            // Only Button children are recoloured. A resource reference is used instead of a fixed
            // brush so that a later ApplyTheme recolours the grid as well.
            foreach (var child in NineGrid.Children)
            {
                if (child is System.Windows.Controls.Button b)
                {
                    bool sel = (b.Tag as string) == name;
                    b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                        sel ? "PntSel" : "PntBg");
                }
            }
        }

        // ====== 勾选状态 + 设置持久化 ======

        private int ReadStep(System.Windows.Controls.TextBox box, int defVal)
        {
            int v;
            // Blank, non-numeric or below-1 text falls back to defVal. For example, "0" gives 1,
            // which keeps the stepping loops in DoRotate moving forward.
            if (box != null && int.TryParse(box.Text.Trim(), out v) && v >= 1) return v;
            return defVal;
        }

        private void SavePrefs()
        {
            // The angle and step boxes are saved as raw text and checked only when used. The
            // checkboxes are saved as "1" or "0".
            var kv = new System.Collections.Generic.Dictionary<string, string> {
                ["center"] = _center,
                ["angle"] = AngleBox.Text,
                ["presets"] = string.Join(",", _presets),
                ["hist"] = string.Join(",", _histVals),
                ["skip"] = ChkSkip.IsChecked == true ? "1" : "0",
                ["vertical"] = ChkVertical.IsChecked == true ? "1" : "0",
                ["clone"] = ChkClone.IsChecked == true ? "1" : "0",
                ["selStep"] = SelStepBox.Text,
                ["skipStep"] = SkipStepBox.Text,
            };
            // Uses the same store key that LoadPrefs reads.
            PanelSettingsStore.Save("高级旋转", kv);
        }

        private void LoadPrefs()
        {
            var kv = PanelSettingsStore.Load("高级旋转");
            // With no stored entries the method returns here, so the history buttons keep their
            // XAML content and RefreshHistory is not called.
            if (kv.Count == 0) return;          // 首次/无记录，保持现有默认
            // Only the nine known pivot labels are accepted; any other stored value leaves the
            // default centre in place.
            if (kv.ContainsKey("center")) { string c = kv["center"]; if (c == "左上" || c == "上" || c == "右上" || c == "左" || c == "中心" || c == "右" || c == "左下" || c == "下" || c == "右下") _center = c; }
            if (kv.ContainsKey("angle")) AngleBox.Text = kv["angle"];
            if (kv.ContainsKey("presets"))
            {
                var p = kv["presets"].Split(',');
                // Reads at most four entries, and any entry that is invalid or below 1 keeps its
                // current value. For example, "20,x,60" changes presets 0 and 2 only.
                for (int i = 0; i < 4 && i < p.Length; i++) { int v; if (int.TryParse(p[i], out v) && v >= 1) _presets[i] = v; }
                // The preset button labels are rewritten from _presets whenever the key exists,
                // even if no value changed.
                Btn15.Content = _presets[0] + "度"; Btn30.Content = _presets[1] + "度";
                Btn45.Content = _presets[2] + "度"; Btn180.Content = _presets[3] + "度";
            }
            if (kv.ContainsKey("hist"))
            {
                var p = kv["hist"].Split(',');
                // History values accept any parsed double, including zero or negative values; only
                // entries that fail to parse are skipped.
                for (int i = 0; i < 4 && i < p.Length; i++) { double v; if (double.TryParse(p[i], out v)) _histVals[i] = v; }
            }
            if (kv.ContainsKey("skip")) ChkSkip.IsChecked = (kv["skip"] == "1");
            if (kv.ContainsKey("vertical")) ChkVertical.IsChecked = (kv["vertical"] == "1");
            if (kv.ContainsKey("clone")) ChkClone.IsChecked = (kv["clone"] == "1");
            if (kv.ContainsKey("selStep")) SelStepBox.Text = kv["selStep"];
            if (kv.ContainsKey("skipStep")) SkipStepBox.Text = kv["skipStep"];
            // Pushes the loaded history values onto the four buttons.
            RefreshHistory();
        }

        // ====== 最近角度历史 ======

        private void RefreshHistory()
        {
            // Assumes all four _histBtns slots are filled, which the constructor does before this
            // can run.
            for (int i = 0; i < 4; i++)
                _histBtns[i].Content = FmtAngle(_histVals[i]);
        }

        private void Hist_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (b == null || b.Tag == null) return;
            int idx;
            // The Tag must parse to a slot index from 0 to 3; anything else makes the click do
            // nothing.
            if (!int.TryParse(b.Tag.ToString(), out idx) || idx < 0 || idx >= 4) return;
            DoRotate(_histVals[idx]);   // 直接应用该历史角度（不改输入框）
        }

        // 旋转后记录：位置1 = 本次角度，其余依次挤出（同角度不重复计入）
        private void RecordHistory(double angle)
        {
            // Looks for an exact double match so that a repeated angle moves to the front instead
            // of taking a second slot.
            int hit = Array.IndexOf(_histVals, angle);
            if (hit >= 0)
            {
                // On a hit, only the slots in front of it shift back one place. For example,
                // [15,30,45,180] with 45 becomes [15,15,30,180] here, then [45,15,30,180] after
                // slot 0 is written.
                for (int i = hit; i > 0; i--) _histVals[i] = _histVals[i - 1];
            }
            else
            {
                // On a new angle, every slot shifts back and the oldest is dropped. For example,
                // 90 on [15,30,45,180] gives [90,15,30,45].
                for (int i = 3; i > 0; i--) _histVals[i] = _histVals[i - 1];
            }
            _histVals[0] = angle;
            RefreshHistory();
        }

        /// <summary>
        /// "0.##" keeps up to two decimals and drops trailing zeros, so 22.5 shows as "22.5度" and
        /// 30.0 as "30度".
        /// </summary>
        private string FmtAngle(double a) { return a.ToString("0.##") + "度"; }

        // ====== 勾选联动（隔一个/垂直互斥） ======

        private void Skip_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps skip mode and vertical mode exclusive. The null check covers the other
            // checkbox field not being assigned yet when this handler fires.
            if (ChkVertical != null && ChkVertical.IsChecked == true) ChkVertical.IsChecked = false;
        }
        private void Skip_Unchecked(object sender, RoutedEventArgs e) { }

        private void Vertical_Checked(object sender, RoutedEventArgs e)
        {
            // Mirror of Skip_Checked: turning on vertical mode clears skip mode.
            if (ChkSkip != null && ChkSkip.IsChecked == true) ChkSkip.IsChecked = false;
        }
        private void Vertical_Unchecked(object sender, RoutedEventArgs e) { }

        // ====== 旋转 ======

        private void BtnRotate_Click(object sender, RoutedEventArgs e)
        {
            double angle;
            // Unparsable text or an angle of zero does nothing, and the history is left unchanged.
            if (!double.TryParse(AngleBox.Text.Trim(), out angle) || angle == 0)
                return;
            DoRotate(angle);
        }

        private void AngleQuick_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (b == null) return;
            int idx = IndexOfQuick(b);
            if (idx < 0) return;
            // Uses the stored preset, not the button text, and leaves AngleBox untouched.
            DoRotate(_presets[idx]);   // 直接应用该预设角度（不改输入框）
        }

        // 右键 角度快捷按钮 = 自定义数值（弹输入框，改写入该按钮）
        private void AngleQuick_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (b == null) return;
            int idx = IndexOfQuick(b);
            if (idx < 0) return;
            // A null answer leaves the preset as it is. Only positive whole numbers replace it,
            // and they take effect in memory until SavePrefs runs.
            string v = Prompt.Ask("修改 " + _presets[idx] + "° 快捷角度", _presets[idx].ToString(), _theme);
            int n;
            if (v != null && int.TryParse(v.Trim(), out n) && n > 0)
            {
                _presets[idx] = n;
                b.Content = n + "度";
            }
        }

        /// <summary>
        /// Maps the four XAML preset buttons to their _presets slots; any other button gives -1.
        /// </summary>
        private int IndexOfQuick(System.Windows.Controls.Button b)
        {
            if (b == Btn15) return 0;
            if (b == Btn30) return 1;
            if (b == Btn45) return 2;
            if (b == Btn180) return 3;
            return -1;
        }

        private void DoRotate(double angle)
        {
            // The history is updated before the selection check, so the angle is recorded even
            // when nothing is selected.
            RecordHistory(angle);
            try
            {
                // Late-bound COM selection range; its indexer is 1-based, unlike the 0-based
                // ordered list used in the stepping branch.
                dynamic sel = _app.ActiveSelectionRange;
                if (sel == null || sel.Count == 0)
                {
                    MessageBox.Show("请先选中要旋转的对象。");
                    return;
                }
                // All rotation work runs inside one BatchRunner.Run call under this panel's label.
                BatchRunner.Run(_app, "高级旋转", () =>
                {
                    // Stepping mode applies when either ordering checkbox is on; otherwise every
                    // selected shape is rotated.
                    if (ChkSkip.IsChecked == true || ChkVertical.IsChecked == true)
                    {
                        // Both steps fall back to 1 when their box is blank or invalid.
                        int selStep = ReadStep(SelStepBox, 1);
                        int skipStep = ReadStep(SkipStepBox, 1);

                        // 垂直 = 列优先（自左向右逐列），否则行优先（自上而下逐行）
                        var ordered = ChkVertical.IsChecked == true
                            ? (dynamic)OrderByCol(sel)
                            : (dynamic)OrderByRow(sel);

                        // 依次旋转 selStep 个，再跳过 skipStep 个
                        for (int i = 0; i < (int)ordered.Count; i += skipStep)
                        {
                            // The inner loop advances i itself, and then the outer loop adds
                            // skipStep. With selStep 2 and skipStep 1, indices 0 and 1 rotate, 2
                            // is skipped, then 3 and 4 rotate. With both at 1, every other shape
                            // rotates.
                            for (int k = 0; k < selStep && i < (int)ordered.Count; k++, i++)
                            {
                                if (ChkClone.IsChecked == true)
                                {
                                    // The duplicate is rotated and the original stays in place;
                                    // this branch does not change the selection.
                                    dynamic cloned = ordered[i].Duplicate();
                                    RotateAroundOwnPoint(cloned, angle);
                                }
                                else
                                {
                                    RotateAroundOwnPoint(ordered[i], angle);
                                }
                            }
                        }
                    }
                    else
                    {
                        // 默认：选区内每个对象各自绕基准点旋转
                        var clonedList = new List<dynamic>();
                        // Walks the live selection from 1 to Count.
                        for (int i = 1; i <= (int)sel.Count; i++)
                        {
                            dynamic target = sel[i];
                            if (ChkClone.IsChecked == true)
                            {
                                dynamic cloned = target.Duplicate();
                                // Clones are kept so that they can be selected once the originals
                                // are dropped from the selection.
                                clonedList.Add(cloned);
                                RotateAroundOwnPoint(cloned, angle);
                            }
                            else
                            {
                                RotateAroundOwnPoint(target, angle);
                            }
                        }

                        // 克隆后把选区换成克隆体（移除原对象，再选中克隆体）
                        if (ChkClone.IsChecked == true)
                        {
                            // The originals are dropped first and the clones added afterwards, so
                            // the selection ends up holding only the rotated copies.
                            for (int i = 1; i <= (int)sel.Count; i++)
                            {
                                // A failure on one shape is swallowed so that the remaining shapes
                                // are still processed.
                                try { sel[i].RemoveFromSelection(); }
                                catch { }
                            }
                            foreach (dynamic c in clonedList)
                            {
                                try { c.AddToSelection(); }
                                catch { }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("旋转出错: " + ex.Message);
            }
        }

        // 绕对象自身包围盒上选定的基准点旋转；取不到包围盒时直接 Rotate。
        private void RotateAroundOwnPoint(dynamic s, double angle)
        {
            double ox = 0, oy = 0;
            if (!GetOwnPoint(s, out ox, out oy))
            {
                // With no bounding box available, the plain Rotate call is used and the pivot is
                // left to the application.
                s.Rotate(angle);
                return;
            }
            // Rotates around the absolute pivot point computed from this shape's own bounding box.
            s.RotateEx(angle, ox, oy);
        }

        private bool GetOwnPoint(dynamic s, out double ox, out double oy)
        {
            // The out values are reset first so that they are defined even when the bounding-box
            // call throws.
            ox = oy = 0;
            try
            {
                double l = 0, t = 0, w = 0, h = 0;
                // The second value is treated as the bottom edge, with Y growing upward, so top is
                // t + h.
                s.GetBoundingBox(out l, out t, out w, out h);
                double left = l, bottom = t;
                double right = l + w, top = t + h;

                // For l=10, t=20, w=40, h=10: "右上" gives (50,30), "下" gives (30,20), and the
                // default centre gives (30,25).
                switch (_center)
                {
                    case "左上": ox = left;  oy = top;    break;
                    case "上":   ox = (left + right) / 2; oy = top;    break;
                    case "右上": ox = right; oy = top;    break;
                    case "左":   ox = left;  oy = (bottom + top) / 2; break;
                    case "右":   ox = right; oy = (bottom + top) / 2; break;
                    case "左下": ox = left;  oy = bottom; break;
                    case "下":   ox = (left + right) / 2; oy = bottom; break;
                    case "右下": ox = right; oy = bottom; break;
                    default:     ox = (left + right) / 2; oy = (bottom + top) / 2; break; // 中心
                }
                return true;
            }
            catch { return false; }
        }

        // 列优先：按列（左→右）分组，列内自上而下
        private List<dynamic> OrderByCol(dynamic sel)
        {
            // 先按 X 排序（左→右）
            var byX = new List<dynamic>();
            // Shapes whose indexer throws are left out of the ordering, and so are never rotated
            // in stepping mode.
            for (int i = 1; i <= (int)sel.Count; i++)
                try { byX.Add(sel[i]); } catch { }
            // Sorts by bounding-box centre X, from left to right.
            byX.Sort((a, b) => ((double)GetX(a)).CompareTo((double)GetX(b)));

            // The threshold is derived from the X spread of the whole list, so denser selections
            // get tighter column grouping.
            double threshold = ColThreshold(byX);

            // X 相差超过阈值即开新列
            var cols = new List<List<dynamic>>();
            foreach (dynamic shape in byX)
            {
                // A shape is compared with the first shape of the current column, not the previous
                // one. With a threshold of 9, centres 0, 5 and 10 give columns {0,5} and {10}.
                if (cols.Count == 0
                    || System.Math.Abs(GetX(shape) - GetX((dynamic)cols[cols.Count - 1][0])) > threshold)
                {
                    cols.Add(new List<dynamic>());
                }
                ((IList<dynamic>)cols[cols.Count - 1]).Add(shape);
            }

            // 列内按 Y 由大到小（自上而下）
            foreach (var col in cols)
                col.Sort((a, b) => ((double)GetY(b)).CompareTo((double)GetY(a)));

            // The columns are concatenated from left to right into one flat 0-based list for the
            // stepping loop.
            var result = new List<dynamic>();
            foreach (var col in cols) result.AddRange(col);
            return result;
        }

        // 列分组阈值：X 跨度 / 数量，不小于 0.1；不足 2 个时为 0。
        private double ColThreshold(List<dynamic> list)
        {
            // With fewer than two shapes, at most one column forms, so the threshold value does
            // not matter.
            if (list.Count < 2) return 0;
            var xs = list.Select(s => (double)GetX(s)).OrderBy(x => x).ToList();
            double span = xs[xs.Count - 1] - xs[0];
            // When every X is equal, the span is 0, the floor of 0.1 is returned, and all shapes
            // fall into one column.
            if (span <= 0) return 0.1; // mm
            // Example: ten shapes with centre X from 0 to 90 give 90/10 = 9. Five shapes spread
            // over 0.2 give 0.04, which is raised to 0.1.
            return System.Math.Max(span / System.Math.Max(1, list.Count), 0.1); // mm
        }

        // 行优先：按行（上→下）分组，行内自左向右
        private List<dynamic> OrderByRow(dynamic sel)
        {
            // 先按 Y 排序（可见从上到下 = Y 由大到小）
            var byY = new List<dynamic>();
            for (int i = 1; i <= (int)sel.Count; i++)
                try { byY.Add(sel[i]); } catch { }
            // Sorts by descending Y, so the rows run from the top of the page down.
            byY.Sort((a, b) => ((double)GetY(b)).CompareTo((double)GetY(a)));

            double threshold = RowThreshold(byY);

            // Y 相差超过阈值即开新行
            var rows = new List<List<dynamic>>();
            foreach (dynamic shape in byY)
            {
                // As with columns, each shape is compared with the first shape of the current row,
                // using RowThreshold.
                if (rows.Count == 0
                    || System.Math.Abs(GetY(shape) - GetY((dynamic)rows[rows.Count - 1][0])) > threshold)
                {
                    rows.Add(new List<dynamic>());
                }
                ((IList<dynamic>)rows[rows.Count - 1]).Add(shape);
            }

            // 行内仅按 X 排序
            foreach (var row in rows)
                row.Sort((a, b) => ((double)GetX(a)).CompareTo((double)GetX(b)));

            // The rows are concatenated from top to bottom into the flat list used by DoRotate.
            var result = new List<dynamic>();
            foreach (var row in rows) result.AddRange(row);
            return result;
        }

        private double GetX(dynamic s)
        {
            try
            {
                double l = 0, t = 0, w = 0, h = 0;
                s.GetBoundingBox(out l, out t, out w, out h);
                // A shape whose bounding box cannot be read reports X as 0 and sorts with shapes
                // at the origin.
                return l + w / 2.0;           // 包围盒中心 X
            }
            catch { return 0; }
        }

        private double GetY(dynamic s)
        {
            try
            {
                double l = 0, t = 0, w = 0, h = 0;
                s.GetBoundingBox(out l, out t, out w, out h);
                // Centre Y uses the same bottom-plus-half-height reading as GetOwnPoint, and
                // failure returns 0.
                return t + h / 2.0;           // 包围盒中心 Y
            }
            catch { return 0; }
        }

        // 行分组阈值：Y 跨度 / 数量，不小于 0.1；不足 2 个时为 0。
        private double RowThreshold(List<dynamic> list)
        {
            // Same rule as ColThreshold, applied to centre Y values.
            if (list.Count < 2) return 0;
            var ys = list.Select(s => (double)GetY(s)).OrderBy(y => y).ToList();
            double span = ys[ys.Count - 1] - ys[0];
            if (span <= 0) return 0.1; // mm
            return System.Math.Max(span / System.Math.Max(1, list.Count), 0.1); // mm
        }

        /// <summary>
        /// Applies the same nine-way pivot mapping as GetOwnPoint, but to whatever object is
        /// passed, such as a whole selection range with its combined bounding box.
        /// </summary>
        private bool GetCenter(dynamic sel, out double cx, out double cy)
        {
            cx = cy = 0;
            try
            {
                double l = 0, t = 0, w = 0, h = 0;
                sel.GetBoundingBox(out l, out t, out w, out h);
                double left = l, bottom = t;
                double right = l + w, top = t + h;

                switch (_center)
                {
                    case "左上": cx = left;  cy = top;    break;
                    case "上":   cx = (left + right) / 2; cy = top;    break;
                    case "右上": cx = right; cy = top;    break;
                    case "左":   cx = left;  cy = (bottom + top) / 2; break;
                    case "右":   cx = right; cy = (bottom + top) / 2; break;
                    case "左下": cx = left;  cy = bottom; break;
                    case "下":   cx = (left + right) / 2; cy = bottom; break;
                    case "右下": cx = right; cy = bottom; break;
                    default:     cx = (left + right) / 2; cy = (bottom + top) / 2; break; // 中心
                }
                return true;
            }
            catch { return false; }
        }

        // ====== 快捷操作 ======

        private void QuickBtn_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (b == null) return;
            string tag = b.Tag?.ToString();
            // Non-string content gives an empty name, so the name-based lookups in RunQuickAction
            // cannot match.
            string name = b.Content as string ?? "";
            RunQuickAction(name, tag);
        }

        private void QuickBtn_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            // The button tagged "__add__" is the add button and cannot be removed by right-click.
            if (b == null || b.Tag == null || b.Tag.ToString() == "__add__") return;
            // The removal affects only the current panel instance; SavePrefs does not record the
            // quick buttons.
            QuickGrid.Children.Remove(b);
        }

        private void AddQuick_Click(object sender, RoutedEventArgs e)
        {
            // The popup list is rebuilt from FunctionCatalog.All on each open.
            AddFuncList.Children.Clear();
            foreach (var f in FunctionCatalog.All)
            {
                // The entry tagged advanced_rotate is not offered.
                if (f.Tag == "advanced_rotate") continue;
                var item = new System.Windows.Controls.Button
                {
                    Style = (System.Windows.Style)Resources["QuickBtn"],
                    Content = f.Name,
                    Tag = f.Tag,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new System.Windows.Thickness(8, 0, 8, 0)
                };
                // The handler is bound to this entry's own name and tag.
                var fLocal = f;
                item.Click += (s2, e2) =>
                {
                    // The popup closes before the button is added, so one click adds one button.
                    AddFuncPopup.IsOpen = false;
                    AddQuickButton(fLocal.Name, fLocal.Tag);
                };
                AddFuncList.Children.Add(item);
            }
            // The popup opens just below the button that was clicked.
            AddFuncPopup.PlacementTarget = sender as System.Windows.Controls.Button;
            AddFuncPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            AddFuncPopup.IsOpen = true;
        }

        private void AddQuickButton(string name, string tag)
        {
            var b = new System.Windows.Controls.Button
            {
                Style = (System.Windows.Style)Resources["QuickBtn"],
                Content = name,
                Tag = tag
            };
            b.Click += QuickBtn_Click;
            b.MouseRightButtonUp += QuickBtn_RightClick;
            // Inserts before the last child so that the last child, expected to be the add button,
            // stays at the end.
            QuickGrid.Children.Insert(QuickGrid.Children.Count - 1, b);
        }

        private void RunQuickAction(string name, string tag)
        {
            try
            {
                // 快捷操作类功能：直接执行
                foreach (var d in FunctionCatalog.SearchExtras)
                {
                    // Quick-ops functions are matched by display name and run directly, which
                    // skips the marker and GUID paths below.
                    if (FunctionCatalog.IsQuickOpsTag(d.Tag) && d.Name == name)
                    {
                        QuickOpsPanel.ExecuteDirect(name, _app);
                        return;
                    }
                }

                // 其余功能优先交给主界面按标记执行
                string marker = FunctionCatalog.ResolveTag(tag, name);
                // The main UI takes the function when a marker resolves and a main instance
                // exists.
                if (!string.IsNullOrEmpty(marker) && marker != "__add__"
                    && ControlUI.MainInstance != null)
                {
                    ControlUI.MainInstance.RunFunctionExternal(marker);
                    return;
                }

                string guid;
                // The tag is tried first, then the display name, against ControlGuids; if neither
                // matches, nothing happens.
                if (ControlGuids.TryGetValue(tag, out guid)
                    || (!string.IsNullOrEmpty(name) && ControlGuids.TryGetValue(name, out guid)))
                {
                    // Opens the docker registered under that GUID through the application's
                    // framework object.
                    _app.FrameWork.ShowDocker(guid);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the three dispatch paths ends up in this one message box.
                MessageBox.Show("快捷功能执行失败: " + ex.Message);
            }
        }
    }
}
