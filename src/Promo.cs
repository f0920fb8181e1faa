/*
 * Shows one-time advisory toasts inside the main form and hands the user to a chat link with a
 * prepared question. Init must run first to supply the form and config, and Apply overlays catalog
 * promo texts on the built-in defaults. Fire may be called from any thread and marshals to the UI
 * thread, where Show suppresses repeats and queues a promo while another is visible; closing the
 * shared toast pulls the next one from the queue. ScanBg runs the WMI checks that fire the first
 * two promos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace MiroRia
{
    /// <summary>
    /// Cau chao ban quyen: Windows / Office / Autodesk, hien toast o goc va moi nhan Zalo tu van.
    /// </summary>
    public static class Promo
    {
        public const string Zalo = "https://zalo.me/0900000000";
        /// <summary>
        /// Mutable so Apply can replace it from the catalog; PromoToast.Set reads it each time a
        /// toast is filled, so a change takes effect on the next toast shown.
        /// </summary>
        public static string ReferralNote = "Kỹ thuật giới thiệu khách mua bản quyền có hoa hồng, nhắn Zalo để biết mức.";

        static readonly Dictionary<string, PromoItem> items = new Dictionary<string, PromoItem>();
        /// <summary>
        /// Ids already displayed or queued in this process; together with the queue this limits
        /// each promo to at most one appearance per run.
        /// </summary>
        static readonly HashSet<string> shown = new HashSet<string>();
        static readonly Queue<PromoItem> waiting = new Queue<PromoItem>();
        /// <summary>
        /// host and cfg stay null until Init is called; Fire returns early without a host, and Ask
        /// skips the config steps without cfg.
        /// </summary>
        static MainForm host;
        static AppConfig cfg;
        static PromoToast toast;

        /// <summary>
        /// Built-in entries that Apply can extend or replace; each ask text is the phrase Ask
        /// inserts into the chat message.
        /// </summary>
        static Promo()
        {
            Def("win", "Windows máy này chưa kích hoạt", "Khách cần Windows bản quyền? Nhắn Zalo Huỳnh Khang để được tư vấn cho khách.", "Windows bản quyền");
            Def("office", "Office máy này chưa kích hoạt", "Khách cần Office 2024 hoặc Microsoft 365 bản quyền? Nhắn Zalo Huỳnh Khang để được tư vấn cho khách.", "Office / Microsoft 365 bản quyền");
            Def("adsk", "Đã dọn xong Autodesk cũ", "Khách cần AutoCAD, Revit, 3ds Max bản quyền cho công ty, hay gói Education cho sinh viên? Nhắn Zalo Huỳnh Khang để được tư vấn.", "Autodesk bản quyền (AutoCAD / Revit / 3ds Max)");
            Def("install", "Cài phần mềm xong", "Khách cần bản quyền Windows, Office, AutoCAD, Adobe, SketchUp...? Nhắn Zalo Huỳnh Khang để được tư vấn cho khách.", "phần mềm bản quyền");
        }

        static void Def(string id, string title, string text, string ask)
        {
            items[id] = new PromoItem { id = id, title = title, text = text, ask = ask };
        }

        public static void Init(MainForm form, AppConfig config)
        {
            host = form;
            cfg = config;
        }

        /// <summary>
        /// A catalog entry with a known id keeps its own non-empty fields, borrows the default
        /// title, text or ask for blank ones, and then replaces the stored entry; unknown ids are
        /// added as new entries. For example, an entry with id win and only off set keeps the
        /// default wording but is then suppressed by Show. Entries without an id are skipped.
        /// </summary>
        public static void Apply(Catalog c)
        {
            if (c == null) return;
            if (!string.IsNullOrEmpty(c.referral)) ReferralNote = c.referral;
            if (c.promos == null) return;
            foreach (PromoItem p in c.promos)
            {
                if (p == null || string.IsNullOrEmpty(p.id)) continue;
                PromoItem def;
                if (items.TryGetValue(p.id, out def))
                {
                    if (string.IsNullOrEmpty(p.title)) p.title = def.title;
                    if (string.IsNullOrEmpty(p.text)) p.text = def.text;
                    if (string.IsNullOrEmpty(p.ask)) p.ask = def.ask;
                }
                items[p.id] = p;
            }
        }

        /// <summary>
        /// BeginInvoke queues Show on the form's UI thread, so background callers such as ScanBg
        /// can use this; any exception it throws is discarded and the promo is simply not shown.
        /// </summary>
        public static void Fire(string id)
        {
            if (host == null || host.IsDisposed) return;
            try { host.BeginInvoke(new Action(() => Show(id))); } catch { }
        }

        static void Show(string id)
        {
            PromoItem p;
            // Unknown ids, entries switched off and ids already in shown are ignored; the id is
            // recorded before the visibility check, so a queued promo cannot be queued a second
            // time.
            if (!items.TryGetValue(id, out p) || p.off || shown.Contains(id)) return;
            shown.Add(id);
            Logger.Write("Câu chào bản quyền: " + id);
            if (toast != null && toast.Visible) { waiting.Enqueue(p); return; }
            ShowToast(p);
        }

        static void ShowToast(PromoItem p)
        {
            // First use builds the toast, attaches it to the host form and wires two handlers
            // once: closing hides the toast and immediately shows the next queued promo, and any
            // resize of the form re-anchors it to the corner.
            if (toast == null)
            {
                toast = new PromoToast();
                toast.Closed += (s, e) =>
                {
                    toast.Visible = false;
                    if (waiting.Count > 0) ShowToast(waiting.Dequeue());
                };
                host.Controls.Add(toast);
                host.Resize += delegate { Place(); };
            }
            toast.Set(p);
            Place();
            toast.Visible = true;
            toast.BringToFront();
        }

        static void Place()
        {
            if (toast == null) return;
            Size cs = host.ClientSize;
            // Keeps the toast at the bottom-right of the client area, with the same Theme.S(22)
            // gap from the right and bottom edges.
            toast.Location = new Point(cs.Width - toast.Width - Theme.S(22), cs.Height - toast.Height - Theme.S(22));
        }

        /// <summary>Hoi ten/SDT ky thuat (lan dau), roi mo Zalo kem cau hoi.</summary>
        public static void Ask(IWin32Window owner, string ask)
        {
            // The referral dialog appears only when no technician name is saved and it was never
            // asked before; ReferralAsked is set whether the user saved or skipped, so it is not
            // shown again, and a failed save is ignored.
            if (cfg != null && string.IsNullOrWhiteSpace(cfg.TechName) && !cfg.ReferralAsked)
            {
                using (ReferralForm f = new ReferralForm(cfg)) f.ShowDialog(owner);
                cfg.ReferralAsked = true;
                try { cfg.Save(); } catch { }
            }

            // When ask is empty a generic phrase is used; the technician name, plus the phone when
            // present, is appended, followed by the app name and version.
            string msg = "Chào Huỳnh Khang, em cần tư vấn " + (string.IsNullOrEmpty(ask) ? "phần mềm bản quyền" : ask) + " cho khách.";
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.TechName))
                msg += "\r\nKỹ thuật giới thiệu: " + cfg.TechName.Trim() + (string.IsNullOrWhiteSpace(cfg.TechPhone) ? "" : " - " + cfg.TechPhone.Trim());
            msg += "\r\n(gửi từ " + AppInfo.Name + " " + AppInfo.Version + ")";

            bool copied = false;
            // If copying to the clipboard fails, the message box shows the full text for sending
            // by hand instead of telling the user to paste.
            try { Clipboard.SetText(msg); copied = true; } catch { }
            MainForm.OpenUrl(Zalo);
            MessageBox.Show(owner,
                (copied ? "Đã chép sẵn câu hỏi. Zalo mở ra thì bấm Ctrl+V rồi gửi:\r\n\r\n" : "Zalo mở ra thì gửi câu hỏi này:\r\n\r\n") + msg,
                "ObreLia Toolkit", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Quet nen: kich hoat Windows / Office.</summary>
        public static void ScanBg()
        {
            // Runs on a pool thread after a 6000 ms pause; each check has its own try, so a WMI
            // failure in the first still lets the second run, and errors are only logged.
            System.Threading.Tasks.Task.Run(delegate
            {
                System.Threading.Thread.Sleep(6000);
                try { if (WindowsUnactivated()) Fire("win"); } catch (Exception e) { Logger.Write("Kiểm bản quyền Windows lỗi: " + e.Message); }
                try { if (OfficeUnactivated()) Fire("office"); } catch (Exception e) { Logger.Write("Kiểm bản quyền Office lỗi: " + e.Message); }
            });
        }

        /// <summary>
        /// Queries WMI for products under the given ApplicationID that have a partial product key
        /// and returns each LicenseStatus as a long; each result object is disposed, and no match
        /// gives an empty list.
        /// </summary>
        static List<long> Status(string appId)
        {
            List<long> list = new List<long>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='" + appId +
                "' AND PartialProductKey IS NOT NULL"))
            {
                foreach (ManagementObject mo in s.Get())
                    using (mo) list.Add(Convert.ToInt64(mo["LicenseStatus"]));
            }
            return list;
        }

        static bool WindowsUnactivated()
        {
            List<long> list = Status("55c92734-d682-4d71-983e-d6ec3f16059f");
            // True only when at least one keyed product exists and none reports status 1: [5]
            // gives true, [1, 5] gives false, and an empty list gives false.
            return list.Count > 0 && !list.Contains(1);
        }

        static bool OfficeUnactivated()
        {
            string dir;
            try
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Office\\Licenses");
                // A non-empty licenses folder under the user's local application data counts as
                // activated and skips WMI; any error while checking the folder falls through to
                // the WMI query.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0) return false;
            }
            catch { }

            List<long> list = Status("0ff1ce15-a989-479d-af46-f275c6370663");
            // No keyed product means there is nothing to report, so no promo fires.
            if (list.Count == 0) return false;
            return !list.Contains(1); // co goi ma khong goi nao co license
        }
    }

    /// <summary>Cau chao goc van, noi bat mau vang. Click "Nhan Zalo tu van" la mo Zalo kem cau hoi.</summary>
    public class PromoToast : Panel
    {
        /// <summary>
        /// Raised by the close mark and both buttons; the toast never hides itself, because the
        /// subscriber in Promo does that.
        /// </summary>
        public event EventHandler Closed;
        readonly Label lTitle, lText, lRef;
        readonly RoundButton bAsk, bLater;
        PromoItem item;

        public PromoToast()
        {
            DoubleBuffered = true;
            Size = new Size(Theme.S(420), Theme.S(206));
            BackColor = Color.White;
            Padding = new Padding(Theme.S(18), Theme.S(14), Theme.S(18), Theme.S(14));
            Visible = false;

            lTitle = new Label();
            lTitle.UseMnemonic = false;
            lTitle.Font = new Font("Segoe UI Semibold", 11f);
            lTitle.ForeColor = Theme.Primary;
            lTitle.Location = new Point(Theme.S(18), Theme.S(14));
            lTitle.Size = new Size(Theme.S(350), Theme.S(24));

            Label x = new Label();
            x.Text = "✕";
            x.Font = new Font("Segoe UI", 10f);
            x.ForeColor = Theme.Muted;
            x.Cursor = Cursors.Hand;
            x.Location = new Point(Theme.S(388), Theme.S(12));
            x.Size = new Size(Theme.S(22), Theme.S(22));
            x.TextAlign = ContentAlignment.MiddleCenter;
            x.Click += delegate { Close(); };

            lText = new Label();
            lText.UseMnemonic = false;
            lText.Font = new Font("Segoe UI", 9.75f);
            lText.ForeColor = Theme.Text;
            lText.Location = new Point(Theme.S(18), Theme.S(42));
            lText.Size = new Size(Theme.S(384), Theme.S(62));

            lRef = new Label();
            lRef.UseMnemonic = false;
            lRef.Font = new Font("Segoe UI", 8.75f, FontStyle.Italic);
            lRef.ForeColor = Theme.Muted;
            lRef.Location = new Point(Theme.S(18), Theme.S(108));
            lRef.Size = new Size(Theme.S(384), Theme.S(36));

            bAsk = Theme.Btn("Nhắn Zalo tư vấn", true, "\uE8BD");
            bAsk.Location = new Point(Theme.S(18), Theme.S(150));
            // The item is captured before Close because the Closed handler may show the next
            // queued promo, and Set would then replace item with that one.
            bAsk.Click += delegate { PromoItem p = item; Close(); if (p != null) Promo.Ask(FindForm(), p.ask); };
            bLater = Theme.Btn("Để sau", false);
            bLater.Location = new Point(bAsk.Right + Theme.S(10), Theme.S(150));
            bLater.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { lTitle, x, lText, lRef, bAsk, bLater });
        }

        public void Set(PromoItem p)
        {
            item = p;
            lTitle.Text = p.title ?? "";
            lText.Text = p.text ?? "";
            lRef.Text = Promo.ReferralNote ?? "";
            bLater.Left = bAsk.Right + Theme.S(10);
        }

        void Close() { if (Closed != null) Closed(this, EventArgs.Empty); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            // Draws a one-pixel border inset by one so it stays inside the client area, then a
            // solid yellow stripe down the left edge.
            using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 196, 0)))
                e.Graphics.FillRectangle(b, 0, 0, Theme.S(4), Height);
        }
    }

    /// <summary>Hoi ten + SDT ky thuat - khach mua ban quyen qua ho thi ky thuat co hoa hong. Hoi 1 lan, sua o Tuy chon.</summary>
    public class ReferralForm : Form
    {
        public ReferralForm(AppConfig cfg)
        {
            Text = "Mã kỹ thuật giới thiệu";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            BackColor = Color.White;
            ClientSize = new Size(Theme.S(440), Theme.S(250));

            Label lb = new Label();
            lb.UseMnemonic = false;
            lb.AutoSize = false;
            lb.Location = new Point(Theme.S(20), Theme.S(16));
            lb.Size = new Size(Theme.S(400), Theme.S(60));
            lb.Text = "Ghi tên và số điện thoại của anh chị để Huỳnh Khang biết ai giới thiệu khách. Khách mua bản quyền, anh chị có hoa hồng. Chỉ hỏi một lần, sửa lại ở mục Tùy chọn.";

            Label l1 = new Label(); l1.Text = "Tên kỹ thuật"; l1.Location = new Point(Theme.S(20), Theme.S(86)); l1.AutoSize = true;
            TextBox t1 = new TextBox();
            t1.Location = new Point(Theme.S(140), Theme.S(83)); t1.Width = Theme.S(280); t1.Text = cfg.TechName ?? "";

            Label l2 = new Label(); l2.Text = "SĐT / Zalo"; l2.Location = new Point(Theme.S(20), Theme.S(126)); l2.AutoSize = true;
            TextBox t2 = new TextBox();
            t2.Location = new Point(Theme.S(140), Theme.S(123)); t2.Width = Theme.S(280); t2.Text = cfg.TechPhone ?? "";

            RoundButton bOk = Theme.Btn("Lưu", true);
            bOk.Location = new Point(Theme.S(140), Theme.S(178));
            // Saving trims both fields into the shared config, and setting DialogResult closes the
            // modal dialog; a failed save is ignored, and skipping leaves the config untouched.
            bOk.Click += delegate
            {
                cfg.TechName = t1.Text.Trim();
                cfg.TechPhone = t2.Text.Trim();
                try { cfg.Save(); } catch { }
                DialogResult = DialogResult.OK;
            };
            RoundButton bCancel = Theme.Btn("Bỏ qua", false);
            bCancel.Location = new Point(bOk.Right + Theme.S(10), Theme.S(178));
            bCancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { lb, l1, t1, l2, t2, bOk, bCancel });
            // With no accept button, pressing Enter in a text box does not save the dialog.
            AcceptButton = null;
        }
    }
}
