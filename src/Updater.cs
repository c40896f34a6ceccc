/*
 * Brings a game directory up to the newest patch listed in an update list. Run reads the list over
 * HTTP(S) or from disk and keeps only the entries whose version is greater than the number in the
 * local version file. It then applies them in ascending order: each zip is downloaded or copied
 * into _update_tmp, extracted to a per-version folder, and copied over the game directory, and
 * then its version is recorded. Because the version is saved after every patch, a failure ends the
 * run with earlier patches kept, and the next run resumes at the first unapplied one. Callers
 * follow the run only through the Status, Detail and Progress events and the Failed, LastError and
 * Writing members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.IO.Compression;

namespace SelviVik
{
    /// <summary>
    /// 自动更新：从 [update] 的 list 取“更新列表”，对比本地 localver 进度，
    /// 按顺序下载 zip（baseurl 拼前缀）并解压覆盖到游戏目录（即启动器所在目录）。
    /// 列表标记更新登入器时，包内的 launcher.exe 写为 launcher.exe.new。
    /// </summary>
    internal class Updater
    {
        /// <summary>
        /// One parsed list line. VersionNumber orders the entries and decides whether they are
        /// pending, File is resolved through Url, and UpdateLauncher selects how CopyTree handles a
        /// root launcher.exe.
        /// </summary>
        public class Entry
        {
            public int VersionNumber;
            public string File;
            public bool UpdateLauncher; // 本次更新是否包含登入器
        }

        public event Action<string> Status;      // 状态文本：正在更新中 / 更新成功 / 更新失败
        public event Action<string> Detail;      // 每个文件的解压明细（写日志用）
        /// <summary>
        /// Stays at 99 or below while patches are being applied. 100 is sent for success or an
        /// early nothing-to-do result, and 0 on failure.
        /// </summary>
        public event Action<int> Progress;       // 0~100

        /// <summary>
        /// Set only in Run's outer catch, together with LastError; it is never reset afterwards.
        /// </summary>
        public bool Failed { get; private set; }
        public string LastError { get; private set; }
        /// <summary>
        /// Declared volatile so another thread polling it sees changes promptly. It is true only
        /// while CopyTree writes into the game directory and is cleared in a finally block even if
        /// a copy throws.
        /// </summary>
        public volatile bool Writing = false;    // 解压覆盖期间为 true

        private readonly string _gameDir;
        private readonly string _baseUrl;
        private readonly string _list;
        private readonly string _localVerName;

        public Updater(string gameDir, string baseUrl, string list, string localVerName)
        {
            _gameDir = gameDir;
            // Trailing slashes are removed so that Url can always join with exactly one '/'.
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            _list = (list ?? "").Trim();
            _localVerName = string.IsNullOrWhiteSpace(localVerName) ? "launcher_ver.dat" : localVerName.Trim();
            // 避免把本地版本文件误写成 version.dat（不该存在）
            if (_localVerName.Equals("version.dat", StringComparison.OrdinalIgnoreCase))
                _localVerName = "launcher_ver.dat";
        }

        /// <summary>把相对路径解析成实际地址（http(s) 或本地/UNC 路径）</summary>
        private string Url(string relative)
        {
            if (relative == null) relative = "";
            // 已是完整地址或绝对路径，原样使用
            if (relative.StartsWith("http://") || relative.StartsWith("https://")) return relative;
            if (Path.IsPathRooted(relative) || relative.StartsWith("\\\\")) return relative;
            if (string.IsNullOrEmpty(_baseUrl)) return relative;

            if (_baseUrl.StartsWith("http://") || _baseUrl.StartsWith("https://"))
            {
                // 给 URL 做简单编码（空格等）
                return _baseUrl + "/" + Uri.EscapeUriString(relative.Replace('\\', '/'));
            }
            return Path.Combine(_baseUrl, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>读文本：远程用 HTTP GET，本地用 File（强制 UTF-8）</summary>
        private string ReadText(string target)
        {
            if (target.StartsWith("http://") || target.StartsWith("https://"))
            {
                var req = (HttpWebRequest)WebRequest.Create(target);
                req.UserAgent = "SelviVikLauncher/1.0";
                // Asks intermediate caches not to serve a stale copy of the list.
                req.Headers["Cache-Control"] = "no-cache";
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                // 自动解压 gzip/deflate（列表若被服务器压缩也能读出来）
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // A non-success HTTP status makes GetResponse throw a WebException, which Run
                // inspects for 404.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            return File.ReadAllText(target, Encoding.UTF8);
        }

        /// <summary>解析列表（按版本号升序）</summary>
        private List<Entry> Parse(string text)
        {
            // Example: the lines "3|c.zip", "# note", "1|a.zip|1" and "x|b.zip" produce entry 1
            // (UpdateLauncher true) followed by entry 3. The comment line and the non-numeric
            // version are dropped, and fields after the third are ignored.
            var list = new List<Entry>();
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0) continue;
                if (line.StartsWith("#") || line.StartsWith(";")) continue;

                // 格式：版本号|zip文件名|是否更新登入器(1/0)
                var parts = line.Split('|');
                if (parts.Length < 2) continue;

                int ver;
                if (!int.TryParse(parts[0].Trim(), out ver)) continue;

                var e = new Entry();
                e.VersionNumber = ver;
                e.File = parts[1].Trim();
                // 第三段为 1 时表示压缩包内会更新登入器
                e.UpdateLauncher = parts.Length > 2 && parts[2].Trim() == "1";
                if (e.File.Length == 0) continue;
                list.Add(e);
            }

            // Sorting here lets Run apply patches in version order regardless of their order in
            // the list.
            list.Sort(delegate(Entry a, Entry b) { return a.VersionNumber.CompareTo(b.VersionNumber); });
            return list;
        }

        /// <summary>读本地版本号（取第一行的数字，读不到或不是数字时为 0）</summary>
        private int LocalVersion()
        {
            try
            {
                string p = Path.Combine(_gameDir, _localVerName);
                if (!File.Exists(p)) return 0;
                string raw = File.ReadAllText(p, Encoding.UTF8).Trim();
                // Only the first line counts: "12\r\nnote" gives 12. A missing file, a read error
                // or a non-number gives 0, which makes every listed patch pending.
                string firstLine = raw.Replace("\r", "").Split('\n')[0].Trim();
                int v;
                return int.TryParse(firstLine, out v) ? v : 0;
            }
            catch { return 0; }
        }

        /// <summary>写入本地版本号（纯数字，方便人眼看）</summary>
        private void SaveLocalVersion(int ver)
        {
            // Replaces the file with just the number. Run calls this after each patch, so the file
            // always holds the last version that was fully copied.
            File.WriteAllText(Path.Combine(_gameDir, _localVerName), ver.ToString(), new UTF8Encoding(false));
        }

        /// <summary>把一个目录的内容复制到另一个目录（相对结构保留）。</summary>
        private static void CopyTree(string srcDir, string dstDir, bool launcherFlag, out int copied, out int skipped)
        {
            // Only a launcher.exe at the root of the patch gets special handling; a launcher.exe
            // in a subfolder is copied like any other file. Existing files in dstDir are
            // overwritten.
            copied = 0; skipped = 0;
            var files = Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories);
            foreach (var f in files)
            {
                // The relative path is the file path minus the srcDir prefix and any leading
                // separator, so the folder structure is kept under dstDir.
                string rel = f.Substring(srcDir.Length).TrimStart('\\', '/');
                if (rel.Length == 0) continue;
                // 列表未标记更新登入器时，跳过包内的 launcher.exe
                bool isLauncher = rel.Equals("launcher.exe", StringComparison.OrdinalIgnoreCase);
                if (isLauncher && !launcherFlag) { skipped++; continue; }

                string dst = (isLauncher && launcherFlag)
                    ? Path.Combine(dstDir, "launcher.exe.new")   // 启动器不能覆盖自己，下次启动再换
                    : Path.Combine(dstDir, rel);

                string dir = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(f, dst, true);
                copied++;
            }
        }

        /// <summary>
        /// 把更新包 zip 解压到输出目录。
        ///
        /// 更新包内可能多包一层外层目录，例如：
        ///   v32.zip/v32/GameData/sgp01m.gp
        /// 而游戏里真正的相对路径是 GameData/sgp01m.gp（无 v32 前缀）。
        ///
        /// 规则（自适应两种包）：
        ///  1) 若所有条目都在同一个顶层目录下，且该目录名不在已知的游戏目录/文件名中，
        ///     视为「外层包裹目录」剥掉它。
        ///  2) 否则按原路径直接写入，不剥层。
        /// 含 ".." 的条目与绝对路径条目会被跳过。
        /// 返回总共解压（写入）的文件数。
        /// </summary>
        private static int ExtractZip(string zipPath, string outDir, string[] knownRoots)
        {
            // Entry names are collected first because the decision to strip a wrapper folder needs
            // every file name before anything is written.
            int total = 0;
            using (var za = ZipFile.OpenRead(zipPath))
            {
                // 先收集所有文件名（统一用 '/'，跳过目录条目），供包裹层判断
                var names = new List<string>();
                foreach (var e in za.Entries)
                {
                    string n = (e.FullName ?? "").Replace('\\', '/').Trim();
                    if (n.Length == 0) continue;
                    if (n.EndsWith("/")) continue;
                    names.Add(n);
                }

                // 判断是否为「单一顶层目录 + /」的包裹结构（如 v32/GameData/...）
                string wrapperToStrip = null;
                // The candidate wrapper is the first path segment of the first file, and every
                // other file must share it. Example: v32/GameData/a.gp and v32/b.txt, with no v32
                // among the known roots, are written as GameData/a.gp and b.txt. If all entries
                // sit under GameData and the game directory already has GameData, nothing is
                // stripped.
                if (names.Count > 0 && names[0].Contains("/"))
                {
                    string top = names[0].Substring(0, names[0].IndexOf('/'));
                    bool everyIn = true;
                    foreach (var n in names)
                    {
                        if (!n.Contains("/") || !n.StartsWith(top + "/", StringComparison.OrdinalIgnoreCase))
                        {
                            everyIn = false;
                            break;
                        }
                    }
                    if (everyIn)
                    {
                        // 只有当 top 不是真实游戏目录时才当作包裹层剥掉
                        bool isKnownGameDir = false;
                        foreach (var kd in knownRoots)
                        {
                            if (kd.Equals(top, StringComparison.OrdinalIgnoreCase)) { isKnownGameDir = true; break; }
                        }
                        if (!isKnownGameDir) wrapperToStrip = top;
                    }
                }

                foreach (var entry in za.Entries)
                {
                    string name = (entry.FullName ?? "").Replace('\\', '/').Trim();
                    if (name.Length == 0 || name.EndsWith("/")) continue;

                    if (wrapperToStrip != null && name.StartsWith(wrapperToStrip + "/", StringComparison.OrdinalIgnoreCase))
                        name = name.Substring(wrapperToStrip.Length + 1);

                    if (name.Length == 0) continue;
                    // Entries whose name contains ".." anywhere or is rooted are neither written
                    // nor counted.
                    if (name.Contains("..") || Path.IsPathRooted(name)) continue; // 防止路径穿越

                    string dst = Path.Combine(outDir, name.Replace('/', Path.DirectorySeparatorChar));
                    string dstDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);

                    // File.Create truncates any existing file, so a later entry with the same path
                    // overwrites an earlier one.
                    using (var src = entry.Open())
                    using (var dstStream = File.Create(dst))
                        src.CopyTo(dstStream);
                    total++;
                }
            }
            return total;
        }

        private void Log(string s) { if (Detail != null) Detail(s); }

        public void Run()
        {
            try
            {
                // With neither a list nor a base configured, reports this and finishes at 100
                // without touching the disk.
                if (string.IsNullOrWhiteSpace(_list) && string.IsNullOrWhiteSpace(_baseUrl))
                {
                    Status("未設定更新源"); Progress(100);
                    return;
                }

                Status("正在更新中");
                Progress(0);

                string listText;
                try { listText = ReadText(Url(_list)); }
                catch (WebException wex)
                {
                    // Only an HTTP 404 on the list counts as "no update published"; every other
                    // error, including a missing local list file, reaches the outer catch.
                    if (wex.Response is HttpWebResponse && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.NotFound)
                    { Status("未發佈更新"); Progress(100); return; }
                    throw;
                }
                var all = Parse(listText);

                if (all.Count == 0)
                {
                    // 列表为空等于没有补丁
                    Status("未發佈更新"); Progress(100);
                    return;
                }

                int local = LocalVersion();
                var pending = new List<Entry>();
                // Example: local version 3 and list versions 1, 2, 4, 5 leave 4 and 5 pending.
                foreach (var e in all) if (e.VersionNumber > local) pending.Add(e);

                if (pending.Count == 0)
                {
                    Status("更新成功");
                    Progress(100);
                    return;
                }

                int total = pending.Count;
                int done = 0;
                // 暂存目录
                string tmpDir = Path.Combine(_gameDir, "_update_tmp");
                // A folder left by an interrupted run is removed first. If deletion fails, the
                // error is ignored and the existing folder is reused.
                if (Directory.Exists(tmpDir))
                {
                    try { Directory.Delete(tmpDir, true); } catch { }
                }
                Directory.CreateDirectory(tmpDir);

                foreach (var entry in pending)
                {
                    Status("正在更新中");

                    // The downloaded copy is named by version number, not by the list's file name.
                    string local_zip = Path.Combine(tmpDir, "v" + entry.VersionNumber + ".zip");
                    // 下载（HTTP 用 WebClient 带进度；本地路径直接复制）
                    string src = Url(entry.File);
                    if (src.StartsWith("http://") || src.StartsWith("https://"))
                    {
                        using (var wc = new WebClient())
                        {
                            wc.Headers.Add("User-Agent", "SelviVikLauncher/1.0");
                            // Each patch owns an equal share of the bar. With 4 patches and 1
                            // done, the base is 25; a download at 50% adds (int)(50 × 25 / 100) =
                            // 12, so 37 is reported.
                            int basePct = done * 100 / total;
                            wc.DownloadProgressChanged += delegate(object o, DownloadProgressChangedEventArgs args)
                            {
                                int pct = basePct + (int)(args.ProgressPercentage * (100.0 / total) / 100.0);
                                Progress(Math.Min(99, pct));
                            };
                            // Blocks until the download finishes; any error from it propagates to
                            // the outer catch.
                            wc.DownloadFileTaskAsync(src, local_zip).GetAwaiter().GetResult();
                        }
                    }
                    else
                    {
                        File.Copy(src, local_zip, true);
                    }

                    // 解压到暂存目录
                    string patchOut = Path.Combine(tmpDir, "v" + entry.VersionNumber);
                    Directory.CreateDirectory(patchOut);

                    Status("正在更新中");

                    // 已知游戏根下的文件夹名（用于区分「包裹目录」与真实目录）
                    var roots = new List<string>();
                    // Known roots are the top-level folder names of the game directory plus
                    // launcher.exe. If listing them throws, the list stays empty, and any single
                    // top folder in a zip is then stripped.
                    try
                    {
                        foreach (var d in Directory.GetDirectories(_gameDir))
                            roots.Add(Path.GetFileName(d));
                        roots.Add("launcher.exe");
                    }
                    catch { }

                    int extracted = ExtractZip(local_zip, patchOut, roots.ToArray());
                    // An empty or fully skipped zip stops the run before anything is copied, so
                    // this version is not recorded.
                    if (extracted == 0)
                        throw new Exception("壓縮包內沒有檔案：" + entry.File);

                    Writing = true;
                    int copied, skipped;
                    try
                    {
                        CopyTree(patchOut, _gameDir, entry.UpdateLauncher, out copied, out skipped);
                    }
                    finally
                    {
                        Writing = false;
                    }
                    Log(string.Format("v{0} {1}: 解壓 {2} 檔，覆蓋 {3} 檔，略過 {4} 檔（合計 {5} 檔）",
                        entry.VersionNumber, entry.File, extracted, copied, skipped, extracted));

                    // Recorded right after this patch is copied and before the next one starts, so
                    // a later failure does not repeat finished patches.
                    SaveLocalVersion(entry.VersionNumber);
                    done++;
                    // Example: with 4 patches, finishing the second one reports 50.
                    Progress(Math.Min(99, done * 100 / total));
                }

                // 清临时目录
                try { Directory.Delete(tmpDir, true); } catch { }

                // 全部完成
                Status("更新成功");
                // Reaching 100 here means every pending patch was applied.
                Progress(100);
            }
            catch (Exception ex)
            {
                // Any failure leaves the temporary folder in place; it is cleared at the start of
                // the next run.
                Failed = true;
                LastError = ex.Message;
                Status("更新失敗");
                Progress(0);
            }
        }
    }
}
