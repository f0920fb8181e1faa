/*
 * Builds the main window: a left column of navigation buttons, a top bar with the page title, a
 * notice line and an update pill, and a host panel that shows one page at a time. Each button is
 * registered with a key and a factory. ShowPage builds a page on its first visit, caches it and
 * hides the previous one, but it will not leave a page that reports IsBusy. When the software page
 * raises CatalogLoaded, OnCatalog refreshes the Windows release list, rebuilds an idle ISO page
 * and shows the pill if a newer version is offered. AskUpdate downloads on a background task and
 * sends every UI change back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiroRia
{
    // Cua so chinh: thanh dieu huong trai + trang dang mo + thanh tren (thong bao, cap nhat).
    public class MainForm : Form
    {
        /// <summary>
        /// Read only in the constructor; when true, the notice line reports the version now
        /// running.
        /// </summary>
        public static bool JustUpdated;

        private readonly AppConfig cfg;
        private readonly Panel host;
        private readonly Label title, notice;
        private readonly StatusPill pill;
        /// <summary>
        /// Buttons in registration order; ShowPage walks them to mark the selected one and to take
        /// the title text.
        /// </summary>
        private readonly List<NavButton> navs = new List<NavButton>();
        /// <summary>
        /// Pages already built, keyed like makers. An entry exists only after the first ShowPage
        /// for that key, and OnCatalog removes the ISO entry to force a rebuild.
        /// </summary>
        private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        /// <summary>
        /// One factory per nav key, filled by Add; ShowPage calls it only when pages has no entry
        /// for the key.
        /// </summary>
        private readonly Dictionary<string, Func<Control>> makers = new Dictionary<string, Func<Control>>();
        /// <summary>
        /// Built eagerly so CatalogLoaded is subscribed before any page is shown; its factory
        /// returns this same instance every time.
        /// </summary>
        private readonly SoftwarePage soft;
        /// <summary>
        /// Null until a catalog arrives, so an ISO page built earlier gets WinIso.Defaults().
        /// </summary>
        private List<WinRelease> releases;
        /// <summary>
        /// Non-null only while OnCatalog has found a newer version; AskUpdate reads it.
        /// </summary>
        private AppUpdate update;
        private Control current;

        public MainForm()
        {
            // Loaded once and shared by every page constructor that takes it.
            cfg = AppConfig.Load();
            Text = AppInfo.Name + " " + AppInfo.Version;
            Font = new Font("Segoe UI", 10F);
            BackColor = Theme.Bg;
            ClientSize = new Size(Theme.S(1180), Theme.S(740));
            MinimumSize = new Size(Theme.S(900), Theme.S(560));
            StartPosition = FormStartPosition.CenterScreen;
            // When extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel nav = new Panel();
            nav.Dock = DockStyle.Left; nav.Width = Theme.S(220); nav.BackColor = Color.White;
            nav.Padding = new Padding(0, Theme.S(8), 0, 0);

            Panel top = new Panel();
            top.Dock = DockStyle.Top; top.Height = Theme.S(56); top.BackColor = Theme.Bg;
            top.Padding = new Padding(Theme.S(20), Theme.S(10), Theme.S(20), Theme.S(6));
            title = new Label();
            title.Dock = DockStyle.Left; title.AutoSize = true; title.UseMnemonic = false;
            title.Font = new Font("Segoe UI Semibold", 15F); title.ForeColor = Theme.Text;
            pill = new StatusPill();
            pill.Dock = DockStyle.Right; pill.Width = Theme.S(230); pill.BackColor = Theme.Bg; pill.Visible = false;
            // AskUpdate ignores the click while no update is offered or while a download has the
            // pill disabled.
            pill.Click += delegate { AskUpdate(); };
            notice = new Label();
            notice.Dock = DockStyle.Fill; notice.UseMnemonic = false; notice.AutoEllipsis = true;
            notice.TextAlign = ContentAlignment.MiddleLeft; notice.ForeColor = Theme.Accent;
            notice.Padding = new Padding(Theme.S(16), 0, Theme.S(8), 0);
            // Docked controls are laid out from the last added to the first, so the Fill label is
            // added first and gets whatever space title and pill leave.
            top.Controls.Add(notice); top.Controls.Add(pill); top.Controls.Add(title);

            host = new Panel();
            host.Dock = DockStyle.Fill; host.BackColor = Theme.Bg;
            host.Padding = new Padding(Theme.S(20), 0, Theme.S(20), Theme.S(16));

            // The same order rule applies here: host fills what the top bar and the nav column
            // leave.
            Controls.Add(host); Controls.Add(top); Controls.Add(nav);

            soft = new SoftwarePage(cfg);
            soft.CatalogLoaded += OnCatalog;
            Add("soft", "Cài phần mềm", "\uE896", delegate { return soft; });
            // The factory reads releases when it runs, so the page keeps the list that was current
            // at that moment; OnCatalog rebuilds it when a new list comes.
            Add("iso", "Windows ISO", "\uE958", delegate { return new WinIsoPage(cfg, releases ?? WinIso.Defaults()); });
            Add("driver", "Driver", "\uE964", delegate { return new DriverPage(); });
            Add("disk", "Ổ đĩa", "\uEDA2", delegate { return new DiskPage(); });
            Add("fix", "Sửa lỗi", "\uE90F", delegate { return new TaskListPage(new string[][] { new string[] { "autodesk", "Autodesk" } }, null); });
            Add("setup", "Thiết lập", "\uE713", delegate { return new TaskListPage(new string[][] { new string[] { "network", "Mạng" } }, null); });
            Add("history", "Lịch sử", "\uE81C", delegate { return new HistoryPage(); });
            Add("sysinfo", "Thông tin máy", "\uE7F8", delegate { return new SysInfoPage(); });
            Add("settings", "Tùy chọn", "\uE713", delegate { return new SettingsPage(cfg); });
            Add("about", "Giới thiệu", "\uE946", delegate { return new AboutPage(); });
            // Dock Top xep nguoc: nut them sau nam tren, nen them tu cuoi len.
            for (int i = navs.Count - 1; i >= 0; i--) nav.Controls.Add(navs[i]);

            if (JustUpdated) notice.Text = "Đã cập nhật lên phiên bản " + AppInfo.Version + ".";
            Promo.Init(this, cfg);
            // The first page is opened only after the form is on screen, and Promo.ScanBg runs
            // after it.
            Shown += delegate { ShowPage("soft"); Promo.ScanBg(); };
        }

        /// <summary>
        /// A repeated key replaces the factory but still adds a second button.
        /// </summary>
        private void Add(string key, string text, string glyph, Func<Control> make)
        {
            NavButton b = new NavButton(key, text, glyph);
            b.Click += delegate { ShowPage(key); };
            navs.Add(b);
            makers[key] = make;
        }

        // Mo trang theo khoa; khong roi trang dang ban (IsBusy). Tra ve true neu da mo.
        public bool ShowPage(string key)
        {
            IPage cur = current as IPage;
            Control want;
            // want stays null for a page not built yet, so a busy page blocks every switch except
            // showing itself again.
            pages.TryGetValue(key, out want);
            if (cur != null && cur.IsBusy && want != current)
            {
                notice.Text = "Trang này đang chạy việc, đợi xong (hoặc bấm Dừng) rồi chuyển trang.";
                return false;
            }
            Control page;
            if (!pages.TryGetValue(key, out page))
            {
                // A key with no factory throws KeyNotFoundException here.
                page = makers[key]();
                page.Dock = DockStyle.Fill;
                pages[key] = page;
                host.Controls.Add(page);
            }
            foreach (NavButton n in navs) { n.Selected = n.Key == key; if (n.Selected) title.Text = n.Text; }
            // The old page is hidden only when it differs, so showing the same key again leaves it
            // visible.
            if (current != null && current != page) current.Visible = false;
            page.Visible = true;
            page.BringToFront();
            current = page;
            IPage ip = page as IPage;
            // OnShown runs on every show, repeats included, not only the first.
            if (ip != null) ip.OnShown();
            return true;
        }

        public Control CurrentPage { get { return current; } }

        /// <summary>
        /// Runs for each CatalogLoaded event raised by the software page.
        /// </summary>
        private void OnCatalog(Catalog cat)
        {
            Promo.Apply(cat);
            // A null or empty list in the catalog falls back to the built-in defaults.
            releases = cat.windows != null && cat.windows.Count > 0 ? cat.windows : WinIso.Defaults();
            // Trang ISO da mo (va dang ranh) thi dung lai voi danh sach moi.
            Control iso;
            // A busy ISO page is left as it is and keeps the older list.
            if (pages.TryGetValue("iso", out iso) && !((IPage)iso).IsBusy)
            {
                bool shown = current == iso;
                pages.Remove("iso");
                host.Controls.Remove(iso);
                iso.Dispose();
                // current is cleared first so that ShowPage does not try to hide the disposed
                // control or ask it for IsBusy.
                if (shown) { current = null; ShowPage("iso"); }
            }
            if (!string.IsNullOrEmpty(cat.notice)) notice.Text = cat.notice;
            // Reset on every catalog, so a later catalog with no newer version hides a pill shown
            // earlier.
            update = null;
            pill.Visible = false;
            Version v;
            // Versions compare part by part as numbers, so a catalog version of 1.2.10 beats an
            // app version of 1.2.9 and the pill appears.
            if (cat.app != null && !string.IsNullOrEmpty(cat.app.url) && Version.TryParse(cat.app.version ?? "", out v)
                && v > new Version(AppInfo.Version))
            {
                update = cat.app;
                pill.Set("Cập nhật bản " + cat.app.version, Theme.Accent);
                pill.Visible = true;
            }
        }

        private void AskUpdate()
        {
            // Kept in a local so that a catalog arriving mid-download, which nulls the field, does
            // not change this run.
            AppUpdate u = update;
            if (u == null || !pill.Enabled) return;
            if (MessageBox.Show(this, "Cập nhật ObreLia Toolkit lên phiên bản " + u.version + "?" +
                    (string.IsNullOrEmpty(u.notes) ? "" : "\r\n\r\n" + u.notes) + "\r\n\r\nToolkit sẽ tự mở lại sau khi cập nhật.",
                    AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The pill stays disabled until the background work reports back, so clicks during a
            // download do nothing.
            pill.Enabled = false;
            pill.Set("Đang tải bản mới...", Theme.Primary);
            Task.Run(delegate
            {
                string file = null, err = null;
                try
                {
                    file = Updater.Download(u, delegate(long done, long total)
                    {
                        // Runs on the worker thread, hence BeginInvoke. For example, 5,242,880 of
                        // 10,485,760 bytes gives 50%; an unknown total of 0 shows the size
                        // downloaded so far.
                        string t = "Đang tải bản mới " + (total > 0 ? done * 100 / total + "%" : Net.FormatSize(done));
                        BeginInvoke((Action)delegate { pill.Set(t, Theme.Primary); });
                    }, null);
                }
                catch (Exception ex) { err = ex.Message; }
                // Back on the UI thread. A download error skips Apply, and an Apply error falls
                // through to the same logging and warning.
                BeginInvoke((Action)delegate
                {
                    pill.Enabled = true;
                    if (err == null)
                    {
                        // On success the method returns here without logging or showing the error.
                        try { Updater.Apply(file); return; }
                        catch (Exception ex) { err = ex.Message; }
                    }
                    Logger.Write("Cập nhật lỗi: " + err);
                    pill.Set("Cập nhật lỗi - bấm để thử lại", Theme.Bad);
                    MessageBox.Show(this, "Không cập nhật được: " + err, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            });
        }

        // Mo trang web bang trinh duyet mac dinh (explorer.exe chuyen link cho trinh duyet).
        public static void OpenUrl(string url)
        {
            // The URL is quoted so that it reaches explorer.exe as one argument. On failure the
            // address is shown so the user can open it by hand.
            try { Process.Start("explorer.exe", "\"" + url + "\""); }
            catch (Exception ex)
            {
                Logger.Write("Không mở được " + url + ": " + ex.Message);
                MessageBox.Show("Không mở được trình duyệt. Địa chỉ: " + url, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
