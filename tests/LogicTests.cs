/*
 * Unit tests for the pure helpers in Logic: extension totals, parsing saved tab-separated lines,
 * size, percent and change text, folder hints and system-folder checks, and the squarified treemap
 * layout. Each test feeds fixed inputs and checks exact outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ZalsaRix.Tests {
    public class LogicTests {
        [Fact]
        public void ByExtMergesCaseAndNamesFilesWithoutExtension() {
            var files = new Dictionary<string, long> { { "a.TXT", 10 }, { "b.txt", 5 }, { "noext", 1 }, { "c.bin", 20 } };
            var r = Logic.ByExt(files);
            // Extensions are grouped regardless of case, so a.TXT and b.txt merge into .txt with
            // 10 + 5 = 15. Groups come back largest first, and the file without an extension gets
            // a fixed label.
            Assert.Equal(new[] { ".bin", ".txt", "（拡張子なし）" }, r.Select(x => x.Key));
            Assert.Equal(new long[] { 20, 15, 1 }, r.Select(x => x.Value));
        }

        [Fact]
        public void ParseLastSplitsAtLastTabAndSkipsBadLines() {
            // Only the last tab splits a line, so "a\tb\t5" keeps "a\tb" as its key. The line
            // without a tab and the line whose value is not a number are dropped, leaving 2
            // entries.
            var d = Logic.ParseLast(new[] { "a\tb\t5", "no tab", "x\tnot a number", "Foo\t7" });
            Assert.Equal(2, d.Count);
            Assert.Equal(5, d["a\tb"]);
            // Looking up Foo's entry by FOO shows that keys match regardless of case.
            Assert.Equal(7, d["FOO"]);
        }

        [Fact]
        public void DeltaTextIsBlankForNoChangeOrUnknownAndSignedOtherwise() {
            Assert.Equal("", Logic.DeltaText(0));
            // long.MinValue stands for "no earlier value" and, like zero, gives blank text.
            Assert.Equal("", Logic.DeltaText(long.MinValue));
            // Nonzero changes use a full-width sign followed by the same text Size gives.
            Assert.Equal("＋2.0 KB", Logic.DeltaText(2048));
            Assert.Equal("－5 バイト", Logic.DeltaText(-5));
        }

        [Fact]
        public void SizeAndPctAtTheirBoundaries() {
            // Units step at 1024, and GB shows two decimals where KB and MB show one.
            Assert.Equal("1023 バイト", Logic.Size(1023));
            Assert.Equal("1.0 KB", Logic.Size(1024));
            Assert.Equal("1.0 MB", Logic.Size(1024 * 1024));
            Assert.Equal("1.00 GB", Logic.Size(1024L * 1024 * 1024));
            Assert.Equal("50.0%", Logic.Pct(1, 2));
            // Shares below one in a thousand get fixed text instead of 0.0%, and a zero total
            // gives 100.0% rather than dividing by zero.
            Assert.Equal("1/1000未満", Logic.Pct(1, 10000));
            Assert.Equal("100.0%", Logic.Pct(1, 0));
        }

        [Fact]
        public void HintsAndSystemFolders() {
            Assert.StartsWith("ブラウザ", Logic.Hint(@"C:\Users\u\AppData\Local\Google\Chrome\User Data\Default\Cache"));
            Assert.StartsWith("メール", Logic.Hint(@"C:\Users\u\AppData\Local\Microsoft\Outlook\mail.ost"));
            Assert.Equal("", Logic.Hint(@"D:\Photos"));
            // Folders directly under the common application data folder count as system, but user
            // folders inside it and the temp folder do not.
            string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Assert.True(Logic.IsSystem(pd + @"\Cache"));
            Assert.False(Logic.IsSystem(pd + @"\Users\u"));
            Assert.False(Logic.IsSystem(System.IO.Path.GetTempPath()));
        }

        [Fact]
        public void SquarifyFillsTheBoxWithNearSquareTiles() {
            // The sizes are 144, 121, …, 1 in descending order. They add up to 650, so scale =
            // 120000 / 650 ≈ 184.6 pixels per unit.
            var sizes = Enumerable.Range(1, 12).Reverse().Select(i => (double)(i * i)).ToList();
            var box = new RectangleF(0, 0, 400, 300);
            var rs = Logic.Squarify(sizes, box);
            double scale = 400 * 300 / sizes.Sum();
            // Tiles come back in input order. Each must stay within half a pixel of the box, match
            // its share of the area within 1%, be no more than four times longer than wide, and
            // overlap no earlier tile by a whole pixel.
            for (int i = 0; i < rs.Count; i++) {
                var r = rs[i];
                Assert.True(r.Left >= -0.5 && r.Top >= -0.5 && r.Right <= 400.5 && r.Bottom <= 300.5, "outside: " + r);
                Assert.InRange(r.Width * r.Height, sizes[i] * scale * 0.99, sizes[i] * scale * 1.01);
                Assert.True(Math.Max(r.Width / r.Height, r.Height / r.Width) <= 4, "thin: " + r);
                for (int j = 0; j < i; j++) {
                    var o = RectangleF.Intersect(r, rs[j]);
                    Assert.True(o.Width * o.Height < 1, "overlap: " + r + " " + rs[j]);
                }
            }
        }
    }
}
