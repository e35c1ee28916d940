/*
 * Installs or refreshes three third-party addons. Each public method passes Install a slug, a
 * display label, a primary folder and a regex for the zip's allowed top-level folders. Install
 * compares the marker in the primary folder with the version a mirror's /meta reports and skips
 * when they match. Otherwise Fetch downloads a temp zip from the mirrors, then CurseForge, and
 * Install extracts it into staging. It then swaps each top folder into AddOns, moves the old
 * folders into a timestamped backup, writes the marker and prunes backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoVel {
    // 第三方插件：镜像优先，CurseForge 兜底
    public static class TomTomUpdater {

        static Func<string, string> fy;

        public static bool InstallTomTom(string root, Action<int, string> progress) {
            return Install(root, "tomtom", "TomTom", "TomTom", "^TomTom(?:[_-].*)?$", progress);
        }
        public static bool InstallMDT(string root, Action<int, string> progress) {
            // MDT packages may name their folder MythicDungeonTools or MDT, optionally followed by
            // _ or - and more text, so both prefixes pass.
            return Install(root, "mythic-dungeon-tools", "MDT", "MythicDungeonTools", "^(MythicDungeonTools|MDT)(?:[_-].*)?$", progress);
        }
        public static bool InstallMySlot(string root, Action<int, string> progress) {
            return Install(root, "myslot", "MySlot", "Myslot", "^MySlot(?:[_-].*)?$", progress);
        }

        class Meta { public string Version; public string Sha256; public string Host; }

        /// <summary>
        /// The marker lives inside the primary addon folder, so it travels with that folder into a
        /// backup and is written afresh after each install.
        /// </summary>
        const string Marker = ".gi_3p.txt";
        // 备份只留最近两份，用作回滚
        const int KeepBackups = 2;

        // 依次问各镜像的 /meta；都问不通或没库存时返回 null
        static Meta GetMeta(string slug) {
            // Mirrors are asked in AppInfo.Hosts order with 10-second timeouts. An empty version
            // or any error, including a missing sha256 key, moves on to the next mirror.
            foreach (var host in AppInfo.Hosts) {
                try {
                    var req = (HttpWebRequest)WebRequest.Create(host + "/wow/dl/3p/" + slug + "/meta");
                    req.UserAgent = "DalvoVel/" + AppInfo.Version;
                    req.Timeout = 10000; req.ReadWriteTimeout = 10000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream())) {
                        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                        string v = Convert.ToString(d["version"]);
                        if (!string.IsNullOrEmpty(v)) return new Meta { Version = v, Sha256 = Convert.ToString(d["sha256"]).ToLowerInvariant(), Host = host };
                    }
                } catch (Exception ex) { Log.Write(slug + " 镜像版本查询失败 " + host + ": " + ex.Message); }
            }
            return null;
        }

        // 记录的是装进来那一刻镜像说的版本
        // 标记里第一行是版本号（或 "cf"），第二行是下载来源（镜像 / CurseForge）
        static string ReadMarker(string addons, string primary, out DateTime when) {
            // when stays MinValue without a marker; otherwise it takes the marker's last write
            // time in UTC, which Install uses for its 24-hour rule.
            when = DateTime.MinValue;
            string f = Path.Combine(Path.Combine(addons, primary), Marker);
            try { if (!File.Exists(f)) return null; when = File.GetLastWriteTimeUtc(f); return File.ReadAllText(f).Split('\n')[0].Trim(); }
            catch { return null; }
        }

        static string Sha256Of(string file) {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var f = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        static string Fetch(string slug, string label, string zip, Meta meta, Action<int, string> progress) {
            // 镜像（带 X-GI-Sha256 头时校验）→ CurseForge 官方
            var srcs = new List<string[]>();
            // 给出版本信息的那台镜像排第一
            var pick = meta == null ? AppInfo.Hosts : new[] { meta.Host }.Concat(AppInfo.Hosts.Where(x => x != meta.Host));
            // Each source pairs a URL with the name used in progress text and logs, either the
            // mirror's host name or CurseForge. GI_UPDATER_CF replaces the CurseForge base URL
            // after its trailing slash is removed.
            foreach (var host in pick) srcs.Add(new[] { host + "/wow/dl/3p/" + slug + "?s=updater", new Uri(host).Host });
            string cf = Environment.GetEnvironmentVariable("GI_UPDATER_CF");
            srcs.Add(new[] {
                (string.IsNullOrEmpty(cf) ? "https://www.curseforge.com/wow/addons" : cf.TrimEnd('/')) + "/" + slug + "/download/latest",
                "CurseForge" });

            Exception last = null;
            foreach (var s in srcs) {
                try {
                    progress(5, L.S("正在下载 " + label + "（" + s[1] + "）…", "Downloading " + label + " (" + s[1] + ")…"));
                    // CurseForge 的下载页会跳转，也可能不给 Content-Length
                    var req = (HttpWebRequest)WebRequest.Create(s[0]);
                    req.UserAgent = "DalvoVel/" + AppInfo.Version;
                    req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    req.AllowAutoRedirect = true;
                    string sha = null;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var ins = resp.GetResponseStream())
                    using (var fs = File.Create(zip)) {
                        sha = resp.Headers["X-GI-Sha256"];
                        long total = resp.ContentLength, got = 0;
                        var buf = new byte[65536]; int n, last_pct = -1;
                        while ((n = ins.Read(buf, 0, buf.Length)) > 0) {
                            fs.Write(buf, 0, n); got += n;
                            // Progress spans 5 to 85: with 512 KB of 1024 KB received, pct is 40
                            // and 45 is reported. Without a Content-Length, total is -1, so no
                            // byte progress is sent and the completeness check is skipped.
                            int pct = total > 0 ? (int)(80 * got / total) : 0;
                            if (total > 0 && pct != last_pct) { last_pct = pct; progress(5 + pct, L.S("正在下载 ", "Downloading ") + label + "… " + got / 1024 + " KB / " + total / 1024 + " KB"); }
                        }
                        if (total > 0 && got != total) throw new IOException(L.S("下载不完整", "Incomplete download"));
                    }
                    // Files under 20480 bytes are rejected. The hash is checked only when the
                    // server sent X-GI-Sha256, and opening the archive confirms it is a zip with
                    // at least one entry.
                    if (new FileInfo(zip).Length < 20 * 1024) throw new Exception(L.S("下载文件太小", "Downloaded file is too small"));
                    if (!string.IsNullOrEmpty(sha) && Sha256Of(zip) != sha.Trim().ToLowerInvariant())
                        throw new Exception(L.S("校验失败", "Checksum mismatch"));
                    using (var za = ZipFile.OpenRead(zip))
                        if (za.Entries.Count == 0) throw new Exception("empty zip");
                    Log.Write(label + " 下载自 " + s[1]);
                    return s[1];
                } catch (Exception ex) {
                    last = ex; Log.Write(label + " 从 " + s[1] + " 下载失败: " + ex.Message);
                    // The partial zip is removed before the next source is tried. After the last
                    // source fails, the last error's message is thrown.
                    try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                }
            }
            throw new Exception(L.S("下载失败（", "Download failed (") + (last != null ? last.Message : "") + L.S("）", ")"));
        }

        static bool Install(string root, string slug, string label, string primary, string topPattern, Action<int, string> progress = null) {
            string addons = Updater.AddOnsDir(root);
            string parent = Path.GetDirectoryName(addons);

            // 镜像说的版本跟当初装的那份一样就不动
            DateTime installedAt; string marker = ReadMarker(addons, primary, out installedAt);
            var meta = GetMeta(slug);
            // Returning false means nothing was installed. GetMeta never returns an empty version,
            // so a missing or unreadable marker, which is null, never matches and forces an
            // install.
            if (meta != null && marker == meta.Version) return false;

            // 镜像问不通时，24 小时内装过的就先不动
            if (meta == null && marker != null &&
                (DateTime.UtcNow - installedAt).TotalHours < 24) return false;

            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string tmpZip = Path.Combine(Path.GetTempPath(), slug + "-" + stamp + ".zip");
            // Staging sits beside AddOns on the same volume, so the Directory.Move calls below can
            // relocate whole folders, which Directory.Move cannot do across volumes.
            string staging = Path.Combine(parent, "." + slug + "_staging_" + stamp);  // 不带扩展名，WoW 不扫
            try {
                string from = Fetch(slug, label, tmpZip, meta, progress);
                Directory.CreateDirectory(staging);

                var top = new List<string>();
                using (var za = ZipFile.OpenRead(tmpZip)) {
                    foreach (var e in za.Entries) {
                        string rel = e.FullName.Replace('/', '\\');
                        if (rel.Length == 0) continue;
                        // Every entry's first path segment must match topPattern, so even a loose
                        // file at the zip root must be named like the addon. The distinct
                        // segments, in first-seen order, become the folders to install.
                        string t0 = rel.Split('\\')[0];
                        // 包内容必须正好是这个插件的文件夹
                        if (!Regex.IsMatch(t0, topPattern, RegexOptions.IgnoreCase)) throw new Exception(L.S(label + " 安装包内容异常", "Unexpected " + label + " package content"));
                        if (!top.Contains(t0)) top.Add(t0);
                        string dst = Path.GetFullPath(Path.Combine(staging, rel));
                        // The combined full path must stay under staging, which rejects entries
                        // that climb out with .. or carry an absolute path.
                        if (!dst.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception(L.S("安装包路径异常", "Unsafe package path"));
                        if (rel.EndsWith("\\")) Directory.CreateDirectory(dst);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(dst)); e.ExtractToFile(dst, true); }
                    }
                }

                // 把老的挪进备份目录
                string backups = Path.Combine(parent, label + "Backup");
                string bak = Path.Combine(backups, stamp);
                var moved = new List<string>(); var installed = new List<string>();
                try {
                    foreach (var t0 in top) {
                        string dst = Path.Combine(addons, t0), src = Path.Combine(staging, t0);
                        // Each displaced folder goes to LabelBackup\stamp and each staged folder
                        // moved in is recorded, so the catch undoes exactly those steps before
                        // rethrowing.
                        if (Directory.Exists(dst)) { Directory.CreateDirectory(bak); Directory.Move(dst, Path.Combine(bak, t0)); moved.Add(t0); }
                        Directory.Move(src, dst); installed.Add(t0);
                    }
                } catch {
                    // 半截装过的先撤掉，带着旧版一起回滚
                    foreach (var t0 in installed) try { Directory.Delete(Path.Combine(addons, t0), true); } catch { }
                    foreach (var t0 in moved) try { Directory.Move(Path.Combine(bak, t0), Path.Combine(addons, t0)); } catch { }
                    throw;
                }

                // 写版本标记，然后修剪备份
                try { File.WriteAllText(Path.Combine(Path.Combine(addons, primary), Marker), (from == "CurseForge" || meta == null ? "cf" : meta.Version) + "\n" + from + "\n"); }
                catch (Exception ex) { Log.Write(label + " 写版本标记失败: " + ex.Message); }
                PruneBackups(backups);
                progress(100, L.S(label + " 已安装（来源：" + from + "）", label + " installed (from " + from + ")"));
                return true;
            } finally {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { }
            }
        }

        // 留最近 KeepBackups 份，其余删掉。按名字降序（yyyyMMdd-HHmmss 按时间排得对）
        static void PruneBackups(string backups) {
            try {
                var dirs = Directory.GetDirectories(backups).OrderByDescending(x => Path.GetFileName(x), StringComparer.Ordinal).ToArray();
                // Folders from index KeepBackups onward are deleted, so of four stamped folders
                // the two newest stay. A missing backup folder makes GetDirectories throw, and
                // that error is ignored.
                for (int i = KeepBackups; i < dirs.Length; i++) try { Directory.Delete(dirs[i], true); } catch { }
            } catch { }
        }
    }
}
