/*
 * Formats byte counts, percentages and size changes as display text, and reads the saved sizes
 * from a previous scan. It also totals file sizes by extension, lays out a treemap and sorts paths
 * into system folders and folders that have a known use. Every method is static and works only on
 * its arguments and on folder paths read once at startup, so the methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ZalsaRix {
    static class Logic {
        /// <summary>
        /// Each unit is 1024 times the one below it. Bytes print as whole numbers, KB and MB with
        /// one decimal and GB with two. For example, 1536 is under 1024*1024, so it prints as
        /// 1536/1024 = "1.5 KB".
        /// </summary>
        public static string Size(long b) {
            if (b < 1024) return b + " バイト";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.0") + " KB";
            if (b < 1024L * 1024 * 1024) return (b / 1048576.0).ToString("0.0") + " MB";
            return (b / 1073741824.0).ToString("0.00") + " GB";
        }
        /// <summary>
        /// A `whole` of zero or less is replaced by 1, so the division never fails. Any result
        /// under 0.1, negatives included, returns a fixed "under 1/1000" text. For example, part 5
        /// of whole 200 gives 2.5, shown as "2.5%".
        /// </summary>
        public static string Pct(long part, long whole) {
            double p = 100.0 * part / (whole <= 0 ? 1 : whole);
            return p < 0.1 ? "1/1000未満" : p.ToString("0.0") + "%";
        }
        public static string DeltaText(long d) {
            // long.MinValue is the marker for "no previous value", and it must be caught here
            // because Math.Abs(long.MinValue) overflows and throws. A zero change also gives an
            // empty string. For example, -2048 becomes a full-width minus sign followed by "2.0
            // KB".
            if (d == long.MinValue || d == 0) return "";
            return (d > 0 ? "＋" : "－") + Size(Math.Abs(d));
        }
        /// <summary>
        /// Each line is expected to be a name, a tab, then an integer size, as MainForm writes
        /// them. Splitting at the last tab lets the name itself contain tabs. Lines with no tab or
        /// with a number that will not parse are skipped, and a repeated name keeps its last value.
        /// Names are matched without regard to case.
        /// </summary>
        public static Dictionary<string, long> ParseLast(string[] lines) {
            var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var ln in lines) {
                int i = ln.LastIndexOf('\t');
                if (i >= 0 && ln.Length > 1) {
                    long v; if (long.TryParse(ln.Substring(i + 1), out v)) d[ln.Substring(0, i)] = v;
                }
            }
            return d;
        }
        /// <summary>
        /// The extension is lower-cased, and the dictionary also ignores case, so "a.TXT" of 10
        /// bytes and "b.txt" of 5 bytes merge into ".txt" = 15. Files with no extension share one
        /// bucket with a fixed label. The groups are returned largest first.
        /// </summary>
        public static List<KeyValuePair<string, long>> ByExt(Dictionary<string, long> files) {
            var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files) {
                string e = System.IO.Path.GetExtension(f.Key).ToLowerInvariant();
                if (e == "") e = "（拡張子なし）";
                long v; d.TryGetValue(e, out v); d[e] = v + f.Value;
            }
            return d.OrderByDescending(x => x.Value).ToList();
        }
        /// <summary>
        /// Builds a squarified treemap. Each row is laid along the shorter side of the space left,
        /// and cells are added to the row while that keeps its worst aspect ratio from getting
        /// larger. The row is then cut off the long side and the loop repeats on the remaining
        /// rectangle. The output is in the same order as `sizes`.
        /// </summary>
        public static List<RectangleF> Squarify(List<double> sizes, RectangleF r) {
            var res = new List<RectangleF>();
            int i = 0; int n = sizes.Count;
            while (i < n && r.Width >= 1 && r.Height >= 1) {
                double tot = 0; for (int j = i; j < n; j++) tot += sizes[j];
                if (tot <= 0) break;
                bool wide = r.Width >= r.Height;
                double sh = wide ? r.Height : r.Width;
                if (sh <= 0) break;
                int k = i; double rowTot = 0; List<double> row = new List<double>();
                double worst = double.MaxValue;
                while (k < n) {
                    // Converts the item to an area in pixels, as its share of the remaining total
                    // times the remaining rectangle's area.
                    double s = sizes[k] / tot * r.Width * r.Height;
                    row.Add(s); rowTot += s;
                    double len = rowTot / sh;
                    double w = 0;
                    // `len` is the row's thickness, `l` is one cell's length along the short side,
                    // and `a` is that cell's aspect ratio as 1 or more. For example, sizes [2,1,1]
                    // in a 4x2 rectangle give a first cell with area 4 and ratio 1. Adding the
                    // next cell (area 2) raises the worst ratio to 4.5, so that cell is dropped
                    // and the first row is the 2x2 square on the left.
                    foreach (var v in row) { double l = v / len; double a = Math.Max(l / len, len / l); if (a > w) w = a; }
                    // A single-cell row is never rejected, so each pass places at least one item
                    // and the outer loop always moves forward.
                    if (w > worst && row.Count > 1) { row.RemoveAt(row.Count - 1); rowTot -= s; break; }
                    worst = w; k++;
                    if (k >= n) break;
                }
                if (row.Count == 0) { row.Add(sizes[k] / tot * r.Width * r.Height); k++; }
                double thick = rowTot / sh; double off = 0;
                foreach (var v in row) {
                    double frac = v / rowTot; double l = sh * frac;
                    if (wide) res.Add(new RectangleF(r.X, (float)(r.Y + off), (float)thick, (float)l));
                    else res.Add(new RectangleF((float)(r.X + off), r.Y, (float)l, (float)thick));
                    off += l;
                }
                if (wide) r = new RectangleF((float)(r.X + thick), r.Y, (float)(r.Width - thick), r.Height);
                else r = new RectangleF(r.X, (float)(r.Y + thick), r.Width, (float)(r.Height - thick));
                i += row.Count;
            }
            while (res.Count < n) res.Add(RectangleF.Empty);
            return res;
        }
        static readonly string PROF = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// These roots are upper-cased once, so IsSystem can do a plain prefix match against an
        /// upper-cased path.
        /// </summary>
        static readonly string WIN = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToUpperInvariant();
        static readonly string PF = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) ?? @"C:\Program Files").ToUpperInvariant();
        static readonly string PFX86 = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) ?? @"C:\Program Files (x86)").ToUpperInvariant();
        static readonly string PD = (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) ?? @"C:\ProgramData").ToUpperInvariant();
        public static bool IsSystem(string path) {
            // A path that contains a Users folder anywhere is never treated as a system path, even
            // when it sits under one of the roots below.
            if (path.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            string p = path.ToUpperInvariant();
            // Empty roots are skipped, because every path starts with "", so an empty root would
            // otherwise mark every path as a system path.
            return new[] { WIN, PF, PFX86, PD }.Any(x => x != "" && p.StartsWith(x));
        }
        /// <summary>
        /// Returns a short explanation for the profile's local temp folder, for browser cache
        /// folders and for mail data folders, and an empty string for anything else. MainForm sets
        /// a tooltip only when the result is not empty.
        /// </summary>
        public static string Hint(string path) {
            string p = path.ToUpperInvariant();
            if (p.StartsWith(System.IO.Path.Combine(PROF, "APPDATA").ToUpperInvariant().TrimEnd('\\') + @"\LOCAL\TEMP")) return "プログラムが一時的に使うフォルダ（消しても多くは平気です）";
            if (p.Contains(@"\MICROSOFT\EDGE\") || p.Contains(@"\GOOGLE\CHROME\")) return "ブラウザが見たページを保存している場所（容量が重くなったら、このブラウザを閉じてから LocalたCache の中を消せます。ブックマークやパスワードには触れません）";
            if (p.Contains(@"\MICROSOFT\OUTLOOK\") || p.Contains(@"\MICROSOFT\EXCHANGE")) return "メールの保存場所（大きい時は OneDrive などに移してもよいです）";
            return "";
        }
    }
}
