using System.IO;
using System.Text;

namespace SelviVik
{
    /// <summary>巨型模式設定：存在 settings.ini 的 [settings] giant=1/0。</summary>
    internal static class SettingsIO
    {
        private static string PathIni(string dir)
        {
            return Path.Combine(dir, "settings.ini");
        }

        public static void Apply(string dir, bool giant)
        {
            File.WriteAllText(PathIni(dir), "[settings]\r\ngiant=" + (giant ? "1" : "0") + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>讀回巨型模式；檔案或鍵不存在時為 false。</summary>
        public static bool Load(string dir)
        {
            return new IniFile(PathIni(dir)).GetBool("settings", "giant", false);
        }
    }
}
