/*
 * Panel that draws the current node's children as a treemap and lets the user click a folder to
 * move into it. Each paint takes up to 200 children with a positive size, lays them out with
 * Logic.Squarify and fills folders with palette colors and files with gray. It also records the
 * drawn rectangles, which the mouse handlers hit-test for the hover highlight, the tooltip and the
 * click. The owner sets Cur and Open and calls Invalidate after changing Cur.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;

namespace ZalsaRix {
    class MapPanel : Panel {
        static readonly Color[] PAL = new Color[]{
            Color.FromArgb(245,158,11), Color.FromArgb(59,130,246), Color.FromArgb(16,185,129),
            Color.FromArgb(236,72,153), Color.FromArgb(139,92,246), Color.FromArgb(234,88,12),
            Color.FromArgb(20,184,166), Color.FromArgb(132,204,22)};
        public Node Cur;
        public Action<Node> Open;
        /// <summary>
        /// Rebuilt on every paint and holding only the rectangles actually drawn, so hit tests
        /// match what is on screen.
        /// </summary>
        List<KeyValuePair<RectangleF, Node>> rects = new List<KeyValuePair<RectangleF, Node>>();
        Node hover;
        readonly ToolTip tip = new ToolTip();
        public MapPanel() {
            DoubleBuffered = true; BackColor = Color.White;
            MouseMove += (s, e) => {
                // When no rectangle contains the point, FirstOrDefault returns a default pair
                // whose Value is null, which clears the hover.
                var n = rects.FirstOrDefault(r => r.Key.Contains(e.Location)).Value;
                // The panel repaints and the tooltip is updated only when the hovered node
                // changes, not on every mouse move.
                if (n != hover) { hover = n; Invalidate();
                    tip.SetToolTip(this, n == null ? "" : n.Name + "\n" + Logic.Size(n.Size) + "（" + Logic.Pct(n.Size, Cur.Size) + "）"); }
            };
            MouseClick += (s, e) => {
                var n = rects.FirstOrDefault(r => r.Key.Contains(e.Location)).Value;
                if (n != null && n.IsDir && Open != null) Open(n);
            };
            Resize += (s, e) => Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            rects.Clear();
            if (Cur == null || Cur.Kids == null) return;
            // Scanner sorts Kids largest first, so Take(200) keeps the 200 largest non-empty
            // children.
            var ks = Cur.Kids.Where(k => k.Size > 0).Take(200).ToList();
            var r = new RectangleF(2, 2, Width - 4, Height - 4);
            var rs = Logic.Squarify(ks.Select(k => (double)k.Size).ToList(), r);
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.None;
            using (var f = new Font("Yu Gothic UI", 9)) using (var bf = new Font("Yu Gothic UI", 9, FontStyle.Bold)) {
                for (int i = 0; i < ks.Count; i++) {
                    var rr = rs[i];
                    // Skips empty rectangles, which Squarify returns for items it had no room for,
                    // and anything under one pixel.
                    if (rr.Width < 1 || rr.Height < 1) continue;
                    rects.Add(new KeyValuePair<RectangleF, Node>(rr, ks[i]));
                    // A folder's color comes from its position in the list, so the same folder can
                    // change color when the set of children changes.
                    Color col = ks[i].IsDir ? PAL[i % PAL.Length] : Color.FromArgb(180, 180, 180);
                    if (ks[i] == hover) col = ControlPaint.Light(col);
                    using (var sb = new SolidBrush(col)) g.FillRectangle(sb, rr);
                    g.DrawRectangle(Pens.White, rr.X, rr.Y, rr.Width, rr.Height);
                    // Labels are drawn only in cells larger than 60x30 pixels, so text does not
                    // spill over small cells.
                    if (rr.Width > 60 && rr.Height > 30) {
                        var tr = new RectangleF(rr.X + 4, rr.Y + 3, rr.Width - 8, rr.Height - 6);
                        g.DrawString(ks[i].Name + "\n" + Logic.Size(ks[i].Size), ks[i].IsDir ? bf : f, Brushes.White, tr);
                    }
                }
            }
        }
    }
}
