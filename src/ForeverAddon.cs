/*
 * Finds game client folders under a root, keeps the flavor subfolders a manifest targets, and
 * installs or updates the ObvoRia_Forever add-on in each. Flavors lists candidate subfolders,
 * Matches and Targets filter them against the manifest, and LocateRoot or ClientRoot search for a
 * root that yields at least one target. Run walks the targets, skips those already current or
 * opted out, fetches the package through Download on first need and passes it to InstallInto,
 * which stages, checks, backs up and swaps directories. The only shared state is the day stamp
 * that limits ReportScan to one report per local day.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Linq;

namespace DalvoVel {
  // 无限版插件自动安装：更新器顺带检查是否发布了新的无限版，并在匹配的客户端里静默安装/更新。
  // 自己定位客户端、自己下载、自己校验，不改动主插件的安装链路。
  public static class ForeverAddon {

    // 这几个是官方版本目录，从不装进去
    private static readonly HashSet<string> RetailDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "_retail_", "_ptr_", "_xptr_", "_beta_"
    };

    // 今天是否已经上报过扫描，用本地时间的日期作唯一键
    private static string _scanDay = "";

    /// <summary>
    /// One client subfolder: Dir is its full path, Name its folder name, and Product the code read
    /// from .flavor.info, or "" when the file is absent or unreadable.
    /// </summary>
    public class Flavor {
      public string Dir;
      public string Name;
      public string Product = "";
    }

    public static List<Flavor> Flavors(string root) {
      var list = new List<Flavor>();
      if (string.IsNullOrEmpty(root)) return list;
      try {
        // A subfolder counts only if its name is wrapped in underscores (for example _classic_),
        // is not one of RetailDirs, and holds an executable matching the pattern below; any I/O
        // error just drops that folder or ends the scan with what was collected.
        foreach (var d in Directory.GetDirectories(root)) {
          var name = Path.GetFileName(d);
          if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^_\w+_$") || RetailDirs.Contains(name)) continue;
          bool valid = false;
          try { valid = Directory.GetFiles(d, "Wow*.exe").Length > 0; } catch { }
          if (!valid) continue;
          var f = new Flavor { Dir = d, Name = name };
          try {
            var fi = Path.Combine(d, ".flavor.info");
            // Product is the last non-blank trimmed line that contains no '!'; for lines "a",
            // "x!y", "b" it is "b".
            if (File.Exists(fi)) f.Product = File.ReadAllLines(fi).Select(x => x.Trim()).Where(x => x.Length > 0 && x.IndexOf('!') < 0).LastOrDefault() ?? "";
          } catch { }
          list.Add(f);
        }
      } catch { }
      return list;
    }

    // 匹配：优先看子目录名，其次 .flavor.info 里的产品代号
    public static bool Matches(Flavor f, ForeverManifest m) {
      // A folder-name hit wins outright; an empty Product can never match, so folders without
      // .flavor.info depend on the name list alone.
      return m.Dirs.Any(x => String.Equals(x, f.Name, StringComparison.OrdinalIgnoreCase))
        || (f.Product != "" && m.Products.Any(x => String.Equals(x, f.Product, StringComparison.OrdinalIgnoreCase)));
    }

    public static List<Flavor> Targets(string root, ForeverManifest m) {
      return Flavors(root).Where(f => Matches(f, m)).ToList();
    }

    // 定位 WoW 根目录：现存配置 → 运行中进程 → 常见位置，沿每个候选向上最多 5 级。确认有支持的目录才算找到。
    public static string LocateRoot(Config cfg, ForeverManifest m) {
      // Candidates are tried in order: saved ForeverRoot, saved WowRoot, folders of running
      // matching processes, then WowLocator's quick guesses; the first one that works wins.
      var cand = new List<string>();
      if (!string.IsNullOrEmpty(cfg.ForeverRoot)) cand.Add(cfg.ForeverRoot);
      if (!string.IsNullOrEmpty(cfg.WowRoot)) cand.Add(cfg.WowRoot);
      // Reading MainModule can throw for some processes, so it is guarded separately, and the
      // finally disposes every process returned by SafeProcs.
      foreach (var p in SafeProcs()) { try { try { cand.Add(Path.GetDirectoryName(p.MainModule.FileName)); } catch { } } finally { p.Dispose(); } }
      cand.AddRange(WowLocator.QuickCandidates());
      foreach (var c in cand) {
        try {
          var d = new DirectoryInfo(c.Trim().Trim('"').TrimEnd('\\', '/'));
          // Checks the candidate itself and up to four parents; an executable in root\_classic_
          // gives root\_classic_ at i=0 (no flavor subfolders) and root at i=1, which is returned.
          for (int i = 0; i < 5 && d != null; i++, d = d.Parent) {
            if (d.Exists && Targets(d.FullName, m).Count > 0) return d.FullName;
          }
        } catch { }
      }
      return null;
    }

    // 只保留 WoW 进程，其余立即释放；枚举异常不影响主流程
    private static IEnumerable<Process> SafeProcs() {
      // Non-matching processes are disposed here; the kept ones are disposed by the caller.
      var list = new List<Process>();
      try {
        foreach (var p in Process.GetProcesses()) {
          if (p.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase)) list.Add(p); else p.Dispose();
        }
      } catch { }
      return list;
    }

    // 客户端定位：先认传入的根，不匹配时再重新定位
    public static string ClientRoot(string root, Config cfg, ForeverManifest m) {
      if (m == null) return null;
      // The passed root is kept only if it still yields a target, which avoids a fresh search in
      // the usual case.
      if (!string.IsNullOrEmpty(root) && Targets(root, m).Count > 0) return root;
      return LocateRoot(cfg, m);
    }

    // 已装的无限版版本号：取出现过的最高版本
    public static string InstalledVersion(string fvRoot, ForeverManifest m) {
      string best = "";
      if (string.IsNullOrEmpty(fvRoot) || m == null) return best;
      foreach (var f in Targets(fvRoot, m)) {
        var v = LocalVersion(f.Dir); if (v == "") continue;
        // A real version always replaces "?" and "" is skipped; for folders reporting "?", "1.2",
        // "1.3" the trace is "?" then "1.2" then "1.3" if Ver.Compare ranks it higher.
        if (best == "" || (v != "?" && (best == "?" || Ver.Compare(v, best) > 0))) best = v;
      }
      return best;
    }

    // 定位后上报一次探测结果（按天一次）
    public static void ReportScan(string root, ForeverManifest m) {
      // The static day stamp makes this run at most once per local day per process; each entry
      // reads name:product with ":hit" appended for matches, e.g. "_classic_:?:hit".
      if (m == null || !m.Scan || root == null) return;
      var day = DateTime.Now.ToString("yyyyMMdd");
      if (_scanDay == day) return;
      _scanDay = day;
      var fl = Flavors(root).Select(f => f.Name + ":" + (f.Product == "" ? "?" : f.Product) + (Matches(f, m) ? ":hit" : "")).ToList();
      Log.Write("客户端子目录: " + (fl.Count == 0 ? "(无)" : String.Join(" ", fl)));
      Telemetry.Send("fv_scan", new Dictionary<string, object> { { "fl", String.Join(" ", fl) } });
    }

    /// <summary>
    /// Returns "" when the add-on's .toc is absent, the first "## Version:" token when present, and
    /// "?" when the file exists but has no version line or cannot be read.
    /// </summary>
    public static string LocalVersion(string flavorDir) {
      try {
        var toc = Path.Combine(flavorDir, "Interface", "AddOns", "ObvoRia_Forever", "ObvoRia_Forever.toc");
        if (!File.Exists(toc)) return "";
        foreach (var ln in File.ReadAllLines(toc)) {
          var mm = Regex.Match(ln, @"^##\s*Version\s*:\s*(\S+)", RegexOptions.IgnoreCase);
          if (mm.Success) return mm.Groups[1].Value;
        }
        return "?";
      } catch { return "?"; }
    }

    // 在每个匹配的客户端里安装/更新无限版。基于干净包的文件集替换
    public static string Run(string root, ForeverManifest m, Action<int, string> progress,
                             out bool changed, out bool failed) {
      // Both flags are per-run summaries: changed turns true if any target was installed, failed
      // if any target threw.
      changed = false; failed = false;
      if (progress == null) progress = (p, s) => { };
      var targets = Targets(root, m);
      if (targets.Count == 0) return "";
      var log = new List<string>();
      string zip = null, file = Path.Combine(Path.GetTempPath(), "gi-forever-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
      try {
        foreach (var f in targets) {
          var addons = Path.Combine(f.Dir, "Interface", "AddOns");
          var iface = Path.Combine(f.Dir, "Interface");
          var localVer = LocalVersion(f.Dir);
          try {
            if (Directory.Exists(Path.Combine(addons, "ObvoRia_Forever", ".git")) || File.Exists(Path.Combine(iface, "DalvoVel.skip"))) {
              Log.Write("无限版：" + f.Name + " 是开发目录 / 设了不更新，跳过"); continue;
            }
            // Only a readable local version at or above the manifest's skips the target; ""
            // (absent) and "?" (unreadable) both proceed to install.
            if (localVer != "" && localVer != "?" && Ver.Compare(localVer, m.Version) >= 0) {
              Log.Write("无限版：" + f.Name + " 已是 " + localVer); continue;
            }
            // The package is downloaded lazily and, once it passes its checks, shared by every
            // client that needs it. The finally block deletes it even when an install throws.
            if (zip == null) {
              progress(92, L.S("正在下载《无限》版插件 ", "Downloading ObvoRia Forever ") + m.Version + "…");
              // If Download throws, zip stays null, so the failure is recorded for this target and
              // the next target tries the download again.
              Download(m, file);
              zip = file;
            }
            InstallInto(f, addons, iface, zip, m);
            changed = true;
            var msg = (localVer == "" ? L.S("《无限》版插件已安装 ", "ObvoRia Forever installed ") : L.S("《无限》版插件已更新到 ", "ObvoRia Forever updated to ")) + m.Version;
            Log.Write(msg + "  客户端 " + f.Name + (f.Product != "" ? "（" + f.Product + "）" : "") + "  原版本 " + (localVer == "" ? "(未安装)" : localVer));
            log.Add(msg);
          } catch (Exception ex) {
            failed = true;
            Log.Write("无限版安装失败 " + f.Name + ": " + ex);
            log.Add(L.S("《无限》版插件安装失败（不影响 ObvoRia）", "ObvoRia Forever install failed (ObvoRia is OK)"));
          }
        }
      } finally {
        try { File.Delete(file); } catch { }
      }
      // Identical messages from several clients collapse into one entry in the returned summary.
      return String.Join(L.S("；", "; "), log.Distinct().ToArray());
    }

    // 下载无限版安装包并校验
    private static void Download(ForeverManifest m, string zip) {
      Exception last = null;
      // Hosts are tried in order and each attempt overwrites the same file; the first host whose
      // file passes the checks ends the loop.
      foreach (var host in AppInfo.Hosts) {
        try {
          using (var wc = Feed.Client()) wc.DownloadFile(host + m.Download + "?s=updater", zip);
          var size = new FileInfo(zip).Length;
          if (size < 4096) throw new Exception(L.S("下载的文件太小，可能不是安装包", "Downloaded file is too small - probably not the package"));
          if (m.Sha256 != "") {
            string actual;
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(zip))
              actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // The digest is compared as lowercase hex without dashes, case-sensitively, so the
            // manifest value must use that form.
            if (actual != m.Sha256) throw new Exception(L.S("安装包校验不通过", "Package checksum mismatch"));
          }
          return;
        } catch (Exception x) {
          last = x;
          Log.Write("无限版下载失败 " + host + ": " + x.Message);
        }
      }
      // Only the last host's error text reaches the caller; earlier ones are in the log.
      throw new Exception(L.S("下载失败（", "Download failed (") + (last != null ? last.Message : "") + L.S("）", ")"));
    }

    // 解压 → 校验 → 先备份当前版本 → 替换
    private static void InstallInto(Flavor f, string addons, string iface, string zip, ForeverManifest m) {
      var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
      var staging = Path.Combine(iface, ".gi_fv_staging_" + stamp);
      try {
        string[] pkgDirs;
        using (var za = ZipFile.OpenRead(zip)) {
          // Every top-level name in the archive must look like ObvoRia_Forever or
          // ObvoRia_Forever_x. Only these names are later moved into AddOns, so the package
          // can never replace other add-ons.
          pkgDirs = za.Entries.Select(e => e.FullName.Replace('\\', '/').Split('/')[0])
                              .Where(t => t.Length > 0).Distinct().ToArray();
          foreach (var x in pkgDirs) if (!Regex.IsMatch(x, @"^ObvoRia_Forever(_\w+)?$"))
            throw new Exception(L.S("安装包内容异常: ", "Unexpected package content: ") + x);
          var he = za.GetEntry("ObvoRia_Forever/ObvoRia_Forever.toc");
          if (he == null) throw new Exception(L.S("安装包里没有 ObvoRia_Forever.toc", "ObvoRia_Forever.toc missing from the package"));
          string pv = "";
          using (var sr = new StreamReader(he.Open())) { string ln; while ((ln = sr.ReadLine()) != null) {
            var mm = Regex.Match(ln, @"^##\s*Version\s*:\s*(\S+)", RegexOptions.IgnoreCase);
            if (mm.Success) { pv = mm.Groups[1].Value; break; }
          } }
          // The package's own .toc version must equal the manifest version exactly under
          // Ver.Compare, so a stale or mislabeled archive is rejected before anything is
          // extracted.
          if (Ver.Compare(pv, m.Version) != 0) throw new Exception(L.S("安装包版本 ", "Package version ") + pv + L.S(" 与线上 ", " does not match online ") + m.Version + L.S(" 不一致", ""));

          Directory.CreateDirectory(staging);
          foreach (var e in za.Entries) {
            var rel = e.FullName.Replace('/', '\\');
            var dst = Path.GetFullPath(Path.Combine(staging, rel));
            // Resolving each entry and requiring it to stay under staging rejects entries such as
            // ..\x that would be written outside it; names ending in a backslash are directory
            // entries.
            if (!dst.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception(L.S("安装包路径异常: ", "Unsafe path in package: ") + e.FullName);
            if (rel.EndsWith("\\")) Directory.CreateDirectory(dst);
            else { Directory.CreateDirectory(Path.GetDirectoryName(dst)); e.ExtractToFile(dst, true); }
          }
        }

        Directory.CreateDirectory(addons);
        // 要动的目录集合 = 包内实际目录 ∪ 本机已有的分片 ∪ 声明的改名遗留
        var swap = new List<string>(pkgDirs);
        try { foreach (var d in Directory.GetDirectories(addons, "ObvoRia_Forever*")) {
          var dn = Path.GetFileName(d);
          // Existing split folders are swapped too, so a folder absent from the new package is
          // moved to the backup instead of staying beside the new version.
          if (Regex.IsMatch(dn, @"^ObvoRia_Forever(_\w+)?$") && !swap.Contains(dn)) swap.Add(dn);
        } } catch { }
        foreach (var r in m.Retire) if (IsChildName(addons, r) && !swap.Contains(r)) swap.Add(r);
        var bak = Path.Combine(iface, "ObvoRiaBackup", "forever-" + stamp);
        var movedOld = new List<string>(); var movedNew = new List<string>();
        try {
          foreach (var d in swap) {
            var src = Path.Combine(addons, d);
            // Old folders are moved, not deleted, so the catch below can move them back if any
            // later move fails.
            if (Directory.Exists(src)) { Directory.CreateDirectory(bak); Directory.Move(src, Path.Combine(bak, d)); movedOld.Add(d); }
          }
          foreach (var d in pkgDirs) { Directory.Move(Path.Combine(staging, d), Path.Combine(addons, d)); movedNew.Add(d); }
        } catch {
          foreach (var d in movedNew) { try { Directory.Delete(Path.Combine(addons, d), true); } catch { } }
          // Rollback removes the new folders first so the old ones can return to the same names,
          // then rethrows so Run marks this target as failed.
          foreach (var d in movedOld) { try { Directory.Move(Path.Combine(bak, d), Path.Combine(addons, d)); } catch (Exception e) { Log.Write("无限版回滚失败 " + d + ": " + e.Message); } }
          throw;
        }
        try {
          var olds = Directory.GetDirectories(Path.Combine(iface, "ObvoRiaBackup"), "forever-*").OrderByDescending(x => x).ToArray();
          // Backup names end in a sortable timestamp, so descending order puts the newest first;
          // with five backups, indexes 3 and 4, the two oldest, are deleted.
          for (int i = 3; i < olds.Length; i++) { try { Directory.Delete(olds[i], true); } catch { } }
        } catch { }
      } finally {
        // Staging is removed whether the install succeeded, was rolled back, or failed before
        // extraction.
        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
      }
    }

    // 只接受 AddOns 下一级的目录名
    private static bool IsChildName(string parent, string name) {
      if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
      try {
        // A name passes only if its resolved parent is exactly the AddOns folder; ".." resolves to
        // the grandparent and "." to the folder itself, so both are rejected.
        var full = Path.GetFullPath(Path.Combine(parent, name));
        return String.Equals(Path.GetDirectoryName(full), Path.GetFullPath(parent).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }

  }
}
