/*
 * Reads two Lua SavedVariables texts through LuaLit, turns priced auction records into raid rows,
 * and packs them into a "GIP1.<body>.<checksum>" text code. Build drives the work: it scans
 * per-instance History boards (or gp.lite when History is absent), then finished top-level records
 * not already seen, then live sessions through MergeLive. ReadRaid turns each record into a Raid
 * of Sale items plus realm, faction, roster and payout fields. The raids are sorted newest first,
 * capped and numbered from 1, and Encode writes them as pipe-separated lines that are UTF-8
 * Base64Url encoded with a 24-bit checksum. The stamp table from the second text gives realm,
 * faction and leader fallbacks, and its old entries are pruned in place before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvoVel {
    /// <summary>
    /// 补价码 GIP1 的编码：从 SavedVariables 读出 raid、成交与角色，拼成文本后 Base64Url 编码并附校验。
    /// </summary>
    public static class GipCodec {
        /// <summary>
        /// Recognised instance keys; the History scan walks them in this order, and CanonFb and
        /// MergeLive reject any key not listed here.
        /// </summary>
        public static readonly string[] FBS = {"ICC","TOC","ULD","NAXX","SW","BT","HS","SSC","TAQ","BWL"};
        /// <summary>FB -> 主副本 instanceID（lockoutIDtbl 里优先选它）。</summary>
        static readonly Dictionary<string, long> MainInstance = new Dictionary<string, long>(StringComparer.Ordinal) {
            {"ICC",631},{"TOC",649},{"ULD",603},{"NAXX",533},{"SW",580},{"BT",564},{"HS",534},{"SSC",548},{"TAQ",531},{"BWL",469}};

        /// <summary>
        /// MaxLen bounds the finished code's length in characters, MaxRaids the number of raid
        /// rows, and MinPriced the number of sales with gold above zero that a raid or session
        /// needs before it is kept.
        /// </summary>
        public const int MaxLen = 65536, MaxRaids = 30, KeepDays = 90, MinPriced = 3;
        /// <summary>
        /// Upper bound for a parsed gold amount or wage; GoldOf and UInt reject larger values,
        /// while LiveRaid clamps to it.
        /// </summary>
        public const long MaxGold = 10000000;
        /// <summary>
        /// MaxRoster also bounds how many boss blocks are read and how long realm names may be;
        /// MaxChars also bounds the item slots read per boss block; StampDays is the age past which
        /// stamp entries are pruned.
        /// </summary>
        public const int MaxRoster = 40, MaxChars = 50, StampDays = 120;
        /// <summary>会话静默超过这么多秒即视为已结束。</summary>
        public const int LiveGap = 3600;
        /// <summary>没有 lockoutID 可比时，直播会话与日志 raid 按首尾时间匹配的窗口（秒）。</summary>
        public const int LiveMatch = 7200;

        // ---- 时间 ----
        static readonly TimeSpan CN = TimeSpan.FromHours(8);
        /// <summary>
        /// Converts unix seconds to wall-clock time at a fixed UTC+8 offset with no daylight rule;
        /// every yyMMdd day key and cutoff uses this, so day boundaries fall at 16:00 UTC.
        /// </summary>
        static DateTime Local(long unix) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix) + CN; }

        // ---- Lua 值读取 ----
        static object Get(LuaLit.Table t, string k) { return t == null ? null : t.Get(k); }
        /// <summary>
        /// Lua-style integer indexing: keys 1..List.Count come from the positional part, and any
        /// other key is looked up as its decimal string among named keys, e.g. key 5 on a 3-element
        /// list reads named key "5".
        /// </summary>
        static object Idx(LuaLit.Table t, long k) {
            if (t == null) return null;
            if (k >= 1 && k <= t.List.Count) return t.List[(int)k - 1];
            return t.Get(k.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Lua truthiness: only null and false are false, so 0 and empty strings count as true.
        /// </summary>
        static bool Truthy(object o) { return o != null && (!(o is bool) || (bool)o); }
        /// <summary>
        /// Returns a double for a long, a double or a string holding a Lua number literal, and null
        /// for anything else.
        /// </summary>
        static double? ToNum(object o) {
            if (o is long) return (double)(long)o;
            if (o is double) return (double)o;
            string s = o as string;
            if (s == null) return null;
            // Only these six ASCII whitespace characters are trimmed, not other Unicode spaces.
            s = s.Trim(' ', '\t', '\n', '\r', '\f', '\v');
            if (s.Length == 0) return null;
            // Hex integers are built digit by digit, so " 0x1F " gives 31 and "-0x10" gives -16;
            // hex fractions or exponents fail both later patterns and give null.
            var m = Regex.Match(s, "^([+-]?)0[xX]([0-9a-fA-F]+)$");
            if (m.Success) {
                double h = 0;
                foreach (char c in m.Groups[2].Value) h = h * 16 + Convert.ToInt32(c.ToString(), 16);
                return m.Groups[1].Value == "-" ? -h : h;
            }
            // 仅认“数字”本体：常数式 inf/infinity/nan（含带符号）——不能交给 double.TryParse
            if (!Regex.IsMatch(s, @"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?$")
                && !Regex.IsMatch(s, @"^[+-]?(inf|infinity|nan)$", RegexOptions.IgnoreCase)) return null;
            // Only strings accepted by the constant pattern can end in "nan" or "inf", so these
            // checks map signed forms such as "-inf" to negative infinity and "+nan" to NaN.
            if (Regex.IsMatch(s, @"nan$", RegexOptions.IgnoreCase)) return double.NaN;
            if (Regex.IsMatch(s, @"inf(inity)?$", RegexOptions.IgnoreCase)) return s.StartsWith("-") ? double.NegativeInfinity : double.PositiveInfinity;
            double d;
            // Decimal forms such as "1e3" (1000), ".5" or "7." reach TryParse with the invariant
            // culture.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
            return d;
        }
        /// <summary>
        /// Accepts a value only when it reads as a number within [0, hi] and floors it, so "12.9"
        /// becomes 12, while -1, NaN or anything above hi give null.
        /// </summary>
        static long? UInt(object v, double hi) {
            double? x = ToNum(v);
            if (x == null || double.IsNaN(x.Value) || x.Value < 0 || x.Value > hi) return null;
            return (long)Math.Floor(x.Value);
        }
        /// <summary>
        /// Takes the first run of digits after "item:" in a link string, e.g. "...item:12345:0..."
        /// gives 12345; ids above 1e7 or non-string input give null.
        /// </summary>
        static long? ItemOf(object link) {
            string s = link as string; if (s == null) return null;
            var m = Regex.Match(s, @"item:([0-9]+)"); if (!m.Success) return null;
            return UInt(m.Groups[1].Value, 1e7);
        }
        /// <summary>
        /// Rounds half up by adding 0.5 before UInt floors: 12.5 becomes 13 and 12.49 becomes 12;
        /// the range check runs after the shift, so -0.4 becomes 0 but -0.6 is rejected.
        /// </summary>
        static long? GoldOf(object v) {
            double? d = ToNum(v);
            return d == null ? null : UInt(d.Value + 0.5, MaxGold);
        }

        // ---- 序列化 ----
        static string N(double x) { return Math.Round(x).ToString("0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// N rounds with .NET's default half-to-even rule and prints an integer (2.5 gives "2");
        /// DtStr left-pads that to 12 digits so Dt values of equal width order correctly as
        /// strings, e.g. 12345 becomes "000000012345".
        /// </summary>
        static string DtStr(double dt) { string s = N(dt); return s.Length < 12 ? new string('0', 12 - s.Length) + s : s; }

        /// <summary>连续 boss 块数减 2（最后两块不是首领）。</summary>
        static long MaxBoss(LuaLit.Table rec) {
            // Counts consecutive boss1, boss2, ... tables up to the first gap; with boss1..boss7
            // present it returns 5, and ReadRaid then reads payout data from boss7 (maxb + 2).
            // Fewer than three blocks give less than 1, which ReadRaid rejects as "shape".
            long n = 0;
            while (Get(rec, "boss" + (n + 1)) is LuaLit.Table) n++;
            return n - 2;
        }

        class Sale { public long B, Diff, ItemId, Occ, Gold; public string Flags = ""; }
        /// <summary>
        /// One character for a C line: the realm id key, its display name and the character name.
        /// </summary>
        public class Char { public long RealmId; public string Realm = "", Name = ""; }
        /// <summary>
        /// A raid row as it will be encoded; Rk is set only after sorting, and the string fields
        /// default to "-" for unknown.
        /// </summary>
        class Raid {
            /// <summary>
            /// Sort and cutoff key: live rows and rows without an auction time use Dt, others use
            /// the local yyMMddHHmmss of the earliest sale time T0, which may differ from Dt.
            /// </summary>
            public string When { get { return Live ? Dt : (T0 > 0 ? Local(T0).ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) : Dt); } }
            public string Fb = "", Dt = "", F = "-", Fsrc = "-";
            public string Rsrc = "-", RealmName = "", Leader, LeaderRealm = "";
            /// <summary>
            /// Realm, Inst and Lock are 0 when unknown; Payees and Wage come from the last boss
            /// block or from the session.
            /// </summary>
            public long Rk, T0, Realm, Inst, Lock, Payees, Wage;
            public List<string> Roster = new List<string>();
            public List<Sale> Items = new List<Sale>();
            /// <summary>
            /// Marks rows built from a live session; they keep Dt as When and are skipped when
            /// MergeLive looks for log raids to match.
            /// </summary>
            public bool Live;
        }
        /// <summary>
        /// One item occurrence in a boss block, kept so auction entries can be matched to it by
        /// order; Qk records whether the qiankuan slot was truthy.
        /// </summary>
        class Row { public long B, Diff; public bool Qk; }
        /// <summary>
        /// Thrown by the Lua-semantics helpers where session data would make a Lua script fail;
        /// MergeLive catches it and stops.
        /// </summary>
        class LuaErr : Exception { public LuaErr(string m) : base(m) { } }

        /// <summary>
        /// Walks boss blocks 1..min(maxb, 40) and item slots 1..50, recording every linked item in
        /// rows (keyed by item id, in block-then-slot order) and adding a sale only where the jine
        /// slot parses as gold. It also returns the most frequent positive difficulty as common.
        /// </summary>
        static void ReadTable(LuaLit.Table rec, long maxb, Dictionary<long, List<Row>> rows, List<Sale> sales, out long common) {
            var diffCnt = new Dictionary<long, int>();
            for (long b = 1; b <= Math.Min(maxb, MaxRoster); b++) {
                var blk = Get(rec, "boss" + b) as LuaLit.Table; if (blk == null) continue;
                // A missing or invalid difficulty becomes 0 and is not counted toward common.
                long d = UInt(blk.Get("difficultyID"), 1e5) ?? 0;
                if (d > 0) { int c; diffCnt.TryGetValue(d, out c); diffCnt[d] = c + 1; }
                for (int f = 1; f <= MaxChars; f++) {
                    long? item = ItemOf(blk.Get("zhuangbei" + f)); if (item == null || item.Value <= 0) continue;
                    bool qk = Truthy(blk.Get("qiankuan" + f));
                    List<Row> l; if (!rows.TryGetValue(item.Value, out l)) rows[item.Value] = l = new List<Row>();
                    l.Add(new Row { B = b, Diff = d, Qk = qk });
                    long? g = GoldOf(blk.Get("jine" + f)); if (g == null) continue;
                    sales.Add(new Sale { B = b, Diff = d, ItemId = item.Value, Gold = g.Value, Flags = qk ? "q" : "" });
                }
            }
            // Highest count wins and ties go to the smaller difficulty id: counts {3:2, 4:2, 5:1}
            // give common = 3 in either visiting order; with no positive difficulty common stays
            // 0.
            common = 0; int best = 0;
            foreach (var kv in diffCnt) {
                if (kv.Value > best || (kv.Value == best && kv.Key < common)) { common = kv.Key; best = kv.Value; }
            }
        }

        /// <summary>
        /// Reads auctionLog entries in ascending numeric key order as sales, or returns null when
        /// none is a type 1 sale so the caller falls back to boss-table sales. It also reports the
        /// earliest type 1 sale time as t0, and a faction only when the type 1 entries that name
        /// one all agree.
        /// </summary>
        static List<Sale> ReadAuction(LuaLit.Table rec, Dictionary<long, List<Row>> rows, long commonDiff, out string faction, out long t0) {
            faction = null; t0 = 0;
            var log = Get(rec, "auctionLog") as LuaLit.Table; if (log == null) return null;
            // Positional indices and numeric named keys are merged and sorted, so an entry under
            // named key "2.5" falls between positions 2 and 3.
            var keys = new List<double>();
            for (int i = 1; i <= log.List.Count; i++) keys.Add(i);
            foreach (string k in log.Named.Keys) { double d; if (double.TryParse(k, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) keys.Add(d); }
            keys.Sort();
            var sales = new List<Sale>(); var cnt = new Dictionary<long, int>();
            var factions = new HashSet<string>(StringComparer.Ordinal); int valid = 0;
            foreach (double rk in keys) {
                // Integral keys inside the list range read from List; other keys are rebuilt as a
                // string, integral values without a decimal part.
                LuaLit.Table e = rk == Math.Floor(rk) && rk >= 1 && rk <= log.List.Count ? log.List[(int)rk - 1] as LuaLit.Table
                    : log.Get(rk == Math.Floor(rk) ? ((long)rk).ToString(CultureInfo.InvariantCulture) : rk.ToString("R", CultureInfo.InvariantCulture)) as LuaLit.Table;
                if (e == null) continue;
                long? item = ItemOf(e.Get("zhuangbei")); if (item == null) continue;
                double? type = ToNum(e.Get("type"));
                long? gold = null;
                // Type 1 is a sale with a parsed price and type 2 is recorded with gold 0; any
                // other type, or a type 1 without a valid price, is skipped.
                if (type == 1) gold = GoldOf(e.Get("jine"));
                if (gold == null && type == 2) gold = 0;
                if (item.Value <= 0 || gold == null) continue;
                // The nth auction entry for an item takes the nth boss-table row for that item,
                // e.g. the second sale of item 100 gets the boss and difficulty of the second slot
                // holding item 100; extra entries get boss 0 and the common difficulty.
                int c; cnt.TryGetValue(item.Value, out c); cnt[item.Value] = ++c;
                Row r = null; List<Row> l;
                if (rows.TryGetValue(item.Value, out l) && c <= l.Count) r = l[c - 1];
                sales.Add(new Sale { B = r == null ? 0 : r.B, Diff = r == null ? commonDiff : r.Diff, ItemId = item.Value,
                                     Gold = gold.Value, Flags = "a" + (r != null && r.Qk ? "q" : "") });
                // Only type 1 entries count toward valid, faction and t0.
                if (type != 1) continue;
                valid++; string fb = e.Get("factionGroup") as string;
                if (fb == "Alliance") factions.Add("A"); else if (fb == "Horde") factions.Add("H");
                long? tm = UInt(e.Get("time"), 9.999999999e9);
                if (tm != null && tm.Value > 0) { if (t0 == 0 || tm.Value < t0) t0 = tm.Value; }
            }
            // t0 is reset so a log with only type 2 entries gives no time.
            if (valid == 0) { t0 = 0; return null; }
            if (factions.Count == 1) foreach (string f in factions) faction = f;
            return sales;
        }
        /// <summary>
        /// Looks up a realm's display name by numeric id in realmName through LuaLit.Fix; a missing
        /// name gives an empty string.
        /// </summary>
        static string RealmNameOf(LuaLit.Table data, long id) {
            var n = Get(data, "realmName") as LuaLit.Table; if (n == null) return "";
            string s = Idx(n, id) as string; return s != null ? LuaLit.Fix(s) : "";
        }
        /// <summary>
        /// Builds one Raid from a record, or returns null with why set to "shape" (too few boss
        /// blocks) or "not_gtuan" (fewer than MinPriced priced sales). Auction-log sales win over
        /// boss-table sales; lockout, realm, faction, roster, leader and payout fields come from
        /// the record and, as fallback, from the stamp row keyed by the 12-digit Dt.
        /// </summary>
        static Raid ReadRaid(LuaLit.Table data, string fb, double dt, LuaLit.Table rec, LuaLit.Table stamps, out string why) {
            why = "";
            long maxb = MaxBoss(rec);
            if (maxb < 1) { why = "shape"; return null; }

            var rows = new Dictionary<long, List<Row>>();
            var sales = new List<Sale>();
            long common; ReadTable(rec, maxb, rows, sales, out common);
            string fDerived; long t0;
            var deduped = ReadAuction(rec, rows, common, out fDerived, out t0) ?? sales;

            var raid = new Raid { Fb = fb, Dt = DtStr(dt), T0 = t0 };
            var occ = new Dictionary<string, int>();
            int gtuanCount = 0;
            foreach (Sale s in deduped) {
                // Repeats are counted per boss:item pair, so the same item sold twice under boss 2
                // gets Occ 1 and 2; only the first 20 are kept, and only kept sales with gold
                // above zero count toward MinPriced.
                string id = s.B + ":" + s.ItemId; int c; occ.TryGetValue(id, out c); occ[id] = ++c;
                if (c > 20) continue; // MaxItemDedup
                s.Occ = c; raid.Items.Add(s);
                if (s.Gold > 0) gtuanCount++;
            }
            if (gtuanCount < MinPriced) { why = "not_gtuan"; return null; }

            // 队名 id
            var tbl = Get(rec, "lockoutIDtbl") as LuaLit.Table;
            // Picks the lockoutIDtbl entry with a positive lockoutID whose instance ranks lowest;
            // the fb's main instance ranks -1 so it beats any other, e.g. entries for instances 20
            // and 10 with main 20 pick 20. A missing instanceID falls back to the entry's key.
            if (tbl != null) {
                long pref; MainInstance.TryGetValue(fb, out pref);
                long? best = null; // 主副本优先，其次最小 inst
                var ents = new List<KeyValuePair<object, object>>();
                for (int i = 0; i < tbl.List.Count; i++) ents.Add(new KeyValuePair<object, object>((long)(i + 1), tbl.List[i]));
                foreach (var kv in tbl.Named) ents.Add(new KeyValuePair<object, object>(kv.Key, kv.Value));
                foreach (var kv in ents) {
                    var l = kv.Value as LuaLit.Table; if (l == null) continue;
                    long? inst = UInt(l.Get("instanceID") ?? kv.Key, 9.999999999e9);
                    long? lid = UInt(l.Get("lockoutID"), 9.999999999e9);
                    if (inst == null) continue;
                    long rank = inst.Value == pref ? -1 : inst.Value;
                    if (lid != null && lid.Value > 0 && (best == null || rank < best.Value)) {
                        best = rank; raid.Inst = inst.Value; raid.Lock = lid.Value;
                        // Realm comes from the same chosen entry, 0 when absent.
                        raid.Realm = UInt(l.Get("realmID"), 9.999999999e9) ?? 0;
                    }
                }
            }

            // 时间戳记录
            LuaLit.Table stamp = null;
            // Stamp rows are keyed by the padded Dt string, so this lookup relies on DtStr's
            // 12-digit form.
            if (stamps != null) stamp = stamps.Get(raid.Dt) as LuaLit.Table;
            // Realm source "l" means the lockout table supplied it; "h" means the stamp row's
            // positive r was used.
            if (raid.Realm > 0) {
                raid.Rsrc = "l"; raid.RealmName = RealmNameOf(data, raid.Realm);
            } else if (stamp != null && (ToNum(stamp.Get("r")) ?? 0) > 0) {
                raid.Realm = UInt(stamp.Get("r"), 9.999999999e9) ?? 0; raid.Rsrc = "h";
                object rn = stamp.Get("rn"); raid.RealmName = rn == null ? "" : LuaLit.Fix(LuaToString(rn));
            }

            // 攻方
            if (fDerived != null) { raid.F = fDerived; raid.Fsrc = "b"; }
            else if (stamp != null && ((stamp.Get("f") as string) == "A" || (stamp.Get("f") as string) == "H"))
                { raid.F = (string)stamp.Get("f"); raid.Fsrc = "h"; }

            // 团员名单
            var roster = Get(rec, "raidRoster") as LuaLit.Table;
            // Names are read from positions 1..40 and stop at the first non-string, so a gap ends
            // the list.
            var rl = roster == null ? null : roster.Get("roster") as LuaLit.Table;
            if (rl != null) {
                for (int i = 1; i <= MaxRoster; i++) {
                    string nm = Idx(rl, i) as string; if (nm == null) break;
                    raid.Roster.Add(LuaLit.Fix(nm));
                }
            }
            // The leader and leader realm come only from the stamp row.
            string ld = stamp == null ? null : stamp.Get("ld") as string;
            if (!string.IsNullOrEmpty(ld)) { raid.Leader = LuaLit.Fix(ld); object lr = stamp.Get("lr"); raid.LeaderRealm = lr == null ? "" : LuaLit.Fix(LuaToString(lr)); }

            // 分账在最后一个 boss 块里
            LuaLit.Table bx = Get(rec, "boss" + (maxb + 2)) as LuaLit.Table;
            // Payees (up to 200) and wage (up to MaxGold) come from jine4 and jine5 of block
            // maxb+2; missing or out-of-range values become 0.
            raid.Payees = bx != null ? UInt(bx.Get("jine4"), 200) ?? 0 : 0;
            raid.Wage = bx != null ? UInt(bx.Get("jine5"), MaxGold) ?? 0 : 0;
            return raid;
        }
        /// <summary>
        /// Renders a Lua scalar as text for the code: doubles with 14 significant digits, booleans
        /// as true/false, tables and null as empty.
        /// </summary>
        static string LuaToString(object o) {
            if (o is string) return (string)o;
            if (o is long) return ((long)o).ToString(CultureInfo.InvariantCulture);
            if (o is double) return ((double)o).ToString("G14", CultureInfo.InvariantCulture);
            if (o is bool) return (bool)o ? "true" : "false";
            return "";
        }
        /// <summary>
        /// Lists characters from playerInfo, whose positional indices or plain-digit named keys are
        /// realm ids and whose buckets' named keys are character names. Realms are visited in
        /// ascending id order and names within a realm by code point, stopping at MaxChars in
        /// total.
        /// </summary>
        public static List<Char> Chars(LuaLit.Table data) {
            var outL = new List<Char>();
            var pi = Get(data, "playerInfo") as LuaLit.Table; if (pi == null) return outL;
            var pool = new SortedDictionary<long, LuaLit.Table>();
            for (int i = 0; i < pi.List.Count; i++) {
                var bucket = pi.List[i] as LuaLit.Table; if (bucket != null) pool[(long)(i + 1)] = bucket;
            }
            foreach (var kv in pi.Named) {
                var bucket = kv.Value as LuaLit.Table; long n;
                // NumberStyles.None accepts plain digits only, so keys like "+3" or " 3" are
                // skipped; a named key equal to a positional index replaces that bucket.
                if (bucket != null && long.TryParse(kv.Key, NumberStyles.None, CultureInfo.InvariantCulture, out n)) pool[n] = bucket;
            }
            foreach (var kv in pool) {
                var names = new List<string>();
                // Names that LuaLit.Fix turns into an empty string are dropped.
                foreach (string k in kv.Value.Named.Keys) { string x = LuaLit.Fix(k); if (x != "") names.Add(x); }
                names.Sort(OrdinalUtf8);
                foreach (string nm in names) {
                    if (outL.Count >= MaxChars) return outL;
                    outL.Add(new Char { RealmId = kv.Key, Realm = RealmNameOf(data, kv.Key), Name = nm });
                }
            }
            return outL;
        }
        // 按 Unicode 码点逐个比较。
        static int OrdinalUtf8(string a, string b) {
            // Compares by code point rather than UTF-16 unit, which differs above U+FFFF: U+1F600
            // sorts after U+FF21 here but before it under string.CompareOrdinal, whose first unit
            // for it is 0xD83D. When one string is a prefix of the other, the shorter sorts first.
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length) {
                int ca = char.ConvertToUtf32(a, i), cb = char.ConvertToUtf32(b, j);
                if (ca != cb) return ca < cb ? -1 : 1;
                i += char.IsSurrogatePair(a, i) ? 2 : 1; j += char.IsSurrogatePair(b, j) ? 2 : 1;
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }

        // ---- 码框 ----
        const string B64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        /// <summary>
        /// Turns each three bytes into four URL-safe characters and pads a short last group with
        /// '='; one trailing byte gives two characters plus "==" and two give three plus "=", so 5
        /// bytes become 8 characters.
        /// </summary>
        public static string Base64Url(byte[] s) {
            var sb = new StringBuilder((s.Length + 2) / 3 * 4);
            for (int i = 0; i < s.Length; i += 3) {
                int a = s[i], b = i + 1 < s.Length ? s[i + 1] : -1, c = i + 2 < s.Length ? s[i + 2] : -1;
                int x = (a << 16) | ((b < 0 ? 0 : b) << 8) | (c < 0 ? 0 : c);
                sb.Append(B64[(x >> 18) & 63]).Append(B64[(x >> 12) & 63]);
                sb.Append(b < 0 ? '=' : B64[(x >> 6) & 63]); sb.Append(c < 0 ? '=' : B64[x & 63]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Hashes the UTF-8 bytes as h*33 + byte from 5381, kept modulo 2^24 and printed as six
        /// lowercase hex digits; the single byte 65 gives 5381*33+65 = 177638, "02b5e6".
        /// </summary>
        public static string Checksum(string s) {
            long h = 5381;
            foreach (byte b in Encoding.UTF8.GetBytes(s)) h = (h * 33 + b) % 16777216;
            return h.ToString("x6");
        }
        // 自由文本入行：先归一（| , 换行） 再截，顺序不能反。
        static string Nm(string s) {
            // Names also lose commas because M lines join names with ',', and are cut to 24
            // characters.
            return Txt(Regex.Replace(s ?? "", @"[|,\r\n]", " "), 24);
        }
        /// <summary>
        /// Replaces '|' and line breaks with spaces so text cannot split a field or line, then
        /// keeps at most n characters with a surrogate pair counted as one, so a cut never splits a
        /// pair.
        /// </summary>
        static string Txt(string s, int n) {
            s = Regex.Replace(s ?? "", @"[|\r\n]", " ");
            var sb = new StringBuilder();
            for (int i = 0, cuts = 0; i < s.Length && cuts < n; i++, cuts++) {
                sb.Append(s[i]);
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length) sb.Append(s[++i]);
            }
            return sb.ToString();
        }

        static string Encode(string uid, string giVer, string bgVer, long ts, List<Raid> raids, List<Char> chars) {
            var sb = new StringBuilder();
            sb.Append("H|1|").Append(uid).Append('|').Append(Txt(giVer, 24)).Append('|').Append(Txt(bgVer, 24)).Append('|').Append(N(ts));
            foreach (Raid r in raids) {
                sb.Append("\nR|").Append(N(r.Rk)).Append('|').Append(r.Fb).Append('|').Append(r.Dt).Append('|').Append(r.F)
                  .Append('|').Append(N(r.Realm)).Append('|').Append(r.Rsrc).Append('|').Append(Txt(r.RealmName, MaxRoster))
                  .Append('|').Append(N(r.Inst)).Append('|').Append(N(r.Lock)).Append('|').Append(N(r.Payees))
                  .Append('|').Append(N(r.Wage)).Append('|').Append(r.Fsrc).Append('|').Append(N(r.T0));
                foreach (Sale s in r.Items)
                    sb.Append("\nI|").Append(N(r.Rk)).Append('|').Append(N(s.B)).Append('|').Append(N(s.Diff)).Append('|').Append(N(s.ItemId))
                      .Append('|').Append(N(s.Occ)).Append('|').Append(N(s.Gold)).Append('|').Append(s.Flags);
                // The N line appears only when a leader name is set; the leader realm is cut to 40
                // characters.
                if (!string.IsNullOrEmpty(r.Leader)) sb.Append("\nN|").Append(N(r.Rk)).Append('|').Append(Nm(r.Leader)).Append('|').Append(Txt(r.LeaderRealm, MaxRoster));
                List<string> names = new List<string>(r.Roster);
                for (int i = 0; i < names.Count; i++) names[i] = Nm(names[i]);
                // Names left blank after Nm are dropped before the 40-name cap, and the M line is
                // left out when none remain.
                names = names.FindAll(x => Regex.IsMatch(x, @"\S"));
                if (names.Count > MaxRoster) names = names.GetRange(0, MaxRoster);
                if (names.Count > 0) sb.Append("\nM|").Append(N(r.Rk)).Append('|').Append(string.Join(",", names.ToArray()));
            }
            for (int i = 0; i < chars.Count && i < MaxChars; i++) {
                Char c = chars[i];
                sb.Append("\nC|").Append(N(c.RealmId)).Append('|').Append(Txt(c.Realm, MaxRoster)).Append('|').Append(Nm(c.Name));
            }
            // The checksum covers the encoded body, not the raw text.
            string body = Base64Url(Encoding.UTF8.GetBytes(sb.ToString()));
            return "GIP1." + body + "." + Checksum(body);
        }

        /// <summary>
        /// Strips a trailing "titan" from a top-level key, e.g. "ICCtitan" gives "ICC"; a key not
        /// in FBS after that gives null.
        /// </summary>
        static string CanonFb(string key) {
            if (key == null) return null;
            string fb = key.EndsWith("titan", StringComparison.Ordinal) ? key.Substring(0, key.Length - 5) : key;
            return Array.IndexOf(FBS, fb) < 0 ? null : fb;
        }

        // 拍卖日志里成交（type 1）/ 流拍（type 2）记录的首尾时间。
        static bool AuctionSpan(LuaLit.Table rec, out long f1, out long t1) {
            // Finds the earliest (f1) and latest (t1) positive times among log entries with an
            // item link and type 1 or 2, over positional entries plus named entries with numeric
            // keys; returns false when none qualifies.
            f1 = 0; t1 = 0;
            var log = rec.Get("auctionLog") as LuaLit.Table; if (log == null) return false;
            var objs = new List<object>(log.List);
            foreach (var kv in log.Named) if (ToNum(kv.Key) != null) objs.Add(kv.Value);
            foreach (object o in objs) {
                var e = o as LuaLit.Table; if (e == null || ItemOf(e.Get("zhuangbei")) == null) continue;
                double? ty = ToNum(e.Get("type")); if (ty != 1 && ty != 2) continue;
                long? tm = UInt(e.Get("time"), 9.999999999e9);
                if (tm == null || tm.Value <= 0) continue;
                if (f1 == 0 || tm.Value < f1) f1 = tm.Value; if (tm.Value > t1) t1 = tm.Value;
            }
            return f1 > 0;
        }

        /// <summary>lite 会话：fin 为真，或最后时间（t1，缺则 chg）已过 LiveGap，即已结束。</summary>
        static bool LiteDone(LuaLit.Table rec, long now) {
            // fin counts only as a real boolean true.
            if (rec.Get("fin") is bool && (bool)rec.Get("fin")) return true;
            double? t1 = ToNum(rec.Get("t1")), chg = ToNum(rec.Get("chg"));
            // A t1 of 0 does not fall back to chg; with neither time the record stays unfinished.
            double t = t1 ?? chg ?? 0;
            return t > 0 && now - t >= LiveGap;
        }

        /// <summary>
        /// 构建补价码。输入两份 SavedVariables 的文本（BiaoGe 与 ObvoRiaTitanDB）。
        /// 返回码 + 内容校验。
        /// </summary>
        public static GipBuild Build(string svText, string stampSv, string uid, string giVer, string bgVer, DateTime nowUtc, int days) {
            var data = LuaLit.Global(svText, "BiaoGe");
            LuaLit.Table stamps = string.IsNullOrEmpty(stampSv) ? null : LuaLit.Global(stampSv, "ObvoRiaTitanDB");
            LuaLit.Table gp = stamps == null ? null : stamps.Get("gprice") as LuaLit.Table;
            LuaLit.Table stamp = gp == null ? null : gp.Get("stamp") as LuaLit.Table;
            // 不是 BiaoGe 的 SV 时（错文件）直接给出原因，而不是静默返回空结果。
            if (data == null && !string.IsNullOrEmpty(svText)) throw new FormatException("没有 BiaoGe 表");
            // 没有 History 时改读 gp.lite。
            bool hadGtuan = data != null;
            // hadGtuan holds whenever the first text parsed, even without History; ReadRaid then
            // reads lite records but still gets data for realm names.
            LuaLit.Table hist = hadGtuan ? data.Get("History") as LuaLit.Table : null;
            bool liteOnly = hadGtuan && hist == null;
            if (liteOnly) hist = gp == null ? null : gp.Get("lite") as LuaLit.Table;
            // With an empty first text nothing is read from logs, so only live sessions can give
            // rows and characters come from LiveChars.
            if (hist == null) hist = new LuaLit.Table();
            // nowUnix truncates toward zero and drives stamp pruning, both cutoffs and every
            // LiveGap check.
            long nowUnix = (long)(nowUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

            // 清掉 stamp 里不是表或超过 120 天的记录。
            if (stamp != null)
                foreach (var row in new List<object>(stamp.Named.Values.Concat(stamp.List)))
                    if (row is LuaLit.Table row2)
                        foreach (string k in new List<string>(row2.Named.Keys))
                            if (!(row2.Named[k] is LuaLit.Table t) || (ToNum(t.Get("t")) ?? 0) < nowUnix - StampDays * 86400L)
                                row2.Named.Remove(k);

            // cutoff is the local day days-1 days before now, so days = 1 keeps only today and
            // days = 7 keeps today and the six days before; a row passes when the first six
            // characters of When are not smaller.
            string cutoff = Local(nowUnix - (days - 1) * 86400L).ToString("yyMMdd", CultureInfo.InvariantCulture), content;
            var raids = new List<Raid>();
            // Filled for History raids even outside the cutoff, so the same raid is not added
            // again from its top-level record.
            var fromLive = new HashSet<string>(StringComparer.Ordinal); // "fb:t0" —— History 里已收的 raid，补扫时跳过

            foreach (string fb in FBS) {
                var board = hist.Get(fb) as LuaLit.Table; if (board == null) continue;
                var stampTbl = stamp == null ? null : stamp.Get(fb) as LuaLit.Table;
                var entries = new List<KeyValuePair<string, object>>();
                foreach (var kv in board.Named) entries.Add(kv);
                // Named entries come first, then positional ones under their string index.
                for (int i = 0; i < board.List.Count; i++) entries.Add(new KeyValuePair<string, object>((i + 1).ToString(CultureInfo.InvariantCulture), board.List[i]));
                foreach (var kv in entries) {
                    double? dt = ToNum(kv.Key); var rec = kv.Value as LuaLit.Table; if (dt == null || rec == null) continue;
                    // In liteOnly mode unfinished lite records are left out.
                    if (liteOnly && !LiteDone(rec, nowUnix)) continue;
                    string why; Raid r = null;
                    // Any exception from a malformed record drops only that record.
                    try { r = ReadRaid(data, fb, dt.Value, rec, stampTbl, out why); } catch { r = null; }
                    if (r != null && r.T0 > 0) fromLive.Add(fb + ":" + r.T0.ToString(CultureInfo.InvariantCulture));
                    if (r != null && string.CompareOrdinal(r.When.Substring(0, 6), cutoff) >= 0) raids.Add(r);
                }
            }

            // BiaoGe 顶层的当前记录：拍卖结束满 LiveGap 后按首拍时间补成 raid，History 已收的跳过。
            if (hadGtuan) {
                var topKeys = new List<string>(data.Named.Keys);
                topKeys.Sort(StringComparer.Ordinal);
                foreach (string key in topKeys) {
                    string fb = CanonFb(key); var rec = data.Named[key] as LuaLit.Table;
                    long f1, t1;
                    // A top-level record needs a valid fb key, a boss1 block and at least one
                    // timed auction entry, and its last entry must be at least LiveGap old.
                    if (fb == null || rec == null || !(rec.Get("boss1") is LuaLit.Table) || !AuctionSpan(rec, out f1, out t1) || nowUnix - t1 < LiveGap) continue;
                    // The Dt here is the local yyMMddHHmmss of the first auction time, parsed as a
                    // number so ReadRaid pads it like History keys.
                    double dt = double.Parse(Local(f1).ToString("yyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    var stampTbl = stamp == null ? null : stamp.Get(fb) as LuaLit.Table;
                    string why; Raid r;
                    try { r = ReadRaid(data, fb, dt, rec, stampTbl, out why); } catch { r = null; }
                    if (r == null) continue;
                    if (r.T0 > 0 && fromLive.Contains(fb + ":" + r.T0.ToString(CultureInfo.InvariantCulture))) continue;
                    if (string.CompareOrdinal(r.When.Substring(0, 6), cutoff) >= 0) raids.Add(r);
                }
            }

            // 并入直播会话：匹配到日志 raid 的只补阵营，匹配不到的独立成行。
            MergeLive(gp, data, raids, nowUnix, days);
            // Newest When first, then newer Dt, then fb name ascending, all ordinal comparisons.
            raids.Sort((a, b) => string.CompareOrdinal(b.When, a.When) != 0 ? string.CompareOrdinal(b.When, a.When)
                               : string.CompareOrdinal(b.Dt, a.Dt) != 0 ? string.CompareOrdinal(b.Dt, a.Dt) : string.CompareOrdinal(a.Fb, b.Fb));
            if (raids.Count > MaxRaids) raids.RemoveRange(MaxRaids, raids.Count - MaxRaids);
            if (raids.Count == 0) return new GipBuild();
            // Rk is only assigned after sorting and capping, so it follows the final order.
            for (int r = 0; r < raids.Count; r++) raids[r].Rk = r + 1; // Rk 从 1 起

            List<Char> chars = hadGtuan ? Chars(data) : LiveChars(gp);
            string code = Encode(uid, giVer, bgVer, nowUnix, raids, chars);
            // 超长时从尾部删 raid，至少留一条。
            while (code.Length > MaxLen && raids.Count > 1) { raids.RemoveAt(raids.Count - 1); code = Encode(uid, giVer, bgVer, nowUnix, raids, chars); }
            // Encoding with empty uid, versions and timestamp 0 makes this hash depend only on
            // raids and characters, so it matches across builds of the same data.
            content = Sha256Hex(Encode("", "", "", 0, raids, chars));

            int sales = 0, live = 0;
            foreach (Raid x in raids) { sales += x.Items.Count; if (x.Live) live++; }
            return new GipBuild { Code = code, Content = content, Raids = raids.Count, Sales = sales, Live = live };
        }

        /// <summary>SHA-256 十六进制取前 24 位。</summary>
        static string Sha256Hex(string s) {
            // The 64 hex characters of the digest are cut to the first 24, i.e. 96 bits.
            using (var h = SHA256.Create()) {
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(s));
                string hex = BitConverter.ToString(d).Replace("-", "").ToLowerInvariant();
                return hex.Substring(0, 24);
            }
        }

        // ---- Lua 语义小工具 ----
        static List<object> IPairs(LuaLit.Table t) {
            // Mimics Lua ipairs: yields positional values until the first null, then continues
            // with named keys "n+1", "n+2", ... until one is missing; a 2-element list with named
            // "3" and "5" yields three values.
            var outL = new List<object>();
            if (t == null) return outL;
            foreach (object x in t.List) { if (x == null) return outL; outL.Add(x); }
            for (int i = t.List.Count + 1; ; i++) {
                object x = t.Get(i.ToString(CultureInfo.InvariantCulture));
                if (x == null) return outL;
                outL.Add(x);
            }
        }
        /// <summary>
        /// Lists every non-null entry, positional ones first under their 1-based index as a string,
        /// then the named entries.
        /// </summary>
        static List<KeyValuePair<string, object>> Pairs(LuaLit.Table t) {
            var outL = new List<KeyValuePair<string, object>>();
            if (t == null) return outL;
            for (int i = 0; i < t.List.Count; i++)
                if (t.List[i] != null) outL.Add(new KeyValuePair<string, object>((i + 1).ToString(CultureInfo.InvariantCulture), t.List[i]));
            foreach (var kv in t.Named) if (kv.Value != null) outL.Add(kv);
            return outL;
        }
        /// <summary>
        /// Treats null and false as 0 and returns numbers as they are; a string or table throws
        /// LuaErr, so a text-valued time or price ends MergeLive's loop.
        /// </summary>
        static double OrZero(object o) {
            if (o == null || (o is bool && !(bool)o)) return 0;
            if (o is long) return (long)o;
            if (o is double) return (double)o;
            throw new LuaErr("compare");
        }
        /// <summary>
        /// Indexing a table returns its field, indexing a string yields null, and indexing a
        /// number, boolean or null throws.
        /// </summary>
        static object Field(object x, string k) {
            var t = x as LuaLit.Table;
            if (t != null) return t.Get(k);
            if (x is string) return null;
            throw new LuaErr("index");
        }
        /// <summary>
        /// Builds a type-tagged key: numbers share one form whether stored as long or double, so 5
        /// and 5.0 both give "n:5"; strings get "s:", booleans "b:", and tables their identity
        /// hash; NaN and null throw.
        /// </summary>
        static string Key(object v) {
            if (v is long) return "n:" + ((double)(long)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is double) {
                if (double.IsNaN((double)v)) throw new LuaErr("NaN key");
                return "n:" + ((double)v).ToString("R", CultureInfo.InvariantCulture);
            }
            if (v is string) return "s:" + v;
            if (v is bool) return (bool)v ? "b:1" : "b:0";
            if (v == null) throw new LuaErr("nil key");
            return "t:" + RuntimeHelpers.GetHashCode(v);
        }
        /// <summary>
        /// Rounds half to even: 2.5 gives 2 and 3.5 gives 4; a non-numeric value gives 0.
        /// </summary>
        static long Rnd(object v) {
            double? d = ToNum(v);
            return d == null ? 0 : (long)Math.Round(d.Value, MidpointRounding.ToEven);
        }
        static long Rnd(double d) { return (long)Math.Round(d, MidpointRounding.ToEven); }
        static string Ymd(double t) { return Local((long)Math.Floor(t)).ToString("yyMMdd", CultureInfo.InvariantCulture); }

        // ================= 直播会话 =================
        // gp.live.sessions 每条会话的字段：fb、f、realm、inst、lock、rname、t0 / t1、diff、
        // sales（i 物品 / g 金额）、payees、wage、fin、char。

        /// <summary>会话里金额 > 0 的成交数。</summary>
        static int SessPriced(LuaLit.Table sales) {
            // Each sale goes through Field and OrZero, so a sale that is a number, or a g that is
            // text, throws.
            int n = 0;
            foreach (object x in IPairs(sales)) { double g = OrZero(Field(x, "g")); if (g > 0) n++; }
            return n;
        }
        /// <summary>结算定案 / 静默足够久的直播场次。</summary>
        static bool SessDone(LuaLit.Table s, long now) {
            if (Truthy(s.Get("fin"))) return true;
            double t1 = OrZero(s.Get("t1"));
            return t1 > 0 && now - t1 >= LiveGap;
        }
        /// <summary>
        /// Builds a Live row straight from a session: Dt and T0 from its start time t0, every sale
        /// at boss 0 with the session diff and flag "c", and faction, realm, lockout and payout
        /// fields copied with caps.
        /// </summary>
        static Raid LiveRaid(LuaLit.Table s, string fb) {
            double t0 = OrZero(s.Get("t0"));
            var r = new Raid {
                Fb = fb, Live = true,
                T0 = Rnd(t0), Dt = Local((long)Math.Floor(t0)).ToString("yyMMddHHmmss", CultureInfo.InvariantCulture),
            };
            // 同一物品重复出现按 Occ 计次，最多 20 次。
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            long commonDiff = Rnd(s.Get("diff"));
            foreach (object x in IPairs(s.Get("sales") as LuaLit.Table)) {
                // Repeats are counted by item key, so items 7 and 7.0 share a count; past 20 the
                // rest are dropped.
                object k = Field(x, "i"); string id = Key(k);
                int c; seen.TryGetValue(id, out c); seen[id] = ++c;
                if (c > 20) continue; // MaxItemDedup
                r.Items.Add(new Sale { B = 0, Diff = commonDiff, ItemId = Rnd(k), Occ = c, Gold = Rnd(Field(x, "g")), Flags = "c" });
            }
            string f = s.Get("f") as string;
            bool known = f == "A" || f == "H";
            r.F = known ? f : "-";
            r.Fsrc = known ? "p" : "-";
            double realm = ToNum(s.Get("realm")) ?? 0;
            r.Realm = Rnd(realm);
            // Realm source is "l" when the session also has a positive lock, "h" when only a realm
            // is known, "-" otherwise; the realm name is kept only with a positive realm.
            r.Rsrc = realm <= 0 ? "-" : ((ToNum(s.Get("lock")) ?? 0) > 0 ? "l" : "h");
            object rn = s.Get("rname"); r.RealmName = realm > 0 && Truthy(rn) ? LuaLit.Fix(LuaToString(rn)) : "";
            r.Inst = Rnd(s.Get("inst")); r.Lock = Rnd(s.Get("lock"));
            // Payees are capped at 200 and wage at MaxGold before rounding; missing values give 0.
            r.Payees = Rnd(Math.Min(ToNum(s.Get("payees")) ?? 0, 200));
            r.Wage = Rnd(Math.Min(ToNum(s.Get("wage")) ?? 0, MaxGold));
            return r;
        }
        /// <summary>会话成交物品的键集合。</summary>
        static HashSet<string> SaleIds(LuaLit.Table sales) {
            // Only truthy item keys are collected.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (object x in IPairs(sales)) { object k = Field(x, "i"); if (Truthy(k)) set.Add(Key(k)); }
            return set;
        }
        /// <summary>
        /// A candidate log raid for matching: fb, lockout and instance, first and last auction
        /// time, item key set, a yyMMdd Day, and the Raid itself when built from an already
        /// collected row.
        /// </summary>
        class Bill { public string Fb; public double Inst, Lock, T0; public double? T1; public HashSet<string> Ids; public string Day; public Raid Raid; }
        /// <summary>
        /// Decides whether a session and a log raid are the same run through three tests in order:
        /// lockout ids when both have one, then time windows when both have a start time, then item
        /// overlap; the first test that applies decides.
        /// </summary>
        static bool Matches(LuaLit.Table s, string sfb, Bill o) {
            if (o == null || o.Fb != sfb) return false;
            object inst = s.Get("inst");
            double sLock = ToNum(s.Get("lock")) ?? 0, oLock = o.Lock;
            if (sLock > 0 && oLock > 0) {
                if (sLock != oLock) return false;
                // With equal lockouts, differing non-zero instance ids reject the match, and so
                // does a string inst that reads as a non-zero number.
                if (o.Inst != 0 && (ToNum(inst) ?? 0) != 0) return (inst is long || inst is double) && Convert.ToDouble(inst) == o.Inst;
                return true;
            }
            // i1 falls back to i0 when the raid has no end time.
            double t0 = OrZero(s.Get("t0")), i0 = o.T0, i1 = o.T1 ?? o.T0;
            if (i0 > 0 && t0 > 0) {
                object st1 = s.Get("t1");
                // A set but non-numeric session t1 throws through Throw; an unset t1 uses t0.
                double ct1 = Truthy(st1) ? ToNum(st1) ?? Throw() : t0;
                // The spans overlap with LiveMatch slack: session 1000..5000 and raid 11000..12000
                // match because 11000 <= 5000+7200 and 12000 >= 1000-7200, while a raid starting
                // at 12300 would not.
                return i0 <= ct1 + LiveMatch && i1 >= t0 - LiveMatch;
            }
            var a = SaleIds(s.Get("sales") as LuaLit.Table);
            int total = a.Count, inter = a.Count((x) => o.Ids.Contains(x));
            // At least 60% of the session's item keys must appear in the raid: 3 of 5 (0.6)
            // passes, 2 of 5 fails; a session with no item keys never matches here.
            if (total == 0 || (double)inter / total < 0.6) return false;
            if (o.Day == null) return true; // 没有日期可比时，相交 >=60% 即同场
            // With a Day, the session must start between one day before and three days after it,
            // compared as local yyMMdd keys.
            for (int d = -1; d <= 3; d++) if (Ymd(t0 + d * 86400) == o.Day) return true;
            return false;
        }
        /// <summary>
        /// Returns double so a throw can sit inside a ?? expression.
        /// </summary>
        static double Throw() { throw new LuaErr("arith"); }

        /// <summary>一条日志 raid 的物品键集合，与直播场次用同一种 Key 归一。</summary>
        static HashSet<string> RecIds(LuaLit.Table rec) {
            // Collects item keys from consecutive boss blocks (up to 40, stopping at the first
            // gap, slots 1..50) and from every auction log entry.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (int b = 1; b <= MaxRoster; b++) {
                var blk = rec.Get("boss" + b) as LuaLit.Table; if (blk == null) break;
                for (int k = 1; k <= MaxChars; k++) AddId(ids, blk.Get("zhuangbei" + k));
            }
            foreach (var kv in Pairs(rec.Get("auctionLog") as LuaLit.Table)) {
                var e = kv.Value as LuaLit.Table; if (e != null) AddId(ids, e.Get("zhuangbei"));
            }
            return ids;
        }
        static void AddId(HashSet<string> ids, object link) {
            string s = link as string; if (s == null) return;
            var m = Regex.Match(s, @"item:([0-9]+)");
            // Key on the parsed double gives the same string as Key on the long id in BillOf;
            // unlike ItemOf there is no upper limit on the id.
            if (m.Success) ids.Add(Key(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Finds a lockout id for a record: first at the lockoutIDtbl index equal to the session's
        /// integral inst, else from the first entry with a lockoutID, taking its instanceID or else
        /// its key as li; both stay 0 without a table.
        /// </summary>
        static void RecLock(LuaLit.Table rec, object inst, out double lock_, out double li) {
            lock_ = 0; li = 0;
            var tbl = rec.Get("lockoutIDtbl") as LuaLit.Table; if (tbl == null) return;
            double? iv = inst is long || inst is double ? (double?)Convert.ToDouble(inst) : null;
            if (iv != null && iv.Value == Math.Floor(iv.Value) && Math.Abs(iv.Value) < 1e15) {
                var l = Idx(tbl, (long)iv.Value) as LuaLit.Table;
                double? v = l == null ? (double?)null : ToNum(l.Get("lockoutID"));
                if (v != null) { lock_ = v.Value; li = iv.Value; return; }
            }
            foreach (var kv in Pairs(tbl)) {
                var l = kv.Value as LuaLit.Table;
                double? v = l == null ? (double?)null : ToNum(l.Get("lockoutID"));
                if (v != null) {
                    object o = l.Get("instanceID"); lock_ = v.Value;
                    li = ToNum(Truthy(o) ? o : kv.Key) ?? 0; return;
                }
            }
        }
        /// <summary>
        /// Builds bills from each top-level record with a known fb and a boss1 block, and from each
        /// dated gp.lite entry, whose fb is the lite key and whose Day is the first six characters
        /// of the entry key. MergeLive builds this once, with the inst of the first session that
        /// reaches it, and reuses it.
        /// </summary>
        static List<Bill> BillSpans(LuaLit.Table data, LuaLit.Table gp, object inst) {
            var outL = new List<Bill>();
            if (data != null) foreach (var kv in data.Named) {
                string fb = CanonFb(kv.Key); var rec = kv.Value as LuaLit.Table;
                if (fb == null || rec == null || !(rec.Get("boss1") is LuaLit.Table)) continue;
                long f1, t1; bool has = AuctionSpan(rec, out f1, out t1);
                double lock_, li; RecLock(rec, inst, out lock_, out li);
                outL.Add(new Bill { Fb = fb, T0 = has ? f1 : 0, T1 = has ? (double?)t1 : null, Lock = lock_, Inst = li, Ids = RecIds(rec) });
            }
            LuaLit.Table lite = gp == null ? null : gp.Get("lite") as LuaLit.Table;
            if (lite != null) foreach (var kv in lite.Named) foreach (var g in Pairs(kv.Value as LuaLit.Table)) {
                var rec = g.Value as LuaLit.Table; if (rec == null) continue;
                outL.Add(new Bill { Fb = kv.Key, T0 = ToNum(rec.Get("f1")) ?? 0, T1 = ToNum(rec.Get("t1")), Ids = RecIds(rec),
                                    Day = g.Key.Length > 6 ? g.Key.Substring(0, 6) : g.Key });
            }
            return outL;
        }
        /// <summary>
        /// T1 stays null so matching uses T0 as both ends, and Raid is kept so a match can fill its
        /// faction.
        /// </summary>
        static Bill BillOf(Raid r) {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (Sale s in r.Items) ids.Add(Key(s.ItemId));
            return new Bill { Fb = r.Fb, Inst = r.Inst, Lock = r.Lock, T0 = r.T0, Ids = ids,
                              Day = r.Dt.Length > 6 ? r.Dt.Substring(0, 6) : r.Dt, Raid = r };
        }

        /// <summary>直播会话里的角色：去重、按服务器 id 与名字排序，最多 MaxChars 个。</summary>
        public static List<Char> LiveChars(LuaLit.Table gp) {
            // Needs a character name and an integral realm id from 1 to 9999999999; names blank
            // after Fix are dropped, and for a repeated realm-name pair the first session's realm
            // name is kept.
            var outL = new List<Char>();
            LuaLit.Table live = gp == null ? null : gp.Get("live") as LuaLit.Table;
            LuaLit.Table sessions = live == null ? null : live.Get("sessions") as LuaLit.Table;
            if (sessions == null) return outL;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object o in IPairs(sessions)) {
                var s = o as LuaLit.Table; if (s == null) continue;
                string name = s.Get("char") as string; object realm = s.Get("realm");
                if (name == null || !(realm is long || realm is double)) continue;
                double rn = Convert.ToDouble(realm);
                if (double.IsNaN(rn) || rn <= 0 || rn > 9999999999 || rn != Math.Floor(rn)) continue;
                name = LuaLit.Fix(name);
                if (!Regex.IsMatch(name, @"\S")) continue;
                long realmId = (long)rn;
                if (!seen.Add(realmId + "-" + name)) continue;
                string rname = s.Get("rname") as string;
                outL.Add(new Char { RealmId = realmId, Realm = rname == null ? "" : LuaLit.Fix(rname), Name = name });
            }
            outL.Sort((a, b) => { int c = a.RealmId.CompareTo(b.RealmId); return c != 0 ? c : OrdinalUtf8(a.Name, b.Name); });
            if (outL.Count > MaxChars) outL.RemoveRange(MaxChars, outL.Count - MaxChars);
            return outL;
        }
        /// <summary>装备站文本的角色（读不到返回空）。</summary>
        public static List<Char> LiveCharsOf(string giSv) {
            // A null or empty text gives an empty list.
            var giData = string.IsNullOrEmpty(giSv) ? null : LuaLit.Global(giSv, "ObvoRiaTitanDB");
            return LiveChars(giData == null ? null : giData.Get("gprice") as LuaLit.Table);
        }

        /// <summary>
        /// Walks sessions in ipairs order and keeps only finished ones (fin set or quiet for
        /// LiveGap) with a listed fb, a start day within the cutoff and at least MinPriced priced
        /// sales. Each is matched first against non-live raids already collected, then against all
        /// bills; a match only fills a missing faction, and an unmatched session becomes a new live
        /// row.
        /// </summary>
        static void MergeLive(LuaLit.Table gp, LuaLit.Table data, List<Raid> raids, long now, int days) {
            LuaLit.Table live = gp == null ? null : gp.Get("live") as LuaLit.Table;
            LuaLit.Table sessions = live == null ? null : live.Get("sessions") as LuaLit.Table;
            if (sessions == null) return;
            // 只收近 days 天内的场次。
            long since = now - (days - 1) * 86400L;
            string cutoff = Local(since).ToString("yyMMdd", CultureInfo.InvariantCulture);
            List<Bill> bills = null;
            // A LuaErr anywhere ends the loop, but rows already added stay in raids.
            try {
                foreach (object o in IPairs(sessions)) {
                    var s = o as LuaLit.Table; if (s == null) continue;
                    object fbO = s.Get("fb"); var sales = s.Get("sales") as LuaLit.Table;
                    if (!Truthy(fbO) || sales == null) continue;
                    if (IPairs(sales).Count > 0 && !SessDone(s, now)) continue;
                    // Sessions with no positive start time are skipped as well.
                    if (OrZero(s.Get("t0")) <= 0 || !SessDone(s, now) || SessPriced(sales) < MinPriced) continue; // 未结束或成交太少的不收
                    string sfb = fbO as string;
                    double sT = OrZero(s.Get("t0"));
                    if (sfb == null || Array.IndexOf(FBS, sfb) < 0 || string.CompareOrdinal(Ymd(sT), cutoff) < 0) continue;
                    if (bills == null) bills = BillSpans(data, gp, s.Get("inst"));
                    Bill mb = null;
                    // 先比已收的日志 raid，再比全部日志记录。
                    foreach (Raid r in raids) { if (r.Live) continue;
                        Bill b = BillOf(r);
                        if (Matches(s, sfb, b)) { mb = b; break; } }
                    if (mb == null) foreach (Bill b in bills) if (Matches(s, sfb, b)) { mb = b; break; }
                    if (mb != null) {
                        string f = s.Get("f") as string; // 日志 raid 缺阵营时用会话的补上。
                        // A bill from BillSpans has no Raid, so such a match just drops the
                        // session as already covered by logs.
                        if (mb.Raid != null && mb.Raid.F == "-" && (f == "A" || f == "H")) { mb.Raid.F = f; mb.Raid.Fsrc = "p"; }
                        continue;
                    }
                    // Rows added here are not matched by later sessions, since Live rows are
                    // skipped above.
                    raids.Add(LiveRaid(s, sfb));
                }
            } catch (LuaErr) { /* 数据异常：放弃剩余会话 */ }
        }
    }
}
