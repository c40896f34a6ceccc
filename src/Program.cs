/*
 * Starts a Windows Forms launcher by enabling DPI awareness and visual styles. If a pending
 * self-update is found, it hands the swap to a batch script and exits. Otherwise the first
 * command-line argument picks a mode: save settings, show the settings window, run the updater
 * without a window and write its messages to a log, or open the main launcher window. Any
 * exception that escapes is written to an error log next to the executable and shown in a message
 * box. NativeMethods declares SetWindowPos and its flag constants.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SelviVik
{
    static class Program
    {
        // DPI 感知 (不低估解析度)
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        // 有待套用的自我更新: launcher.exe.new 存在 -> 以批次檔等本程式退出後換檔並重啟
        static bool ApplyPendingSelfUpdate(string dir)
        {
            try
            {
                var pending = System.IO.Path.Combine(dir, "launcher.exe.new");
                if (!System.IO.File.Exists(pending)) return false;
                var target = System.IO.Path.Combine(dir, "launcher.exe");
                // The GUID in the file name keeps each batch file unique, so two launches cannot
                // overwrite each other's script.
                string bat = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "isan_selfupd_" + System.Guid.NewGuid().ToString("N") + ".bat");
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                // The two-second pause gives this process time to exit, because a running
                // executable cannot be replaced.
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                // Tries the move up to 15 times, one second apart, and jumps to done once the
                // pending file is gone. The %% is needed because the loop variable sits inside a
                // batch file.
                sb.AppendLine("for /l %%i in (1,1,15) do (");
                sb.AppendLine("  move /y \"" + pending + "\" \"" + target + "\" >nul 2>nul");
                sb.AppendLine("  if not exist \"" + pending + "\" goto done");
                sb.AppendLine("  timeout /t 1 /nobreak >nul");
                sb.AppendLine(")");
                // Reached only when all 15 moves failed: deletes the pending file, so the old
                // launcher started below runs instead of handing it to a new batch again.
                sb.AppendLine("del \"" + pending + "\" >nul 2>nul");
                sb.AppendLine(":done");
                sb.AppendLine("start \"\" \"" + target + "\"");
                // %~f0 expands to the script's own full path, so the batch file deletes itself.
                sb.AppendLine("del \"%~f0\"");
                System.IO.File.WriteAllText(bat, sb.ToString(), Encoding.Default);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") {
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false });
                // Returning true makes Main exit at once, which releases launcher.exe for the
                // script. Any failure returns false, and the current version then starts normally.
                return true;
            }
            catch { return false; }
        }

        [STAThread]
        static void Main()
        {
            try
            {
                // Called before any window exists, and a failure is ignored so it cannot block
                // startup.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                // 有待套用的自我更新就先套用並重啟
                if (ApplyPendingSelfUpdate(dir)) return;
                var args = Environment.GetCommandLineArgs();

                // --save-settings：儲存設定；--settings：設定視窗
                if (args.Length >= 2 && args[1] == "--save-settings")
                {
                    // giant is true only when a third argument is exactly "1". A missing or other
                    // value gives false.
                    bool giant = args.Length > 2 && args[2] == "1";
                    SettingsIO.Apply(dir, giant);
                    return;
                }
                if (args.Length >= 2 && args[1] == "--settings")
                {
                    Application.Run(new SettingsForm(dir, LauncherConfig.Load(dir)));
                    return;
                }

                if (args.Length >= 2 && args[1] == "--update")
                {
                    var cfg = LauncherConfig.Load(dir);
                    var u = new Updater(dir, cfg.UpdateBaseUrl, cfg.UpdateList, cfg.LocalVersionFile);
                    var log = new System.Collections.Generic.List<string>();
                    // The lock guards the shared list in case the updater raises events from other
                    // threads.
                    u.Status += t => { lock (log) log.Add(t); };
                    u.Detail += t => { lock (log) log.Add(t); };
                    u.Progress += p => { };
                    u.Run();
                    if (u.Failed) { lock (log) log.Add("錯誤: " + u.LastError); }
                    // Overwrites updater_log.txt on every run.
                    lock (log) System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "updater_log.txt"), log.ToArray(), Encoding.UTF8);
                    return;
                }
                Application.Run(new LauncherForm(dir));
            }
            catch (Exception ex)
            {
                // The path is computed again here because dir may not be set yet when the
                // exception occurs.
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "launcher_error.log"), DateTime.Now + "\r\n" + ex.ToString(), Encoding.UTF8); } catch { }
                MessageBox.Show(ex.ToString(), "launcher error");
            }
        }
    }

    static class NativeMethods
    {
        /// <summary>
        /// These flags are combined with bitwise OR when passed to SetWindowPos.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hAfter, int x, int y, int cx, int cy, uint flags);
    }
}
