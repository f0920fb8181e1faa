/*
 * Provides the app's self-drawn WinForms controls and the native and update helpers they rely on.
 * SearchBox, NavButton and FlatProgress size and colour themselves through Theme. LogPanel joins a
 * collapsible log box with a status label and a FlatProgress, moves Append calls onto the UI
 * thread, and turns negative progress into an animated marquee. NativeCue and LvGroups send window
 * messages to native controls and do nothing useful until the control's handle exists. Updater
 * runs in order: Download fetches and verifies a new exe, Apply swaps it in and restarts with a
 * one-time token, and on the next start JustUpdated checks that token while Cleanup removes
 * leftovers.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MiroRia
{
    // O tim kiem.
    public class SearchBox : CardPanel
    {
        /// <summary>
        /// The inner borderless text box that callers read and subscribe to; it fills whatever part
        /// of the card the glyph label leaves free.
        /// </summary>
        public readonly TextBox Box;

        public SearchBox(string cue, int width)
        {
            Width = width;
            Height = Theme.S(36);
            Padding = new Padding(Theme.S(10), Theme.S(8), Theme.S(8), Theme.S(4));
            Margin = new Padding(0, 0, Theme.S(8), Theme.S(8));
            Box = new TextBox();
            Box.BorderStyle = BorderStyle.None;
            Box.Dock = DockStyle.Fill;
            Box.BackColor = Theme.Card;
            Box.Font = new Font("Segoe UI", 10F);
            Controls.Add(Box);
            // Docking handles the last-added control first, so this Left label takes the left edge
            // and Box fills the rest; without the icon font, Box fills the whole padded card.
            if (Theme.HasIconFont) { Label lg = new Label(); lg.Text = "\uE721"; lg.Font = new Font("Segoe MDL2 Assets", 10F); lg.ForeColor = Theme.Muted; lg.Dock = DockStyle.Left; lg.Width = Theme.S(24); lg.BackColor = Theme.Card; lg.TextAlign = ContentAlignment.TopLeft; Controls.Add(lg); }
            // The cue text needs a native handle, so it is set on HandleCreated instead of in the
            // constructor, and it is set again if the handle is ever recreated.
            Box.HandleCreated += delegate { NativeCue.Set(Box, cue); };
            // Clicks that land on the card's padding move focus into the text box.
            Click += delegate { Box.Focus(); };
        }
    }
    // Nut dieu huong trai.
    public class NavButton : Control
    {
        /// <summary>
        /// Icon character drawn before the text only when the icon font is available; null or empty
        /// skips it and moves the text further left.
        /// </summary>
        public string Glyph;
        /// <summary>
        /// Identifier for the caller to tell buttons apart; the control itself never reads it.
        /// </summary>
        public string Key;
        /// <summary>
        /// Both flags only affect painting, so their setter and the mouse handlers call Invalidate
        /// to repaint.
        /// </summary>
        private bool selected, hover;
        public bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }
        public NavButton(string key, string text, string glyph)
        {
            Key = key;
            Text = text;
            Glyph = glyph;
            // User painting with double buffering lets OnPaint draw the whole control without
            // flicker, and ResizeRedraw repaints it on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Height = Theme.S(40);
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10.5F);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears to the parent's back colour so the corners outside the rounded highlight
            // blend in, or to white when there is no parent.
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The highlight is inset S(12) on each side and S(3) top and bottom.
            Rectangle r = new Rectangle(Theme.S(12), Theme.S(3), Width - Theme.S(24), Height - Theme.S(6));
            // Selected wins over hover when choosing the fill colour.
            if (selected || hover)
            {
                using (GraphicsPath gp = Theme.Round(r, Theme.S(8)))
                using (SolidBrush b = new SolidBrush(selected ? Theme.PrimaryLight : Theme.Hover)) g.FillPath(b, gp);
            }
            if (selected)
            {
                // Narrow accent bar inside the left end of the highlight, inset S(12) from top and
                // bottom.
                using (GraphicsPath gp = Theme.Round(new Rectangle(Theme.S(12), Theme.S(12), Theme.S(4), Height - Theme.S(24)), Theme.S(2)))
                using (SolidBrush b = new SolidBrush(Theme.Primary)) g.FillPath(b, gp);
            }
            Color ink = selected ? Theme.Primary : Theme.Text;
            // Text starts at S(28), or at S(62) when a glyph takes the first slot (28 + 34).
            int lx = Theme.S(28);
            if (Theme.HasIconFont && !string.IsNullOrEmpty(Glyph))
            {
                using (Font gf = new Font("Segoe MDL2 Assets", 12F)) TextRenderer.DrawText(g, Glyph, gf, new Rectangle(lx, 0, Theme.S(28), Height), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                lx += Theme.S(34);
            }
            // NoPrefix keeps an ampersand in the text literal instead of turning it into an
            // underline.
            using (Font f = new Font("Segoe UI", 10.5F, selected ? FontStyle.Bold : FontStyle.Regular))
                TextRenderer.DrawText(g, Text, f, new Rectangle(lx, 0, Width - lx, Height), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
    // Thanh tien do gradient.
    public class FlatProgress : Control
    {
        /// <summary>
        /// Percentage, always held between 0 and 100 by the Value setter.
        /// </summary>
        private int value;
        private bool marquee;
        /// <summary>
        /// Marquee position in pixels; the timer advances it and wraps it.
        /// </summary>
        private int offset;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        public FlatProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(8);
            timer.Interval = 30;
            // Offset wraps at Width + Width/3, so the Width/3 block drawn ending at offset slides
            // fully past the right edge before starting again; e.g. Width 300 wraps at 400.
            // Math.Max keeps the modulus from being zero on a zero-width control.
            timer.Tick += delegate { offset = (offset + Theme.S(6)) % Math.Max(1, Width + Width / 3); Invalidate(); };
        }
        public int Value
        {
            get { return value; }
            // Out-of-range input is clamped: 150 becomes 100 and -5 becomes 0.
            set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }
        public bool Marquee
        {
            get { return marquee; }
            // The timer runs only while the marquee is on.
            set { marquee = value; if (value) timer.Start(); else timer.Stop(); Invalidate(); }
        }
        /// <summary>
        /// The timer is disposed with the control so ticks stop once the control is gone.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
            // A radius of half the height gives the track and fill rounded pill ends.
            int rad = Height / 2;
            using (GraphicsPath gp = Theme.Round(outer, rad))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(226, 232, 240))) g.FillPath(b, gp);
            Rectangle fill;
            if (marquee)
            {
                int w = Width / 3;
                fill = new Rectangle(offset - w, 0, w, Height - 1);
            }
            else fill = new Rectangle(0, 0, (int)((Width - 1) * value / 100.0), Height - 1);
            // Nothing more is drawn at 0%, or when the control is under 3 px wide so the marquee
            // block has no width.
            if (fill.Width <= 0) return;
            // Clipping to the rounded track cuts off the parts of the marquee block that lie
            // outside the control.
            using (GraphicsPath clip = Theme.Round(outer, rad)) g.SetClip(clip);
            using (GraphicsPath gp = Theme.Round(fill, rad))
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Height), Theme.Sky, Theme.Primary, 0F))
                g.FillPath(b, gp);
        }
    }
    // Nhat ky: thu gon, mo ra khi can xem.
    public class LogPanel : CardPanel
    {
        /// <summary>
        /// Progress bar at the right of the header strip; SetProgress switches it between
        /// determinate and marquee modes.
        /// </summary>
        public readonly FlatProgress Bar;
        /// <summary>
        /// Status text filling the header strip; AutoEllipsis cuts long text with an ellipsis.
        /// </summary>
        public readonly Label Now;
        private readonly TextBox box;
        private readonly LinkLabel toggle;
        /// <summary>
        /// Whether the log box is shown; SetOpen is the only writer and also updates the toggle
        /// text and the height.
        /// </summary>
        private bool open;
        public LogPanel()
        {
            Dock = DockStyle.Bottom;
            Padding = new Padding(Theme.S(14), Theme.S(8), Theme.S(14), Theme.S(8));
            box = new TextBox();
            box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Vertical;
            box.Dock = DockStyle.Fill;
            box.BackColor = Color.FromArgb(248, 250, 252);
            box.BorderStyle = BorderStyle.None;
            box.Font = new Font("Consolas", 9F);
            box.ForeColor = Theme.Text;
            // Hidden until the panel is expanded.
            box.Visible = false;

            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = Theme.S(28); bar.BackColor = Theme.Card;
            toggle = new LinkLabel(); toggle.Text = "Nhật ký ▸"; toggle.AutoSize = false; toggle.Width = Theme.S(90);
            toggle.Dock = DockStyle.Right; toggle.TextAlign = ContentAlignment.MiddleRight;
            toggle.LinkBehavior = LinkBehavior.HoverUnderline; toggle.LinkColor = Theme.Primary; toggle.ActiveLinkColor = Theme.PrimaryHover;
            toggle.LinkClicked += delegate { SetOpen(!open); };

            Panel right = new Panel(); right.Dock = DockStyle.Right; right.Width = Theme.S(260); right.BackColor = Theme.Card; right.Padding = new Padding(Theme.S(12), Theme.S(10), Theme.S(12), Theme.S(10));
            Bar = new FlatProgress(); Bar.Dock = DockStyle.Fill;
            right.Controls.Add(Bar);
            Now = new Label();
            Now.Dock = DockStyle.Fill;
            Now.TextAlign = ContentAlignment.MiddleLeft;
            Now.AutoEllipsis = true;
            Now.Font = new Font("Segoe UI", 10F);
            Now.ForeColor = Theme.Text;
            Now.BackColor = Theme.Card;
            Now.Text = "Sẵn sàng.";
            // Of Now, right and toggle, toggle is added last and docked first, so it takes the far
            // right edge, the progress panel sits beside it, and Now fills what remains.
            bar.Controls.Add(Now);
            bar.Controls.Add(right);
            bar.Controls.Add(toggle);
            Label head = new Label();
            head.Dock = DockStyle.Top;
            head.Height = Theme.S(6);
            head.BackColor = Theme.Card;
            // Adding box first makes it dock last: bar takes the top, head a thin spacer below it,
            // and box fills the rest.
            Controls.Add(box);
            Controls.Add(head);
            Controls.Add(bar);
            // Starts collapsed, so only the header strip shows.
            SetOpen(false);
        }
        public void SetOpen(bool o)
        {
            open = o; box.Visible = o; toggle.Text = o ? "Nhật ký ▾" : "Nhật ký ▸";
            // Fixed heights: S(200) open, S(46) collapsed.
            Height = o ? Theme.S(200) : Theme.S(46);
        }
        public void Append(string line)
        {
            // Logger.Write runs before the disposal and thread checks, so a line reaches it from
            // any thread and even after the panel is disposed.
            Logger.Write(line);
            if (IsDisposed) return;
            // BeginInvoke posts the call without waiting, so a worker thread is never blocked on
            // the UI, and lines from one thread arrive in order.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Append), line); return; }
            box.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + "\r\n");
        }
        public void SetProgress(int pct)
        {
            // Any negative percentage, e.g. -1, means progress is unknown and starts the marquee;
            // other values go through Value's 0–100 clamp.
            if (pct < 0)
            {
                // Checking first avoids restarting the timer and repainting when the mode is
                // already right.
                if (!Bar.Marquee) Bar.Marquee = true;
            }
            else
            {
                if (Bar.Marquee) Bar.Marquee = false;
                Bar.Value = pct;
            }
        }
    }
    // Dat chu mo ta trong o nhap bang API Windows.
    static class NativeCue
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        public static void Set(TextBox t, string cue)
        {
            // Reading t.Handle creates the handle if it is missing, which is why SearchBox calls
            // this from HandleCreated.
            SendMessage(t.Handle, 0x1501, (IntPtr)1, cue);
        }
    }
    // ------------------------------------------------------------------------
    // Gop nhom ListView thu gon duoc (Windows Vista tro len)
    // ------------------------------------------------------------------------
    public static class LvGroups
    {
        private const int LVM_SETGROUPINFO = 0x1000 + 147;
        private const int LVM_GETGROUPSTATE = 0x1000 + 92;
        private const uint LVGF_STATE = 0x4;
        private const uint LVGS_COLLAPSED = 0x1, LVGS_COLLAPSIBLE = 0x8;
        /// <summary>
        /// Mirrors the native group structure field by field in sequential layout; cbSize is
        /// measured from it, so field order and types must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LVGROUP
        {
            public uint cbSize, mask;
            public IntPtr pszHeader; public int cchHeader;
            public IntPtr pszFooter; public int cchFooter;
            public int iGroupId;
            public uint stateMask, state, uAlign;
            public IntPtr pszSubtitle; public uint cchSubtitle;
            public IntPtr pszTask; public uint cchTask;
            public IntPtr pszDescriptionTop; public uint cchDescriptionTop;
            public IntPtr pszDescriptionBottom; public uint cchDescriptionBottom;
            public int iTitleImage, iExtendedImage, iFirstItem;
            public uint cItems;
            public IntPtr pszSubsetTitle; public uint cchSubsetTitle;
        }
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref LVGROUP l);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// ListViewGroup has no public id, so the non-public ID property is read by reflection;
        /// when it is not found the result is -1 and every caller returns without sending anything.
        /// </summary>
        private static int Id(ListViewGroup g)
        {
            PropertyInfo pi = typeof(ListViewGroup).GetProperty("ID", BindingFlags.NonPublic | BindingFlags.Instance);
            return pi == null ? -1 : (int)pi.GetValue(g, null);
        }
        public static void Set(ListView lv, ListViewGroup g, bool collapsed)
        {
            // Needs a created handle and an OS major version of 6 or higher; otherwise the call
            // does nothing.
            if (!lv.IsHandleCreated || Environment.OSVersion.Version.Major < 6) return;
            int id = Id(g);
            if (id < 0) return;
            LVGROUP grp = new LVGROUP();
            grp.cbSize = (uint)Marshal.SizeOf(typeof(LVGROUP));
            grp.mask = LVGF_STATE;
            grp.iGroupId = id;
            // The mask names both bits, so the collapsed bit is cleared when collapsed is false
            // while the collapsible bit is always set.
            grp.stateMask = LVGS_COLLAPSIBLE | LVGS_COLLAPSED;
            grp.state = LVGS_COLLAPSIBLE | (collapsed ? LVGS_COLLAPSED : 0);
            SendMessage(lv.Handle, LVM_SETGROUPINFO, (IntPtr)id, ref grp);
        }
        public static void SetHeader(ListView lv, ListViewGroup g, string text)
        {
            if (!lv.IsHandleCreated) return;
            int id = Id(g);
            if (id < 0) return;
            // The header is copied into unmanaged UTF-16 memory for the message and freed in
            // finally even if SendMessage throws.
            IntPtr p = Marshal.StringToHGlobalUni(text);
            try
            {
                LVGROUP grp = new LVGROUP();
                grp.cbSize = (uint)Marshal.SizeOf(typeof(LVGROUP));
                grp.mask = 0x1; // LVGF_HEADER
                grp.iGroupId = id;
                grp.pszHeader = p; grp.cchHeader = text.Length;
                SendMessage(lv.Handle, LVM_SETGROUPINFO, (IntPtr)id, ref grp);
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        public static bool IsCollapsed(ListView lv, ListViewGroup g)
        {
            if (!lv.IsHandleCreated) return false;
            int id = Id(g);
            if (id < 0) return false;
            // Only the collapsed bit is asked for and the result is masked again, so other state
            // bits never count; without a handle or id the result is false.
            return (((long)SendMessage(lv.Handle, LVM_GETGROUPSTATE, (IntPtr)id, (IntPtr)LVGS_COLLAPSED)) & LVGS_COLLAPSED) != 0;
        }
    }
    // ------------------------------------------------------------------------
    // Cap nhat ung dung: tai ban moi, kiem tra, thay exe va mo lai.
    // ------------------------------------------------------------------------
    public static class Updater
    {
        // Exe dang chay.
        private static string Cur { get { return System.Windows.Forms.Application.ExecutablePath; } }
        /// <summary>
        /// Holds the one-time token that Apply writes and JustUpdated consumes.
        /// </summary>
        private static string TokenPath { get { return Path.Combine(AppConfig.DataDir, "update.tok"); } }

        // Don rac phien truoc: file .old va cac ban tai cu hon 3 ngay.
        public static void Cleanup()
        {
            // Each step has its own try, so a locked .old file does not stop the download cleanup;
            // all failures are ignored.
            try { string o = Cur + ".old"; if (File.Exists(o)) File.Delete(o); } catch { }
            try
            {
                string d = Path.Combine(AppConfig.DataDir, "update");
                if (Directory.Exists(d))
                    foreach (string f in Directory.GetFiles(d))
                        if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-3)) File.Delete(f);
            }
            catch { }
        }
        // true neu vua mo lai sau buoc cap nhat (token truyen qua dong lenh).
        public static bool JustUpdated(string[] args)
        {
            try
            {
                // Expects the arguments "--updated <token>" that Apply passes; missing arguments
                // or a missing token file give false.
                if (args.Length < 2 || args[0] != "--updated" || !File.Exists(TokenPath)) return false;
                string tok = File.ReadAllText(TokenPath).Trim();
                // The file is deleted before the comparison, so a token is used once whether it
                // matches or not.
                File.Delete(TokenPath); // dung mot lan
                // The token must be longer than 10 characters, match the argument, and the running
                // exe must have been written within the last ten minutes; Apply's 32-hex-digit
                // token passes the length test.
                return tok.Length > 10 && tok == args[1] && File.GetLastWriteTime(Cur) > DateTime.Now.AddMinutes(-10);
            }
            catch { return false; }
        }
        // Tai ban moi ve thu muc du lieu (dung lai file da tai neu hop le); kiem tra sha256 (neu co) va phien ban.
        public static string Download(AppUpdate u, Action<long, long> progress, Func<bool> cancelled)
        {
            string dir = Path.Combine(AppConfig.DataDir, "update");
            Directory.CreateDirectory(dir);
            // Files are named by version, so a second call for the same version reuses an earlier
            // download that still verifies, and otherwise downloads over it.
            string file = Path.Combine(dir, "MiroRia-" + u.version + ".exe");
            if (!File.Exists(file) || !Verify(file, u))
            {
                Net.Download(u.url, file, progress, cancelled);
                // A file that fails verification after download is deleted before throwing;
                // exceptions from Net.Download itself pass through unchanged.
                if (!Verify(file, u))
                {
                    try { File.Delete(file); } catch { }
                    throw new Exception("File bản mới không khớp mã kiểm tra, đã hủy cập nhật.");
                }
            }
            return file;
        }
        // file: duong dan cua file; u: AppUpdate metadata. Tra true neu file khop sha256 (neu co) va khop version.
        private static bool Verify(string file, AppUpdate u)
        {
            // The hash is checked only when the metadata carries one; BitConverter gives dashed
            // hex, so the dashes are removed and the comparison ignores case and spaces around the
            // expected value.
            if (!string.IsNullOrEmpty(u.sha256))
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(file))
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""), u.sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            try { return AssemblyName.GetAssemblyName(file).Version >= new Version(u.version); }
            catch { return false; }
        }
        // Doi exe cho nhau roi mo lai bang file moi. Token ngau nhien truyen cho phien sau de xac thuc.
        public static void Apply(string newFile)
        {
            // The running exe is moved to .old instead of being overwritten, and the new file is
            // copied into its place; Cleanup deletes .old on a later start.
            string old = Cur;
            string bak = old + ".old";
            // File.Move fails when the target exists, so any earlier .old is removed first.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(old, bak);
            // The copy would keep the download's write time; JustUpdated wants one under ten minutes old.
            try { File.Copy(newFile, old, true); File.SetLastWriteTime(old, DateTime.Now); }
            catch
            {
                // Doi file that bai: tra exe cu ve cho.
                try { if (File.Exists(old)) File.Delete(old); File.Move(bak, old); } catch { }
                // After the old exe is put back, the original error is rethrown to the caller.
                throw;
            }
            string token = Guid.NewGuid().ToString("N");
            // A failed token write is ignored; the restarted app then finds no token and
            // JustUpdated returns false.
            try { Directory.CreateDirectory(AppConfig.DataDir); File.WriteAllText(TokenPath, token); } catch { }
            // The new process starts before this one exits, carrying the token as its second
            // argument.
            Process.Start(new ProcessStartInfo(old, "--updated " + token) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(old) });
            Logger.Write("Cập nhật: đã thay exe, mở lại bản mới.");
            // Application.Exit closes this instance's forms and ends its message loop so the new
            // exe runs alone.
            Application.Exit();
        }
    }
}
