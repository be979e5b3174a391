/*
 * Collects six text fields plus a calculation mode and a priority, and turns them into an
 * AdvancedPropsData that AdvancedPropsService applies to the host's current selection. The same
 * service clears, marks, matches and reads back properties on the selection. The panel's values
 * are remembered per user through PanelSettingsStore under one key: they are loaded once at
 * construction and saved on focus loss, on combo changes, after programmatic fills and on unload.
 * Popup windows (AttrPopup, PriceWindow, the preset windows) return values through callbacks that
 * write into the text boxes and refresh their watermarks. Most commands first pass
 * LicenseManager.EnsureLicensed, then catch exceptions and report the outcome in the status text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Start.Core.Cdr;

namespace Start
{
    public partial class AdvancedPropsPanel : UserControl
    {
        /// <summary>
        /// Kept as object and cast to dynamic at each use; the same instance goes to the service,
        /// the theme manager, every popup and BatchRunner.
        /// </summary>
        readonly object _app;
        readonly AdvancedPropsService _svc;
        readonly ThemeManager _theme;

        // 6个输入框
        TextBox[] _inputs;
        /// <summary>
        /// Field keys in the same order as the six boxes; EnsureAttrData creates a list for each in
        /// AttrPopup._data, and the material key is the one the right-click handler compares
        /// against a box's Tag.
        /// </summary>
        static readonly string[] _fieldKeys = { "名称", "材质", "工艺", "单价", "数量", "备注" };
        /// <summary>
        /// Stays false until LoadPanelMemory finishes, so a SavePanelMemory call made before or
        /// during loading returns early and cannot overwrite stored values with half-filled
        /// controls.
        /// </summary>
        bool _prefsLoaded;   // 加载阶段抑制保存，避免控件联动事件覆盖记忆

        // 鼠标右击材质打开的云端材质选择器（非模态，单例）
        PriceWindow _materialPicker;

        /// <summary>
        /// Order matters: combos are filled before memory is loaded, because loading matches the
        /// saved mode and priority against the combo items.
        /// </summary>
        public AdvancedPropsPanel(object app, Start.Core.Cdr.ICdrAdapter cdr)
        {
            InitializeComponent();
            _app = app;
            _svc = new AdvancedPropsService(app, cdr);
            _theme = new ThemeManager((dynamic)_app);
            // Subscribed for later theme switches; the direct call below applies the current theme
            // once at startup.
            _theme.ThemeChanged += ApplyTheme;
            ApplyTheme();

            _inputs = new[] { TxtName, TxtMaterial, TxtCraft, TxtPrice, TxtQuantity, TxtRemark };
            InitCombos();
            // Runs before the SelectionChanged handlers below are attached, so the selections it
            // sets do not trigger a save.
            LoadPanelMemory();

            // 下拉框切换时也记忆
            CboCalcMode.SelectionChanged += (s, e) => SavePanelMemory();
            CboPriority.SelectionChanged += (s, e) => SavePanelMemory();

            // 关闭面板时保存
            Unloaded += (s, e) => SavePanelMemory();

            // Makes sure AttrPopup has a list for every field key before any popup or focus-loss
            // handler uses it.
            EnsureAttrData();
            UpdateWatermarks();
        }

        // 输入框内容变化 → 刷新水印
        void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateWatermarks();
        }

        void Input_LostFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null)
            {
                return;
            }
            // The Tag holds the field key; a box without a string Tag skips AttrPopup.AddValue but
            // still saves the panel memory.
            var key = tb.Tag as string;
            if (!string.IsNullOrEmpty(key))
            {
                AttrPopup.AddValue(key, tb.Text);
            }
            SavePanelMemory();
        }

        // 记忆：文字框 + 两个下拉框，每用户独立
        void LoadPanelMemory()
        {
            // Missing keys give empty text, so a first run with nothing stored starts with blank
            // boxes.
            var m = PanelSettingsStore.Load("高级属性");
            _prefsLoaded = false;
            TxtName.Text = m.ContainsKey("name") ? m["name"] : "";
            TxtMaterial.Text = m.ContainsKey("material") ? m["material"] : "";
            TxtCraft.Text = m.ContainsKey("craft") ? m["craft"] : "";
            TxtPrice.Text = m.ContainsKey("price") ? m["price"] : "";
            TxtQuantity.Text = m.ContainsKey("quantity") ? m["quantity"] : "";
            TxtRemark.Text = m.ContainsKey("remark") ? m["remark"] : "";
            string calc = m.ContainsKey("calc") ? m["calc"] : "";
            // The saved mode is matched against the combo items; an empty or unknown value selects
            // index 0.
            int ci = CboCalcMode.Items.IndexOf(calc);
            CboCalcMode.SelectedIndex = ci >= 0 ? ci : 0;
            int pri = 0;
            // Priority is stored as its number 1–10 and its index is that number minus 1, so "7"
            // selects index 6; "0", "12" or non-numeric text (TryParse leaves 0) select index 0.
            int.TryParse(m.ContainsKey("priority") ? m["priority"] : "", out pri);
            CboPriority.SelectedIndex = pri >= 1 && pri <= CboPriority.Items.Count ? pri - 1 : 0;
            _prefsLoaded = true;
        }

        void SavePanelMemory()
        {
            // Skipped until loading has completed; see _prefsLoaded.
            if (!_prefsLoaded)
            {
                return;
            }
            try
            {
                // Uses the same settings key as LoadPanelMemory; priority is written with
                // Convert.ToString of the boxed int (3 becomes "3"), which the int.TryParse in the
                // load reads back.
                PanelSettingsStore.Save("高级属性", new Dictionary<string, string>
                {
                    ["name"] = TxtName.Text ?? "",
                    ["material"] = TxtMaterial.Text ?? "",
                    ["craft"] = TxtCraft.Text ?? "",
                    ["price"] = TxtPrice.Text ?? "",
                    ["quantity"] = TxtQuantity.Text ?? "",
                    ["remark"] = TxtRemark.Text ?? "",
                    ["calc"] = CboCalcMode.SelectedItem as string ?? "",
                    ["priority"] = System.Convert.ToString(CboPriority.SelectedItem ?? "")
                });
            }
            catch { /* 不因记忆失败影响功能 */ }
        }

        /// <summary>
        /// Each watermark is visible only while its box is empty; programmatic fills also call this
        /// directly after setting Text.
        /// </summary>
        void UpdateWatermarks()
        {
            WmName.Visibility = string.IsNullOrEmpty(TxtName.Text) ? Visibility.Visible : Visibility.Collapsed;
            WmMaterial.Visibility = string.IsNullOrEmpty(TxtMaterial.Text) ? Visibility.Visible : Visibility.Collapsed;
            WmCraft.Visibility = string.IsNullOrEmpty(TxtCraft.Text) ? Visibility.Visible : Visibility.Collapsed;
            WmPrice.Visibility = string.IsNullOrEmpty(TxtPrice.Text) ? Visibility.Visible : Visibility.Collapsed;
            WmQuantity.Visibility = string.IsNullOrEmpty(TxtQuantity.Text) ? Visibility.Visible : Visibility.Collapsed;
            WmRemark.Visibility = string.IsNullOrEmpty(TxtRemark.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        void InitCombos()
        {
            CboCalcMode.Items.Clear();
            // The order of CalcModes fixes the item indices, and index 0 is the fallback for every
            // unmatched mode lookup in this panel.
            foreach (string m in QuoteService.CalcModes)
            {
                CboCalcMode.Items.Add(m);
            }
            CboCalcMode.SelectedIndex = 0;

            CboPriority.Items.Clear();
            // Items are boxed ints 1 to 10, so CollectFromUI can cast SelectedItem straight to int
            // and lookups by priority value find the item at value − 1.
            for (int i = 1; i <= 10; i++)
            {
                CboPriority.Items.Add(i);
            }
            CboPriority.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds an empty list only for keys that are missing, so values already collected in the
        /// shared dictionary are kept.
        /// </summary>
        void EnsureAttrData()
        {
            foreach (var k in _fieldKeys)
            {
                if (!AttrPopup._data.ContainsKey(k))
                {
                    AttrPopup._data[k] = new List<string>();
                }
            }
        }

        /// <summary>
        /// Rewrites fixed keys in this control's Resources on every theme change; three brushes
        /// come from the theme manager and three are chosen here from IsDark.
        /// </summary>
        void ApplyTheme()
        {
            bool isDark = _theme.IsDark;
            var res = Resources;
            res["PnlBg"] = _theme.MenuBgBrush;
            res["PnlText"] = _theme.TextBrush;
            res["PnlSubText"] = new SolidColorBrush(
                isDark ? Color.FromRgb(0x9A, 0x9A, 0x9A) : Color.FromRgb(0x66, 0x66, 0x66));
            res["PnlInputBg"] = new SolidColorBrush(
                isDark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            res["PnlBorder"] = _theme.MenuBorderBrush;
            res["PnlBtnBg"] = new SolidColorBrush(
                isDark ? Color.FromRgb(0x3A, 0x3A, 0x3C) : Color.FromRgb(0xEC, 0xEC, 0xEC));
            Background = _theme.MenuBgBrush;
        }

        void SetStatus(string text)
        {
            TxtStatus.Text = text;
        }

        // 属性值按钮（▼）点击 → 打开 AttrPopup
        void BtnPreset_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
            {
                return;
            }
            // 找到对应的输入框（Grid → 第一个 Grid[0] → TextBox）
            var input = FindTextBoxForButton(btn);
            if (input == null)
            {
                return;
            }
            string key = input.Tag as string ?? "";
            // The box's Tag selects which value list the popup shows; a missing Tag becomes an
            // empty key.
            var popup = new AttrPopup(key, (dynamic)_app)
            {
                Owner = Window.GetWindow(this),
            };
            // The picked value goes straight into the box; ShowDialog blocks until the popup
            // closes.
            popup.Selected += val =>
            {
                input.Text = val;
                UpdateWatermarks();
            };
            popup.ShowDialog();
        }

        /// <summary>
        /// Expects the button to be a direct child of a row Grid whose first child is a Grid that
        /// holds the TextBox; returns the first TextBox found there, and null for any other layout.
        /// </summary>
        TextBox FindTextBoxForButton(Button btn)
        {
            // 按钮必须是输入框行 Grid 的直接子控件；全程做类型判空
            var row = btn.Parent as Grid;
            if (row == null || row.Children.Count == 0)
            {
                return null;
            }
            var wrap = row.Children[0] as Grid;
            if (wrap == null)
            {
                return null;
            }
            foreach (var child in wrap.Children)
            {
                if (child is TextBox tb)
                {
                    return tb;
                }
            }
            return null;
        }

        // 右键 ▼ 按钮：材质项打开云端材质选择器；其它项清空。无菜单。
        void BtnPreset_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before any check, so the right-click stops here even when no box is
            // found.
            e.Handled = true;
            var btn = sender as Button;
            if (btn == null)
            {
                return;
            }
            var input = FindTextBoxForButton(btn);
            if (input == null)
            {
                return;
            }
            // Ordinal comparison against the material key; every other field is cleared instead.
            if (string.Equals(input.Tag as string, "材质", StringComparison.Ordinal))
            {
                OpenMaterialPicker(input);
                return;
            }
            // 其它项：右键 = 清空

            input.Text = "";
            UpdateWatermarks();
        }

        // 非模态云端材质选择器；选中回填到材质输入框
        void OpenMaterialPicker(TextBox input)
        {
            try
            {
                // 已打开先激活，避免重复开窗
                if (_materialPicker != null)
                {
                    _materialPicker.Activate();
                    return;
                }
                AppGuard.Breadcrumb("高级属性：右键打开云端材质选择器");
                var win = new PriceWindow(true, name =>
                {
                    input.Text = name;
                    UpdateWatermarks();
                });
                // Stored before Show so that a right-click arriving while the window is open finds
                // it.
                _materialPicker = win;
                win.Owner = Window.GetWindow(this);
                win.Closed += (a, b) =>
                {
                    // Cleared only if the field still refers to this window, so a newer picker is
                    // not forgotten when an older one closes.
                    if (_materialPicker == win)
                    {
                        _materialPicker = null;
                    }
                };
                win.Show();
            }
            catch (Exception e)
            {
                // Reset on failure so the next right-click tries to open a new picker.
                _materialPicker = null;
                SetStatus("材质库打开失败：" + e.Message);
            }
        }

        // N 预设按钮 → 打开 AdvancedPresetPopup（管理面板）
        void BtnManagePreset_Click(object sender, RoutedEventArgs e)
        {
            // Non-modal and topmost; each click opens another instance.
            var popup = new AdvancedPresetPopup((dynamic)_app)
            {
                Owner = Window.GetWindow(this),
                Topmost = true,
            };
            popup.Show();
        }

        // B 按钮 → 打开墙体预设窗口
        void BtnWrapPreset_Click(object sender, RoutedEventArgs e)
        {
            // The window calls OnUseWrapPreset when a preset is used.
            var win = new PresetWrapWindow(_app, OnUseWrapPreset)
            {
                Owner = Window.GetWindow(this),
                Topmost = true,
            };
            win.Show();
        }

        // 墙体预设使用回调 → 自动填 6 输入框 + 如果有选中对象则赋予属性
        void OnUseWrapPreset(AdvancedPropsData data)
        {
            try
            {
                // The panel is filled first, so it shows the preset even when nothing is selected
                // or applying fails.
                FillUI(data);

                // 如果有选中对象，自动赋予属性
                dynamic sr = ((dynamic)_app).ActiveSelectionRange;
                if (sr != null && sr.Count > 0)
                {
                    int ok = 0;
                    // ok is assigned inside the lambda given to BatchRunner.Run and read after Run
                    // returns, so the reported count stays 0 unless the lambda ran.
                    BatchRunner.Run(_app, "赋予属性", () => { ok = _svc.ApplyToSelection(data); });
                    SetStatus("已应用预设：" + ok + " 个对象，参数已填入面板");
                }
                else
                {
                    SetStatus("预设已填入面板参数（未选中对象）");
                }
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Fills every control from a data object, falls back to index 0 for unmatched mode or
        /// priority, then saves the memory.
        /// </summary>
        void FillUI(AdvancedPropsData p)
        {
            TxtName.Text = p.Name;
            TxtMaterial.Text = p.Material;
            TxtCraft.Text = p.Craft;
            TxtPrice.Text = p.Price;
            TxtQuantity.Text = p.Quantity;
            TxtRemark.Text = p.Remark;
            int calcIdx = CboCalcMode.Items.IndexOf(p.CalcMode);
            CboCalcMode.SelectedIndex = calcIdx >= 0 ? calcIdx : 0;
            // Priority is matched by value against the boxed int items; 0 or 11, for example,
            // select index 0 (priority 1).
            int priIdx = CboPriority.Items.IndexOf(p.Priority);
            CboPriority.SelectedIndex = priIdx >= 0 ? priIdx : 0;
            UpdateWatermarks();
            SavePanelMemory();
        }

        // 赋予属性
        void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.EnsureLicensed())
            {
                return;
            }
            try
            {
                // Values are read from the UI before the batch starts, so the service works on a
                // fixed snapshot.
                var data = CollectFromUI();
                int ok = 0;
                BatchRunner.Run(_app, "赋予属性", () =>
                {
                    ok = _svc.ApplyToSelection(data);
                });
                SetStatus("已赋予属性：" + ok + " 个对象成功");
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Text is trimmed; without a selection the mode falls back to "㎡" and the priority to 1,
        /// and the int cast depends on InitCombos having added int items.
        /// </summary>
        AdvancedPropsData CollectFromUI()
        {
            return new AdvancedPropsData
            {
                Name = TxtName.Text.Trim(),
                Material = TxtMaterial.Text.Trim(),
                Craft = TxtCraft.Text.Trim(),
                Price = TxtPrice.Text.Trim(),
                Quantity = TxtQuantity.Text.Trim(),
                Remark = TxtRemark.Text.Trim(),
                CalcMode = CboCalcMode.SelectedItem as string ?? "㎡",
                Priority = (int)(CboPriority.SelectedItem ?? 1),
            };
        }

        // 清除属性
        void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.EnsureLicensed())
            {
                return;
            }
            try
            {
                // Called directly, not through BatchRunner as apply and mark are.
                _svc.ClearSelection();
                SetStatus("已清除选中对象属性");
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        // 标记属性框
        void BtnMark_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.EnsureLicensed())
            {
                return;
            }
            try
            {
                BatchRunner.Run(_app, "标记属性框", () =>
                {
                    _svc.MarkSelection();
                });
                SetStatus("已生成标记框");
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        // 右键 = 魔术橡皮擦：仅清除带"⌘MARK:"属性的矩形，其它物体属性保留
        void BtnMark_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Handled first so the right-click does not also count as a normal use of the button.
            e.Handled = true;
            if (!LicenseManager.EnsureLicensed())
            {
                return;
            }
            try
            {
                dynamic sr = ((dynamic)_app).ActiveSelectionRange;
                int n = 0;
                if (sr != null && sr.Count > 0)
                {
                    // Matches are gathered first and deleted in a second pass, so no deletion
                    // happens while the selection is still being indexed.
                    var dels = new System.Collections.Generic.List<object>();
                    // The selection range is indexed from 1 to Count.
                    for (int i = 1; i <= sr.Count; i++)
                    {
                        try
                        {
                            dynamic o = sr[i];
                            if (o == null)
                            {
                                continue;
                            }
                            string nm = o.Name;
                            // Only objects whose name starts with the mark prefix are deleted; all
                            // other selected objects stay untouched.
                            if (nm != null && nm.StartsWith("⌘MARK:"))
                            {
                                dels.Add(o);
                            }
                        }
                        catch { /* 取名失败跳过 */ }
                    }
                    foreach (dynamic d in dels)
                    {
                        try
                        {
                            d.Delete();
                            // n counts only deletions that succeeded, so the status reflects what
                            // was actually removed.
                            n++;
                        }
                        catch { /* 删单个失败跳过 */ }
                    }
                }
                SetStatus(n > 0 ? "已清除 " + n + " 个属性标记框（物体属性保留）" : "选中对象中没有属性标记框");
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        // 选取相同属性对象
        void BtnSelectSame_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.EnsureLicensed())
            {
                return;
            }
            try
            {
                int n = _svc.SelectSimilar();
                // A result of 0 covers two cases: no matching objects, or a reference object
                // without properties.
                SetStatus(n > 0 ? "已选取 " + n + " 个相同属性对象" : "未找到相同属性对象，或参考对象无属性");
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        // 报价 — 在CorelDRAW内打开报价表格Docker
        void BtnQuote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ((dynamic)_app).FrameWork.ShowDocker("d4e5f6a7-8b9c-0d1e-2f3a-4b5c6d7e8f9a");
            }
            catch (Exception ex)
            {
                // This failure is shown in a message box rather than in the status line.
                MessageBox.Show("打开报价表格失败：" + ex.Message, "Start");
            }
        }

        // 回读 → 选中对象 → 读属性 → 回填输入框
        void BtnReadBack_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.EnsureLicensed())
            {
                return;
            }
            try
            {
                dynamic sr = ((dynamic)_app).ActiveSelectionRange;
                if (sr == null || sr.Count == 0)
                {
                    SetStatus("请先选中对象");
                    return;
                }
                // Only the first selected object is read, even when several are selected.
                dynamic first = sr[1];
                if (!_svc.HasProps(first))
                {
                    SetStatus("选中对象无属性");
                    return;
                }
                // Applies the same steps as FillUI inline, including the index-0 fallbacks and the
                // save at the end.
                var loaded = _svc.GetProps(first);
                TxtName.Text = loaded.Name;
                TxtMaterial.Text = loaded.Material;
                TxtCraft.Text = loaded.Craft;
                TxtPrice.Text = loaded.Price;
                TxtQuantity.Text = loaded.Quantity;
                TxtRemark.Text = loaded.Remark;
                int ci = CboCalcMode.Items.IndexOf(loaded.CalcMode);
                CboCalcMode.SelectedIndex = ci >= 0 ? ci : 0;
                int pi = CboPriority.Items.IndexOf(loaded.Priority);
                CboPriority.SelectedIndex = pi >= 0 ? pi : 0;
                UpdateWatermarks();
                SavePanelMemory();

                SetStatus("已回读选中对象属性");
            }
            catch (Exception ex)
            {
                SetStatus("错误：" + ex.Message);
            }
        }

        // 查找 — 选择列打开查找弹窗
        void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            // The find window shares this panel's service instance.
            var win = new FindPropsPanel((dynamic)_app, _svc)
            {
                Owner = Window.GetWindow(this),
            };
            win.Show();
        }
    }
}
