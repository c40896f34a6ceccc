/*
 * Keeps the launcher settings in a launcher.ini file inside the given game directory and reads
 * them with a small line-based INI parser. LauncherConfig.Load starts from the field defaults.
 * When no file exists it writes those defaults out as a new file; otherwise it replaces a field
 * only when its key is present in the file. IniFile parses the whole file once, in its
 * constructor, into section and key dictionaries that ignore case, so later Get calls never read
 * the disk again.
 */
using System;
using System.IO;
using System.Text;

namespace SelviVik
{
    /// <summary>
    /// 启动器配置：
    ///   [launcher] 链接与游戏启动：discord、youtube、官网、游戏目录与参数
    ///   [update] 更新：baseurl、list、localver
    /// </summary>
    internal class LauncherConfig
    {
        public string HomeUrl = "";
        public string DiscordUrl = "https://discord.gg/";
        public string YoutubeUrl = "https://www.youtube.com/";
        public string GameDir = "";
        public string GameExe = "loginp.exe";
        public string GameArgs = "1";
        public bool KeepLauncherTop = true;
        public string UpdateBaseUrl = "";
        public string UpdateList = "patchlist.txt";      // 更新列表文件名
        public string LocalVersionFile = "launcher_ver.dat"; // 记录已更新版本号

        /// <summary>
        /// The ini always sits directly in gameDir, so Load and Save called with the same argument
        /// address the same file.
        /// </summary>
        private static string PathIni(string gameDir)
        {
            return Path.Combine(gameDir, "launcher.ini");
        }

        public static LauncherConfig Load(string gameDir)
        {
            var c = new LauncherConfig();
            string p = PathIni(gameDir);
            // On first run the defaults are saved and returned, which leaves an editable template.
            // For an existing file, each Get falls back to the current field value, so any key
            // missing from the file keeps its default.
            if (!File.Exists(p))
            {
                c.Save(gameDir);
                return c;
            }
            var iniFile = new IniFile(p);
            c.HomeUrl = iniFile.Get("launcher", "home_url", c.HomeUrl);
            c.DiscordUrl = iniFile.Get("launcher", "discord_url", c.DiscordUrl);
            c.YoutubeUrl = iniFile.Get("launcher", "youtube_url", c.YoutubeUrl);
            c.GameDir = iniFile.Get("launcher", "game_dir", c.GameDir);
            c.GameExe = iniFile.Get("launcher", "game_exe", c.GameExe);
            c.GameArgs = iniFile.Get("launcher", "game_args", c.GameArgs);
            c.UpdateBaseUrl = iniFile.Get("update", "baseurl", c.UpdateBaseUrl);
            // A list key takes priority over manifest, because the inner Get supplies the
            // fallback. A file with only manifest=a.txt gives "a.txt", and a file with neither key
            // gives "patchlist.txt".
            c.UpdateList = iniFile.Get("update", "list", iniFile.Get("update", "manifest", c.UpdateList));
            c.LocalVersionFile = iniFile.Get("update", "localver", c.LocalVersionFile);
            // Any present value other than 1, true or yes (case-insensitive) reads as false,
            // including 0 and an empty value.
            c.KeepLauncherTop = iniFile.GetBool("launcher", "keep_top", c.KeepLauncherTop);
            return c;
        }

        /// <summary>
        /// Rewrites the entire file, so any text not produced here is replaced. keep_top is written
        /// as 1/0 so that GetBool reads it back unchanged.
        /// </summary>
        public void Save(string gameDir)
        {
            var sb = new StringBuilder();
            sb.AppendLine("; 造勢英雄 启动器配置（改完重启启动器生效）");
            sb.AppendLine("[launcher]");
            sb.AppendLine("home_url=" + HomeUrl);
            sb.AppendLine("discord_url=" + DiscordUrl);
            sb.AppendLine("youtube_url=" + YoutubeUrl);
            sb.AppendLine("; 啟動器與遊戲同一個目錄時留空；放別處時填遊戲根目錄（例如 D:\\Game\\Sanguo_Client）");
            sb.AppendLine("game_dir=" + GameDir);
            sb.AppendLine("game_exe=" + GameExe);
            sb.AppendLine("game_args=" + GameArgs);
            sb.AppendLine("keep_top=" + (KeepLauncherTop ? "1" : "0"));
            sb.AppendLine();
            sb.AppendLine("[update]");
            sb.AppendLine("; baseurl 是更新資料根路徑（Cloudflare R2 自訂域名），zip 包與列表都拼在它後面");
            sb.AppendLine("baseurl=" + UpdateBaseUrl);
            sb.AppendLine("; list 是更新列表檔（可只寫檔名，可填完整 http(s) 地址，也可填本地路徑）");
            sb.AppendLine("list=" + UpdateList);
            sb.AppendLine("; localver 是本地版本號檔名（放遊戲根目錄），每完成一次更新寫入最新版本號");
            sb.AppendLine("localver=" + LocalVersionFile);
            sb.AppendLine("; 列表每一行：版本號|zip檔名|是否更新登入器(1/0)");
            // The file is written as UTF-8 without a byte-order mark. IniFile still strips a
            // leading mark, so files saved by other editors also parse.
            File.WriteAllText(PathIni(gameDir), sb.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>读写最小 INI（段[ ]、键=值、分号/井号注释），逐行解析。</summary>
    internal class IniFile
    {
        /// <summary>
        /// Maps section name to a key-to-value map. Both levels ignore case, so [Launcher] or
        /// HOME_URL match the lower-case names that Load asks for.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> sec =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path)
        {
            // A missing file leaves the table empty, so every Get returns its default.
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            string curSec = "";
            foreach (string raw in lines)
            {
                // The byte-order mark is stripped after trimming, so a marked first line is still
                // recognised as a header or a key.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0) continue;
                if (line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[ update ]" becomes "update". A repeated header reuses the existing map, so
                    // its keys merge, and a later duplicate key overwrites an earlier one.
                    curSec = line.Substring(1, line.Length - 2).Trim();
                    if (!sec.ContainsKey(curSec)) sec[curSec] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=' (empty key). Only the
                // first '=' splits the line, so "a=b=c" gives key "a" and value "b=c".
                if (eq <= 0) continue;
                // Keys that appear before any header are stored under the empty-string section
                // name.
                if (!sec.ContainsKey(curSec)) sec[curSec] = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sec[curSec][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string Get(string s, string k, string def)
        {
            // def is returned only when the section or key is absent; a key that is present but
            // empty returns "".
            if (!sec.ContainsKey(s) || !sec[s].ContainsKey(k))
                return def;
            return sec[s][k];
        }

        public bool GetBool(string s, string k, bool def)
        {
            // The default is first converted to "1" or "0", so a missing key goes through the same
            // test as a stored value.
            string v = Get(s, k, def ? "1" : "0").Trim();
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
