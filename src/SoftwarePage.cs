/*
 * A page that loads a software catalog in the background, lists its items in a checkable list
 * grouped by category, lets the user filter the list and pick a version for each item, and then
 * installs the checked items one at a time. ReloadCatalog fills catalog, installedNames and
 * chosen, and BuildList then rebuilds every row from those plus checkedIds and status. Selection,
 * version choice and status are kept in dictionaries keyed by item id rather than in the rows, so
 * a rebuild or a search keeps them. SetBusy locks the toolbar while a load or install runs, and
 * openGroups carries each group's expanded state across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiroRia
{
    public class SoftwarePage : UserControl, IPage
    {
        /// <summary>
        /// Indexes into each row's SubItems. They follow the order the columns are added in the
        /// constructor: name, description, version, status.
        /// </summary>
        const int ColVer = 2, ColStatus = 3;

        private readonly AppConfig cfg;
        private Catalog catalog;
        /// <summary>
        /// building makes the ItemChecked handler ignore checks that code sets itself. busy blocks
        /// the version menu and is exposed through IsBusy. loadedOnce limits OnShown to a single
        /// automatic load.
        /// </summary>
        private bool building, busy, loadedOnce;
        private SoftwareInstaller installer;

        private readonly ListView list;
        private readonly TextBox search;
        private readonly RoundButton bFold;
        private readonly RoundButton bInstall, bStop, bReload, bSuggest, bNone, bVer;
        private readonly Label lblSrc;
        private readonly LogPanel logp;
        public event Action<Catalog> CatalogLoaded;

        public bool IsBusy { get { return busy; } }

        /// <summary>
        /// Filled by Detector off the UI thread and passed to Detector.IsInstalled for the
        /// suggested selection and for the default status text.
        /// </summary>
        private List<string> installedNames = new List<string>();
        /// <summary>
        /// Item id to version id. It is reset to defaults on every reload, so manual choices do not
        /// survive Reload.
        /// </summary>
        private readonly Dictionary<string, string> chosen = new Dictionary<string, string>();
        /// <summary>
        /// Item id to status text. An entry here overrides the computed installed text in
        /// StatusCell, so install outcomes stay visible across rebuilds.
        /// </summary>
        private readonly Dictionary<string, string> status = new Dictionary<string, string>();
        /// <summary>
        /// The selection itself. Items hidden by the search stay in this set and are still
        /// installed.
        /// </summary>
        private readonly HashSet<string> checkedIds = new HashSet<string>();
        /// <summary>
        /// The last header written for each group. It is cleared on each rebuild because BuildList
        /// creates new group objects.
        /// </summary>
        private readonly Dictionary<ListViewGroup, string> groupHeaderShown = new Dictionary<ListViewGroup, string>();
        /// <summary>
        /// Names of the groups the user left expanded. Groups not in this set start collapsed when
        /// there is no search.
        /// </summary>
        private readonly HashSet<string> openGroups = new HashSet<string>();
        // The search the list was last built with: by the time BuildList runs, the box may already be cleared.
        private string shownFilter = "";

        /// <summary>
        /// Reused for every row; OnListClick clears and refills it before each show.
        /// </summary>
        private readonly ContextMenuStrip verMenu = new ContextMenuStrip();
        private readonly ContextMenuStrip allVerMenu = new ContextMenuStrip();

        public SoftwarePage(AppConfig cfg)
        {
            this.cfg = cfg;
            // The lambda reads logp when it is called, not now. The installer must not log before
            // logp is created further down in this constructor.
            this.installer = new SoftwareInstaller(cfg, s => logp.Append(s));

            // ----- Thanh cong cu: tu xuong dong, khong bi cat o cua so hep --------
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = Theme.S(46);             // tu gian theo noi dung (fitBar)
            bar.BackColor = Theme.Bg;

            FlowLayoutPanel left = new FlowLayoutPanel();   // cong cu chinh xep trai
            left.Dock = DockStyle.Fill;
            left.WrapContents = false;
            left.BackColor = Theme.Bg;

            FlowLayoutPanel right = new FlowLayoutPanel();  // Cai dat / Dung xep phai
            right.Dock = DockStyle.Right;
            right.AutoSize = true;
            right.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            right.WrapContents = false;
            right.BackColor = Theme.Bg;
            right.FlowDirection = FlowDirection.RightToLeft;   // mep PHAI

            var sb = new SearchBox("Tìm phần mềm...", Theme.S(230));
            search = sb.Box;
            bSuggest = Theme.Btn("Chọn gợi ý", false, "\uE73A");
            bNone = Theme.Btn("Bỏ chọn", false, "\uE739");
            bVer = Theme.Btn("Đổi bản cho tất cả ▾", false, "\uE8AB");
            bReload = Theme.Btn("Tải lại", false, "\uE72C");
            bFold = Theme.Btn("Bung tất cả", false, "\uE8C4");
            left.Controls.AddRange(new Control[] { sb, bFold, bSuggest, bNone, bVer, bReload });

            // Toggles the groups: if any group is open, all of them collapse; if none is open, all
            // of them expand.
            bFold.Click += delegate { FoldAll(AnyExpanded()); };

            bInstall = Theme.Btn("Cài đặt", true, "\uE896");
            bInstall.Margin = new Padding(0, 0, 0, Theme.S(8));
            bStop = Theme.Btn("Dừng", false, "\uE71A");
            bStop.Visible = false;
            right.Controls.Add(bInstall);
            right.Controls.Add(bStop);

            bar.Controls.Add(left);
            bar.Controls.Add(right);

            left.WrapContents = true;   // xuong dong theo be rong hien tai
            // Sets the bar height to the larger of the minimum and the wrapped height of the left
            // panel at its current width, so buttons that drop to a new row are not clipped. The
            // width is kept at least 1 so the measurement always has a width limit. The height is
            // set only when it changes, which avoids a needless extra layout pass.
            EventHandler fitBar = delegate {
                int h = Math.Max(Theme.S(46),                                // khong thu nho duoi min
                    left.GetPreferredSize(new Size(Math.Max(1, left.Width), 0)).Height + Theme.S(2));
                if (bar.Height != h) bar.Height = h;
            };
            left.SizeChanged += fitBar;
            // Layout also fires when a button in the panel changes its text, such as bFold
            // switching labels, which can change how the row wraps.
            left.Layout += (s, e) => fitBar(null, EventArgs.Empty);

            var miAll = new ToolStripMenuItem("T\u1ea5t c\u1ea3 d\u00f9ng b\u1ea3n M\u1edbi nh\u1ea5t");
            var miFixed = new ToolStripMenuItem("T\u1ea5t c\u1ea3 d\u00f9ng b\u1ea3n C\u1ed1 \u0111\u1ecbnh (\u0111\u00e3 ki\u1ec3m, \u1ed5n \u0111\u1ecbnh)");
            miAll.Click += delegate { SetAllVersions("latest"); };
            miFixed.Click += delegate { SetAllVersions("fixed"); };
            allVerMenu.Items.Add(miAll);
            allVerMenu.Items.Add(miFixed);
            bVer.Click += delegate { allVerMenu.Show(bVer, new Point(0, bVer.Height)); };

            Panel tips = new Panel();
            tips.Dock = DockStyle.Top;
            tips.Height = Theme.S(26);
            tips.BackColor = Theme.Bg;
            lblSrc = new Label();
            lblSrc.Dock = DockStyle.Right;
            lblSrc.AutoSize = true;
            lblSrc.ForeColor = Theme.Muted;
            lblSrc.Padding = new Padding(0, Theme.S(4), 0, 0);
            Label tip = new Label();
            tip.Dock = DockStyle.Fill;
            tip.ForeColor = Theme.Muted;
            tip.AutoEllipsis = true;
            tip.Padding = new Padding(0, Theme.S(4), 0, 0);
            tip.Text = "M\u1eb9o: b\u1ea5m v\u00e0o \u00f4 Phi\u00ean b\u1ea3n (ho\u1eb7c chu\u1ed9t ph\u1ea3i) \u0111\u1ec3 ch\u1ecdn "
                     + "b\u1ea3n M\u1edbi nh\u1ea5t hay C\u1ed1 \u0111\u1ecbnh cho t\u1eebng ph\u1ea7n m\u1ec1m.";
            tips.Controls.Add(tip);
            tips.Controls.Add(lblSrc);

            list = Theme.List();
            list.CheckBoxes = true;
            list.Columns.Add("Phần mềm", Theme.S(210));
            list.Columns.Add("Mô tả", Theme.S(340));
            list.Columns.Add("Phiên bản", Theme.S(170));
            list.Columns.Add("Trạng thái", Theme.S(270));
            // checkedIds is updated only for checks the user makes. Rows that BuildList creates or
            // that InstallSelected unchecks run with building set, so this handler returns early
            // for them.
            list.ItemChecked += delegate(object s, ItemCheckedEventArgs e)
            {
                if (building) return;
                SoftItem it = e.Item.Tag as SoftItem;
                if (it == null) return;
                if (e.Item.Checked) checkedIds.Add(it.id); else checkedIds.Remove(it.id);
                UpdateCount();
            };
            list.MouseClick += OnListClick;
            // The user can fold a group from its header without going through FoldAll, so the
            // button label is refreshed after each click.
            list.MouseUp += delegate { UpdateFoldButton(); };

            logp = new LogPanel();

            // The Fill control is added first so that it takes whatever space is left. Docked
            // controls added later sit further toward the edge, so bar ends above tips and logp
            // ends below gap.
            Controls.Add(Theme.Wrap(list, DockStyle.Fill));
            Controls.Add(tips);
            Controls.Add(bar);

            Control gap = Theme.Spacer(12);       // khoang cach giua danh sach va khung nhat ky
            gap.Dock = DockStyle.Bottom;
            Controls.Add(gap);
            Controls.Add(logp);

            bInstall.Click += delegate { InstallSelected(); };
            // Stop only raises a flag. The loop in InstallSelected checks it before each remaining
            // item, and the item that is already installing runs to the end.
            bStop.Click += delegate { installer.CancelRequested = true; bStop.Enabled = false;
                logp.Append("S\u1ebd d\u1eebng sau b\u01b0\u1edbc hi\u1ec7n t\u1ea1i..."); };
            // The suggestion replaces the current selection instead of adding to it.
            bSuggest.Click += delegate { SelectSuggested(); BuildList(); };
            bNone.Click += delegate { checkedIds.Clear(); BuildList(); };
            bReload.Click += delegate { ReloadCatalog(); };
            // Each change to the text rebuilds the whole list.
            search.TextChanged += delegate { BuildList(); };
        }

        public void OnShown()
        {
            // Loads the catalog only the first time the page is shown. Later loads come from the
            // Reload button.
            if (loadedOnce) return;
            loadedOnce = true;
            ReloadCatalog();
        }

        /// <summary>
        /// The search box, bFold and the list checkboxes stay usable while busy. OnListClick checks
        /// busy on its own.
        /// </summary>
        private void SetBusy(bool b)
        {
            busy = b;
            bInstall.Enabled = !b; bReload.Enabled = !b; bSuggest.Enabled = !b;
            bNone.Enabled = !b; bVer.Enabled = !b;
            bStop.Visible = b; bStop.Enabled = b;
        }

        private async void ReloadCatalog()
        {
            SetBusy(true);
            // The load never reads CancelRequested, so Stop is shown while loading but stays
            // disabled.
            bStop.Enabled = false;
            logp.Now.Text = "\u0110ang t\u1ea3i danh s\u00e1ch ph\u1ea7n m\u1ec1m...";
            logp.SetProgress(-1);

            // These locals are written on the worker thread and read after the await on the UI
            // thread. Any exception from the four steps is reduced to its message in err.
            Catalog cat = null; string src = null; string sheetSrc = null; string err = null; List<string> warnings = new List<string>();
            List<string> names = null; int sheetCount = 0;
            await Task.Run(() =>
            {
                try
                {
                    cat = CatalogLoader.Load(cfg, out src, warnings);
                    // The sheet is read from a location the loaded catalog gives, and its items
                    // are merged into cat before cat is published to the page.
                    List<SoftItem> sheetItems = SheetList.Load(cat.sheet, warnings, out sheetSrc);
                    sheetCount = sheetItems.Count;
                    SheetList.Merge(cat, sheetItems);            // them phan mem moi tu danh sach chung
                    names = Detector.GetInstalledNames();
                }
                catch (Exception ex) { err = ex.Message; }
            });

            logp.SetProgress(0);
            SetBusy(false);
            foreach (string w in warnings) logp.Append(w);

            // On failure, catalog and all state from the previous load stay as they were.
            if (err != null)
            {
                logp.Now.Text = "Kh\u00f4ng \u0111\u1ecdc \u0111\u01b0\u1ee3c danh s\u00e1ch ph\u1ea7n m\u1ec1m.";
                logp.Append("L\u1ed7i: " + err);
                return;
            }

            catalog = cat;
            installedNames = names ?? new List<string>();
            // Each item gets its default version, and the results of earlier installs are dropped.
            chosen.Clear();
            foreach (SoftItem it in AllItems()) chosen[it.id] = DefaultVersionFor(it);
            status.Clear();

            // Runs after installedNames is replaced, so items already detected as installed are
            // not suggested.
            SelectSuggested();
            BuildList();
            lblSrc.Text = "Danh s\u00e1ch " + (cat.version ?? "") + " (" + src + ")" + (sheetSrc != null ? " + " + sheetCount + " t\u1eeb " + sheetSrc : "");
            if (sheetSrc != null) logp.Append("Th\u00eam " + sheetCount + " ph\u1ea7n m\u1ec1m t\u1eeb " + sheetSrc + ".");
            logp.Now.Text = "\u0110\u00e3 t\u1ea3i danh s\u00e1ch: " + CountItems() + " ph\u1ea7n m\u1ec1m. T\u00edch ch\u1ecdn r\u1ed3i b\u1ea5m \"C\u00e0i \u0111\u1eb7t\".";
            logp.Append("Danh s\u00e1ch ph\u1ea7n m\u1ec1m " + cat.version + " l\u1ea5y t\u1eeb " + src + ".");
            // Listeners receive the merged catalog, including the sheet items.
            if (CatalogLoaded != null) CatalogLoaded(cat);
        }

        /// <summary>
        /// Yields nothing before the first successful load, so CountItems then returns 0 and
        /// InstallSelected finds nothing to install.
        /// </summary>
        private IEnumerable<SoftItem> AllItems()
        {
            if (catalog == null) yield break;
            foreach (Category cat in catalog.categories)
                foreach (SoftItem it in cat.items) yield return it;
        }

        private int CountItems() { int n = 0; foreach (SoftItem it in AllItems()) n++; return n; }

        /// <summary>
        /// With versions [latest, fixed] and cfg.DefaultVersion "fixed", this returns "fixed". If
        /// the config names a version the item lacks, it returns the first listed version. With no
        /// versions at all it returns "latest", even though no such entry exists.
        /// </summary>
        private string DefaultVersionFor(SoftItem it)
        {
            if (it.versions.Count == 0) return "latest";
            foreach (SoftVersion v in it.versions) if (v.id == cfg.DefaultVersion) return v.id;
            return it.versions[0].id;
        }

        /// <summary>
        /// An item is suggested when its default flag is set and Detector does not find it
        /// installed.
        /// </summary>
        private void SelectSuggested()
        {
            checkedIds.Clear();
            foreach (SoftItem it in AllItems())
                if (it.@default && !Detector.IsInstalled(it, installedNames)) checkedIds.Add(it.id);
        }

        /// <summary>
        /// A "fixed" version gets a prefix before its label, and the result is trimmed so that a
        /// null label leaves just the prefix. Other versions show their label unchanged, and a null
        /// version shows "-".
        /// </summary>
        private static string VerText(SoftVersion v)
        {
            if (v == null) return "-";
            if (v.id == "fixed") return ("C\u1ed1 \u0111\u1ecbnh " + (v.label ?? "")).Trim();
            return v.label;
        }

        /// <summary>
        /// cid stays null when the id is missing from chosen. The arrow is added only when there is
        /// more than one version to pick from.
        /// </summary>
        private string VerCell(SoftItem it)
        {
            string cid; chosen.TryGetValue(it.id, out cid);
            string t = VerText(it.GetVersion(cid));
            return it.versions.Count > 1 ? t + "  \u25be" : t;
        }

        /// <summary>
        /// A stored status wins over detection, so a result such as a failure mark stays shown even
        /// after installedNames is refreshed.
        /// </summary>
        private string StatusCell(SoftItem it)
        {
            string current;
            if (status.TryGetValue(it.id, out current)) return current;
            return Detector.IsInstalled(it, installedNames) ? "\u0110\u00e3 c\u00e0i tr\u00ean m\u00e1y" : "";
        }

        /// <summary>
        /// RememberFold has to run before shownFilter is updated and before the groups are cleared,
        /// because it reads the old groups under the old filter.
        /// </summary>
        private void BuildList()
        {
            if (catalog == null) return;
            // Matching is a case-insensitive substring test on the name or description. For
            // example, "zip" keeps an item whose description contains "ZIP".
            string filter = (search.Text ?? "").Trim().ToLowerInvariant();

            building = true;
            RememberFold();
            shownFilter = filter;
            groupHeaderShown.Clear();
            list.BeginUpdate();
            list.Items.Clear();
            list.Groups.Clear();
            foreach (Category cat in catalog.categories)
            {
                // A group is added only when its first matching item is found, so a search hides
                // categories that have no hits.
                ListViewGroup g = new ListViewGroup(cat.id, cat.name);
                bool added = false;
                foreach (SoftItem it in cat.items)
                {
                    if (filter.Length > 0
                        && (it.name ?? "").ToLowerInvariant().IndexOf(filter) < 0
                        && (it.desc ?? "").ToLowerInvariant().IndexOf(filter) < 0) continue;
                    if (!added) { list.Groups.Add(g); added = true; }
                    ListViewItem row = new ListViewItem(new string[]
                    {
                        it.name,
                        (it.desc ?? "") + (it.size > 0 ? "  \u00b7 " + it.size + " MB" : ""),
                        VerCell(it),
                        StatusCell(it)
                    });
                    // Without this, the per-cell ForeColor on the version and status cells would
                    // be ignored in favor of the row style.
                    row.UseItemStyleForSubItems = false;
                    row.Group = g;
                    row.Tag = it;
                    // Set while building is true, so the ItemChecked handler does not touch
                    // checkedIds.
                    row.Checked = checkedIds.Contains(it.id);
                    row.SubItems[ColVer].ForeColor = Theme.Accent;
                    ColorStatus(row);
                    list.Items.Add(row);
                }
            }
            list.EndUpdate();
            building = false;
            // Khi tim kiem thi bung het; khong tim thi tra lai trang thai gom/bung nhu truoc.
            foreach (ListViewGroup g in list.Groups)
                LvGroups.Set(list, g, filter.Length == 0 && !openGroups.Contains(g.Name));
            UpdateCount();
        }

        /// <summary>
        /// The state of a filtered list is skipped, because every group was forced open then and
        /// recording it would overwrite the user's saved choice.
        /// </summary>
        void RememberFold()
        {
            if (shownFilter.Length > 0) return;
            foreach (ListViewGroup g in list.Groups)
            {
                if (LvGroups.IsCollapsed(list, g)) openGroups.Remove(g.Name);
                else openGroups.Add(g.Name);
            }
        }

        bool AnyExpanded()
        {
            foreach (ListViewGroup g in list.Groups) if (!LvGroups.IsCollapsed(list, g)) return true;
            return false;
        }

        /// <summary>
        /// Records the new state in openGroups at once, so the next rebuild keeps it.
        /// </summary>
        void FoldAll(bool collapse)
        {
            foreach (ListViewGroup g in list.Groups)
            {
                LvGroups.Set(list, g, collapse);
                if (collapse) openGroups.Remove(g.Name); else openGroups.Add(g.Name);
            }
            UpdateFoldButton();
        }

        void UpdateFoldButton()
        {
            if (bFold == null) return;
            string want = AnyExpanded() ? "Gom t\u1ea5t c\u1ea3" : "Bung t\u1ea5t c\u1ea3";
            if (bFold.Text != want) { bFold.Text = want; bFold.Invalidate(); }
        }

        // Chi viet lai tieu de nhom khi noi dung doi.
        private void UpdateGroupHeaders()
        {
            if (catalog == null) return;
            foreach (ListViewGroup g in list.Groups)
            {
                int total = 0, sel = 0;
                foreach (ListViewItem row in g.Items) { total++; if (row.Checked) sel++; }
                string name = g.Name;
                foreach (Category cat in catalog.categories) if (cat.id == g.Name) name = cat.name;
                string header = name + "  (" + total + (sel > 0 ? " \u00b7 \u0111\u00e3 ch\u1ecdn " + sel : "") + ")";
                string prev;
                if (!groupHeaderShown.TryGetValue(g, out prev) || prev != header)
                {
                    LvGroups.SetHeader(list, g, header);
                    groupHeaderShown[g] = header;
                }
            }
        }

        /// <summary>
        /// Statuses set by InstallSelected start with a check mark for success or a cross for
        /// failure. The second prefix matches the start of the installed text from StatusCell, so
        /// installed and successful items share the Ok color.
        /// </summary>
        private void ColorStatus(ListViewItem row)
        {
            string st = row.SubItems[ColStatus].Text;
            row.SubItems[ColStatus].ForeColor =
                st.StartsWith("\u2714") || st.StartsWith("\u0110\u00e3 c\u00e0i") ? Theme.Ok
                : st.StartsWith("\u2716") ? Theme.Bad : Theme.Text;
        }

        /// <summary>
        /// The button count covers every checked item, including items the search hides.
        /// </summary>
        private void UpdateCount()
        {
            UpdateGroupHeaders();
            UpdateFoldButton();
            bInstall.Text = checkedIds.Count > 0 ? "C\u00e0i \u0111\u1eb7t (" + checkedIds.Count + ")" : "C\u00e0i \u0111\u1eb7t";
        }

        /// <summary>
        /// This is a linear scan. It returns null when the item is filtered out.
        /// </summary>
        private ListViewItem RowOf(string id)
        {
            foreach (ListViewItem row in list.Items)
            {
                SoftItem it = row.Tag as SoftItem;
                if (it != null && it.id == id) return row;
            }
            return null;
        }

        /// <summary>
        /// The text is stored even when the row is hidden, so the next BuildList shows it.
        /// </summary>
        private void SetStatus(SoftItem it, string text)
        {
            status[it.id] = text;
            ListViewItem row = RowOf(it.id);
            if (row != null) { row.SubItems[ColStatus].Text = text; ColorStatus(row); }
        }

        /// <summary>
        /// Items that lack vid keep their current choice and are counted. For example, with 10
        /// items of which 3 have no "fixed" version, 7 switch and skip is 3. The count is logged
        /// only for "fixed".
        /// </summary>
        private void SetAllVersions(string vid)   // vid: "latest" hoac "fixed"
        {
            int skip = 0;
            foreach (SoftItem it in AllItems())
            {
                bool has = false;
                foreach (SoftVersion v in it.versions) if (v.id == vid) has = true;
                if (has) chosen[it.id] = vid; else skip++;
            }
            BuildList();
            if (vid == "fixed" && skip > 0) logp.Append(skip + " ph\u1ea7n m\u1ec1m ch\u1ec9 c\u00f3 m\u1ed9t b\u1ea3n, gi\u1eef nguy\u00ean.");
        }

        /// <summary>
        /// A left click on the version cell, or a right click anywhere on a row, opens a menu of
        /// that item's versions with the current one checked.
        /// </summary>
        private void OnListClick(object sender, MouseEventArgs e)
        {
            if (busy) return;
            ListViewHitTestInfo hit = list.HitTest(e.Location);
            if (hit.Item == null) return;
            int sub = hit.SubItem != null ? hit.Item.SubItems.IndexOf(hit.SubItem) : -1;
            if (e.Button != MouseButtons.Right && sub != ColVer) return;
            SoftItem it = hit.Item.Tag as SoftItem;
            if (it == null || it.versions.Count == 0) return;
            verMenu.Items.Clear();
            string cur; chosen.TryGetValue(it.id, out cur);
            foreach (SoftVersion v in it.versions)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(VerText(v) + (v.id == "fixed" && !string.IsNullOrEmpty(v.sha256) ? "  (\u0111\u00e3 ki\u1ec3m SHA-256)" : ""));
                mi.Checked = v.id == cur;
                ListViewItem row = hit.Item;   // khi doi ban chi viet dung o (tranh BuildList din den bong chop)
                // The foreach variable v is new on each iteration, so each menu entry sets its own
                // version. Only that one cell is rewritten.
                mi.Click += delegate { chosen[it.id] = v.id; row.SubItems[ColVer].Text = VerCell(it); };
                verMenu.Items.Add(mi);
            }
            verMenu.Show(list, e.Location);
        }

        /// <summary>
        /// Items are taken from the whole catalog, in catalog order, not from the visible rows.
        /// </summary>
        private async void InstallSelected()
        {
            List<SoftItem> picked = new List<SoftItem>();
            foreach (SoftItem it in AllItems()) if (checkedIds.Contains(it.id)) picked.Add(it);
            if (picked.Count == 0)
            {
                MessageBox.Show(this, "Ch\u01b0a t\u00edch ch\u1ecdn ph\u1ea7n m\u1ec1m n\u00e0o.",
                    "ObreLia Toolkit", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy(true);
            // A Stop from an earlier run leaves the flag set, so it is cleared here before the
            // loop starts.
            installer.CancelRequested = false;
            int ok = 0, bad = 0, n = 0;
            bool needReboot = false;
            logp.Append("===== B\u1eaft \u0111\u1ea7u c\u00e0i " + picked.Count + " ph\u1ea7n m\u1ec1m =====");

            foreach (SoftItem it in picked)
            {
                // After Stop, each remaining item is marked as skipped, and n does not advance for
                // it.
                if (installer.CancelRequested) { SetStatus(it, "\u0110\u00e3 b\u1ecf qua (d\u1eebng)"); continue; }
                n++;
                string vid; chosen.TryGetValue(it.id, out vid);
                string prefix = "(" + n + "/" + picked.Count + ") " + it.name + ": ";
                SetStatus(it, "\u0110ang chu\u1ea9n b\u1ecb...");
                logp.Now.Text = prefix + "\u0111ang chu\u1ea9n b\u1ecb...";

                // The progress callback runs on the worker thread, so each update is posted to the
                // UI thread with BeginInvoke, which does not wait for the update to finish.
                InstallResult res = await Task.Run(delegate
                {
                    return installer.Install(it, vid, delegate(int pct, string text)
                    {
                        BeginInvoke(new Action(delegate
                        {
                            SetStatus(it, text);
                            logp.Now.Text = prefix + text;
                            logp.SetProgress(pct);
                        }));
                    });
                });

                logp.SetProgress(0);
                // A success message that contains this phrase sets needReboot. On success the item
                // leaves checkedIds, and its row is unchecked under building so the handler does
                // not run for it.
                if (res.Ok) { ok++; if (res.Message.Contains("kh\u1edfi \u0111\u1ed9ng l\u1ea1i")) needReboot = true;
                    SetStatus(it, "\u2714 " + res.Message);
                    checkedIds.Remove(it.id);
                    ListViewItem row = RowOf(it.id);
                    if (row != null) { building = true; row.Checked = false; building = false; }
                    logp.Append(it.name + ": " + res.Message); }
                else { bad++; SetStatus(it, "\u2716 " + res.Message); logp.Append(it.name + ": L\u1ed6I - " + res.Message); }
            }

            // Detection is refreshed once after the loop. Items installed in this run keep their
            // stored status, so only items without one show the new detection.
            installedNames = await Task.Run(delegate { return Detector.GetInstalledNames(); });
            SetBusy(false);
            bStop.Enabled = false;
            // Updates the group headers and the button count after the successful items were
            // unchecked.
            UpdateCount();
            string done = "Xong: " + ok + " th\u00e0nh c\u00f4ng, " + bad + " l\u1ed7i." + (needReboot ? " C\u1ea7n kh\u1edfi \u0111\u1ed9ng l\u1ea1i m\u00e1y." : "");
            logp.Now.Text = done;
            logp.Append("===== " + done + " =====");
            if (bad > 0) logp.Append("M\u1eb9o: ph\u1ea7n m\u1ec1m l\u1ed7i \u1edf b\u1ea3n m\u1edbi nh\u1ea5t th\u00ec \u0111\u1ed5i sang b\u1ea3n c\u1ed1 \u0111\u1ecbnh r\u1ed3i c\u00e0i l\u1ea1i (v\u00e0 ng\u01b0\u1ee3c l\u1ea1i).");
            // Fires only when at least one install succeeded.
            if (ok > 0) Promo.Fire("install");
        }
    }
}
