/*
 * Loads or saves a layout slot named by the first character of the clicked element's Tag. A layout
 * pairs the plugin's favorite groups with a CDR workspace snapshot, and any exception from the
 * workspace step becomes a message.
 */
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    public partial class ControlUI : UserControl
    {
        private void ApplyLayout(char slot)
        {
            LogoPopup.IsOpen = false;

            // A null result keeps the current groups and windows, but the workspace switch below
            // still runs.
            var loaded = LayoutStore.Load(slot);
            if (loaded != null)
            {
                // Windows of the old groups are closed before replacement, and a failing Close is
                // ignored so the rest still close.
                foreach (var w in _favWindows.Values)
                {
                    try { w.Close(); } catch { }
                }
                _favWindows.Clear();
                _groups = loaded;
                FavoritesStore.Save(_groups);
                BuildGroupsMenu();
            }

            bool needRestart = false;
            string err = null;
            try { err = WorkspaceSnapshot.Apply(_app, slot, out needRestart); }
            catch { err = "X4 宿主模式暂不支持 CDR 工作区切换。"; }
            MessageBox.Show(string.IsNullOrEmpty(err)
                ? "已切换到布局 " + slot + "。"
                : err, "Start");
        }

        private void SaveLayout(char slot)
        {
            LayoutStore.Save(slot, _groups);
            string cdrErr = null;
            try { cdrErr = WorkspaceSnapshot.Save(_app, slot); }
            catch { cdrErr = "X4 宿主模式暂不支持 CDR 工作区保存。"; }
            
            LogoPopup.IsOpen = false;
            
            // Null means success, the restart marker means the slot was just created, and any
            // other text is a failure reason.
            string suffix = cdrErr == null
                ? "当前完整布局已保存到 " + slot + "，之后左键 " + slot + " 即可即时切换。"
                : (cdrErr == "__NEED_RESTART__"
                    ? "布局 " + slot + " 已保存。这是首次创建该布局，请重启一次 CDR，之后即可左键即时切换。"
                    : "插件布局已保存；CDR 工作区保存失败：" + cdrErr);
            MessageBox.Show(suffix, "Start");
        }

        // 关于菜单的布局 A/B/C 按钮：左键切换，右键保存
        private void Layout_Click(object sender, RoutedEventArgs e) => ApplyLayout(((string)((FrameworkElement)sender).Tag)[0]);
        private void Layout_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => SaveLayout(((string)((FrameworkElement)sender).Tag)[0]);
    }
}
