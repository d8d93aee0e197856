/*
 * Integration tests that build real files in a fresh temp folder and run Scanner and MainForm over
 * them, deleting the folder afterwards. Scanner keeps its results in static members (Files,
 * BigFiles, Count), so parallel runs are turned off to stop tests overwriting each other. The form
 * test checks the listed rows and the history file one scan writes, then rescans to see the change
 * column. The last test holds Scanner's private lock through reflection to force one scan to
 * overlap another.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaRix.Tests {
    public class ScanTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zalsarix-" + Guid.NewGuid().ToString("N"));

        string Put(string rel, int bytes) {
            string p = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, new byte[bytes]);
            return p;
        }

        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        /// <summary>
        /// Runs the message loop so the form's posted updates are handled while waiting. The test
        /// fails after 30 seconds.
        /// </summary>
        static void Pump(Func<bool> done) {
            var end = DateTime.Now.AddSeconds(30);
            while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Application.DoEvents(); Thread.Sleep(10); }
        }

        [Fact]
        public void FormListsTheScanAndShowsTheChangeSinceTheLastOne() {
            // Installs a Windows Forms context on the test thread so work the form posts back can
            // run under Pump.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Put(@"big/1", 2048); Put(@"big/2", 2048); Put(@"small/1", 1024); Put("f.txt", 100);
            // The history file name comes from the hash of the lower-cased folder path, written as
            // 8 hex digits. It is deleted in the finally block so runs do not affect each other.
            string hist = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools",
                "size-" + ((uint)dir.ToLowerInvariant().GetHashCode()).ToString("x8") + ".txt");
            try {
                using (var f = new MainForm()) {
                    f.Show();
                    var lv = Find(f);
                    f.StartFrom(dir); Pump(() => lv.Items.Count > 0);
                    var rows = lv.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
                    // The total is 5220 bytes, so big gives 4096/5220 = 78.5%. The change column
                    // is empty on the first scan, and the last column is the file count.
                    Assert.Equal(new[] { "📁 big|4.0 KB|78.5%||2", "📁 small|1.0 KB|19.6%||1", "📄 f.txt|100 バイト|1.9%||1" }, rows);
                    // Only folders are recorded in the history, as name, tab, byte size.
                    Assert.Equal(new[] { "big\t4096", "small\t1024" }, File.ReadAllLines(hist));

                    // small grows from 1024 to 3072 bytes, so its change column shows +2048 as
                    // "＋2.0 KB".
                    Put(@"small/2", 2048);
                    f.StartFrom(dir); Pump(() => lv.Items.Count > 0);
                    var small = lv.Items.Cast<ListViewItem>().Single(i => i.Text.EndsWith("small"));
                    Assert.Equal("＋2.0 KB", small.SubItems[3].Text);
                }
            } finally { File.Delete(hist); }
        }

        /// <summary>
        /// Depth-first search for the list view whose first column header is 名前.
        /// </summary>
        static ListView Find(Control c) {
            if (c is ListView l && l.Columns.Count > 0 && l.Columns[0].Text == "名前") return l;
            return c.Controls.Cast<Control>().Select(Find).FirstOrDefault(x => x != null);
        }

        [Fact]
        public void ScanAddsUpTheTreeLargestFirst() {
            // The totals are a = 300 + 200 = 500, b = 100, f = 50, so the root holds 650 bytes in
            // 4 files. Kids are sorted largest first, which puts a's folder sub (200) after file
            // a1 (300).
            Put(@"a/a1", 300); Put(@"a/sub/s", 200); Put(@"b/b1", 100); Put("f", 50);
            var root = Scanner.Scan(dir, CancellationToken.None);
            Assert.Equal(650, root.Size);
            Assert.Equal(4, root.Files);
            Assert.Equal(new[] { "a", "b", "f" }, root.Kids.Select(k => k.Name));
            Assert.Equal(new long[] { 500, 100, 50 }, root.Kids.Select(k => k.Size));
            Assert.Equal(new[] { 2, 1, 1 }, root.Kids.Select(k => k.Files));
            Assert.Same(root, root.Kids[0].Parent);
            Assert.Same(root.Kids[0], root.Kids[0].Kids[1].Parent);
            Assert.Equal(new long[] { 300, 200, 100, 50 }, Scanner.BigFiles.Select(x => x.Value));
            Assert.Equal(4, Scanner.Files.Count);
            Assert.Equal(200, Scanner.Files[Path.Combine(dir, "a", "sub", "s")]);
            // A token that is already cancelled makes Scan return null.
            Assert.Null(Scanner.Scan(dir, new CancellationToken(true)));
        }

        [Fact]
        public void NewScanCancelsTheRunningOneWhichLeavesNothingBehind() {
            // 2000 one-byte files give the first scan plenty to do.
            for (int i = 0; i < 20; i++) for (int j = 0; j < 100; j++) Put(Path.Combine("first", "d" + i, "f" + j), 1);
            string second = Put(Path.Combine("second", "only"), 10);
            var cts = new CancellationTokenSource();
            // Count starts at -1 so the wait below can see when the first scan resets it to 0.
            Node first = null, next = null; Scanner.Count = -1;
            var t = new Thread(() => first = Scanner.Scan(Path.Combine(dir, "first"), cts.Token));
            var t2 = new Thread(() => next = Scanner.Scan(Path.GetDirectoryName(second), CancellationToken.None));
            // Holding the scanner's counting lock stops the running scan at its first file, so the
            // new scan starts before the running one has looked at its cancel.
            lock (typeof(Scanner).GetField("lk", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)) {
                t.Start();
                while (Scanner.Count != 0) Thread.Yield();
                // Gives the second scan up to 100 ms to start before the first is cancelled.
                // Leaving the lock then lets both go on.
                t2.Start(); t2.Join(100);
                cts.Cancel();
            }
            t.Join(); t2.Join();
            Assert.Null(first);
            Assert.NotNull(next);
            // The file list holds only the second scan's file, so the cancelled scan left no
            // entries behind.
            Assert.Equal(new[] { second }, Scanner.Files.Keys);
        }
    }
}
