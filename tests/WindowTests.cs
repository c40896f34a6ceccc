using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelviVik.Tests
{
    public class WindowTests
    {
        private static T Find<T>(Form f, string text) where T : Control
        {
            return f.Controls.OfType<T>().First(c => text == null || c.Text == text);
        }

        [Fact]
        public void Launcher_UpdatesThenStartsGameInGameDir()
        {
            string dir = Helpers.NewDir(), src = Helpers.NewDir(), game = Helpers.NewDir();
            string ran = Path.Combine(game, "ran.txt");
            Helpers.Zip(Path.Combine(src, "p1.zip"), "a.txt", "a");
            File.WriteAllText(Path.Combine(src, "patchlist.txt"), "1|p1.zip|0");
            Helpers.Script(Path.Combine(game, "game.sh"), "echo \"$* $(pwd)\"", ran);
            File.WriteAllText(Path.Combine(dir, "launcher.ini"),
                "[launcher]\ngame_dir=" + game + "\ngame_exe=game.sh\ngame_args=-x 7\n[update]\nbaseurl=" + src + "\n");

            using (var f = new LauncherForm(dir))
            {
                f.Show();
                var start = Find<Button>(f, "開始遊戲");
                Assert.False(start.Enabled);
                Helpers.WaitFor(() => start.Enabled);
                Assert.Equal("更新成功", Find<Label>(f, null).Text);
                Assert.True(File.Exists(Path.Combine(dir, "a.txt")));

                start.PerformClick();
                Helpers.WaitFor(() => File.Exists(ran));
                Assert.Equal("-x 7 " + game, File.ReadAllText(ran).Trim());
            }
        }

        [Fact]
        public void Launcher_MissingGameExe_NamesThePath()
        {
            string dir = Helpers.NewDir();
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "[launcher]\ngame_exe=nothere.exe\n[update]\nlist=\n");
            using (var f = new LauncherForm(dir))
            {
                f.Show();
                var start = Find<Button>(f, "開始遊戲");
                Helpers.WaitFor(() => start.Enabled);
                start.PerformClick();
                Assert.Contains(Path.Combine(dir, "nothere.exe"), Find<Label>(f, null).Text);
            }
        }

        [Fact]
        public void Launcher_LinkButtonHandsAddressToBrowser()
        {
            string dir = Helpers.NewDir(), got = Path.Combine(dir, "url.txt");
            Helpers.Script(Path.Combine(dir, "browser.sh"), "echo \"$1\"", got);
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(dir, "browser.sh"));
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "[launcher]\nhome_url=https://example.com/home\n[update]\nlist=\n");
            using (var f = new LauncherForm(dir))
            {
                f.Show();
                Find<Button>(f, "官方網站").PerformClick();
                Helpers.WaitFor(() => File.Exists(got));
                Assert.Equal("https://example.com/home", File.ReadAllText(got).Trim());
            }
        }

        [Fact]
        public void Settings_SavesGiantAndKeepTop()
        {
            string dir = Helpers.NewDir();
            using (var f = new SettingsForm(dir, LauncherConfig.Load(dir)))
            {
                f.Show();
                var giant = Find<CheckBox>(f, "巨型模式");
                var top = Find<CheckBox>(f, "啟動器保持最上層");
                Assert.False(giant.Checked);
                Assert.True(top.Checked);
                giant.Checked = true;
                top.Checked = false;
                Find<Button>(f, "儲存").PerformClick();
            }
            Assert.True(SettingsIO.Load(dir));
            Assert.False(LauncherConfig.Load(dir).KeepLauncherTop);
        }
    }
}
