/*
 * Checks the Lua literal reader LuaLit against a saved-variables style text, and the writer LuaOut
 * by writing data and reading it back through LuaLit. The shared text packs several edge cases
 * into one input, so each assertion targets one parsing rule.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DalvoVel.Tests
{
    public class LuaTests
    {
        /// <summary>
        /// The text starts with a byte-order mark, has another global before the wanted one whose
        /// value contains the wanted name as a quoted string, keeps a nil slot in a list, and ends
        /// in unparseable text after the table, which Global is expected to ignore.
        /// </summary>
        const string Sv = "\uFEFF\nOtherDB = { [\"BiaoGe\"] = 1 }\nBiaoGe = {\n\t[\"a\"] = {\n\t\t\"x\", -- [1]\n\t\tnil, -- [2]\n\t\t-12.5, -- [3]\n\t},\n"
            + "\t[240101203000] = { n = 7, [\"q\"] = 'it\\'s \\\"ok\\\"\\n\\65\\x42', big = 1e3, neg = -3 },\n} trailing = garbage {";

        [Fact]
        public void ParsesEscapesSignedAndExponentNumbersPastAQuotedName()
        {
            var t = LuaLit.Global(Sv, "BiaoGe");
            // List is zero-based and the nil keeps its slot, so the third entry, -12.5, sits at
            // index 2.
            Assert.Equal(-12.5, ((LuaLit.Table)t.Get("a")).List[2]);
            // A numeric key is looked up by its decimal text.
            var rec = (LuaLit.Table)t.Get("240101203000");
            // Whole numbers come back as long, while a number written with an exponent comes back
            // as double.
            Assert.Equal(-3L, rec.Get("neg"));
            Assert.Equal(1000.0, rec.Get("big"));
            // Backslash quote escapes, the newline escape, decimal \65 and hex \x42 all decode,
            // giving the trailing "AB".
            Assert.Equal("it's \"ok\"\nAB", rec.Get("q"));
        }

        [Fact]
        public void GlobalGivesNullForAMissingNameAndRejectsBrokenText()
        {
            Assert.Null(LuaLit.Global(Sv, "Missing"));
            // A missing global yields null, while a table cut off mid-entry throws FormatException
            // instead of returning a partial table.
            Assert.Throws<FormatException>(() => LuaLit.Global("X = { a = 1, b = ", "X"));
        }

        [Fact]
        public void FixRepairsEscapedUtf8AndLeavesLatin1()
        {
            // Fix turns UTF-8 bytes that were read as Latin-1 characters back into the intended
            // text; text that does not form valid UTF-8 that way is returned unchanged.
            Assert.Equal("艾瑞", LuaLit.Fix("\u00e8\u0089\u00be\u00e7\u0091\u009e"));
            Assert.Equal("café", LuaLit.Fix("café"));
        }

        [Fact]
        public void LuaOutReadsBackAsTheSameData()
        {
            // Mixes int, long, double, bool, a Lua keyword used as a key, escapes in a string, and
            // a nested list holding a table, so every write path is covered.
            var data = new Dictionary<string, object> {
                { "v", 1 }, { "name", "a \"b\"\n\\c" }, { "wait", 2.5 }, { "urgent", true }, { "end", "kw" },
                { "list", new List<object> { 1L, "two", new Dictionary<string, object> { { "x", -1 } } } } };
            string text = LuaOut.Write(data);
            // Writing an equal copy of the dictionary must give identical text.
            Assert.Equal(text, LuaOut.Write(new Dictionary<string, object>(data)));
            // Prefixing "R = " turns the written table into a global assignment that Global can
            // read; the int 1 comes back as long 1L.
            var t = LuaLit.Global("R = " + text, "R");
            Assert.Equal(1L, t.Get("v"));
            Assert.Equal("a \"b\"\n\\c", t.Get("name"));
            Assert.Equal(2.5, t.Get("wait"));
            Assert.Equal(true, t.Get("urgent"));
            Assert.Equal("kw", t.Get("end"));
            var list = (LuaLit.Table)t.Get("list");
            Assert.Equal("two", list.List[1]);
            Assert.Equal(-1L, ((LuaLit.Table)list.List[2]).Get("x"));
        }
    }
}
