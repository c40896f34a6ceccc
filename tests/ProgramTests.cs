using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelviVik.Tests
{
    /// <summary>以 mono 執行建好的 launcher.exe（複製到暫存目錄）。</summary>
    public class ProgramTests
    {
        private static string NewLauncherDir()
        {
            string dir = Helpers.NewDir();
            File.Copy(typeof(Updater).Assembly.Location, Path.Combine(dir, "launcher.exe"));
            return dir;
        }

        private static void RunLauncher(string dir, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "launcher.exe") + "\" " + args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["PATH"] = dir + ":" + psi.EnvironmentVariables["PATH"];
            psi.EnvironmentVariables["LC_ALL"] = "C"; // 非 UTF-8 語系：Encoding.Default 不是 UTF-8
            using (var p = Process.Start(psi))
                Assert.True(p.WaitForExit(60000));
        }

        [Fact]
        public void Update_WritesLog()
        {
            string dir = NewLauncherDir(), src = Path.Combine(Helpers.NewDir(), "更新");
            Directory.CreateDirectory(src);
            Helpers.Zip(Path.Combine(src, "p1.zip"), "a.txt", "a");
            File.WriteAllText(Path.Combine(src, "patchlist.txt"), "1|p1.zip|0");
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "[update]\nbaseurl=" + src + "\n");

            RunLauncher(dir, "--update");
            string log = File.ReadAllText(Path.Combine(dir, "updater_log.txt"));
            Assert.Contains("v1 p1.zip: 解壓 1 檔，覆蓋 1 檔，略過 0 檔", log);
            Assert.Contains("更新成功", log);
        }

        [Fact]
        public void SaveSettings_TurnsGiantOnThenOff()
        {
            string dir = NewLauncherDir();
            RunLauncher(dir, "--save-settings 1");
            Assert.True(SettingsIO.Load(dir));
            RunLauncher(dir, "--save-settings 0");
            Assert.False(SettingsIO.Load(dir));
        }

        [Fact]
        public void PendingSelfUpdate_HandsBatchToCmd_AndExits()
        {
            string dir = NewLauncherDir(), got = Path.Combine(dir, "got.bat");
            string pending = Path.Combine(dir, "launcher.exe.new"), target = Path.Combine(dir, "launcher.exe");
            File.WriteAllText(pending, "x");
            Helpers.Script(Path.Combine(dir, "cmd.exe"), "cat \"$2\"", got);

            RunLauncher(dir, "--update");
            Helpers.WaitFor(() => File.Exists(got));
            string batch = File.ReadAllText(got);
            Assert.Contains("move /y \"" + pending + "\" \"" + target + "\"", batch);
            Assert.Contains("del \"" + pending + "\"", batch); // 十五次都移不成時不再交給新批次
            Assert.False(File.Exists(Path.Combine(dir, "updater_log.txt")));
        }
    }
}
