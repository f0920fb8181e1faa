/*
 * Draws each disk as a labelled row of blocks sized by segment, and lets the user pick a segment
 * by clicking. SetData supplies the disk list and the selection, then repaints. OnPaint lays out
 * the blocks and stores each block's rectangle in hits. OnMouseClick and OnMouseMove look
 * positions up in hits, so clicks and tooltips follow the last painted layout. A click replaces
 * Selected, repaints and raises SelectedChanged; Next returns the following segment on the same
 * disk.
 */
namespace MiroRia
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    public class DiskMapView : Control
    {
        /// <summary>
        /// SetData replaces this with the caller's list itself, not a copy.
        /// </summary>
        private List<DiskPage.DiskInfo> disks = new List<DiskPage.DiskInfo>();
        /// <summary>Phân vùng đang chọn</summary>
        public DiskPage.Seg Selected;
        public event EventHandler SelectedChanged;

        /// <summary>
        /// Rectangle-to-segment pairs, cleared and rebuilt on every paint in drawing order.
        /// </summary>
        private readonly List<KeyValuePair<Rectangle, DiskPage.Seg>> hits = new List<KeyValuePair<Rectangle, DiskPage.Seg>>();
        private readonly ToolTip tip = new ToolTip();

        public DiskMapView()
        {
            // ResizeRedraw matters because block widths are computed from Width, so a resize must
            // relay out the row; double buffering avoids flicker while repainting.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Theme.Card;
            this.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// One row of Theme.S(76) per disk, the same step OnPaint uses for y; with no disks the
        /// height falls back to Theme.S(60).
        /// </summary>
        public int PreferredHeight { get { return Math.Max(Theme.S(60), this.disks.Count * Theme.S(76)); } }

        public void SetData(List<DiskPage.DiskInfo> d, DiskPage.Seg sel)
        {
            this.disks = d; Selected = sel; this.Invalidate();
        }

        /// <summary>
        /// Finds s by reference on the disk numbered s.Disk and returns the segment after it.
        /// Returns null if s is last, absent, or its disk is missing. Stopping at Count - 1 keeps i
        /// + 1 in range.
        /// </summary>
        public DiskPage.Seg Next(DiskPage.Seg s)
        {
            foreach (var disk in this.disks)
                if (disk.Number == s.Disk)
                    for (int i = 0; i < disk.Segs.Count - 1; i++)
                        if (object.ReferenceEquals(disk.Segs[i], s)) return disk.Segs[i + 1];
            return null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(this.BackColor);
            this.hits.Clear();
            // Two pixels are kept off the width; y moves down one row per disk.
            int y = 0, w = this.Width - 2;
            using (var fSmall = new Font("Segoe UI", 9f))
            using (var fBold = new Font("Segoe UI Semibold", 9.5f))
            using (var fXs = new Font("Segoe UI", 8.5f))
                foreach (var d in this.disks)
                {
                    TextRenderer.DrawText(g, "Disk " + d.Number + "   •   " + d.Name + "   •   " + Fmt.Size(d.Size) + "   •   " + d.Style,
                        fSmall, new Rectangle(0, y, w, Theme.S(18)), Theme.Muted, TextFormatFlags.EndEllipsis);
                    int by = y + Theme.S(20);
                    int bh = Theme.S(46);
                    int n = d.Segs.Count;
                    if (n > 0)
                    {
                        // Sizes are summed as double, and Math.Max(1, grand) below avoids dividing
                        // by zero when every size is zero.
                        double grand = 0; foreach (var s in d.Segs) grand += s.Size;
                        int gap = Theme.S(3);
                        // Width left after the gaps between n blocks; for example w = 600, n = 3
                        // and a gap of 3 give avail = 594.
                        int avail = w - (n - 1) * gap;
                        int minW = Theme.S(72);
                        var wpx = new int[n];
                        int tot = 0;
                        // Each block gets its proportional share but never less than minW, so tiny
                        // segments stay readable; flooring and the minimum make tot differ from
                        // avail.
                        for (int i = 0; i < n; i++) { wpx[i] = Math.Max(minW, (int)Math.Floor(avail * d.Segs[i].Size / Math.Max(1, grand))); tot += wpx[i]; }
                        // Excess from the minimums is taken from the widest block, and pixels lost
                        // to flooring go to the last block, so the widths sum to avail. Example
                        // with minW 72, avail 594 and sizes 90/5/5: widths 534, 72, 72 total 678,
                        // extra 84, and the widest becomes 450.
                        int extra = tot - avail;
                        if (extra > 0)
                        {
                            int big = 0; for (int i = 1; i < n; i++) if (wpx[i] > wpx[big]) big = i;
                            wpx[big] -= extra;
                        }
                        else if (extra < 0) wpx[n - 1] -= extra;
                        int xx = 0;
                        for (int i = 0; i < n; i++)
                        {
                            DiskPage.Seg s = d.Segs[i];
                            Rectangle r = new Rectangle(xx, by, wpx[i], bh);
                            Color fill, fore;
                            // Free space is white with a dashed border, and non-Windows segments
                            // with Prot set are grey. Windows segments get a darker blue than the
                            // remaining segments.
                            if (s.Kind == "free")
                            {
                                fill = Color.White; fore = Theme.Muted;
                            }
                            else if (!string.IsNullOrEmpty(s.Prot) && !s.IsWindows)
                            {
                                fill = Color.FromArgb(226, 232, 240); fore = Color.FromArgb(71, 85, 105);
                            }
                            else if (s.IsWindows) { fill = Color.FromArgb(191, 219, 254); fore = Color.FromArgb(30, 58, 138); }
                            else { fill = Color.FromArgb(219, 234, 254); fore = Color.FromArgb(30, 64, 175); }
                            using (var b = new SolidBrush(fill)) g.FillRectangle(b, r);
                            // Filled segments are outlined in their own fill colour, so only free
                            // space shows a visible border.
                            using (var p = new Pen(s.Kind == "free" ? Theme.Border : fill))
                            {
                                if (s.Kind == "free") p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                                g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
                            }
                            // Selection is matched by reference, not by value; the 3px outline is
                            // inset so it stays inside the block.
                            if (object.ReferenceEquals(s, this.Selected))
                                using (var p = new Pen(Theme.Primary, 3f)) g.DrawRectangle(p, r.X + 1, r.Y + 1, r.Width - 3, r.Height - 3);
                            string size2 = Fmt.Size(s.Size);
                            // Free space is appended only for partitions that have both a letter
                            // and a known free size.
                            if (s.Kind == "part" && s.Free.HasValue && !string.IsNullOrEmpty(s.Letter)) size2 += "  •  trống " + Fmt.Size(s.Free.Value);
                            TextRenderer.DrawText(g, s.Name, fBold, new Rectangle(r.X + 6, r.Y + 4, r.Width - 10, Theme.S(18)), fore, TextFormatFlags.EndEllipsis);
                            TextRenderer.DrawText(g, size2, fXs, new Rectangle(r.X + 6, r.Y + Theme.S(24), r.Width - 10, Theme.S(17)), fore, TextFormatFlags.EndEllipsis);
                            this.hits.Add(new KeyValuePair<Rectangle, DiskPage.Seg>(r, s));
                            xx += wpx[i] + gap;
                        }
                    }
                    y += Theme.S(76);
                }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Uses the rectangles from the last paint; the first match wins, and a click outside
            // every block leaves Selected unchanged.
            foreach (var h in this.hits)
                if (h.Key.Contains(e.Location)) { this.Selected = h.Value; this.Invalidate(); if (this.SelectedChanged != null) this.SelectedChanged(this, EventArgs.Empty); break; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            foreach (var h in this.hits)
                if (h.Key.Contains(e.Location))
                {
                    string t = h.Value.Name + "  -  " + Fmt.Size(h.Value.Size);
                    // The tooltip is set only when its text changes, so it is not reset on every
                    // mouse move.
                    if (this.tip.GetToolTip(this) != t) this.tip.SetToolTip(this, t);
                    break;
                }
        }
    }
}
