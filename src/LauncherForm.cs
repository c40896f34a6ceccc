using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SelviVik
{
    /// <summary>
    /// 主視窗：顯示後在背景執行緒跑更新，完成後才可開始遊戲；
    /// 另有官方網站 / Discord / YouTube 連結與設定。
    /// </summary>
    internal class LauncherForm : Form
    {
        private readonly string _dir;
        private readonly LauncherConfig _cfg;
        private readonly Label _status = new Label();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Button _start;
        private Updater _updater;

        public LauncherForm(string dir)
        {
            _dir = dir;
            _cfg = LauncherConfig.Load(dir);

            Text = "登入器";
            BackgroundImage = ResourceLoader.Load("bg.png");
            ClientSize = BackgroundImage.Size;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            using (var ms = new MemoryStream(ResourceLoader.Bytes("launcher.ico")))
                Icon = new Icon(ms);

            int w = ClientSize.Width - 40, y = ClientSize.Height - 45;
            _status.SetBounds(20, y - 60, w, 20);
            _status.BackColor = Color.Transparent;
            _status.ForeColor = Color.White;
            _bar.SetBounds(20, y - 35, w, 20);
            Controls.Add(_status);
            Controls.Add(_bar);

            _start = AddButton("開始遊戲", 0, StartGame);
            _start.Enabled = false; // 更新跑完才可開始
            AddButton("官方網站", 1, delegate { OpenUrl(_cfg.HomeUrl); });
            AddButton("Discord", 2, delegate { OpenUrl(_cfg.DiscordUrl); });
            AddButton("YouTube", 3, delegate { OpenUrl(_cfg.YoutubeUrl); });
            AddButton("設定", 4, delegate { using (var f = new SettingsForm(_dir, _cfg)) f.ShowDialog(this); });
        }

        private Button AddButton(string text, int i, EventHandler click)
        {
            int w = (ClientSize.Width - 40 - 4 * 10) / 5;
            var b = new Button();
            b.Text = text;
            b.SetBounds(20 + i * (w + 10), ClientSize.Height - 45, w, 30);
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        /// <summary>交給視窗執行緒；視窗已關閉時略過。</summary>
        private void Ui(Action a)
        {
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_cfg.KeepLauncherTop)
                NativeMethods.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);

            _updater = new Updater(_dir, _cfg.UpdateBaseUrl, _cfg.UpdateList, _cfg.LocalVersionFile);
            _updater.Status += t => Ui(() => _status.Text = t);
            _updater.Progress += p => Ui(() => _bar.Value = p);
            var th = new Thread(() =>
            {
                _updater.Run();
                Ui(() =>
                {
                    if (_updater.Failed) _status.Text = "更新失敗：" + _updater.LastError;
                    _start.Enabled = true;
                });
            });
            th.IsBackground = true;
            th.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 正在覆蓋檔案時不可關閉
            if (_updater != null && _updater.Writing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void StartGame(object sender, EventArgs e)
        {
            // game_dir 留空即啟動器所在目錄
            string root = string.IsNullOrEmpty(_cfg.GameDir) ? _dir : _cfg.GameDir;
            string exe = Path.Combine(root, _cfg.GameExe);
            if (!File.Exists(exe))
            {
                _status.Text = "找不到遊戲程式：" + exe;
                return;
            }
            var psi = new ProcessStartInfo(exe, _cfg.GameArgs);
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(url); }
            catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", url); } // Mono on Linux
        }
    }
}
