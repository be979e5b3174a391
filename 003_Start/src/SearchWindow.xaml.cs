/*
 * Shows a searchable, themed list of the entries in FunctionCatalog and runs the one the user
 * picks. Each list item carries a "tag|name" string in its Tag. Typing hides the items that don't
 * match, Enter runs the first visible one, and clicks run the clicked one; all of these go through
 * RunItem. RunItem either passes the tag to the run callback given to the constructor or, for a
 * single click on a quick-operation entry, calls ExecuteDirect on QuickOpsPanel with the name and
 * the app object. The window copies ThemeManager's brushes into its own resources and stops
 * following theme changes when it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Start
{
    public partial class SearchWindow : Window
    {
        // QuickOpsPanel is reached through reflection so this window does not depend on it directly
        private static readonly System.Type QuickOpsType =
            System.Type.GetType("Start.QuickOpsPanel, Start");

        private readonly ThemeManager _theme;
        /// <summary>
        /// Receives only the tag part of an item, never its name. A null callback makes running a
        /// non-quick-operation item do nothing.
        /// </summary>
        private readonly Action<string> _run;
        /// <summary>
        /// Passed unchanged to QuickOpsPanel.ExecuteDirect. This window never reads it.
        /// </summary>
        private readonly object _app;

        public SearchWindow(ThemeManager theme, Action<string> runFunction, object app)
        {
            InitializeComponent();
            _theme = theme;
            _run = runFunction;
            _app = app;
            // Applied once before subscribing so the window is themed even if ThemeChanged never
            // fires.
            ApplyTheme();
            _theme.ThemeChanged += ApplyTheme;
            Closed += SearchWindow_Closed;
            FunctionList.PreviewMouseLeftButtonDown += FunctionList_PreviewMouseLeftButtonDown;
            // Items are built before the window is shown, so the search and Enter handlers always
            // have a filled list to walk.
            LoadFunctions();
            // 以宿主进程的主窗体为 Owner，使本窗口始终显示在主窗体之上。
            try
            {
                IntPtr owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                // A zero handle means the process has no main window yet, and then the window
                // keeps no owner. Any failure in this lookup is swallowed, so a missing owner
                // never stops the window from opening.
                if (owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;
            }
            catch { }
        }

        private void SearchWindow_Closed(object sender, EventArgs e)
        {
            // Removes the handler that the constructor added, so the longer-lived ThemeManager no
            // longer holds a reference to the closed window.
            _theme.ThemeChanged -= ApplyTheme;
        }

        private void ApplyTheme()
        {
            // Writes the current brushes under the W* keys in this window's own resources, so the
            // XAML that uses these keys picks up each new theme.
            var r = Resources;
            r["WBg"] = _theme.MenuBgBrush;
            r["WBorder"] = _theme.MenuBorderBrush;
            r["WText"] = _theme.TextBrush;
            r["WHover"] = _theme.HoverBrush;
            r["WChecked"] = _theme.CheckedBrush;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            Keyboard.Focus(SearchBox);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the title bar collapses or expands the window instead of starting
            // a drag.
            if (e.ClickCount == 2)
            {
                ToggleCollapse();
                return;
            }
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnCollapse_Click(object sender, RoutedEventArgs e) => ToggleCollapse();

        private void ToggleCollapse()
        {
            // Flips between the two states. When the content is visible it collapses and the
            // button shows "+"; when it is collapsed it reappears and the button shows "—".
            bool visible = ContentPanel.Visibility == Visibility.Visible;
            ContentPanel.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            BtnCollapse.Content = visible ? "+" : "—";
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The text is trimmed before matching, so a query of only spaces shows every item.
            string text = SearchBox.Text.Trim();
            foreach (var item in FunctionList.Items)
            {
                var li = FunctionList.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                // Items that have no generated container are skipped and keep their current
                // visibility.
                if (li == null) continue;
                string content = li.Content as string ?? item.ToString() ?? "";
                // The match is a case-insensitive substring search on the display name. For
                // example, "ali" matches "Align Left".
                bool match = string.IsNullOrEmpty(text) || content.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                li.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void LoadFunctions()
        {
            FunctionList.Items.Clear();
            foreach (var fn in FunctionCatalog.All)
            {
                FunctionList.Items.Add(new ListBoxItem
                {
                    Tag = fn.Tag + "|" + fn.Name,
                    Content = fn.Name,
                    Style = (Style)TryFindResource("WListItem")
                });
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Runs only the first item, in list order, that the filter left visible. Enter
                // does nothing when every item is hidden.
                foreach (var item in FunctionList.Items)
                {
                    var li = FunctionList.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                    if (li != null && li.Visibility == Visibility.Visible)
                    {
                        RunItem(li.Tag?.ToString());
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        private void FunctionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FunctionList.SelectedItem is ListBoxItem li)
            {
                string tag = li.Tag?.ToString();
                // Resetting the selection lets the next click on the same item raise
                // SelectionChanged again.
                FunctionList.SelectedIndex = -1;
                // Passing isClick marks this as a single click, which RunItem needs to run
                // quick-operation entries directly.
                RunItem(tag, isClick: true);
            }
        }

        private void FunctionList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The second click of a double-click on an item must not select it again, or it would
            // run twice. Clicks on the scroll bar pass.
            if (e.ClickCount > 1 && ItemsControl.ContainerFromElement(FunctionList, e.OriginalSource as DependencyObject) != null)
                e.Handled = true;
        }

        private void FunctionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FunctionList.SelectedItem is ListBoxItem li)
            {
                string tag = li.Tag?.ToString();
                // Clears QuickOpsPanel's PendingAction before running the item. Unlike a single
                // click, this call does not set isClick.
                QuickOpsClearPending();
                RunItem(tag);
                e.Handled = true;
            }
        }

        private void RunItem(string tagAndName, bool isClick = false)
        {
            if (string.IsNullOrEmpty(tagAndName)) return;
            // Splits at the first '|' only, so a name can contain '|'. For example, "q|A|B" gives
            // tag "q" and name "A|B". A Tag without '|' gives an empty name.
            var parts = tagAndName.Split(new[] { '|' }, 2);
            string tag = parts[0];
            string name = parts.Length > 1 ? parts[1] : "";
            // 单击快捷操作项（非面板本身）：直接执行该操作
            bool isQuickOpsItem = isClick && FunctionCatalog.IsQuickOpsTag(tag)
                                 && !string.IsNullOrEmpty(name)
                                 && !FunctionCatalog.IsQuickOpsPanelName(name);
            // Quick-operation entries bypass the run callback. The panel entry itself, and any
            // entry without a name, still go through _run.
            if (isQuickOpsItem)
            {
                QuickOpsExecuteDirect(name, _app);
                return;
            }
            // An exception from the callback is shown to the user instead of reaching the WPF
            // event handler.
            try { _run?.Invoke(tag); }
            catch (Exception ex) { MessageBox.Show("执行失败：" + ex.Message, "Start"); }
        }

        private static void QuickOpsExecuteDirect(string name, object app)
        {
            try
            {
                if (QuickOpsType != null)
                    QuickOpsType.GetMethod("ExecuteDirect")?.Invoke(null, new object[] { name, app });
            }
            catch { }
        }

        private static void QuickOpsSetPending(string name)
        {
            try
            {
                if (QuickOpsType != null)
                    QuickOpsType.GetField("PendingAction").SetValue(null, name);
            }
            catch { }
        }

        private static void QuickOpsClearPending()
        {
            try
            {
                // Writes null into the static PendingAction field. A missing type is skipped, and
                // any exception is swallowed.
                if (QuickOpsType != null)
                    QuickOpsType.GetField("PendingAction").SetValue(null, null);
            }
            catch { }
        }

        private static void QuickOpsFireAction(string name)
        {
            try
            {
                if (QuickOpsType != null)
                    (QuickOpsType.GetField("ActionRequested")?.GetValue(null) as MulticastDelegate)
                        ?.DynamicInvoke(new object[] { name });
            }
            catch { }
        }
    }
}
