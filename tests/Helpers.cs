using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 有些測試會建立視窗，不並行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviVik.Tests
{
    internal static class Helpers
    {
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "launcher_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>寫 zip：名稱、內容兩兩一組。</summary>
        public static void Zip(string path, params string[] nameContent)
        {
            using (var za = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < nameContent.Length; i += 2)
                    using (var w = new StreamWriter(za.CreateEntry(nameContent[i]).Open()))
                        w.Write(nameContent[i + 1]);
        }

        /// <summary>寫可執行的 sh 腳本：把 command 的輸出整份寫入 output（先寫暫存檔再改名，不會讀到一半）。</summary>
        public static void Script(string path, string command, string output)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + command + " > \"" + output + ".tmp\" && mv \"" + output + ".tmp\" \"" + output + "\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>處理視窗事件，等到條件成立（最多 30 秒）。</summary>
        public static void WaitFor(Func<bool> cond)
        {
            for (int i = 0; i < 600 && !cond(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(cond());
        }
    }
}
