/*
 * Builds the WinForms pages that list system tasks and the change history. CardPanel paints a
 * rounded card, TaskCard lays out one SysTask with its inputs, action button and applied state,
 * and TaskListPage stacks cards under section headers in a scrolling flow with a shared LogPanel.
 * A card click runs TaskEngine.Apply or TaskEngine.UndoRecord on a background task and posts the
 * result back with BeginInvoke, and a busy flag blocks another run in the meantime. HistoryPage
 * reads History.Load, lists each ChangeRecord newest first and undoes the selected one the same
 * way. Layout is done by hand: TaskListPage.Relayout sets every row's width, and TaskCard.Relayout
 * then sets each card's height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MiroRia
{
    /// <summary>
    /// Nền card bo góc: khác màu với nền trang -> mắt phân tách nội dung theo nhóm rõ ràng.
    /// </summary>
    public class CardPanel : Panel
    {
        public CardPanel()
        {
            // UserPaint with AllPaintingInWmPaint hands the whole surface to OnPaint, ResizeRedraw
            // repaints the rounded shape when the size changes, and double buffering stops the
            // clear-then-fill from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            int p = Theme.S(10); Padding = new Padding(p, Theme.S(6), p, Theme.S(6));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The area outside the rounded path is cleared to the parent's colour, so the corners
            // blend into the page; Theme.Bg is used while the card has no parent.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the one-pixel border path inside the client area, so
            // the right and bottom edges are not clipped.
            using (GraphicsPath p = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(10)))
            {
                using (SolidBrush b = new SolidBrush(Theme.Card)) g.FillPath(b, p);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, p);
            }
        }
    }

    /// <summary>Một việc thao tác: mô tả + nút + hiện tại áp dụng hay chưa.</summary>
    public class TaskCard : CardPanel
    {
        public readonly SysTask Task;
        public readonly RoundButton Btn;
        /// <summary>
        /// Maps each field's key, the first segment of its spec, to its box; Values and SetInput
        /// look boxes up through this map.
        /// </summary>
        private readonly Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>();
        /// <summary>
        /// Holds label and box in pairs, so Relayout can cast even indexes to Label and odd indexes
        /// to TextBox.
        /// </summary>
        private readonly List<Control> fieldCtl = new List<Control>();
        private readonly Label title, when, meta, warn, state;
        /// <summary>
        /// Applied and HasRecord are written only by SetState, and OnCardClick reads them to choose
        /// between undo and apply.
        /// </summary>
        public bool Applied;
        public bool HasRecord;

        public TaskCard(SysTask t)
        {
            Task = t;
            Padding = new Padding(0);

            title = Mk(new Font("Segoe UI Semibold", 10.5f), Theme.Text); title.Text = t.Title;
            when = Mk(new Font("Segoe UI", 9.5f), Theme.Muted); when.Text = "Khi nào dùng: " + t.When;
            List<string> m = new List<string>();
            m.Add("⏱ " + t.Time);
            if (t.Reboot) m.Add("Cần khởi động lại");
            if (t.Undoable) m.Add("Hoàn tác được");
            meta = Mk(new Font("Segoe UI", 9f), Theme.Primary); meta.Text = String.Join("   ·   ", m.ToArray());
            // An empty Warn leaves the label hidden, so H returns 0 for it and it takes no
            // vertical space.
            warn = Mk(new Font("Segoe UI", 9f), Color.FromArgb(0xB4, 0x53, 0x09)); warn.Text = String.IsNullOrEmpty(t.Warn) ? "" : "⚠ " + t.Warn; warn.Visible = !String.IsNullOrEmpty(t.Warn);
            state = Mk(new Font("Segoe UI", 9f), Theme.Muted); state.TextAlign = ContentAlignment.TopRight;

            // Toggle tasks start as "Áp dụng" and SetState may relabel them later, while one-shot
            // tasks stay "Chạy".
            Btn = Theme.Btn(t.Toggle ? "Áp dụng" : "Chạy", true, t.Toggle ? "\uE73E" : "\uE768");
            // Neo trên/dưới được; chiều cao + vị trí do Relayout đặt (tránh bar phụ)
            Btn.AutoSize = false;

            if (t.Fields != null)
                foreach (string f in t.Fields)
                {
                    // Each field spec is "key|label|default", and at least key and label must be
                    // present; for example "x|Port|80" gives key x, label "Port:" and a box
                    // prefilled with 80.
                    string[] sp = f.Split('|');
                    Label l = Mk(new Font("Segoe UI", 9.5f), Theme.Text); l.Text = sp[1] + ":";
                    TextBox tb = new TextBox(); tb.Text = sp.Length > 2 ? sp[2] : ""; tb.Font = new Font("Segoe UI", 10f);
                    // A repeated key replaces the earlier box in the map, but both sets of
                    // controls stay on the card.
                    inputs[sp[0]] = tb;
                    fieldCtl.Add(l); fieldCtl.Add(tb);
                    Controls.Add(l); Controls.Add(tb);
                }
            Controls.AddRange(new Control[] { title, when, meta, warn, state, Btn });
        }
        /// <summary>
        /// UseMnemonic off shows '&amp;' literally, and AutoSize off leaves the bounds entirely to
        /// Relayout.
        /// </summary>
        private Label Mk(Font f, Color c) { return new Label { Font = f, ForeColor = c, BackColor = Theme.Card, AutoSize = false, UseMnemonic = false }; }

        public Dictionary<string, string> Values()
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            foreach (KeyValuePair<string, TextBox> kv in inputs) r[kv.Key] = kv.Value.Text;
            return r;
        }
        /// <summary>
        /// Fills only an empty box, so a late value such as the background IP prefill never
        /// overwrites what the user typed; an unknown key is ignored.
        /// </summary>
        public void SetInput(string key, string v) { TextBox t; if (inputs.TryGetValue(key, out t) && t.Text == "") t.Text = v; }

        public void SetState(bool applied, bool hasRecord)
        {
            Applied = applied; HasRecord = hasRecord;
            // One-shot tasks only get a note once a record exists, and their button, glyph and
            // layout are left unchanged.
            if (!Task.Toggle)
            {
                state.Text = (hasRecord && Task.Undoable) ? "Đã chạy, hoàn tác ở Lịch sử" : "";
                return;
            }
            // Applied with an active record offers undo, applied without a record offers reapply,
            // and anything else offers apply as the primary button.
            if (applied && hasRecord) { state.Text = "● Đang bật"; state.ForeColor = Theme.Ok; Btn.Text = "Hoàn tác"; Btn.Primary = false; Btn.Glyph = "\uE7A7"; }
            else if (applied) { state.Text = "● Đã bật sẵn trên máy"; state.ForeColor = Theme.Ok; Btn.Text = "Áp dụng lại"; Btn.Primary = false; Btn.Glyph = "\uE73E"; }
            else { state.Text = "Chưa áp dụng"; state.ForeColor = Theme.Muted; Btn.Text = "Áp dụng"; Btn.Primary = true; Btn.Glyph = "\uE73E"; }
            Btn.Invalidate();
            // The button text may have changed width, and Relayout sizes the button from its
            // preferred width.
            Relayout(Width);
        }

        // Bố cục tay: chữ wrap nhiều dòng nên auto-layout gây đè. Tính vị trí = world's-simplest-code.
        private static int H(Label l, int w)
        {
            if (!l.Visible || String.IsNullOrEmpty(l.Text)) return 0;
            // WordBreak with width w and height 0 returns the height of the text wrapped to w,
            // which becomes the label's height.
            return TextRenderer.MeasureText(l.Text, l.Font, new Size(w, 0), TextFormatFlags.WordBreak).Height;
        }
        public void Relayout(int w)
        {
            // A zero width arrives before the panel is sized, and laying out with it would squeeze
            // every label.
            if (w <= 0) return;
            int pad = Theme.S(18), btnW = Theme.S(200), gap = Theme.S(4);
            // The text column is what is left after the button column and the padding on both
            // sides, but never narrower than Theme.S(200); for example, if Theme.S(200) is 200 and
            // Theme.S(18) is 18, w = 900 gives 900 - 200 - 36 = 664.
            int textW = Math.Max(Theme.S(200), w - btnW - pad * 2);
            int y = Theme.S(14);
            foreach (Label l in new Label[] { title, when, meta, warn })
            {
                int h = H(l, textW);
                l.SetBounds(pad, y, textW, h);
                // A hidden or empty label adds neither height nor gap, so the labels below it move
                // up.
                if (h > 0) y += h + gap;
            }
            if (fieldCtl.Count > 0)
            {
                y += Theme.S(4);
                int x = pad;
                for (int i = 0; i < fieldCtl.Count; i += 2)
                {
                    Label l = (Label)fieldCtl[i]; TextBox tb = (TextBox)fieldCtl[i + 1];
                    Size s = TextRenderer.MeasureText(l.Text, l.Font);
                    int lw = s.Width + Theme.S(4), tbw = Theme.S(150);
                    // A pair that would overflow the text column starts a new row, unless it is
                    // already at the row start, where it is placed even if too wide.
                    if (x + lw + tbw > pad + textW && x > pad) { x = pad; y += Theme.S(34); }
                    l.SetBounds(x, y + Theme.S(4), lw, Theme.S(22));
                    tb.SetBounds(x + lw, y, tbw, Theme.S(26));
                    x += lw + tbw + Theme.S(14);
                }
                // Adds the height of the last field row, which the loop itself never counts.
                y += Theme.S(34);
            }
            // The button is as wide as its text needs, with Theme.S(130) as the minimum.
            int bw = Math.Max(Theme.S(130), Btn.GetPreferredSize(Size.Empty).Width);
            Btn.SetBounds(w - pad - bw, Theme.S(16), bw, Theme.S(36));
            // Button and state sit at fixed offsets in the right column, independent of y, so the
            // text stack never pushes them down.
            state.SetBounds(w - pad - btnW, Theme.S(58), btnW, Theme.S(36));
            // The minimum of Theme.S(100) keeps room for the button and state label when the text
            // on the left is short.
            Height = Math.Max(y + Theme.S(10), Theme.S(100));
        }
    }

    /// <summary>Trang liệt kê việc theo nhóm + khu log chung. Dùng cho Sửa lỗi/Tối ưu/Thiết lập/Tải về.</summary>
    public class TaskListPage : UserControl, IPage
    {
        private readonly List<TaskCard> cards = new List<TaskCard>();
        /// <summary>
        /// Headers and cards in display order, so Relayout can give them all the same width.
        /// </summary>
        private readonly List<Control> rows = new List<Control>();            // card + tiêu đề nhóm
        /// <summary>
        /// Filled only in foldable mode; the fold-all button walks this list.
        /// </summary>
        private readonly List<Label> headers = new List<Label>();
        private readonly FlowLayoutPanel flow;
        private readonly LogPanel logp;
        private bool busy;
        private bool shown;
        private bool foldable;
        private RoundButton bFold;

        public bool IsBusy { get { return busy; } }

        public TaskListPage(string[][] sections, Control[] toolButtons)
        {
            logp = new LogPanel();
            flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill; flow.FlowDirection = FlowDirection.TopDown;
            flow.WrapContents = false; flow.AutoScroll = true; flow.BackColor = Theme.Bg;
            flow.Padding = new Padding(0, 0, Theme.S(6), Theme.S(8));
            // A single section shows its cards directly and has no clickable header or fold
            // button.
            foldable = sections.Length > 1;

            foreach (string[] sec in sections)
            {
                Label h = new Label(); h.UseMnemonic = false;
                h.Font = new Font("Segoe UI Semibold", 11.5f); h.ForeColor = Theme.Text;
                h.AutoSize = false; h.Height = Theme.S(38); h.TextAlign = ContentAlignment.BottomLeft;
                h.Margin = new Padding(0, 0, 0, Theme.S(6));
                flow.Controls.Add(h); rows.Add(h);
                List<TaskCard> group = new List<TaskCard>();
                // sec[0] selects the catalog group and sec[1] is the title shown in the header.
                foreach (SysTask t in TaskCatalog.Group(sec[0]))
                {
                    TaskCard c = new TaskCard(t);
                    c.Margin = new Padding(0, 0, 0, Theme.S(10));
                    c.Btn.Click += OnCardClick;
                    // In foldable mode every section starts collapsed.
                    c.Visible = !foldable;
                    flow.Controls.Add(c); rows.Add(c); cards.Add(c); group.Add(c);
                }
                // SetHeaderText and ToggleSection read the title and card list back from Tag by
                // index, so this two-element layout must stay.
                h.Tag = new object[] { sec[1], group };
                if (foldable)
                {
                    h.Cursor = Cursors.Hand;                       // đây là bấm bung/gom được
                    h.ForeColor = Theme.Primary;
                    // The new state is the opposite of the first card's current visibility.
                    h.Click += delegate { ToggleSection(h, !((List<TaskCard>)((object[])h.Tag)[1])[0].Visible); };
                    headers.Add(h);
                }
                SetHeaderText(h);
            }
            // Khi panel đổi chiều rộng: NGAY LÚC RỘNG =0. Không có cái này -> card nhận width=0 lần đầu
            // rồi không bao giờ được gọi Relayout lại nên phần điều khiển biến mất tới khi ép resize.
            flow.Resize += delegate { Relayout(); };

            // Thanh công cụ chung: bung/gom nhóm + nút recon riêng từng tab (rút gọn, không nút tắt)
            List<Control> tools = new List<Control>();
            if (foldable)
            {
                bFold = Theme.Btn("Bung tất cả", false, "\uE8C4");
                bFold.Click += delegate
                {
                    // Collapses everything if any card is open, otherwise expands everything;
                    // SuspendLayout batches the many visibility changes.
                    bool open = !AnyOpen();
                    flow.SuspendLayout();
                    foreach (Label h2 in headers) ToggleSection(h2, open);
                    flow.ResumeLayout();
                };
                List<Control> mine = new List<Control>();
                mine.Add(bFold); mine.Add(Theme.ToolLabel("Bấm vào tên nhóm để bung / gom."));
                if (toolButtons != null) mine.AddRange(toolButtons);
                // The fold button and its hint go in front of the caller's own tool buttons.
                toolButtons = mine.ToArray();
            }
            if (toolButtons != null && toolButtons.Length > 0)
            {
                FlowLayoutPanel tool = Theme.Toolbar();
                tool.Controls.AddRange(toolButtons);
                // The Fill control is added first, so the docked controls added after it claim
                // their edges before it takes the remaining space.
                Controls.Add(flow); Controls.Add(tool);
            }
            else Controls.Add(flow);
            // The spacer docked at the bottom separates the card list from the log panel.
            Control sp = Theme.Spacer(12); sp.Dock = DockStyle.Bottom;
            Controls.Add(sp); Controls.Add(logp);
        }

        public LogPanel Log { get { return logp; } }

        // "▾ Khu vực (7 việc)" / "▸ ..." - chỉ bung / gom, KHÔNG disable
        private void SetHeaderText(Label h)
        {
            object[] t = (object[])h.Tag;
            List<TaskCard> g = (List<TaskCard>)t[1];
            // A section counts as open when its first card is visible, and an empty group counts
            // as closed.
            bool open = g.Count > 0 && g[0].Visible;
            // For example, an open section titled "Mạng" with 7 cards reads "▾  Mạng   (7 việc)".
            h.Text = foldable ? (open ? "▾  " : "▸  ") + t[0] + "   (" + g.Count + " việc)" : (string)t[0];
        }
        private void ToggleSection(Label h, bool open)
        {
            // Only visibility changes; cards stay enabled and keep their state.
            foreach (TaskCard c in (List<TaskCard>)((object[])h.Tag)[1]) c.Visible = open;
            SetHeaderText(h);
            // The fold button follows the overall state and reads "Gom tất cả" while any card is
            // open.
            if (bFold != null) { bFold.Text = AnyOpen() ? "Gom tất cả" : "Bung tất cả"; bFold.Invalidate(); }
            if (open) Relayout();   // card được bung giữa chừng là card mới: bố cục lại ngay
        }
        private bool AnyOpen() { foreach (TaskCard c in cards) if (c.Visible) return true; return false; }
        private void Relayout()
        {
            // The usable width is the client width minus the flow's horizontal padding and two
            // more pixels.
            int avail = flow.ClientSize.Width - flow.Padding.Horizontal - 2;
            if (avail <= 0) return;          // không phải 0 (kẻo card mất chiều rộng vĩnh viễn)
            flow.SuspendLayout();
            foreach (Control c in rows)
            {
                c.Width = avail;
                TaskCard card = c as TaskCard;
                if (card != null) card.Relayout(avail);
            }
            flow.ResumeLayout();             // chiều cao được đặt SAU Relayout (trong card), không bị vá lại
        }

        public void OnShown()
        {
            // Layout and states are recomputed on every visit, because tasks may have changed on
            // another page.
            Relayout();
            RefreshStates();
            // The IP prefill happens only on the first showing.
            if (!shown)
            {
                shown = true;
                foreach (TaskCard c in cards)
                    if (c.Task.Id == "set-ip")               // điền sẵn IP hiện tại, không đoán
                    {
                        System.Threading.Tasks.Task.Run(delegate
                        {
                            // Prints "IP|address|prefix|gateway" for the first adapter that is Up
                            // and has an IPv4 default gateway, and prints nothing when there is
                            // none.
                            string o = Sys.PS("$c=Get-NetIPConfiguration -ErrorAction SilentlyContinue | ?{ $_.IPv4DefaultGateway -and $_.NetAdapter.Status -eq 'Up' } | Select-Object -First 1; if($c){ 'IP|' + $c.IPv4Address[0].IPAddress + '|' + $c.IPv4Address[0].PrefixLength + '|' + $c.IPv4DefaultGateway[0].NextHop }", 60);
                            // The output is searched for the marker, so any text printed before it
                            // is skipped.
                            int i = o.IndexOf("IP|");
                            if (i < 0) return;
                            string[] f = o.Substring(i + 3).Trim().Split('|');
                            if (f.Length < 3) return;
                            // Control changes must happen on the UI thread, and SetInput keeps
                            // anything the user typed first.
                            BeginInvoke((Action)delegate { c.SetInput("ip", f[0]); c.SetInput("gw", f[2]); });
                        });
                    }
            }
        }

        // (task.IsApplied + lịch sử) -> TRÊN NỀN, rồi mới đụng UI. Trút đã xong chạy ngay trên UI thread
        // (registry, Get-Service, Get-Acl...) -> làm chuyển tab lag vài giây dù nội dung rất ít.
        private void RefreshStates()
        {
            // A copy is iterated on the background thread, so the worker never enumerates the
            // page's own list.
            List<TaskCard> list = new List<TaskCard>(cards);
            System.Threading.Tasks.Task.Run(delegate
            {
                // One History.Load serves every card instead of reading the file once per card.
                List<ChangeRecord> hist = History.Load();
                foreach (TaskCard c in list)
                {
                    bool app = false;
                    // A check that throws or is missing counts as not applied.
                    try { if (c.Task.IsApplied != null) app = c.Task.IsApplied(); } catch { }
                    bool rec = false;
                    // The same rule as History.LastActive: any record of this task that is not
                    // undone counts.
                    for (int i = hist.Count - 1; i >= 0; i--)
                        if (hist[i].taskId == c.Task.Id && !hist[i].undone) { rec = true; break; }
                    if (IsDisposed) return;
                    // app and rec are declared inside the loop, so each posted delegate keeps its
                    // own card's values.
                    BeginInvoke((Action)delegate { c.SetState(app, rec); });
                }
            });
        }

        private void SetBusy(bool b)
        {
            busy = b;
            // Every card button is disabled while one task runs, because all cards share one log
            // and one busy flag.
            foreach (TaskCard c in cards) c.Btn.Enabled = !b;
        }

        private void OnCardClick(object sender, EventArgs e)
        {
            if (busy) return;
            TaskCard card = null;
            // The clicked card is found by matching the sender against each card's button.
            foreach (TaskCard c in cards) if (c.Btn == sender) card = c;
            if (card == null) return;
            SysTask t = card.Task;
            // Undo applies only to toggle tasks that are applied and also have an active record; a
            // task applied outside the app is applied again instead.
            bool undo = t.Toggle && card.Applied && card.HasRecord;
            // The warning is confirmed before applying, but never before an undo.
            if (!undo && !String.IsNullOrEmpty(t.Warn))
                if (MessageBox.Show(this, t.Title + "\r\n\r\n" + t.Warn + "\r\n\r\nTiếp tục?",
                    "ObreLia Toolkit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Inputs are read on the UI thread, before the work moves to the background.
            Dictionary<string, string> input = card.Values();
            SetBusy(true);
            logp.SetProgress(-1);
            logp.Now.Text = (undo ? "Đang hoàn tác: " : "Đang chạy: ") + t.Title + "...";
            // Tasks whose time text mentions minutes open the log panel, so the progress lines are
            // visible.
            if (!undo && t.Time != null && t.Time.Contains("phút")) logp.SetOpen(true);
            Task.Run(delegate
            {
                bool reboot = false;
                bool ok;
                if (undo)
                {
                    // The newest active record is undone; without one, ok stays false and nothing
                    // runs.
                    ChangeRecord rec = History.LastActive(t.Id);
                    ok = rec != null && TaskEngine.UndoRecord(rec, logp.Append);
                    // On undo, the restart prompt follows the task's Reboot flag, and only after a
                    // successful undo.
                    reboot = ok && t.Reboot;
                }
                else ok = TaskEngine.Apply(t, input, logp.Append, out reboot);
                BeginInvoke((Action)delegate
                {
                    SetBusy(false);
                    logp.SetProgress(0);
                    logp.Now.Text = (ok ? "✓ Xong: " : "✗ Chưa xong: ") + t.Title + (reboot ? "  -  cần khởi động lại máy" : "");
                    // Refreshing after every run, even a failed one, lets the card show what is on
                    // the machine now.
                    RefreshStates();
                    // A successful adsk-reboot task is followed by the installer picker.
                    if (ok && t.Id == "adsk-reboot") OpenInstaller();
                    if (ok && !undo && t.Id == "adsk-clean") Promo.Fire("adsk");
                    if (reboot) AskReboot();
                });
            });
        }

        /// <summary>
        /// A cancelled dialog only logs a reminder; nothing is started.
        /// </summary>
        private void OpenInstaller()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Chọn bộ cài (Setup.exe / Installer.exe) để cài ngay - bấm Cancel nếu chưa muốn cài";
                d.Filter = "Bộ cài (*.exe;*.msi)|*.exe;*.msi|Tất cả file|*.*";
                if (d.ShowDialog(this) != DialogResult.OK)
                {
                    logp.Append("Chưa mở bộ cài. Nhớ: cài ngay bây giờ, KHÔNG khởi động lại máy.");
                    return;
                }
                try
                {
                    // The installer's own folder becomes the working directory, and shell execute
                    // lets a .msi open through its file association.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(d.FileName)
                    {
                        WorkingDirectory = System.IO.Path.GetDirectoryName(d.FileName), UseShellExecute = true
                    });
                    logp.Append("Đã mở bộ cài: " + d.FileName);
                    logp.Append("Bộ cài vẫn báo khởi động lại: bấm sửa lỗi lần nữa (để bộ cài mở), rồi bấm Retry / Back > Next trong bộ cài.");
                }
                catch (Exception ex) { logp.Append("Không mở được bộ cài: " + ex.Message); }
            }
        }

        /// <summary>
        /// Public and static so HistoryPage can show the same prompt; No is the default button, and
        /// Yes restarts the machine after five seconds.
        /// </summary>
        public static void AskReboot()
        {
            if (MessageBox.Show("Cần khởi động lại máy để thay đổi có hiệu lực.\r\n\r\nKhởi động lại ngay? (lưu công việc đang mở trước)",
                "ObreLia Toolkit", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                Proc.Run(Sys.Sys32("shutdown.exe"), "/r /t 5", 10000);
        }
    }

    // ================= Lịch sử / hoàn tác =================

    /// <summary>Lịch sử mọi thay đổi app đã làm. Chọn 1 dòng -> Hoàn tác trả giá trị cũ.</summary>
    public class HistoryPage : UserControl, IPage
    {
        private readonly ListView list;
        private readonly LogPanel logp;
        private readonly RoundButton bUndo, bRefresh;
        private bool busy;

        public bool IsBusy { get { return busy; } }
        // Nút hoàn tác/làm mới do chính trang này vẽ + có thanh trạng thái riêng.

        public HistoryPage()
        {
            logp = new LogPanel();
            FlowLayoutPanel tool = Theme.Toolbar();
            bUndo = Theme.Btn("Hoàn tác mục đã chọn", true, "\uE7A7");
            bRefresh = Theme.Btn("Làm mới", false, "\uE72C");
            tool.Controls.AddRange(new Control[] { bUndo, bRefresh,
                Theme.ToolLabel("Mỗi lần Sửa lỗi / Tối ưu / Thiết lập, toolkit lưu giá trị cũ ở đây để trả lại khi cần.") });
            // Three columns: time, task title, and whether the change is still applied.
            list = Theme.List();
            list.Columns.Add("Thời gian", Theme.S(150));
            list.Columns.Add("Việc đã làm", Theme.S(520));
            list.Columns.Add("Trạng thái", Theme.S(200));
            // The list is added first as the Fill control, so the toolbar, spacer and log panel
            // claim their edges before it.
            Controls.Add(Theme.Wrap(list, DockStyle.Fill));
            Controls.Add(tool);
            Control sp = Theme.Spacer(12); sp.Dock = DockStyle.Bottom; Controls.Add(sp);
            Controls.Add(logp);
            bRefresh.Click += delegate { Fill(); };
            bUndo.Click += delegate { UndoSelected(); };
            // A double-click goes through the same checks as the undo button.
            list.DoubleClick += delegate { UndoSelected(); };
        }

        public void OnShown() { Fill(); }

        private void Fill()
        {
            // The file is read again on every fill, so records added from other pages show up.
            List<ChangeRecord> h = History.Load();
            list.BeginUpdate();
            list.Items.Clear();
            for (int i = h.Count - 1; i >= 0; i--)       // mới nhất trên cùng
            {
                ChangeRecord r = h[i];
                ListViewItem it = new ListViewItem(new string[] { r.time, r.title, r.undone ? "Đã hoàn tác" : "Đang áp dụng" });
                // Tag keeps the record that UndoSelected later undoes.
                it.Tag = r; it.ForeColor = r.undone ? Theme.Muted : Theme.Text;
                list.Items.Add(it);
            }
            list.EndUpdate();
            logp.Now.Text = h.Count == 0 ? "Chưa có thay đổi nào." : (h.Count + " thay đổi. Chọn 1 dòng 'Đang áp dụng' rồi bấm Hoàn tác.");
        }

        private void UndoSelected()
        {
            // Does nothing while an undo is running or when no row is selected.
            if (busy || list.SelectedItems.Count == 0) return;
            ChangeRecord r = (ChangeRecord)list.SelectedItems[0].Tag;
            // The flag is the one read at the last fill, so an undo done elsewhere shows only
            // after a refresh.
            if (r.undone) { logp.Now.Text = "Mục này đã hoàn tác rồi."; return; }
            if (MessageBox.Show(this, "Trả lại như trước khi chạy:\r\n" + r.title + " (" + r.time + ")?",
                "ObreLia Toolkit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Only the undo button is disabled, and the busy flag blocks double-click undo until
            // the result is posted back.
            busy = true; bUndo.Enabled = false; logp.SetProgress(-1);
            Task.Run(delegate
            {
                bool ok = TaskEngine.UndoRecord(r, logp.Append);
                // The task is looked up only to decide on the restart prompt, and an unknown
                // taskId skips the prompt.
                SysTask t = TaskCatalog.Find(r.taskId);
                BeginInvoke((Action)delegate
                {
                    busy = false; bUndo.Enabled = true; logp.SetProgress(0);
                    logp.Now.Text = ok ? "✓ Đã hoàn tác: " + r.title : "Hoàn tác chưa trọn vẹn, mở Nhật ký để xem.";
                    // Reloading marks the row as undone, or leaves it active when the undo failed.
                    Fill();
                    if (ok && t != null && t.Reboot) TaskListPage.AskReboot();
                });
            });
        }
    }
}
