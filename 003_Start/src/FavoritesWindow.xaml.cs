/*
 * Shows a small floating panel for one favorites group. Each pinned tag becomes a tile that runs
 * its function through the supplied callback, and a final "+" tile opens a popup of catalog
 * functions that are not yet pinned. _order is the working list of tags. Every add or remove
 * copies it back into the group, calls the persist callback and rebuilds all tiles from scratch. A
 * theme change swaps the window's brush resources and rebuilds the tiles too. The window
 * unsubscribes from ThemeChanged when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Start
{
    public partial class FavoritesWindow : Window
    {
        private readonly ThemeManager _theme;
        private readonly Action<string> _run;          // tag -> run function
        private readonly FavGroup _group;
        private readonly Action _persist;
        /// <summary>
        /// Ordered working list of pinned tags. The tiles and the add popup both read from it.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        public FavoritesWindow(ThemeManager theme, Action<string> runFunction, FavGroup group, Action persist)
        {
            InitializeComponent();
            _theme = theme;
            _run = runFunction;
            _group = group;
            _persist = persist;
            // AddRange copies the items, so later edits to _order leave group.Tags alone until
            // SaveAndRebuild assigns a new list.
            _order.AddRange(group.Tags);
            TitleText.Text = group.Name;

            // Brushes must be in Resources before any tile is built, because tiles read WText when
            // they are created.
            ApplyTheme();
            // The handler is removed in FavoritesWindow_Closed, so the theme manager stops calling
            // into this window once it closes.
            _theme.ThemeChanged += ApplyTheme;
            Closed += FavoritesWindow_Closed;
            RebuildFavorites();
        }

        public void SetTitle(string name) { TitleText.Text = name; }

        private void FavoritesWindow_Closed(object sender, EventArgs e)
        {
            _theme.ThemeChanged -= ApplyTheme;
        }

        private void ApplyTheme()
        {
            // Replacing these entries updates anything that refers to the keys dynamically. Tiles
            // copy WText when created, which is why the rebuild follows.
            var r = Resources;
            r["WBg"] = _theme.MenuBgBrush;
            r["WBorder"] = _theme.MenuBorderBrush;
            r["WText"] = _theme.TextBrush;
            r["WHover"] = _theme.HoverBrush;
            r["WChecked"] = _theme.CheckedBrush;
            RebuildFavorites();            // icons bind theme folder, refresh colors
        }

        // ---------------- window chrome ----------------

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles collapse and returns before DragMove, so the second click
            // does not start a drag.
            if (e.ClickCount == 2) { ToggleCollapse(); return; }
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        private void BtnCollapse_Click(object sender, RoutedEventArgs e) { ToggleCollapse(); }

        private void ToggleCollapse()
        {
            // collapsed holds the new state. A visible panel is hidden and the button shows "+". A
            // hidden panel is shown again with the dash.
            bool collapsed = ContentPanel.Visibility == Visibility.Visible;
            ContentPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            BtnCollapse.Content = collapsed ? "+" : "—";
        }

        // ---------------- favorites ----------------

        private void RebuildFavorites()
        {
            // Returns silently if the panel element is not available.
            if (FavPanel == null) return;
            FavPanel.Children.Clear();
            // Tags missing from FunctionCatalog.All are skipped but kept in _order, so they stay
            // persisted. The add tile is always appended last.
            foreach (var tag in _order)
            {
                var def = Find(tag);
                if (def != null) FavPanel.Children.Add(MakeFavTile(def));
            }
            FavPanel.Children.Add(MakeAddTile());
        }

        private Button MakeFavTile(FunctionDef def)
        {
            var btn = new Button
            {
                Style = (Style)Resources["FavTile"],
                Tag = def.Tag,
                ToolTip = def.Name
            };
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(MakeImage(def.IconName, 24));
            sp.Children.Add(new TextBlock
            {
                Text = def.Name,
                FontSize = 10,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 50,
                Foreground = (Brush)Resources["WText"],
                Margin = new Thickness(0, 2, 0, 0)
            });
            btn.Content = sp;
            // Each lambda captures its own def, so every tile runs its own tag.
            btn.Click += (s, e) => RunItem(def.Tag);

            // Menu brushes are fixed at creation. They stay current only because a theme change
            // rebuilds every tile.
            var menu = new ContextMenu { Background = _theme.MenuBgBrush, Foreground = _theme.TextBrush };
            var rm = new MenuItem { Header = "移除" };
            rm.Click += (s, e) => RemoveFunction(def.Tag);
            menu.Items.Add(rm);
            btn.ContextMenu = menu;
            return btn;
        }

        private Button MakeAddTile()
        {
            var btn = new Button
            {
                Style = (Style)Resources["FavTile"],
                ToolTip = "添加功能"
            };
            btn.Content = new TextBlock
            {
                Text = "+", FontSize = 24,
                Foreground = (Brush)Resources["WText"],
                VerticalAlignment = VerticalAlignment.Center
            };
            // The button passes itself as the anchor, so the popup opens directly below the "+"
            // tile.
            btn.Click += (s, e) => OpenAddMenu(btn);
            return btn;
        }

        private void OpenAddMenu(UIElement anchor)
        {
            AddList.Children.Clear();
            // The list is rebuilt on every open, in catalog order, so it always reflects the
            // current _order.
            foreach (var def in FunctionCatalog.Categories.SelectMany(c => c.Items))
            {
                // Only unpinned menu functions are offered (not the search-only extras).
                if (_order.Contains(def.Tag)) continue;
                var item = new Button
                {
                    Style = (Style)Resources["AddItem"],
                    Tag = def.Tag
                };
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(MakeImage(def.IconName, 18));
                sp.Children.Add(new TextBlock
                {
                    Text = def.Name, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                });
                item.Content = sp;
                item.Click += (s, e) => AddFunction(def.Tag);
                AddList.Children.Add(item);
            }
            // A count of zero means every catalog item is already pinned, so one message line is
            // shown instead.
            if (AddList.Children.Count == 0)
                AddList.Children.Add(new TextBlock
                {
                    Text = "已添加全部功能", Margin = new Thickness(10, 6, 10, 6),
                    Foreground = (Brush)Resources["WText"]
                });

            AddPopup.PlacementTarget = anchor;
            AddPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            AddPopup.IsOpen = true;
        }

        private void AddFunction(string tag)
        {
            // The contains check prevents duplicate tags. The popup closes even when nothing was
            // added.
            if (!_order.Contains(tag)) { _order.Add(tag); SaveAndRebuild(); }
            AddPopup.IsOpen = false;
        }

        private void RemoveFunction(string tag)
        {
            // Removes the first matching entry. An absent tag changes nothing but still triggers a
            // save and rebuild.
            _order.Remove(tag);
            SaveAndRebuild();
        }

        private void SaveAndRebuild()
        {
            // A fresh copy means the group and this window never share one list instance.
            _group.Tags = new List<string>(_order);
            // Persist failures are swallowed. The group is already updated in memory and the tiles
            // are still rebuilt.
            try { _persist?.Invoke(); } catch { }
            RebuildFavorites();
        }

        private Image MakeImage(string iconName, double size)
        {
            return new Image
            {
                Width = size, Height = size,
                Source = IconLoader.Load(iconName, _theme.IconFolder),
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        private static FunctionDef Find(string tag)
        {
            // Returns the first entry with a matching tag, or null when there is none.
            // RebuildFavorites skips null.
            return FunctionCatalog.All.FirstOrDefault(d => d.Tag == tag);
        }

        private void RunItem(string tag)
        {
            // Exceptions from the run callback are reported in a message box with the exception
            // text instead of leaving the click handler.
            try { _run?.Invoke(tag); }
            catch (Exception ex)
            {
                MessageBox.Show("执行失败：" + ex.Message, "Start");
            }
        }
    }
}
