/*
 * Provides helpers shared by the Lua file writers. Get and D walk parsed JSON without throwing,
 * and Num, True and Q coerce values into numbers, flags and one-line strings. Lit quotes a string
 * as a Lua literal, and Writable, Wanted and WriteIfChanged decide whether and when a file on disk
 * is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvoVel {
    // 写 Lua 静态文件用的小工具：取值、清洗、字面量化、只在内容变了时落盘
    internal static class GuildLuaUtil {
        // 转成单行文本：控制字符换空格、合并连续空白，超长截断加省略号
        public static string Q(object o, int max) {
            // Non-strings are formatted with the invariant culture, so 1.5 stays 1.5 under any
            // locale.
            var s = o as string ?? (o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture));
            s = Regex.Replace(s, "[\\x00-\\x1f\\x7f]", " ").Trim();
            s = Regex.Replace(s, "\\s{2,}", " ");
            // A max of 0 or less means no limit. Otherwise the result can reach max+1 characters
            // because of the ellipsis. For example, "a\n\nb   c" with max 0 gives "a b c".
            if (max > 0 && s.Length > max) s = s.Substring(0, max) + "…";
            return s;
        }

        // Lua 双引号字符串字面量
        public static string Lit(string s) {
            var b = new StringBuilder("\"");
            foreach (var ch in s ?? "") {
                // Only quote and backslash are escaped; every other character passes through
                // unchanged.
                if (ch == '"' || ch == '\\') b.Append('\\');
                b.Append(ch);
            }
            return b.Append('"').ToString();
        }

        public static double Num(object o) {
            // Booleans read as 0, not 1, and any conversion failure also gives 0.
            if (o == null || o is bool) return 0d;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { return 0d; }
        }

        public static Dictionary<string, object> D(object o) {
            return o as Dictionary<string, object>;
        }

        /// <summary>
        /// A null dictionary or a missing key gives null, so chained Get and D calls on absent
        /// objects never throw.
        /// </summary>
        public static object Get(Dictionary<string, object> d, string k) {
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return null;
            return v;
        }

        public static bool True(object o) {
            return o is bool && (bool)o;
        }

        // 插件装了（有 toc）且客户端没被标记为不写数据
        public static bool Writable(string clientDir, string addonDir, string toc) {
            if (!File.Exists(Path.Combine(addonDir, toc))) return false;
            if (DevData.NoData(clientDir)) return false;
            return true;
        }

        // 文件已存在，或 toc 里列了它，才算插件要这个文件
        public static bool Wanted(string file, string toc) {
            if (File.Exists(file)) return true;
            try {
                var name = Path.GetFileName(file);
                foreach (var line in File.ReadAllLines(toc)) {
                    // Slashes are normalized, so a toc line such as core/GuildRecruit.lua matches
                    // through its ending \GuildRecruit.lua.
                    var t = line.Trim().Replace('/', '\\');
                    if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase) || t.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            } catch { }
            // Reached when no line matches, and also when the toc is missing or unreadable, since
            // the catch swallows the error.
            return false;
        }

        // 忽略以 skipPrefix 开头的行比较内容；没变就不写
        public static bool WriteIfChanged(string dst, string lua, string skipPrefix) {
            if (File.Exists(dst)) {
                string old;
                // An unreadable existing file reads as empty, so it never matches the new text and
                // is rewritten.
                try { old = File.ReadAllText(dst, Encoding.UTF8); }
                catch { old = ""; }
                if (Body(old, skipPrefix) == Body(lua, skipPrefix)) return false;
            }
            Guild.WriteVerified(dst, new UTF8Encoding(false).GetBytes(lua));
            return true;
        }

        private static string Body(string s, string skip) {
            var lines = (s ?? "").Replace("\r", "").Split('\n');
            // Carriage returns are removed, and every line whose trimmed start begins with skip is
            // dropped. A change confined to those lines therefore does not cause a rewrite.
            return string.Join("\n", lines.Where(l => !l.TrimStart().StartsWith(skip)).ToArray());
        }
    }
}
