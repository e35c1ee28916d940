/*
 * Installs or updates the ObvoRia add-on folders under a game's AddOns directory from a release
 * feed, and reports progress through a callback. Run reads the local version and edition from
 * ObvoRia.toc and decides whether to skip, install or update. It then builds a complete copy of
 * the new folders in a staging directory, either through DeltaStage, which fetches only changed
 * files against a manifest, or through Download, which fetches the whole zip for extraction. Swap
 * moves the old folders into a timestamped backup and the staged ones into place, and rolls back
 * on failure. After a successful install, or when ObvoRia itself is skipped as up to date, newer
 * or not chosen, InstallOptionalAddons adds the optional add-ons, and the finally block removes
 * the staging folder and temp zip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalvoVel
{
    public static class Updater
    {
        /// <summary>
        /// Number of attempts Download makes on one host before it moves on. The pause between
        /// attempts grows as 2 s, then 4 s, and no pause follows the last attempt.
        /// </summary>
        private const int DlTriesPerHost = 3;

        /// <summary>
        /// Run and Swap use the parent of this path, the Interface folder, for the staging folder,
        /// the backup folder and the skip marker file.
        /// </summary>
        public static string AddOnsDir(string root)
        {
            return Path.Combine(root, "_retail_", "Interface", "AddOns");
        }

        /// <summary>
        /// Returns the first Version header of ObvoRia.toc. It returns an empty string when the
        /// file is absent, which Run reads as "not installed", and "?" when no header matches or
        /// reading throws. Run never treats "?" as up to date, so an unreadable version always goes
        /// on to an install.
        /// </summary>
        public static string LocalVersion(string root)
        {
            try
            {
                string toc = Path.Combine(AddOnsDir(root), "ObvoRia", "ObvoRia.toc");
                if (!File.Exists(toc)) return "";
                foreach (string line in File.ReadAllLines(toc))
                {
                    // "## Version: 1.2.3" yields "1.2.3". Because \S+ stops at whitespace,
                    // anything after a space is dropped.
                    Match m = Regex.Match(line, @"^##\s*Version\s*:\s*(\S+)", RegexOptions.IgnoreCase);
                    if (m.Success) return m.Groups[1].Value;
                }
                return "?";
            }
            catch { return "?"; }
        }

        // "full" / "lite" / "" 没装
        public static string LocalEdition(string root)
        {
            // Classifies the install by the first Title header. A title containing ObvoRia,
            // whitespace, then Lite is "lite". Any other title, or no Title header at all, is
            // "full". A missing file or a read error gives an empty string, which keeps Run from
            // detecting an edition switch.
            try
            {
                string toc = Path.Combine(AddOnsDir(root), "ObvoRia", "ObvoRia.toc");
                if (!File.Exists(toc)) return "";
                foreach (string line in File.ReadAllLines(toc))
                {
                    Match m = Regex.Match(line, @"^##\s*Title\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase);
                    // "## Title: ObvoRia Lite" gives lite, while "## Title: ObvoRiaLite" gives
                    // full, because \s+ requires at least one whitespace character.
                    if (m.Success) return Regex.IsMatch(m.Groups[1].Value, @"ObvoRia\s+Lite", RegexOptions.IgnoreCase) ? "lite" : "full";
                }
                return "full";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reports whether any process with this name exists, disposing each handle it got back; an
        /// error counts as not running. Run only uses the result to append a reload hint to the
        /// success message.
        /// </summary>
        public static bool GameRunning()
        {
            try { var ps = Process.GetProcessesByName("Wow"); foreach (var p in ps) p.Dispose(); return ps.Length > 0; } catch { return false; }
        }

        // 主流程（后台线程调用）。installTomTom=true 时一并装/更 TomTom
        public static Result Run(string root, bool force, Action<int, string> progress,
                                 bool installTomTom = false, bool installMDT = false,
                                 bool installMySlot = false, bool installGear = true,
                                 string edition = "full")
        {
            // Swaps a null callback for a no-op, so every progress call below can run without a
            // check.
            if (progress == null) progress = (a, b) => { };
            var res = new Result();
            // Declared outside the try so the finally block can remove whichever temporary zip and
            // staging folder were created, on success and on failure alike.
            string zip = null, stage = null;
            try
            {
                progress(5, L.S("正在查询最新版本…", "Checking for the latest version…"));
                Release rel = Feed.Latest();              // 完整版（ObvoRia 自己的更新动这个）
                res.Rel = rel;
                res.Latest = rel.Version;
                res.Local = LocalVersion(root);
                res.GameRunning = GameRunning();

                string addons = AddOnsDir(root);
                // Lite：用服务器的 lite 包覆盖目标版本；本地是完整版就算版本号相同也覆盖
                bool wantLite = edition == "lite" && rel.Lite != null;
                // For lite, the target keeps the full release's host and metadata but takes its
                // version and file name from the lite entry. This lets Download fetch the lite
                // package over the same host list.
                Release target = !wantLite ? rel : new Release
                {
                    Version = rel.Lite.Version, FileName = rel.Lite.FileName,
                    Host = rel.Host, Date = rel.Date, Notes = rel.Notes,
                    Forever = rel.Forever, Titan = rel.Titan, Guild = rel.Guild, Lite = rel.Lite,
                };
                res.Latest = target.Version;
                // The edition is read only when a local version exists. Switching is true when the
                // installed edition differs from the wanted one. For example, a local full copy
                // with edition "lite" and a lite entry present gives switching, which forces a
                // full download even at the same version.
                string localEdition = res.Local == "" ? "" : LocalEdition(root);
                bool switching = localEdition != "" && localEdition != (wantLite ? "lite" : "full");

                // 开发者机器（有 .git）上不该跑这个
                if (Directory.Exists(Path.Combine(addons, "ObvoRia", ".git")) ||
                    File.Exists(Path.Combine(Path.GetDirectoryName(addons), "DalvoVel.skip")))
                {
                    // Either a .git folder inside ObvoRia or a DalvoVel.skip file in the Interface
                    // folder ends the run here, optional add-ons included, before any file is
                    // written.
                    res.Kind = Outcome.SkippedDev;
                    res.Message = Directory.Exists(Path.Combine(addons, "ObvoRia", ".git"))
                        ? L.S("检测到开发目录（.git），不自动覆盖", "Development folder (.git) detected - not overwriting")
                        : L.S("这台电脑设置了不自动更新（Interface 里有 DalvoVel.skip）", "Auto-update is turned off on this PC (DalvoVel.skip in Interface)");
                    return res;
                }

                // ObvoRia 本体关了（只是不自动更新）：管家的事仍照常办，只跳过更新检查
                if (!installGear)
                {
                    // With installGear off the ObvoRia folders are left untouched, but the
                    // optional add-ons still install. The outcome is NotChosen whether or not a
                    // copy is present; only the message differs.
                    res.Kind = Outcome.NotChosen;
                    res.Message = res.Local == ""
                        ? L.S("还没选择安装 ObvoRia：在下面「我的插件」里打开才会安装", "ObvoRia is not selected - turn it on under My addons to install")
                        : L.S("ObvoRia 的自动更新已关闭（在「我的插件」里关的，已装的保留）", "ObvoRia auto-update is off (My addons) - the installed copy is kept");
                    InstallOptionalAddons(root, progress, res, installTomTom, installMDT, installMySlot);
                    return res;
                }

                // The update is skipped only when a readable local version compares at or above
                // the target and neither force nor an edition switch applies. A positive
                // comparison reports Newer and zero reports UpToDate, so a newer local copy is
                // never downgraded without force.
                if (res.Local != "" && res.Local != "?" && Ver.Compare(res.Local, target.Version) >= 0 && !force && !switching)
                {
                    res.Kind = Ver.Compare(res.Local, target.Version) > 0 ? Outcome.Newer : Outcome.UpToDate;
                    res.Message = res.Kind == Outcome.UpToDate ? L.S("已是最新版 ", "Up to date: ") + target.Version
                                                               : L.S("本地版本 ", "Local version ") + res.Local + L.S(" 比线上 ", " is newer than ") + target.Version + L.S(" 还新，不覆盖", " online - not overwriting");
                    InstallOptionalAddons(root, progress, res, installTomTom, installMDT, installMySlot);
                    return res;
                }

                Directory.CreateDirectory(addons);
                string parent = Path.GetDirectoryName(addons);
                // The second-resolution timestamp names the temp zip, the staging folder and the
                // backup folder, tying all three to one run.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                zip = Path.Combine(Path.GetTempPath(), "gi-updater-" + stamp + ".zip");
                // Staging sits beside AddOns in the Interface folder, so Swap can move whole
                // folders rather than copy them.
                stage = Path.Combine(parent, ".gi_staging_" + stamp);
                string[] tops = null;

                // The delta path is tried only for an existing install that stays full. Setting
                // GI_UPDATER_NODELTA to 1 turns it off. Any exception from DeltaStage discards its
                // staging folder and resets the download stats, so the full path below starts
                // clean.
                if (res.Local != "" && !wantLite && !switching &&
                    Environment.GetEnvironmentVariable("GI_UPDATER_NODELTA") != "1")
                {
                    try { tops = DeltaStage(rel, addons, stage, progress, res); }
                    catch (Exception ex)
                    {
                        Log.Write("增量更新没成，改下整包: " + ex.Message);
                        TryDeleteDir(stage); tops = null;
                        res.DlMode = null; res.DlBytes = 0;
                    }
                }

                if (tops == null)
                {
                    // ---- 全量：下整包 → 校验 → 解压到暂存 ----
                    progress(15, L.S("正在下载 ", "Downloading ") + target.Version + "…");
                    Download(target, zip, progress);
                    res.DlMode = "full";
                    // Records the size of the whole package as downloaded, for the result shown to
                    // the caller.
                    res.DlBytes = new FileInfo(zip).Length;

                    if (wantLite)
                    {
                        // The lite package's SHA-256 is formatted as lowercase hex without dashes
                        // and compared with the hash published in the feed's lite entry.
                        using (var sha = SHA256.Create())
                        using (var fs = File.OpenRead(zip))
                        {
                            string sum = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                            if (sum != rel.Lite.Sha256) throw new Exception(L.S("ObvoRia Lite 安装包校验失败（sha256 对不上）", "ObvoRia Lite package checksum mismatch"));
                        }
                    }

                    progress(75, L.S("正在校验…", "Verifying…"));
                    using (var z = ZipFile.OpenRead(zip))
                    {
                        // Top-level names come from the first segment of every entry, with
                        // backslashes normalised. A zip holding ObvoRia/a.lua and
                        // ObvoRia_Extra/b.lua yields ObvoRia and ObvoRia_Extra. Any top-level name
                        // that is not ObvoRia followed by word characters aborts before anything
                        // is extracted.
                        tops = z.Entries.Select(e => e.FullName.Replace('\\', '/').Split('/')[0])
                                .Where(t => t.Length > 0)
                                .Distinct()
                                .ToArray();
                        foreach (var t in tops)
                            if (!Regex.IsMatch(t, @"^ObvoRia[\w]*$"))
                                throw new Exception(L.S("安装包内容异常: ", "Unexpected package content: ") + t);

                        // The packaged toc must exist, and its first Version header must compare
                        // equal to the target version. A mirror serving a different build fails
                        // here instead of being installed.
                        var toc = z.GetEntry("ObvoRia/ObvoRia.toc");
                        if (toc == null) throw new Exception(L.S("安装包里没有 ObvoRia.toc", "ObvoRia.toc missing from the package"));
                        string pkgVer = "";
                        using (var r = new StreamReader(toc.Open()))
                        {
                            string line;
                            while ((line = r.ReadLine()) != null)
                            {
                                Match m = Regex.Match(line, @"^##\s*Version\s*:\s*(\S+)", RegexOptions.IgnoreCase);
                                if (m.Success) { pkgVer = m.Groups[1].Value; break; }
                            }
                        }
                        if (Ver.Compare(pkgVer, target.Version) != 0)
                            throw new Exception(L.S("安装包版本 ", "Package version ") + pkgVer + L.S(" 与线上 ", " does not match online ") + target.Version + L.S(" 不一致", ""));

                        progress(80, L.S("正在解压…", "Extracting…"));
                        Directory.CreateDirectory(stage);
                        foreach (var e in z.Entries)
                        {
                            // Each entry becomes a backslash path, is resolved to absolute form,
                            // and is rejected unless it falls strictly inside the staging folder,
                            // so an entry like ../x aborts. Names ending in a separator become
                            // directories; everything else is extracted with overwrite.
                            string rel2 = e.FullName.Replace('/', '\\');
                            string dst = Path.GetFullPath(Path.Combine(stage, rel2));
                            if (!dst.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                throw new Exception(L.S("安装包路径异常: ", "Unsafe path in package: ") + e.FullName);
                            if (rel2.EndsWith("\\")) Directory.CreateDirectory(dst);
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                                e.ExtractToFile(dst, true);
                            }
                        }
                    }
                }

                // ---- 原子替换（staging 留在插件目录的父目录，保证同一块盘）----
                progress(90, L.S("正在替换插件文件…", "Replacing addon files…"));
                // Staging, backups and the installed folders all live under the Interface folder
                // passed here, so every step of the swap is a directory move.
                Swap(Path.GetDirectoryName(addons), addons, stage, stamp, tops);
                // Installed versus Updated depends only on whether a local version existed. The
                // message uses the switch wording when the edition changed, and appends a reload
                // hint when the game process was seen at the start.
                res.Kind = res.Local == "" ? Outcome.Installed : Outcome.Updated;
                res.Message = (switching ? (wantLite ? L.S("已切换到 ObvoRia Lite ", "Switched to ObvoRia Lite ") : L.S("已切换到 ObvoRia 完整版 ", "Switched to the full ObvoRia ")) :
                              res.Kind == Outcome.Installed ? L.S("已安装 ", "Installed ") : L.S("已更新到 ", "Updated to ")) + target.Version
                            + (res.GameRunning ? L.S("（游戏运行中：输入 /reload 或重新登录后生效）", " (game is running: type /reload or relog to apply)") : "");
                progress(100, res.Message);
                Log.Write(res.Message + "  目录 " + root + "  原版本 " + (res.Local == "" ? "(未安装)" : res.Local));

                // 可选插件：ObvoRia 本体装完再装（这样状态栏信息完整），失败不影响本体
                InstallOptionalAddons(root, progress, res, installTomTom, installMDT, installMySlot);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission errors from any step above, Swap included, become NeedAdmin. Other
                // exceptions become Failed: the full exception is logged and only its message is
                // shown.
                res.Kind = Outcome.NeedAdmin;
                res.Message = L.S("没有写入游戏目录的权限，需要以管理员身份运行", "No permission to write to the game folder - run as administrator");
                Log.Write("权限不足: " + ex.Message);
            }
            catch (Exception ex)
            {
                res.Kind = Outcome.Failed;
                res.Message = L.S("更新失败：", "Update failed: ") + ex.Message;
                Log.Write("更新失败: " + ex);
            }
            finally
            {
                if (stage != null) TryDeleteDir(stage);
                if (zip != null) TryDelete(zip);
            }
            return res;
        }

        // ---- 增量：本地没动的文件不下，变了的那几个装进暂存目录 ----
        // 返回暂存里 ObvoRia* 顶层目录名。抛异常 = 走整包
        private static string[] DeltaStage(Release rel, string addons, string stage,
                                           Action<int, string> progress, Result res)
        {
            progress(15, L.S("正在比对需要更新的文件…", "Comparing files…"));
            Dictionary<string, object[]> want = null;
            string src = null;
            Exception last = null;
            // The release's own host is tried first, then each other known host once. The first
            // host whose manifest parses wins and becomes src, the host later asked for the
            // changed files. The manifest maps slash-separated relative paths to arrays whose
            // first item is a size and second a SHA-1 hex string.
            foreach (string host in new[] { rel.Host }.Concat(AppInfo.Hosts.Where(x => x != rel.Host)))
            {
                try
                {
                    string json;
                    using (var c = Feed.Client())
                        json = c.DownloadString(host + "/wow/dl/" + rel.FileName + "/manifest");
                    // Raises the deserializer's length limit to 16 MiB so large manifests are
                    // accepted.
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 16 };
                    var root = ser.Deserialize<Dictionary<string, object>>(json);
                    var files = (Dictionary<string, object>)root["files"];
                    want = new Dictionary<string, object[]>(StringComparer.Ordinal);
                    foreach (var kv in files) want[kv.Key] = Json.AsArray(kv.Value);
                    src = host;
                    break;
                }
                catch (Exception ex) { last = ex; Log.Write("取增量清单失败 " + host + ": " + ex.Message); }
            }
            // If no host answered, or the file map is empty, this throws so Run falls back to the
            // full package.
            if (want == null || want.Count == 0) throw new Exception("拿不到增量清单" + (last != null ? "（" + last.Message + "）" : ""));

            var tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rp in want.Keys)
            {
                // Each path must be relative, use forward slashes and contain no "..", ":" or
                // backslash. Its first segment must be ObvoRia plus word characters, and it must
                // contain a slash, so a bare top-level file like ObvoRia.txt is rejected. Any
                // violation abandons the delta path.
                if (rp.Contains("..") || rp.Contains(":") || rp.Contains("\\") || rp.StartsWith("/")) throw new Exception("清单路径异常: " + rp);
                string t = rp.Split('/')[0];
                if (!Regex.IsMatch(t, @"^ObvoRia[\w]*$") || rp.IndexOf('/') < 0) throw new Exception("清单路径异常: " + rp);
                tops.Add(t);
            }
            var topList = tops.ToArray();

            // ① 先把本地插件全抄进暂存（秒级，纯本地）
            Directory.CreateDirectory(stage);
            // Only top folders named in the manifest are copied. A folder that is new in this
            // release starts empty in staging and is filled entirely by the download.
            foreach (string t in topList)
            {
                string s = Path.Combine(addons, t);
                if (Directory.Exists(s)) CopyDir(s, Path.Combine(stage, t));
            }

            // ② 算出哪些真跟我本地不一样
            long total = 0, need = 0;
            var changed = new List<string>();
            foreach (var kv in want)
            {
                // Manifest sizes are summed for the 70% test below. A file counts as changed when
                // it is missing, has a different size or has a different SHA-1. For example, with
                // 1000 KB listed and 750 KB changed, need exceeds 700 and the delta is abandoned.
                long size = Convert.ToInt64(kv.Value[0]);
                total += size;
                if (!Same(SafeJoin(stage, kv.Key), size, Convert.ToString(kv.Value[1])))
                { changed.Add(kv.Key); need += size; }
            }
            // 清单里没有的文件（旧版留下的）顺手删掉，省得走残留通道
            foreach (string t in topList)
            {
                // Files in the staged copy that the manifest does not list are deleted, with
                // read-only cleared first, so the staged tree holds only manifest files.
                string troot = Path.Combine(stage, t);
                if (!Directory.Exists(troot)) continue;
                foreach (string file in Directory.GetFiles(troot, "*", SearchOption.AllDirectories))
                {
                    string rp2 = file.Substring(stage.Length + 1).Replace('\\', '/');
                    if (!want.ContainsKey(rp2)) { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
                }
            }

            // 变动超过 70% 就没必要增量了（常见于跨大版本）
            if (need > total * 7 / 10) throw new Exception("变了 " + (need * 100 / Math.Max(1, total)) + "%，直接下整包");

            // ③ 只下变了的那几个文件
            if (changed.Count > 0)
            {
                // The changed paths are posted as JSON of the form {"p": [...]} to the host that
                // served the manifest. The reply is held in memory and read as a zip.
                progress(30, L.S("正在下载 ", "Downloading ") + rel.Version + L.S("（只下变了的 ", " (only ") + changed.Count + L.S(" 个文件）…", " changed files)…"));
                string body = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                    new Dictionary<string, object> { { "p", changed } });
                byte[] db;
                using (var c = Feed.Client())
                {
                    c.Headers[HttpRequestHeader.ContentType] = "application/json";
                    db = c.UploadData(src + "/wow/dl/" + rel.FileName + "/files?s=updater", "POST",
                                      System.Text.Encoding.UTF8.GetBytes(body));
                }
                // Counts only the size of the zip reply, not the local copy made above.
                res.DlBytes = db.Length;
                var keep = new HashSet<string>(changed, StringComparer.Ordinal);
                using (var z = new ZipArchive(new MemoryStream(db), ZipArchiveMode.Read))
                    foreach (var e in z.Entries)
                    {
                        // Directory entries are skipped. A file the request did not name aborts
                        // the delta path. Each path goes through SafeJoin, and read-only is
                        // cleared before extraction overwrites the staged copy.
                        string rp = e.FullName.Replace('\\', '/');
                        if (rp.EndsWith("/")) continue;
                        if (!keep.Contains(rp)) throw new Exception("增量包里有没要的文件: " + rp);
                        string dst = SafeJoin(stage, rp);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
                        e.ExtractToFile(dst, true);
                    }
            }

            // ④ 全量校验
            progress(75, L.S("正在校验…", "Verifying…"));
            // Every manifest file is checked again after extraction, so a truncated or wrong reply
            // fails here. The toc version is compared with rel.Version, which equals the target
            // because this path never runs for lite.
            foreach (var kv in want)
            {
                string f = SafeJoin(stage, kv.Key);
                if (!Same(f, Convert.ToInt64(kv.Value[0]), Convert.ToString(kv.Value[1])))
                    throw new Exception("增量校验不通过: " + kv.Key);
            }
            string gotVer = "";
            foreach (string line in File.ReadAllLines(Path.Combine(stage, "ObvoRia", "ObvoRia.toc")))
            {
                Match m = Regex.Match(line, @"^##\s*Version\s*:\s*(\S+)", RegexOptions.IgnoreCase);
                if (m.Success) { gotVer = m.Groups[1].Value; break; }
            }
            if (Ver.Compare(gotVer, rel.Version) != 0)
                throw new Exception("增量结果版本 " + gotVer + " 与线上 " + rel.Version + " 不一致");

            // DlMode is set only on success, which is why Run clears it when this method throws.
            res.DlMode = "delta";
            Log.Write("增量更新：" + want.Count + " 个文件里变了 " + changed.Count + " 个，下载 " + (res.DlBytes / 1024) + " KB");
            return topList;
        }

        // 拼路径 + 防跑出暂存目录
        private static string SafeJoin(string root, string rp)
        {
            // Resolves the relative path under root and requires the result to begin with root
            // plus a separator, compared without case. Root itself or a sibling such as stage2 is
            // rejected.
            string full = Path.GetFullPath(Path.Combine(root, rp.Replace('/', '\\')));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("路径异常: " + rp);
            return full;
        }

        /// <summary>
        /// Checks the cheap size first, then compares the file's SHA-1 with the manifest hash
        /// without regard to case. A null hash or any I/O error counts as different, so the file
        /// gets downloaded.
        /// </summary>
        private static bool Same(string f, long size, string sha1)
        {
            try
            {
                var fi = new FileInfo(f);
                if (!fi.Exists || fi.Length != size) return false;
                using (var sha = SHA1.Create())
                using (var fs = File.OpenRead(f))
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant()
                           == (sha1 ?? "").ToLowerInvariant();
            }
            catch { return false; }
        }

        /// <summary>
        /// Mirrors the tree under src into dst by swapping the src prefix of each enumerated path.
        /// Directories are created first, so empty ones survive and every file copy has a parent;
        /// files are copied with overwrite.
        /// </summary>
        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dst + d.Substring(src.Length));
            foreach (var fpath in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(fpath, dst + fpath.Substring(src.Length), true);
        }

        // 装 TomTom / MDT / MySlot（任一失败只记日志，不影响结果）
        private static void InstallOptionalAddons(string root, Action<int, string> progress, Result res, bool tomtom, bool mdt, bool myslot)
        {
            // A helper's true result only decides whether an "installed" note is appended. An
            // exception is logged and noted in the message but never escapes, so Run's outcome
            // kind stays as it was. The three run in fixed order, independently of one another.
            Action<string, Func<bool>> run = (label, fn) =>
            {
                try { if (fn()) { res.Message += L.S("；" + label + " 已安装", "; " + label + " installed"); } }
                catch (Exception ex) { Log.Write(label + " 安装失败: " + ex); res.Message += L.S("；" + label + " 安装失败（不影响 ObvoRia）", "; " + label + " install failed (ObvoRia is OK)"); }
            };
            if (tomtom) run("TomTom", () => TomTomUpdater.InstallTomTom(root, progress));
            if (mdt)    run("MDT", () => TomTomUpdater.InstallMDT(root, progress));
            if (myslot) run("MySlot", () => TomTomUpdater.InstallMySlot(root, progress));
        }

        private static void Download(Release rel, string zip, Action<int, string> progress)
        {
            Exception last = null;
            // 节点按顺序试；每个节点都是"同名镜像，文件一字不差"，所以停在半截的包可以接着下
            foreach (string host in new[] { rel.Host }.Concat(AppInfo.Hosts.Where(x => x != rel.Host)))
            {
                // Each host starts fresh, so a partial file left by an earlier host is never mixed
                // in. Within one host the partial file is kept across attempts so it can be
                // resumed.
                TryDelete(zip);   // 没从这个节点起头的都不要，concat 只认自己下的
                long total = -1;
                for (int attempt = 1; attempt <= DlTriesPerHost; attempt++)
                {
                    // done is the size of the partial file. When it is positive, a Range request
                    // from that byte is sent.
                    long done = File.Exists(zip) ? new FileInfo(zip).Length : 0;
                    try
                    {
                        string url = host + "/wow/dl/" + rel.FileName + "?s=updater";
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.UserAgent = "DalvoVel/" + AppInfo.Version;
                        req.Timeout = 30000;
                        req.ReadWriteTimeout = 30000;
                        if (done > 0) req.AddRange(done);
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var rs = resp.GetResponseStream())
                        {
                            // 拿不到"从哪接着来"的凭据就整个重下，绝不硬续
                            bool resume = done > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                            // Resumes only on a 206 reply whose Content-Range start equals done.
                            // With 40960 bytes on disk, "bytes 40960-99999/100000" continues and
                            // sets total to 100000; any other start deletes the file and throws
                            // for a fresh attempt. Any non-206 reply restarts the file from zero
                            // using the reported content length.
                            if (resume)
                            {
                                Match m = Regex.Match(resp.Headers["Content-Range"] ?? "", @"bytes\s+(\d+)-\d+/(\d+)");
                                if (!m.Success || Convert.ToInt64(m.Groups[1].Value) != done)
                                { resume = false; TryDelete(zip); throw new IOException("Content-Range 对不上，重下"); }
                                total = Convert.ToInt64(m.Groups[2].Value);
                                Log.Write("续传 " + host + "：从 " + (done / 1024) + " KB 接着下（第 " + attempt + " 次）");
                            }
                            else { done = 0; total = resp.ContentLength; }

                            using (FileStream fs = new FileStream(zip, resume ? FileMode.Append : FileMode.Create, FileAccess.Write))
                            {
                                long got = done;
                                byte[] buf = new byte[65536];
                                int n, lastPct = -1;
                                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fs.Write(buf, 0, n);
                                    got += n;
                                    // Maps the download onto 15 to 75 percent: 50000 of 100000
                                    // bytes gives pct 30 and a report of 45. When the length is
                                    // unknown, no progress is reported during the loop.
                                    int pct = total > 0 ? (int)(60 * got / total) : 0;
                                    if (total > 0 && pct != lastPct && pct >= 0)
                                    { lastPct = pct; progress(15 + pct, L.S("正在下载 ", "Downloading ") + rel.Version + "… " + (got / 1024) + " KB / " + (total / 1024) + " KB"); }
                                }
                                // A known length must be matched exactly. A short stream throws
                                // and leaves the partial file for the next attempt to resume.
                                if (total > 0 && got != total) throw new IOException(L.S("下载不完整", "Incomplete download"));
                            }
                        }
                        // A result under 50 KiB is rejected as not a package. The catch below
                        // recognises this case by its message text and gives up on the host
                        // instead of retrying.
                        if (new FileInfo(zip).Length < 51200) throw new Exception(L.S("下载的文件太小，可能不是安装包", "Downloaded file is too small - probably not the package"));
                        return;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        long now = File.Exists(zip) ? new FileInfo(zip).Length : 0;
                        Log.Write("下载失败 " + host + "（第 " + attempt + "/" + DlTriesPerHost + " 次，已有 " + (now / 1024) + " KB）: " + ex.Message);
                        if (ex.Message.Contains(L.S("太小", "too small"))) break;      // 不是安装包，换节点也一样
                        // A 416 reply deletes the partial file so the next attempt starts over.
                        // Any other 4xx reply leaves this host for the next one. Everything else
                        // pauses 2 s times the attempt number before retrying.
                        var wex = ex as WebException;
                        // 416=没事可补（节点替过文件），废了重下；其它 4xx=这个节点上不存在，换节点
                        using (var hr = wex != null ? wex.Response as HttpWebResponse : null)
                        if (hr != null && hr.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        { TryDelete(zip); }
                        else if (hr != null && (int)hr.StatusCode >= 400 && (int)hr.StatusCode < 500) { break; }
                        if (attempt < DlTriesPerHost) Thread.Sleep(2000 * attempt);
                    }
                }
            }
            // Once every host has failed, the partial file is removed and the last error's message
            // is reported.
            TryDelete(zip);
            throw new Exception(L.S("下载失败（", "Download failed (") + (last != null ? last.Message : "") + L.S("）", ")"));
        }

        // 原子替换：整个包没装成就绝不碰旧插件；旧的进 ObvoRiaBackup（只保留最近 3 份）
        private static void Swap(string iface, string addons, string stage, string stamp, string[] tops)
        {
            // The backup goes to ObvoRiaBackup/<stamp>. If that name is taken, -2, -3 and so on
            // are appended, up to -99.
            string backup = Path.Combine(iface, "ObvoRiaBackup", stamp);
            for (int i = 2; Directory.Exists(backup) && i < 100; i++)
                backup = Path.Combine(iface, "ObvoRiaBackup", stamp + "-" + i);

            var moved = new List<string>();
            var placed = new List<string>();
            // 顺手把"以 ObvoRia 开头"但没在包里的旧目录也收走（旧版会留残）
            var oldTops = new List<string>(tops);
            try
            {
                // Besides the packaged folders, existing folders named ObvoRia or ObvoRia_ plus
                // word characters are also moved to backup, so leftovers from older layouts go
                // away. A failure to list the folder is ignored.
                foreach (var d in Directory.GetDirectories(addons, "ObvoRia*"))
                {
                    string nm = Path.GetFileName(d);
                    if (Regex.IsMatch(nm, @"^ObvoRia(_\w+)?$") && !oldTops.Contains(nm)) oldTops.Add(nm);
                }
            }
            catch { }

            try
            {
                // Old folders move out first, then staged ones move in. Both lists record each
                // completed move, so a failure can undo exactly what was done.
                Directory.CreateDirectory(backup);
                foreach (var t in oldTops)
                {
                    string dst = Path.Combine(addons, t);
                    if (Directory.Exists(dst)) { Directory.Move(dst, Path.Combine(backup, t)); moved.Add(t); }
                }
                foreach (var t in tops)
                {
                    Directory.Move(Path.Combine(stage, t), Path.Combine(addons, t));
                    placed.Add(t);
                }
            }
            catch
            {
                // Placed folders are deleted and moved folders are brought back from the backup; a
                // failed return is only logged. The original exception is rethrown so Run can
                // classify it.
                foreach (var t in placed) TryDeleteDir(Path.Combine(addons, t));
                foreach (var t in moved)
                {
                    try { Directory.Move(Path.Combine(backup, t), Path.Combine(addons, t)); }
                    catch (Exception rb) { Log.Write("回滚失败 " + t + ": " + rb.Message); }
                }
                TryDeleteDir(stage);
                throw;
            }

            TryDeleteDir(stage);
            // Backups are sorted newest first by name, which follows time for the yyyyMMdd-HHmmss
            // stamps. All but the first three are deleted, and errors here are ignored.
            if (moved.Count == 0) TryDeleteDir(backup);     // 原本就没装，不留空备份
            // 只留最近 3 份旧版备份
            try
            {
                var all = Directory.GetDirectories(Path.Combine(iface, "ObvoRiaBackup"))
                                   .OrderByDescending(x => x).ToArray();
                for (int i = 3; i < all.Length; i++) TryDeleteDir(all[i]);
            }
            catch { }
        }

        /// <summary>
        /// Best-effort deletes: a missing target or any error is ignored, so cleanup in finally and
        /// rollback never replaces the real result or exception.
        /// </summary>
        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }
    }
}
