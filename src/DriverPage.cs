/*
 * Lists third-party drivers, either those installed on the machine or those in a backup folder,
 * and runs backup or install on the checked rows. Rescan and OpenBackup fetch entries on a worker
 * task and refill the list through Fill. backupDir records which view is shown, and that switches
 * the Backup and Install buttons. Backup and RestoreChecked both go through RunChecked, which
 * handles the checked rows one at a time off the UI thread, records each result in status, and
 * honours Stop between drivers. Every long action brackets itself with SetBusy so that only one
 * runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiroRia
{
    // Trang Driver: sao luu driver ben thu ba dang co tren may, khoi phuc tu ban sao luu,
    // va liet ke thiet bi chua co driver.
    public class DriverPage : UserControl, IPage
    {
        /// <summary>
        /// Index of the status column; Fill and SetStatus write there, so it must match the order
        /// in which the columns are added.
        /// </summary>
        const int ColStatus = 4;

        private readonly ListView list;
        private readonly RoundButton bScan, bBackup, bRestore, bInstall, bStop;
        private readonly Label lblInfo, lblMissing;
        private readonly LogPanel logp;
        /// <summary>
        /// stop is read by RunChecked between drivers; loadedOnce limits the automatic scan to the
        /// first display.
        /// </summary>
        private bool busy, stop, loadedOnce;
        // null: the list shows the installed drivers; else the backup folder it shows.
        private string backupDir;
        // Last result per driver (key: InfPath in a backup, else Oem). Kept when the same list is refilled.
        private readonly Dictionary<string, string> status = new Dictionary<string, string>();

        public bool IsBusy { get { return busy; } }

        public DriverPage()
        {
            FlowLayoutPanel bar = Theme.Toolbar();
            bScan = Theme.Btn("Driver trên máy", false, "\uE72C");
            bBackup = Theme.Btn("Sao lưu", true, "\uE74E");
            bRestore = Theme.Btn("Khôi phục", false, "\uE777");
            bInstall = Theme.Btn("Cài driver đã chọn", true, "\uE896");
            // Install stays hidden until Fill shows a backup, and Stop is shown only while busy.
            bInstall.Visible = false;
            bStop = Theme.Btn("Dừng", false, "\uE71A");
            bStop.Visible = false;
            bar.Controls.AddRange(new Control[] { bScan, bBackup, bRestore, bInstall, bStop });

            lblInfo = new Label();
            lblMissing = new Label();
            foreach (Label l in new[] { lblMissing, lblInfo })
            {
                l.Dock = DockStyle.Top; l.Height = Theme.S(26); l.AutoEllipsis = true; l.UseMnemonic = false;
                l.ForeColor = Theme.Muted; l.Padding = new Padding(0, Theme.S(4), 0, 0);
            }

            list = Theme.List();
            list.CheckBoxes = true;
            list.Columns.Add("Thiết bị", Theme.S(340));
            list.Columns.Add("Hãng", Theme.S(170));
            list.Columns.Add("Phiên bản", Theme.S(130));
            list.Columns.Add("Ngày", Theme.S(100));
            list.Columns.Add("Trạng thái", Theme.S(230));

            logp = new LogPanel();

            // Fill first: docked last, it gets the space the others leave.
            Controls.Add(Theme.Wrap(list, DockStyle.Fill));
            Controls.Add(lblMissing);
            Controls.Add(lblInfo);
            Controls.Add(bar);
            Control gap = Theme.Spacer(12);
            gap.Dock = DockStyle.Bottom;
            Controls.Add(gap);
            Controls.Add(logp);

            // The returned task is dropped; each action reports its own errors to the log.
            bScan.Click += delegate { var t = Rescan(); };
            bBackup.Click += delegate
            {
                // Checked before the folder dialog so the user is not asked for a folder when
                // nothing is checked; Backup checks again.
                if (!AnyChecked()) return;
                string d = PickFolder("Chọn thư mục để lưu bản sao lưu driver", true);
                if (d != null) { var t = Backup(d); }
            };
            bRestore.Click += delegate
            {
                string d = PickFolder("Chọn thư mục sao lưu driver (có file drivers.json)", false);
                if (d != null) { var t = OpenBackup(d); }
            };
            bInstall.Click += delegate { var t = RestoreChecked(); };
            // Only a flag: the loop reads it between drivers, so the driver in progress finishes.
            bStop.Click += delegate { stop = true; bStop.Enabled = false; logp.Append("Sẽ dừng sau driver hiện tại..."); };
        }

        public void OnShown()
        {
            if (loadedOnce) return;
            loadedOnce = true;
            var t = Rescan();
        }

        private void SetBusy(bool b)
        {
            busy = b;
            // Stop is shown and enabled together with busy; callers whose work cannot be stopped
            // disable it again right afterwards.
            bScan.Enabled = !b; bBackup.Enabled = !b; bRestore.Enabled = !b; bInstall.Enabled = !b;
            bStop.Visible = b; bStop.Enabled = b;
        }

        private string PickFolder(string text, bool newFolder)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = text;
                d.ShowNewFolderButton = newFolder;
                // An empty path counts as cancel, so callers get either a folder or null.
                return d.ShowDialog(this) == DialogResult.OK && d.SelectedPath != "" ? d.SelectedPath : null;
            }
        }

        private bool AnyChecked()
        {
            if (list.CheckedItems.Count > 0) return true;
            MessageBox.Show(this, "Chưa tích chọn driver nào.", "ObreLia Toolkit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Whichever of the two is set keys the status map; an entry must produce the same key on a
        /// refill for its result to reappear.
        /// </summary>
        private static string Key(DriverEntry e) { return e.InfPath ?? e.Oem; }

        // Quet driver tren may va thiet bi thieu driver.
        internal async Task Rescan()
        {
            SetBusy(true);
            // Scanning cannot be stopped, so Stop stays disabled even though SetBusy shows it.
            bStop.Enabled = false;
            logp.Now.Text = "Đang quét driver trên máy...";
            logp.SetProgress(-1);
            List<DriverEntry> found = null; List<string> missing = null; string err = null;
            await Task.Run(() =>
            {
                try { found = DriverTool.ScanInstalled(); missing = DriverTool.MissingDevices(); }
                catch (Exception ex) { err = ex.Message; }
            });
            logp.SetProgress(0);
            // On failure, the previous list, backupDir and status are left as they were.
            if (err != null) { logp.Now.Text = "Không quét được driver."; logp.Append("Lỗi: " + err); }
            else
            {
                // Returns to the installed view: clearing backupDir before Fill makes it show
                // Backup instead of Install, and old results are dropped.
                backupDir = null;
                status.Clear();
                Fill(found);
                ShowMissing(missing);
                lblInfo.Text = "Driver bên thứ ba trên máy: " + found.Count + " gói. Tích driver cần giữ rồi bấm \"Sao lưu\".";
                logp.Now.Text = "Đã quét: " + found.Count + " driver.";
            }
            SetBusy(false);
        }

        // Doc thu muc sao luu vao danh sach; driver da co tren may danh dau va bo tich.
        internal async Task OpenBackup(string folder, bool keepStatus = false)
        {
            SetBusy(true);
            bStop.Enabled = false;
            logp.Now.Text = "Đang đọc bản sao lưu " + folder + "...";
            logp.SetProgress(-1);
            List<DriverEntry> found = null; List<string> missing = null; string info = null, err = null;
            await Task.Run(() =>
            {
                try { found = DriverTool.ScanBackup(folder, out info); missing = DriverTool.MissingDevices(); }
                catch (Exception ex) { err = ex.Message; }
            });
            logp.SetProgress(0);
            if (err != null) { logp.Now.Text = "Không đọc được thư mục sao lưu."; logp.Append("Lỗi: " + err); SetBusy(false); return; }
            // Set before Fill, which reads it to choose the buttons and the default checks.
            backupDir = folder;
            // Only RestoreChecked passes keepStatus, so install results stay on the rows after the
            // reread.
            if (!keepStatus) status.Clear();
            Fill(found);
            ShowMissing(missing);
            int have = 0;
            foreach (DriverEntry e in found) if (e.AlreadyInstalled) have++;
            lblInfo.Text = (string.IsNullOrEmpty(info) ? folder : info) + " · " + found.Count + " driver, " + have + " đã có trên máy.";
            if (!keepStatus) logp.Append("Mở bản sao lưu " + folder + ": " + found.Count + " driver.");
            logp.Now.Text = "Tích driver cần cài rồi bấm \"Cài driver đã chọn\".";
            SetBusy(false);
        }

        private void Fill(List<DriverEntry> entries)
        {
            bool fromBackup = backupDir != null;
            bBackup.Visible = !fromBackup;
            bInstall.Visible = fromBackup;
            list.BeginUpdate();
            list.Items.Clear();
            list.Groups.Clear();
            ListViewGroup g = null;
            foreach (DriverEntry e in entries)
            {
                // The entries come sorted by Class, so one group follows another.
                if (g == null || g.Name != e.Class) { g = new ListViewGroup(e.Class, e.Class); list.Groups.Add(g); }
                string st;
                // A stored result wins; otherwise an entry already on the machine says so, and the
                // rest start blank.
                if (!status.TryGetValue(Key(e), out st)) st = e.AlreadyInstalled ? "Đã có trên máy" : "";
                ListViewItem row = new ListViewItem(new string[] { e.Devices, e.Provider ?? "", e.Version ?? "", e.Date ?? "", st });
                row.UseItemStyleForSubItems = false;
                row.Group = g;
                row.Tag = e;
                // Only backup rows start checked, and not those already installed or already
                // marked with the check mark, so a reread after an install does not offer them
                // again.
                row.Checked = fromBackup && !e.AlreadyInstalled && !st.StartsWith("\u2714");
                ColorStatus(row);
                list.Items.Add(row);
            }
            list.EndUpdate();
            // Headers are set after EndUpdate, once every group holds its items; for example, a
            // group of 3 shows its name followed by "(3)".
            foreach (ListViewGroup gg in list.Groups) gg.Header = gg.Name + "  (" + gg.Items.Count + ")";
        }

        private void ShowMissing(List<string> missing)
        {
            // Each missing device is also written to the log, because the label may cut the joined
            // list short.
            lblMissing.Text = "Thiết bị chưa có driver: " + (missing.Count == 0 ? "không có" : missing.Count + " - " + string.Join("; ", missing));
            foreach (string m in missing) logp.Append("Thiếu driver: " + m);
        }

        private static void ColorStatus(ListViewItem row)
        {
            string st = row.SubItems[ColStatus].Text;
            // Green for done or already present, red for a failure mark, and the normal text
            // colour otherwise.
            row.SubItems[ColStatus].ForeColor = st.StartsWith("\u2714") || st.StartsWith("Đã có") ? Theme.Ok
                : st.StartsWith("\u2716") ? Theme.Bad : Theme.Text;
        }

        private void SetStatus(ListViewItem row, string text)
        {
            // Stored under the entry's key so Fill can restore the text when the list is refilled.
            status[Key((DriverEntry)row.Tag)] = text;
            row.SubItems[ColStatus].Text = text;
            ColorStatus(row);
        }

        // pnputil: ma thoat 0 la xong; loi thi lay dong cuoi cua output.
        private static string Fail(ProcResult r)
        {
            if (r.TimedOut) return "quá thời gian chờ";
            // Takes the last line of the trimmed output; when the output is empty that line is
            // empty, and the exit code is shown instead.
            string[] lines = (r.Output ?? "").Trim().Split('\n');
            string last = lines[lines.Length - 1].Trim();
            return last != "" ? last : "mã lỗi " + r.ExitCode;
        }

        private static ProcResult Safe(Func<ProcResult> f)
        {
            // Turns an exception from the work into exit code -1 with its message, so RunChecked
            // records a failure and moves on.
            try { return f(); }
            catch (Exception ex) { return new ProcResult { ExitCode = -1, Output = ex.Message }; }
        }

        // Chay lan luot tung driver da tich (ngoai luong giao dien), Dung co hieu luc giua hai driver.
        private async Task<List<DriverEntry>> RunChecked(string verb, string okText, Func<DriverEntry, ProcResult> work)
        {
            var picked = new List<ListViewItem>();
            // The checked rows are copied first, because unchecking a row after a success changes
            // CheckedItems.
            foreach (ListViewItem row in list.CheckedItems) picked.Add(row);
            var done = new List<DriverEntry>();
            // Reset here so that a Stop from an earlier run does not skip this one.
            stop = false;
            int n = 0, bad = 0;
            logp.Append("===== " + verb + " " + picked.Count + " driver =====");
            foreach (ListViewItem row in picked)
            {
                DriverEntry e = (DriverEntry)row.Tag;
                // After Stop, the remaining rows are marked as skipped without running and are not
                // counted in n.
                if (stop) { SetStatus(row, "Đã bỏ qua (dừng)"); continue; }
                n++;
                logp.Now.Text = "(" + n + "/" + picked.Count + ") " + verb + " " + e.Devices + "...";
                // Progress is set before the driver runs; for example, the 3rd of 4 shows 50%.
                logp.SetProgress((n - 1) * 100 / picked.Count);
                SetStatus(row, "Đang " + verb.ToLowerInvariant() + "...");
                // Each driver runs on a pool thread and is awaited, so drivers run one after
                // another while the UI stays responsive.
                ProcResult r = await Task.Run(() => Safe(() => work(e)));
                // Only exit code 0 counts as success.
                if (r.ExitCode == 0)
                {
                    done.Add(e);
                    SetStatus(row, "\u2714 " + okText);
                    row.Checked = false;
                    logp.Append(e.Devices + " (" + e.Package + "): " + okText.ToLowerInvariant());
                }
                else
                {
                    bad++;
                    SetStatus(row, "\u2716 " + Fail(r));
                    logp.Append(e.Devices + " (" + e.Package + "): LỖI - " + Fail(r));
                }
            }
            logp.SetProgress(0);
            // The skipped count is picked minus started; for example, 5 picked with Stop pressed
            // during the 3rd gives 2 skipped.
            string msg = "Xong: " + done.Count + " thành công, " + bad + " lỗi" + (picked.Count > n ? ", " + (picked.Count - n) + " bỏ qua." : ".");
            logp.Now.Text = msg;
            logp.Append("===== " + msg + " =====");
            return done;
        }

        // Sao luu driver da tich vao dest: pnputil /export-driver tung cai, roi ghi drivers.json + DOC_TRUOC.txt.
        internal async Task Backup(string dest)
        {
            if (!AnyChecked()) return;
            SetBusy(true);
            // Each checked driver is exported to dest; the manifest lists only the exports that
            // succeeded.
            List<DriverEntry> done = await RunChecked("Sao lưu", "Đã sao lưu", e => DriverTool.Export(e, dest));
            if (done.Count > 0)
            {
                string err = null;
                await Task.Run(() =>
                {
                    // Written only when at least one export worked; a failure here is logged but
                    // does not undo the exports.
                    try { DriverTool.WriteManifest(dest, done, SysInfo.Model(), SysInfo.WindowsName()); }
                    catch (Exception ex) { err = ex.Message; }
                });
                logp.Append(err == null ? "Đã ghi drivers.json và DOC_TRUOC.txt vào " + dest : "Lỗi ghi drivers.json: " + err);
            }
            SetBusy(false);
        }

        // Cai driver da tich tu ban sao luu dang mo, roi doc lai (danh dau driver da co).
        internal async Task RestoreChecked()
        {
            // Install works only from an open backup.
            if (backupDir == null || !AnyChecked()) return;
            SetBusy(true);
            List<DriverEntry> done = await RunChecked("Cài", "Đã cài", DriverTool.Restore);
            if (done.Count > 0) logp.Append("Có thể cần khởi động lại máy để thiết bị nhận driver mới.");
            // The summary is saved because OpenBackup overwrites the status line; passing
            // keepStatus as true keeps the per-row results on the reread list.
            string msg = logp.Now.Text;
            await OpenBackup(backupDir, true);
            logp.Now.Text = msg;
        }
    }
}
