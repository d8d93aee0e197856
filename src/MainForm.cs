/*
 * Main window that scans a chosen drive or folder and shows the resulting tree. Start cancels any
 * earlier scan and loads the top-level folder sizes saved from the previous scan of the same path.
 * It then runs Scanner.Scan on the thread pool and finishes on the UI thread, where it computes
 * size changes, saves the new sizes and calls Show and FillExtra. Show makes a node current and
 * refills the folder list and the treemap, which navigation calls again on a double-click, Enter,
 * Backspace, the up button or a treemap click. The extra tabs read Scanner's static file lists,
 * which hold the results of the scan that last finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalsaRix {
    class MainForm : Form {
        static readonly Color Amber = Color.FromArgb(245, 158, 11), Paper = Color.FromArgb(255, 251, 240), Ink = Color.FromArgb(18, 18, 18);
        /// <summary>
        /// `root` is the tree from the latest finished scan, and `cur` is the node now shown. Going
        /// up follows `cur.Parent`, which is null only at the root.
        /// </summary>
        Node root, cur;
        readonly ListView lv = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None };
        readonly ListView big = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None };
        readonly ListView ext = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None };
        readonly MapPanel map = new MapPanel() { Dock = DockStyle.Fill };
        readonly Label path = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = new Font("Yu Gothic UI", 10, FontStyle.Bold) };
        readonly Label status = new Label() { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, Padding = new Padding(6, 0, 0, 0) };
        readonly FlowLayoutPanel drives = new FlowLayoutPanel() { Dock = DockStyle.Fill, WrapContents = false };
        /// <summary>
        /// Holds the token for the scan now running. Cancelling it makes that scan stop and makes
        /// its continuation discard its results.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Maps top-level folder names to their sizes from the previous scan of the same path. It
        /// is null when no saved file exists.
        /// </summary>
        Dictionary<string, long> last;

        public MainForm() {
            Text = "ネコようりょう（どこが容量を食っているか）";
            BackColor = Paper; Font = new Font("Yu Gothic UI", 9.5f);
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1000, 620); MinimumSize = new Size(760, 460);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Amber };
            var sup = new LinkLabel { Text = "♥ 応援", Dock = DockStyle.Right, Width = 60, TextAlign = ContentAlignment.MiddleCenter, LinkColor = Ink, ActiveLinkColor = Ink };
            sup.LinkClicked += (s, e) => Open("https://tools.example/folder-size/#support");
            top.Controls.Add(new Label { Text = "＝・ω・＝  ネコようりょう", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) });
            top.Controls.Add(sup); sup.BringToFront();

            var bar = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 5, 6, 3) };
            var btn = new Button { Text = "📂 フォルダを選ぶ", AutoSize = true, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat };
            btn.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "大きさを調べるフォルダ" })
                if (d.ShowDialog(this) == DialogResult.OK) Start(d.SelectedPath); };
            foreach (var d in DriveInfo.GetDrives()) {
                // Only drives that are ready and are fixed or removable get a button. The button's
                // label shows the free space, and its tooltip shows total and used space.
                if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)) continue;
                var b = new Button { Text = "💽 " + d.Name.TrimEnd('\\') + "  空き " + Logic.Size(d.AvailableFreeSpace), AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
                b.Click += (s, e) => Start(d.RootDirectory.FullName);
                new ToolTip().SetToolTip(b, d.Name + "（" + Logic.Size(d.TotalSize) + " のうち " + Logic.Size(d.TotalSize - d.AvailableFreeSpace) + " を使用中）");
                drives.Controls.Add(b);
            }
            // Docked controls are laid out from the last one added back to the first, so the
            // browse button takes the left edge and the drive buttons fill the rest.
            bar.Controls.Add(drives); bar.Controls.Add(btn);

            var nav = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(6, 2, 6, 2) };
            var up = new Button { Text = "↑ 上へ", Dock = DockStyle.Left, Width = 70, FlatStyle = FlatStyle.Flat };
            // Does nothing at the scan root, because its Parent is null.
            up.Click += (s, e) => { if (cur != null && cur.Parent != null) Show(cur.Parent); };
            var ex = new Button { Text = "エクスプローラーで開く", Dock = DockStyle.Right, AutoSize = true, FlatStyle = FlatStyle.Flat };
            ex.Click += (s, e) => { if (cur != null) Open(cur.Path); };
            nav.Controls.Add(path); nav.Controls.Add(up); nav.Controls.Add(ex);

            lv.Columns.Add("名前", 230); lv.Columns.Add("大きさ", 90, HorizontalAlignment.Right);
            lv.Columns.Add("割合", 60, HorizontalAlignment.Right); lv.Columns.Add("前回との差", 90, HorizontalAlignment.Right);
            lv.Columns.Add("ファイル数", 80, HorizontalAlignment.Right);
            big.Columns.Add("ファイル", 330); big.Columns.Add("大きさ", 90, HorizontalAlignment.Right);
            ext.Columns.Add("種類（拡張子）", 200); ext.Columns.Add("合計", 100, HorizontalAlignment.Right); ext.Columns.Add("割合", 60, HorizontalAlignment.Right);
            var tab = new TabControl { Dock = DockStyle.Fill };
            tab.TabPages.Add(new TabPage("フォルダ") { Controls = { lv } });
            tab.TabPages.Add(new TabPage("大きいファイル 100") { Controls = { big } });
            tab.TabPages.Add(new TabPage("種類ごと") { Controls = { ext } });
            // The left pane holds three tabs: child folders and files, the 100 largest files, and
            // totals by extension. The right pane holds the treemap.
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 560 };
            split.Panel1.Controls.Add(tab); split.Panel2.Controls.Add(map);

            // The Fill control is added first, so it is laid out last and takes whatever space the
            // status bar and the three top strips leave. Of the top strips, the one added last
            // ends up highest.
            Controls.Add(split); Controls.Add(status); Controls.Add(nav); Controls.Add(bar); Controls.Add(top);
            lv.DoubleClick += (s, e) => { var n = Sel(); if (n != null && n.IsDir) Show(n); };
            // Enter opens the selected folder, and Backspace goes up one level. Both do nothing
            // where they do not apply.
            lv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { var n = Sel(); if (n != null && n.IsDir) Show(n); }
                else if (e.KeyCode == Keys.Back && cur != null && cur.Parent != null) Show(cur.Parent); };
            var cm = new ContextMenuStrip(); cm.Items.Add("エクスプローラーで場所を開く", null, (s, e) => {
                // The /select argument makes Explorer open the containing folder with the item
                // highlighted. The path is quoted so spaces in it survive.
                var n = Sel(); if (n != null) Process.Start("explorer.exe", "/select,\"" + n.Path + "\""); });
            lv.ContextMenuStrip = cm;
            // Each row's Tag holds the file's full path, set in FillExtra.
            big.DoubleClick += (s, e) => { if (big.SelectedItems.Count > 0) Process.Start("explorer.exe", "/select,\"" + big.SelectedItems[0].Tag + "\""); };
            // A click on a folder cell in the treemap navigates the same way as a double-click in
            // the list.
            map.Open = n => Show(n);
            status.Text = "調べたいドライブかフォルダを押してください（管理者でなくても使えます）";
            // The splitter position is set again once the form is shown, and then memory is
            // trimmed after startup.
            Shown += (s, e) => { split.SplitterDistance = 560; Program.Trim(); };
        }
        Node Sel() { return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as Node : null; }
        /// <summary>
        /// The file name is the lower-cased path's hash as eight hex digits, so the same folder in
        /// any letter case maps to the same file. For example, a hash of -1 becomes "ffffffff".
        /// </summary>
        static string LastFile(string p) {
            uint h = (uint)p.ToLowerInvariant().GetHashCode();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "size-" + h.ToString("x8") + ".txt");
        }
        public void StartFrom(string p) { Start(p); }
        void Start(string p) {
            // Cancelling the old scan makes its continuation return early. Scanner.Scan is
            // synchronized, so the new scan starts only after the old one has returned.
            if (cts != null) cts.Cancel();
            cts = new CancellationTokenSource(); var tok = cts.Token;
            string lf = LastFile(p);
            last = File.Exists(lf) ? Logic.ParseLast(File.ReadAllLines(lf)) : null;
            status.Text = "数えています…"; path.Text = p; lv.Items.Clear(); map.Cur = null; map.Invalidate();
            var sw = Stopwatch.StartNew();
            // While the scan runs, a UI timer polls Scanner's running file count every 300 ms.
            var tm = new System.Windows.Forms.Timer { Interval = 300 }; tm.Tick += (s, e) => status.Text = "数えています… " + Scanner.Count.ToString("N0") + " ファイル"; tm.Start();
            // The continuation is scheduled on the UI synchronization context, which lets it touch
            // controls directly.
            Task.Run(() => Scanner.Scan(p, tok)).ContinueWith(task => {
                // If this scan was replaced or cancelled, its results are dropped. The timer has
                // already been stopped.
                tm.Stop(); if (tok.IsCancellationRequested) return;
                root = task.Result;
                // Changes are computed only for direct children of the root whose names appear in
                // the saved data. All other nodes keep long.MinValue, meaning "no previous value".
                foreach (var k in root.Kids) { long y; if (last != null && last.TryGetValue(k.Name, out y)) k.Delta = k.Size - y; }
                // The new sizes are written only after the changes have been computed from the old
                // file. Only folder children are saved, and a failed write is ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(lf));
                    File.WriteAllLines(lf, root.Kids.Where(k => k.IsDir).Select(k => k.Name + "\t" + k.Size)); } catch { }
                Show(root); FillExtra();
                // The status line shows the file count, the total size and the elapsed seconds.
                // The total change is the sum of all known child changes and appears only when it
                // is not zero. For example, +300 MB and -100 MB are shown as an increase of 200
                // MB. Bytes skipped as cloud-only are noted at the end.
                status.Text = Scanner.Count.ToString("N0") + " ファイル・" + Logic.Size(root.Size) + "（" + sw.Elapsed.TotalSeconds.ToString("0.0") + "秒）"
                    + (last != null && Logic.DeltaText(root.Kids.Where(k => k.Delta != long.MinValue).Sum(k => k.Delta)) != "" ? "　前回より " + Logic.DeltaText(root.Kids.Where(k => k.Delta != long.MinValue).Sum(k => k.Delta)).Replace("＋", "増えた ").Replace("－", "減った ") : "")
                    + (Scanner.CloudOnly > 0 ? "　OneDrive のオンラインだけの " + Logic.Size(Scanner.CloudOnly) + " は数えていません" : "");
                Program.Trim();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        void Show(Node n) {
            // The treemap is pointed at the same node and repainted, so the list and the map
            // always show the same level.
            cur = n; path.Text = n.Path + "　" + Logic.Size(n.Size); map.Cur = n; map.Invalidate();
            lv.BeginUpdate(); lv.Items.Clear();
            foreach (var k in n.Kids) {
                // Each row shows the name with a folder or file marker and a marker when the
                // folder could not be read. It then shows the size, the share of the parent's
                // size, the change since last time and the file count.
                var it = new ListViewItem(new[] { (k.IsDir ? "📁 " : "📄 ") + k.Name + (k.Denied ? "（見られない）" : ""),
                    Logic.Size(k.Size), Logic.Pct(k.Size, n.Size), Logic.DeltaText(k.Delta), k.Files.ToString("N0") });
                it.Tag = k;
                string hint = Logic.Hint(k.Path); if (hint != "") it.ToolTipText = hint;
                // A growth of more than 100 MiB is shown in red in the change column.
                if (k.Delta != long.MinValue && k.Delta > 100L * 1024 * 1024) it.SubItems[3].ForeColor = Color.FromArgb(192, 57, 43);
                if (Logic.IsSystem(k.Path)) it.ForeColor = Color.Gray;
                // Turning off item styles for sub-items is what lets the separate color of the
                // change column take effect.
                it.UseItemStyleForSubItems = false; lv.Items.Add(it);
            }
            lv.ShowItemToolTips = true;
            lv.EndUpdate();
        }
        void FillExtra() {
            big.BeginUpdate(); big.Items.Clear();
            foreach (var f in Scanner.BigFiles) big.Items.Add(new ListViewItem(new[] { f.Key, Logic.Size(f.Value) }) { Tag = f.Key });
            big.EndUpdate();
            ext.BeginUpdate(); ext.Items.Clear();
            // Math.Max(1, ...) keeps the percentage base positive even for an empty scan.
            long tot = Math.Max(1, root.Size);
            // Only the 40 largest extension groups are listed, each with its share of the root's
            // total size.
            foreach (var f in Logic.ByExt(Scanner.Files).Take(40)) ext.Items.Add(new ListViewItem(new[] { f.Key, Logic.Size(f.Value), Logic.Pct(f.Value, tot) }));
            ext.EndUpdate();
        }
        /// <summary>
        /// Opens a folder path or web address through Process.Start and ignores any failure.
        /// </summary>
        static void Open(string u) { try { Process.Start(u); } catch { } }
    }
}
