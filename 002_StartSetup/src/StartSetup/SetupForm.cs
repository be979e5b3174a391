/*
 * Main window of the setup tool. It loads the suite rows once at construction, paints them itself,
 * and runs Program.Install off the UI thread when 安装 is pressed. Each row's hit area is stored on
 * its VersionRow during painting and read back by the click handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace StartSetup
{
    // Paints one row per CorelDRAW version; a click on a downloadable row toggles its checkbox.
    sealed class SetupForm : Form
    {
        readonly string _baseDir;
        readonly List<VersionRow> _rows;
        readonly Button _install = new Button { Text = "安装", Size = new Size(120, 34) };

        public SetupForm(string baseDir)
        {
            _baseDir = baseDir;
            _rows = Program.LoadRows(baseDir);
            Text = "Start 安装程序";
            // The height grows by 52 px per row and leaves room for one row when none are found;
            // for example, 3 rows give 120 + 156 = 276.
            ClientSize = new Size(560, 120 + Math.Max(1, _rows.Count) * 52);
            BackColor = Color.White;
            DoubleBuffered = true;
            _install.Location = new Point(ClientSize.Width - 140, ClientSize.Height - 50);
            _install.Click += OnInstall;
            Controls.Add(_install);
            MouseClick += (s, e) =>
            {
                foreach (VersionRow r in _rows)
                    if (r.Badge == "downloadable" && r.Rect.Contains(e.Location)) { r.Selected = !r.Selected; Invalidate(); }
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var title = new Font(Font.FontFamily, 13f, FontStyle.Bold))
                g.DrawString("选择要安装 Start 的 CorelDRAW 版本", title, Brushes.Black, 20, 18);
            if (_rows.Count == 0)
                g.DrawString("未找到 CorelDRAW", Font, Brushes.Gray, 20, 64);
            for (int i = 0; i < _rows.Count; i++)
            {
                VersionRow r = _rows[i];
                // Rect is recomputed on every paint and is what MouseClick tests against.
                r.Rect = new Rectangle(20, 56 + i * 52, ClientSize.Width - 40, 44);
                g.DrawRectangle(Pens.LightGray, r.Rect);
                bool dl = r.Badge == "downloadable";
                if (dl) ControlPaint.DrawCheckBox(g, r.Rect.X + 10, r.Rect.Y + 14, 16, 16, r.Selected ? ButtonState.Checked : ButtonState.Normal);
                g.DrawString(r.Name, Font, Brushes.Black, r.Rect.X + 36, r.Rect.Y + 6);
                // Downloadable rows show their target Dir from suites.json, and installed rows
                // show their program folder.
                g.DrawString(dl ? r.Suite.Dir : r.Path, Font, Brushes.Gray, r.Rect.X + 36, r.Rect.Y + 24);
                g.DrawString(dl ? "可下载" : "已安装", Font, dl ? Brushes.SteelBlue : Brushes.SeaGreen, r.Rect.Right - 60, r.Rect.Y + 14);
            }
        }

        async void OnInstall(object sender, EventArgs e)
        {
            _install.Enabled = false;
            // Install runs on a pool thread and changes these same row objects; the button stays
            // disabled meanwhile, and Invalidate repaints any badges it changed.
            string result = await Task.Run(() => Program.Install(_rows, _baseDir));
            _install.Enabled = true;
            Invalidate();
            MessageBox.Show(this, result + "\n日志：" + Program.LogPath, "Start 安装程序");
        }
    }
}
