/*
 * Self-update for the program's own executable. Check asks the hosts in AppInfo.Hosts for an
 * updater JSON and returns an Info only for a newer version, or an equal one in repair mode. Apply
 * takes that Info and downloads the named file beside the installed executable as .new. It then
 * checks the SHA-256 and swaps the file in, keeping the previous copy as a .old backup. Apply
 * returns the installed path, or null with LastError set, and CleanupOld later removes the
 * leftover backups.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace DalvoVel {
    public static class SelfUpdate {
        public class Info { public string Version; public string File; public string Sha256; public string Host; public bool Repair; }

        /// <summary>
        /// Only an exception, such as a network, parse or missing-key error, moves on to the next
        /// host. The first host that answers decides the result, so a rejected name or a version
        /// that is not newer returns null without asking the others.
        /// </summary>
        public static Info Check(bool repair = false) {
            // 轮着主线和镜像，不单走 Hosts[0]
            foreach (var srv in AppInfo.Hosts) {
                try {
                    string json;
                    using (var wc = Feed.Client()) {
                        json = wc.DownloadString(srv + "/static/data/updater.json?t=" + DateTime.UtcNow.Ticks);
                    }
                    var d = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    var info = new Info {
                        Version = Convert.ToString(d["version"]),
                        File = Convert.ToString(d["file"]),
                        Sha256 = Convert.ToString(d["sha256"]).ToLowerInvariant(),
                        Host = srv
                    };
                    // The file name must be DalvoVel- plus 1 to 32 word, dot or hyphen characters
                    // ending in .exe, which keeps slashes out of the URL and the local name. The
                    // hash must be exactly 64 lowercase hex digits.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(info.File, @"^DalvoVel-[\w.\-]{1,32}\.exe$") ||
                        !System.Text.RegularExpressions.Regex.IsMatch(info.Sha256, @"^[0-9a-f]{64}$")) return null;
                    // 修复模式：同版号也拿出来替一遍，装坏了的那份能顺手修回来
                    int cmp = Ver.Compare(info.Version, AppInfo.Version);
                    if (repair && cmp >= 0) { info.Repair = true; return info; }
                    return cmp > 0 ? info : null;
                } catch (Exception ex) {
                    // The log line chains each inner exception's type and message, the
                    // WebException status when present, and the first stack frame of the innermost
                    // exception.
                    var el = new System.Text.StringBuilder("查更新器版本失败 " + srv + ": " + ex.Message);
                    for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                        el.Append(" -> [" + inner.GetType().Name + "] " + inner.Message);
                    if (ex is WebException) el.Append(" (Status=" + ((WebException)ex).Status + ")");
                    Exception tail = ex; while (tail.InnerException != null) tail = tail.InnerException;
                    if (tail.StackTrace != null) el.Append(" @ " + tail.StackTrace.Split('\n')[0].Trim());
                    Log.Write(el.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Apply clears this at its start and, when it returns null, leaves a short reason naming
        /// the failed stage.
        /// </summary>
        public static string LastError = "";

        // 下载到 .new，校验，清掉上一代备份（没有第三代），然后一条 move 把当前的挪成 .old、再一条 move 把新版放上
        public static string Apply(Info i) {
            string exe = AppInfo.InstalledExe;
            string running = Process.GetCurrentProcess().MainModule.FileName;
            LastError = "";
            // 先记下怎么启：当前跑的不是安装目录的那份时（多半是整包下载没装就直接点了它），
            // 就绪之后还得照常拉起安装目录里的那份
            bool launchedFromInstalled = string.Equals(Path.GetFullPath(running), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
            string nw = exe + ".new", old = exe + ".old";
            // 下载和校验发生在动安装目录之前
            string stage = "download";
            try {
                // 自身的下载也走整条源链，别只盯 i.Host 一家
                var hosts = new System.Collections.Generic.List<string> { i.Host };
                foreach (var h in AppInfo.Hosts) if (!hosts.Contains(h)) hosts.Add(h);
                WebException last = null;
                // Three attempts walk the host list round-robin: with hosts A and B the order is
                // A, B, A, and a single host is tried three times. After the first, second and
                // third failures it waits 5, 10 and 15 seconds. Only WebException is retried here;
                // other errors go straight to the outer catch.
                for (int hi = 0; hi < 3; hi++) {
                    string host = hosts[hi % hosts.Count];
                    try {
                        // 上一次卡在半截就残留着，换镜像（或再试一遍）静静覆盖掉
                        Retry(delegate { if (File.Exists(nw)) File.Delete(nw); });
                        using (var wc = new LongClient()) {
                            wc.Headers[HttpRequestHeader.UserAgent] = "DalvoVel/" + AppInfo.Version;
                            wc.DownloadFile(host + "/wow/dl/" + i.File + "?s=selfupdate", nw);
                        }
                        last = null;
                        break;
                    } catch (WebException ex) {
                        last = ex;
                        Log.Write("更新器新版下载失败（第 " + (hi + 1) + " 次，" + host + "）: " + ex.Status + " " + ex.Message);
                        System.Threading.Thread.Sleep(5000 * (hi + 1));
                    }
                }
                // The outer catch replaces this LastError with the stage, exception type and
                // status.
                if (last != null) { LastError = "download " + last.Status; throw last; }
                stage = "sha256";
                string got;
                using (var sha = SHA256.Create())
                using (var f = File.OpenRead(nw))
                    got = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                if (got != i.Sha256) {
                    Log.Write("更新器新版本校验失败 sha256 " + got);
                    LastError = "sha256"; File.Delete(nw); return null;
                }
                stage = "clear-old";
                // 上一代备份清不掉时（资源管理器预览窗格 / Defender 在扫）别为了它整笔升级作废，改个不撞名的别处放
                if (File.Exists(old)) {
                    try {
                        Retry(delegate { File.Delete(old); });
                    } catch {
                        // The timestamped name keeps the Move below from colliding with the backup
                        // that could not be deleted. CleanupOld's trailing wildcard picks it up
                        // later.
                        old = exe + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                }
                stage = "move-current";
                // 安装目录里的当前那份挪成 .old，再把新版放上去
                if (File.Exists(exe)) Retry(delegate { File.Move(exe, old); });
                stage = "place-new";
                Retry(delegate { File.Move(nw, exe); });
                if (!launchedFromInstalled) Log.Write("从 " + running + " 运行，新版已放到安装目录，改从安装目录启动");
                Log.Write("更新器已升级到 " + i.Version + "，即将重启");
                return exe;
            } catch (Exception ex) {
                Log.Write("更新器自升级失败(" + stage + "): " + ex.Message);
                // 有可能安装目录的那份已经被挪走了，试着换回来，别让程序消失
                LastError = stage + " " + ex.GetType().Name + (ex is WebException ? "(" + ((WebException)ex).Status + ")" : "") + ": " + ex.Message;
                // The backup is restored only when the installed file is gone, so a failure before
                // move-current leaves the current executable in place. Both cleanup steps swallow
                // their own errors.
                try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); } catch { }
                try { if (File.Exists(nw)) File.Delete(nw); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Runs the action up to five times with 1.5 seconds between tries, at most 6 seconds of
        /// waiting in all, and rethrows the fifth failure.
        /// </summary>
        private static void Retry(Action a) {
            for (int t = 0; ; t++) {
                try { a(); return; }
                catch (Exception) { if (t >= 4) throw; System.Threading.Thread.Sleep(1500); }
            }
        }

        private class LongClient : WebClient {
            protected override WebRequest GetWebRequest(Uri address) {
                var r = base.GetWebRequest(address);
                if (r != null) r.Timeout = 240000;
                return r;
            }
        }

        /// <summary>
        /// Deletes the matching backups beside the installed executable, including the timestamped
        /// ones; a locked file is skipped and any other error is ignored.
        /// </summary>
        public static void CleanupOld() {
            try {
                string dir = Path.GetDirectoryName(AppInfo.InstalledExe);
                foreach (var f in Directory.GetFiles(dir, "DalvoVel.exe.old*"))
                    try { File.Delete(f); } catch { }
            } catch { }
        }
    }
}
