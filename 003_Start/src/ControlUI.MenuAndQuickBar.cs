/*
 * Builds the function lists for the menu and the quick bar and lets the user reorder them.
 * MergeCategoryItems combines each category's default, added and removed tags with a saved order,
 * and BuildAddMenuInto uses that result to fill the "+" popup. Menu reordering runs through shared
 * fields: StartMenuLongPress arms a timer on press, the timer turns the pressed item into a drag
 * with mouse capture, and EndMenuDrag saves the new child order per category and clears all drag
 * state. BuildQuickBar reads the stored tag list, builds buttons through CreateQuickButton, and
 * inserts them right after the "+" button, where RefreshQuickBarIcons later expects to find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        // ---------------- 菜单 + 快捷栏 自定义（排序 / 移除）----------------

        /// <summary>合并 默认 + 自定义追加 - 已移除 并按保存的顺序排序.</summary>
        private List<FunctionDef> MergeCategoryItems(CategoryDef cat,
            Dictionary<string, string> custom, Dictionary<string, string> removed, Dictionary<string, string> order)
        {
            // Starts from a copy so the category's default list is never changed. Worked example:
            // defaults A,B,C, custom "D", removed "B", order "C,A" gives A,B,C,D, then A,C,D, then
            // C,A,D.
            var items = new List<FunctionDef>(cat.Items);
            string camS;
            // A null dictionary or a missing title gives "", and Split on "" yields one empty
            // entry that the empty-check below skips.
            camS = custom != null && custom.TryGetValue(cat.Title, out camS) ? camS : "";
            foreach (var t in camS.Split(','))
            {
                if (string.IsNullOrEmpty(t)) continue;
                // Custom tags that are already present are not added twice, and tags that
                // FunctionCatalog.Find cannot resolve are dropped.
                if (items.All(f => f.Tag != t))
                {
                    var fn = FunctionCatalog.Find(t);
                    if (fn != null) items.Add(fn);
                }
            }
            string rmS;
            rmS = removed != null && removed.TryGetValue(cat.Title, out rmS) ? rmS : "";
            // Removal runs after the custom tags are added, so a removed tag hides both default
            // and custom entries.
            var rm = new HashSet<string>(rmS.Split(',').Where(t => !string.IsNullOrEmpty(t)));
            items.RemoveAll(f => rm.Contains(f.Tag));
            string ordS;
            ordS = order != null && order.TryGetValue(cat.Title, out ordS) ? ordS : "";
            var arranged = new List<FunctionDef>();
            foreach (var t in ordS.Split(','))
            {
                if (string.IsNullOrEmpty(t)) continue;
                var f = items.FirstOrDefault(o => o.Tag == t);
                // Ordered tags that no longer exist after removal are ignored, and a tag repeated
                // in the order string is placed only once.
                if (f != null && !arranged.Contains(f)) arranged.Add(f);
            }
            // Items that the saved order does not mention keep their merged order and go after the
            // ordered ones.
            foreach (var f in items)
                if (!arranged.Contains(f)) arranged.Add(f);
            return arranged;
        }

        // ---------------- 菜单拖动排序（长按1秒启动 / 快捷栏不变）----------------
        // 备注：按下不会立刻拖动；按下时调用 StartMenuLongPress()，计时器1秒后触发才进入拖动
        private void StartMenuLongPress()
        {
            // The timer and its Tick handler are created only once. Each press after that just
            // restarts the same timer.
            if (_menuLongPressTimer == null)
            {
                _menuLongPressTimer = new DispatcherTimer();
                _menuLongPressTimer.Interval = TimeSpan.FromMilliseconds(QuickLongPressMs);
                _menuLongPressTimer.Tick += (s, e) =>
                {
                    _menuLongPressTimer.Stop();
                    // EndMenuDrag clears _menuDragItem when the button is released early, so a
                    // short click never turns into a drag.
                    if (_menuDragItem == null) return;   // 松开了就不进入拖动
                    _menuDragging = true; _menuMoved = false;
                    // Keeps the popup open while the item holds mouse capture. EndMenuDrag sets
                    // this back to false.
                    if (_menuDragPopup != null) _menuDragPopup.StaysOpen = true;
                    try { _menuDragItem.CaptureMouse(); } catch { }
                };
            }
            _menuLongPressTimer.Start();
        }

        private int TargetMenuIndex(StackPanel list, Point p)
        {
            int n = list.Children.Count;
            // Assumes every menu row is 30 units tall. For example, p.Y = 95 gives index 3.
            double h = 30;
            int i = (int)(p.Y / h);
            if (i < 0) i = 0;
            // Index n, one past the last child, is allowed so an item can be dropped at the end.
            // MoveMenuChildTo clamps it again after removing the item.
            if (i > n) i = n;
            return i;
        }

        private void MoveMenuChildTo(Button item, StackPanel list, int targetIdx)
        {
            int curIdx = list.Children.IndexOf(item);
            if (curIdx < 0) return;
            if (targetIdx == curIdx) return;
            // The target is read against the list after removal. With 5 children, moving index 1
            // to target 5 removes it (count 4), clamps the target to 4, and appends it.
            list.Children.RemoveAt(curIdx);
            if (targetIdx > list.Children.Count) targetIdx = list.Children.Count;
            list.Children.Insert(targetIdx, item);
        }

        private void EndMenuDrag(bool suppress)
        {
            if (_menuLongPressTimer != null) _menuLongPressTimer.Stop();   // long-press never fired if still going
            if (_menuDragItem != null)
            {
                try { _menuDragItem.ReleaseMouseCapture(); } catch { }
                if (_menuDragPopup != null) _menuDragPopup.StaysOpen = false;
                // The order is saved only if the long press actually started a drag. The release
                // that ended a reorder was already kept from running the function by the item's
                // first release handler, so the next click is not suppressed.
                if (_menuDragging && _menuDragList != null)
                {
                    // Saves the panel's current child order, which the drag moves have already
                    // rearranged.
                    SaveMenuOrder(_menuDragCatTitle, _menuDragList);
                }
            }
            // All drag fields are reset in every case, so the next press starts from a clean
            // state.
            _menuDragItem = null; _menuDragList = null; _menuDragPopup = null;
            _menuDragging = false; _menuMoved = false;
        }

        private void SaveMenuOrder(string catTitle, StackPanel list)
        {
            try
            {
                // Loads the whole stored dictionary first, so saving one category's order keeps
                // the orders of the other categories.
                var order = PanelSettingsStore.Load("菜单栏顺序");
                var tags = new List<string>();
                foreach (var c in list.Children)
                {
                    var b = c as Button;
                    // Only Button children with a non-empty string Tag count, so headers and other
                    // elements are left out of the saved order.
                    if (b == null) continue;
                    var t = b.Tag as string;
                    if (!string.IsNullOrEmpty(t)) tags.Add(t);
                }
                order[catTitle] = string.Join(",", tags);
                PanelSettingsStore.Save("菜单栏顺序", order);
            }
            catch (Exception ex) { CuiLog("保存菜单顺序异常: " + ex.Message.Split('\n')[0]); }
        }

        // ---------------- 快捷栏（固定常用功能 + 可自定义增删）----------------
        // 注：快捷栏配置独立，存到工具栏快捷栏（不保存到”菜单栏..”/“菜单栏顺序”，两者互不影响）

        private static List<QuickBarItem> DefaultQuickBarItems()
        {
            // Returns fresh instances on every call, so BuildQuickBar can attach Actions without
            // touching earlier copies.
            return new List<QuickBarItem>
            {
                new QuickBarItem { Tag="convert_to_x4",   Title="转为X4",   IconName="转为X4",   Fallback="X4" },
                new QuickBarItem { Tag="text_split",      Title="文字拆单", IconName="文字拆单", Fallback="拆" },
                new QuickBarItem { Tag="batch_export",    Title="批量导出", IconName="批量导出", Fallback="导" },
                new QuickBarItem { Tag="qops_bitmap",     Title="批量转换位图", IconName="@feature:qops_bitmap", Fallback="位" },
                new QuickBarItem { Tag="dimension",       Title="尺寸标注", IconName="尺寸标注", Fallback="尺" },
                new QuickBarItem { Tag="select_same",     Title="选择相同", IconName="选择相同", Fallback="选" },
                new QuickBarItem { Tag="align_distribute",Title="对齐与分布",IconName="对齐与分布",Fallback="齐" },
                new QuickBarItem { Tag="advanced_props",  Title="高级属性", IconName="高级属性", Fallback="高" },
                new QuickBarItem { Tag="uniform_size",    Title="统一尺寸", IconName="统一尺寸", Fallback="尺" },
                new QuickBarItem { Tag="text_processor",  Title="文本处理", IconName="文本处理", Fallback="文" },
                new QuickBarItem { Tag="tube_pierce",     Title="字体穿管", IconName="字体穿管", Fallback="管" }
            };
        }

        /// <summary>
        /// Searches the catalog folders first, then the search extras. The first tag match wins,
        /// and it returns null when nothing matches.
        /// </summary>
        public static FunctionDef FindFunctionByTag(string tag)
        {
            // folders first, then the extra panels (search-only) — so custom-bar entries like
            // ”选择相同” “高级属性” “文本处理” “字体穿管” resolve to a real function.
            return FunctionCatalog.Categories.SelectMany(c => c.Items)
                .Concat(FunctionCatalog.SearchExtras)
                .FirstOrDefault(f => f.Tag == tag);
        }

        /// <summary>
        /// The fallback glyph is the first character of the name, or "" if the name is empty.
        /// Action stays null until BuildQuickBar sets it.
        /// </summary>
        public static QuickBarItem MakeItemFromFn(FunctionDef fn)
        {
            return new QuickBarItem
            {
                Tag = fn.Tag,
                Title = fn.Name,
                IconName = fn.IconName,
                Fallback = string.IsNullOrEmpty(fn.Name) ? "" : fn.Name.Substring(0, 1)
            };
        }

        private void BuildQuickBar()
        {
            _quickBarItems.Clear();
            var fixedMap = new Dictionary<string, QuickBarItem>();
            // Built from a fresh default list, so stored tags that match a default reuse these
            // instances and their hand-set titles and fallbacks.
            foreach (var f in DefaultQuickBarItems()) fixedMap[f.Tag] = f;

            string stored = null;
            var stQB = PanelSettingsStore.Load(QuickBarStorePanel);
            if (stQB != null && stQB.ContainsKey(QuickBarOrderKey)) stored = stQB[QuickBarOrderKey];
            // Only a missing key falls back to the defaults. A stored empty string leaves the
            // quick bar empty, and a tag repeated in the string is added twice.
            if (stored != null)
            {
                foreach (var t in stored.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    QuickBarItem fx;
                    if (fixedMap.TryGetValue(t, out fx)) _quickBarItems.Add(fx);
                    else if (t == "quick_ops" && fixedMap.ContainsKey("qops_bitmap")) _quickBarItems.Add(fixedMap["qops_bitmap"]);  // old key -> new
                    else { var fn = FindFunctionByTag(t); if (fn != null) _quickBarItems.Add(MakeItemFromFn(fn)); }
                }
            }
            else
            {
                _quickBarItems.AddRange(DefaultQuickBarItems());
            }

            foreach (var it in _quickBarItems)
                if (it.Action == null) { var item = it; it.Action = delegate { RunFunction(item.Tag); }; }

            // If BtnAddQuick is not in MainRow, IndexOf returns -1 and the buttons are inserted at
            // the start of the row.
            int pos = MainRow.Children.IndexOf(BtnAddQuick) + 1;
            for (int i = _quickBarItems.Count - 1; i >= 0; i--)   // 倒序插到 + 号后，保持显示顺序
                MainRow.Children.Insert(pos, CreateQuickButton(_quickBarItems[i]));
        }

        private Button CreateQuickButton(QuickBarItem item)
        {
            var btn = new Button
            {
                Style = (Style)FindResource("ToolButtonStyle"),
                Width = 32, MinWidth = 32, Height = 28,
                Margin = new Thickness(1, 0, 1, 0),
                ToolTip = item.Title,
                Tag = item
            };
            // Records the fixed step QuickBtnStep for this button instead of its 32-unit width.
            _btnWidth[btn] = QuickBtnStep;        // 固定垂直条间距（撑满排下弓形宽度补偿用）
            var grid = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var img = new Image { Width = 22, Height = 22, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var fb = new TextBlock
            {
                Text = item.Fallback, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)FindResource("ToolText"), Visibility = Visibility.Collapsed
            };
            // The image must come before the fallback text, because RefreshQuickBarIcons reads
            // Children[0] as the Image and Children[1] as the TextBlock.
            grid.Children.Add(img); grid.Children.Add(fb);
            btn.Content = grid;
            SetIcon(img, item.IconName, fb, _theme.IconFolder);

            // Ignores the click while a quick bar drag is in progress, so a drop does not also run
            // the function.
            btn.Click += (s, e) => { if (!_dragging) item.Action(); };
            btn.PreviewMouseLeftButtonDown += QuickBtn_PreviewMouseLeftButtonDown;
            btn.PreviewMouseMove += QuickBtn_PreviewMouseMove;
            btn.PreviewMouseLeftButtonUp += QuickBtn_PreviewMouseLeftButtonUp;
            btn.PreviewMouseRightButtonUp += QuickBtn_PreviewMouseRightButtonUp;
            return btn;
        }

        /// <summary>
        /// 切换明/暗主题后，把快捷栏按钮的图标换成对应主题的图标。
        /// </summary>
        private void RefreshQuickBarIcons()
        {
            try
            {
                // Assumes the quick buttons sit next to each other from QuickBarRowStart, in the
                // same order as _quickBarItems. It stops at the end of the row and skips children
                // that don't match the expected layout.
                int pos = QuickBarRowStart();
                for (int i = 0; i < _quickBarItems.Count; i++)
                {
                    int idx = pos + i;
                    if (idx >= MainRow.Children.Count) break;
                    var btn = MainRow.Children[idx] as Button;
                    if (btn == null) continue;
                    var item = btn.Tag as QuickBarItem;
                    if (item == null) continue;
                    var grid = btn.Content as Grid;
                    if (grid == null || grid.Children.Count < 2) continue;
                    var img = grid.Children[0] as Image;
                    var fallback = grid.Children[1] as TextBlock;
                    if (img == null || fallback == null) continue;
                    SetIcon(img, item.IconName, fallback, _theme.IconFolder);
                }
            }
            catch { }
        }

        // ---------------- “+”按钮：点击弹出菜单/快捷栏

        private void BtnAddQuick_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the toggle is being unchecked. When it is checked, the list is
            // rebuilt so the "已添加" marks match the current bar.
            if (BtnAddQuick.IsChecked != true) return;
            BuildAddMenuInto(AddQuickList, _quickBarItems.Select(i => i.Tag), fn => AddQuickFunction(fn));
            AddQuickPopup.IsOpen = true;
        }

        /// <summary>构建点击加入快捷栏弹窗</summary>

        public void BuildAddMenuInto(System.Windows.Controls.StackPanel list,
                                     System.Collections.Generic.IEnumerable<string> existingTags,
                                     System.Action<FunctionDef> onPick)
        {
            // Rebuilt from scratch on every call, so entries from earlier builds don't pile up.
            list.Children.Clear();
            var iconFolder = _theme.IconFolder;
            var existing = new HashSet<string>(existingTags);
            bool any = false;
            var _dbgAdd = new System.Text.StringBuilder("[+号列表] ");
            foreach (var cat in FunctionCatalog.Categories)
            {
                // Uses the same merge as the menu, so the popup shows the user's added, removed
                // and reordered functions.
                var items = MergeCategoryItems(cat, _menuCustom, _menuRemoved, _menuOrder);    // 默认+自定义-已移除 并按保存的顺序排序
                _dbgAdd.Append(cat.Title + "=" + string.Join(",", items.Select(f => f.Tag)) + " | ");
                // A category with no items after merging gets no header.
                if (items.Count == 0) continue;
                any = true;
                list.Children.Add(new TextBlock
                {
                    Text = FunctionCatalog.DisplayTitle(cat), FontSize = 11, Margin = new Thickness(10, 8, 10, 2),
                    Foreground = (Brush)FindResource("MenuText"), Opacity = 0.7
                });
                foreach (var fn in items)
                {
                    // Functions already on the bar are shown with a suffix and a tooltip but get
                    // no click handler, so they can't be added twice.
                    bool isIn = existing.Contains(fn.Tag);
                    var it = MakeMenuItem(fn.Name + (isIn ? "（已添加）" : ""), fn.IconName, iconFolder, isIn);
                    if (isIn) it.ToolTip = "已加入快捷栏，右键快捷按钮可删除";
                    else { var fn2 = fn; it.Click += (s2, e2) => onPick(fn2); }
                    list.Children.Add(it);
                }
            }
            // A placeholder line appears only when every category came out empty.
            if (!any)
                list.Children.Add(new TextBlock
                {
                    Text = "暂无可用功能", FontSize = 12, Margin = new Thickness(10, 6, 10, 6),
                    Foreground = (Brush)FindResource("MenuText"), Opacity = 0.7
                });
            // Writes one log line with each category's merged tags. A logging failure is ignored.
            try { CuiLog(_dbgAdd.ToString()); } catch {}
        }

        public void RunFunctionExternal(string tag)
        {
            // Errors are not passed back to the caller. The first line of the exception message is
            // shown as a toast.
            try { RunFunction(tag); }
            catch (Exception ex) { ShowToast("执行失败: " + ex.Message.Split('\n')[0]); }
        }
    }
}
