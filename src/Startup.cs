/*
 * Keeps a per-user Run registry value that starts the program with --background, pointing it at
 * AppInfo.InstalledExe. Set(true) first calls EnsureInstalled, which copies the running executable
 * there when the installed copy is missing or has a lower file version. NewerInstalled finds an
 * installed copy newer than the one running.
 */
using System;
using System.IO;

namespace DalvoVel {
    public static class Startup {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // 开发实例用另一个值名，免得和正式安装共用同一条开机自启项
        static string ValName {
            get {
                return string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GI_UPDATER_DATA"))
                       ? "DalvoVel" : "DalvoVel.test";
            }
        }

        // 自启项只指向安装目录里的那份，临时目录里的副本之后可能被删掉
        public static string EnsureInstalled() {
            string running = System.Windows.Forms.Application.ExecutablePath;
            string target = AppInfo.InstalledExe;
            try {
                // 不是从安装目录运行，且安装目录里没有或者更老时，把当前这份拷过去
                if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)
                    && (!File.Exists(target) || Ver.Compare(FileVer(target), AppInfo.Version) < 0))
                    File.Copy(running, target, true);
                return target;
            } catch (Exception ex) {
                // 后台那份通常就是被盖的对象本身，它在跑时拷贝会失败
                Log.Write("拷贝到安装目录失败（多半是后台那份正在运行）: " + ex.Message);
                // The code falls back to the running path only when there is no installed copy to
                // point at.
                return File.Exists(target) ? target : running;
            }
        }

        static string FileVer(string exe) {
            // Missing or unreadable version info becomes an empty string before it reaches
            // Ver.Compare.
            try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? ""; }
            catch { return ""; }
        }

        // 当前不是从安装目录运行、而安装目录里那份版本更新时，返回那份的路径
        public static string NewerInstalled() {
            try {
                string running = System.Windows.Forms.Application.ExecutablePath;
                string target = AppInfo.InstalledExe;
                // Returns null when already running from the installed path or when nothing is
                // installed there.
                if (string.Equals(Path.GetFullPath(running), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) return null;
                return Ver.Compare(FileVer(target), AppInfo.Version) > 0 ? target : null;
            } catch { return null; }
        }

        public static bool IsOn() {
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(ValName) != null;
            } catch { return false; }
        }

        public static void Set(bool on) {
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) {
                    // The path is quoted so a folder containing spaces stays one argument. Turning
                    // autostart off deletes the value only if it exists.
                    if (on) k.SetValue(ValName, "\"" + EnsureInstalled() + "\" --background");
                    else if (k.GetValue(ValName) != null) k.DeleteValue(ValName);
                }
            } catch (Exception ex) {
                Log.Write("设置开机自启失败: " + ex.Message);
            }
        }
    }
}
