/*
 * Shows a map of every disk and runs disk tools on the segment the user selects. LoadMap runs
 * MapScript on a worker task, and Build turns its JSON into DiskInfo and Seg lists. The UI thread
 * then passes those lists to DiskMapView and restores the previous selection, after which ShowSel
 * and UpdateButtons follow every selection change. A surface test runs inside DiskSurfaceTest
 * while a 500 ms timer polls it through ShowTest, Extend resizes a partition into the free segment
 * right after it, and Health formats the NVMe log of the selected disk. All actions share the busy
 * flag, so only one runs at a time, and each action rechecks it along with admin rights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiroRia
{
    // Trang O dia: ban do phan vung (DiskMapView), kiem tra be mat (DiskSurfaceTest),
    // suc khoe NVMe (NvmeHealth) va mo rong phan vung vao vung trong ngay sau no.
    public class DiskPage : UserControl, IPage
    {
        /// <summary>
        /// One disk from the map script: Number and Size come from Get-Disk, Style is the partition
        /// style as a string, and Segs holds the partitions and the gaps that are shown, in offset
        /// order as Build adds them.
        /// </summary>
        public class DiskInfo { public int Number; public string Name, Style; public long Size; public List<Seg> Segs = new List<Seg>(); }
        // Number: partition number (0 for free space); Offset: start on the disk in bytes.
        public class Seg { public int Disk, Number; public string Kind, Name, Letter, Prot; public long Offset, Size; public long? Free; public bool IsWindows; }

        // Gaps smaller than this (alignment before the first partition, the GPT backup at the end) are not shown.
        const long Slack = 16L * 1048576;
        /// <summary>
        /// Lower-case GPT type GUIDs that Prot looks for inside the lowered GptType; because the
        /// check uses Contains, a GptType with surrounding characters still matches.
        /// </summary>
        const string EfiGuid = "c12a7328-f81f-11d2-ba4b-00a0c93ec93b", MsrGuid = "e3c9e316-0b5c-4db8-817d-f92df00215ae",
            RecGuid = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";

        // One script, one compact JSON object {"disks":[...],"partitions":[...],"volumes":[...]}.
        // DriveLetter is a [char] (0 when none) in Get-Partition and null in Get-Volume: both become a string, '' for none.
        const string MapScript =
            "$d=@(Get-Disk | Select-Object Number,FriendlyName,Size,@{n='PartitionStyle';e={[string]$_.PartitionStyle}}); " +
            "$p=@(Get-Partition -ErrorAction SilentlyContinue | Select-Object DiskNumber,PartitionNumber,Offset,Size,@{n='Type';e={[string]$_.Type}},GptType,MbrType," +
            "@{n='DriveLetter';e={([string]$_.DriveLetter).Trim([char]0)}},IsSystem,IsBoot,IsHidden,IsActive); " +
            "$v=@(Get-Volume -ErrorAction SilentlyContinue | ?{ ([string]$_.DriveLetter).Trim([char]0) } | Select-Object @{n='DriveLetter';e={[string]$_.DriveLetter}},SizeRemaining,FileSystemLabel,FileSystem); " +
            "[pscustomobject]@{disks=$d;partitions=$p;volumes=$v} | ConvertTo-Json -Compress -Depth 4";

        /// <summary>
        /// Draws the segments and holds the current selection; Selected and Next are how this page
        /// learns what the user picked and which segment follows it.
        /// </summary>
        readonly DiskMapView map;
        readonly CardPanel mapCard;
        readonly Label lSel, lRes, status;
        readonly RoundButton bRefresh, bQuick, bFull, bWrite, bStop, bHealth, bExtend;
        readonly LogPanel logp;
        readonly Timer timer;
        /// <summary>
        /// Replaced as a whole on the UI thread after each successful load; DiskOf searches it by
        /// disk number.
        /// </summary>
        List<DiskInfo> disks = new List<DiskInfo>();
        /// <summary>
        /// The last test started; it is kept after it finishes so ShowTest and the Stop button
        /// still reach it, and StartTest replaces it.
        /// </summary>
        DiskSurfaceTest test;
        /// <summary>
        /// busy covers a running test or resize, loading covers a map read in flight, and shownOnce
        /// makes the first display the only automatic load.
        /// </summary>
        bool busy, loading, shownOnce;

        public bool IsBusy { get { return busy; } }
        public void OnShown() { if (!shownOnce) { shownOnce = true; LoadMap(); } }

        public DiskPage()
        {
            logp = new LogPanel();
            FlowLayoutPanel bar = Theme.Toolbar();
            bRefresh = Theme.Btn("Làm mới", false, "\uE72C");
            status = Theme.ToolLabel("");
            bar.Controls.AddRange(new Control[] { bRefresh, status });

            map = new DiskMapView();
            map.Dock = DockStyle.Top;
            lSel = new Label();
            lSel.UseMnemonic = false; lSel.AutoSize = false; lSel.Dock = DockStyle.Top; lSel.Height = Theme.S(44);
            lSel.ForeColor = Theme.Text; lSel.Text = "Bấm vào một phân vùng để xem chi tiết.";
            mapCard = new CardPanel();
            mapCard.Dock = DockStyle.Top;
            mapCard.Controls.Add(lSel); mapCard.Controls.Add(map);

            FlowLayoutPanel tools = Theme.Toolbar();
            tools.Padding = new Padding(0, Theme.S(10), 0, Theme.S(4));
            bQuick = Theme.Btn("Đọc nhanh (mẫu)", true, "\uE9D9");
            bFull = Theme.Btn("Đọc toàn bộ ổ", false, "\uE9D9");
            bWrite = Theme.Btn("Ghi & kiểm file thử", false, "\uE74E");
            bStop = Theme.Btn("Dừng", false, "\uE71A"); bStop.Enabled = false;
            bHealth = Theme.Btn("Sức khỏe NVMe", false, "\uE95E");
            bExtend = Theme.Btn("Mở rộng", false, "\uE740"); bExtend.Enabled = false;
            tools.Controls.AddRange(new Control[] { bQuick, bFull, bWrite, bStop, bHealth, bExtend });

            lRes = new Label();
            lRes.UseMnemonic = false; lRes.AutoSize = false; lRes.ForeColor = Theme.Text;
            lRes.Font = new Font("Consolas", 9.5f);
            lRes.Text = "Đọc nhanh: đọc 1000 vị trí ngẫu nhiên (không ghi gì). Đọc toàn bộ: đọc hết ổ. Ghi & kiểm: ghi file thử vào phân vùng đã chọn, đọc lại so sánh rồi xóa.";

            // Fill first, then the Top controls from the bottom up (WinForms docks in reverse order).
            Controls.Add(Theme.Wrap(lRes, DockStyle.Fill));
            Controls.Add(tools); Controls.Add(mapCard); Controls.Add(bar);
            // Spacer and log are docked Bottom after the other controls: the log, added last, sits
            // at the very bottom with the spacer above it.
            Control sp = Theme.Spacer(12); sp.Dock = DockStyle.Bottom;
            Controls.Add(sp); Controls.Add(logp);
            // Sizes the card once before any data arrives; LoadMap calls it again after SetData.
            FitMap();

            timer = new Timer();
            timer.Interval = 500;
            // Polls the running test twice a second; ShowTest stops the timer itself once the test
            // reports Done.
            timer.Tick += delegate { ShowTest(); };
            Disposed += delegate { timer.Dispose(); };

            map.SelectedChanged += delegate { ShowSel(); };
            bRefresh.Click += delegate { LoadMap(); };
            bQuick.Click += delegate { StartTest("sample"); };
            bFull.Click += delegate { StartTest("full"); };
            bWrite.Click += delegate { StartTest("write"); };
            // Cancel is only a request: busy stays set until the worker reports Done and ShowTest
            // clears it.
            bStop.Click += delegate { if (test != null) test.Cancel = true; bStop.Enabled = false; logp.Now.Text = "Đang dừng..."; };
            bHealth.Click += delegate { Health(); };
            bExtend.Click += delegate { Extend(); };
        }

        // ---------- ban do ----------

        // Builds every disk's segments from the map script's output: partitions by Offset with the gaps between them.
        public static List<DiskInfo> Build(string psOut)
        {
            // The script prints a single object, so the first array element is the root; with no
            // output, all[0] is never read and Js.D receives null.
            object[] all = Js.Array(psOut);
            Dictionary<string, object> root = Js.D(all.Length > 0 ? all[0] : null);
            // Free space and label of each lettered volume, keyed by letter without regard to
            // case, so a partition can look them up by its own DriveLetter.
            Dictionary<string, long?> free = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in Js.A(root, "volumes"))
            {
                Dictionary<string, object> v = Js.D(o);
                string l = Js.S(v, "DriveLetter");
                // A volume without a letter cannot be matched to a partition, so it is dropped.
                if (l == "") continue;
                free[l] = Js.L(v, "SizeRemaining"); labels[l] = Js.S(v, "FileSystemLabel");
            }
            List<DiskInfo> res = new List<DiskInfo>();
            foreach (object o in Js.A(root, "disks"))
            {
                Dictionary<string, object> d = Js.D(o);
                DiskInfo di = new DiskInfo();
                di.Number = (int)(Js.L(d, "Number") ?? 0);
                di.Name = Js.S(d, "FriendlyName"); di.Style = Js.S(d, "PartitionStyle"); di.Size = Js.L(d, "Size") ?? 0;
                List<Dictionary<string, object>> parts = new List<Dictionary<string, object>>();
                // Every partition is scanned once per disk to keep only this disk's; the nullable
                // comparison is false when DiskNumber is missing.
                foreach (object po in Js.A(root, "partitions"))
                    if (Js.L(Js.D(po), "DiskNumber") == di.Number) parts.Add(Js.D(po));
                // Sorting by Offset lets one pass find the gaps, with pos holding the end of the
                // furthest partition seen so far.
                parts.Sort((a, b) => (Js.L(a, "Offset") ?? 0).CompareTo(Js.L(b, "Offset") ?? 0));
                long pos = 0;
                foreach (Dictionary<string, object> p in parts)
                {
                    long off = Js.L(p, "Offset") ?? 0;
                    // Adds the space between the previous end and this start; for example, a first
                    // partition at 1 MB leaves a 1 MB gap, which is below Slack, so nothing is
                    // added.
                    AddFree(di, pos, off);
                    Seg s = new Seg();
                    s.Disk = di.Number; s.Kind = "part"; s.Number = (int)(Js.L(p, "PartitionNumber") ?? 0);
                    s.Offset = off; s.Size = Js.L(p, "Size") ?? 0;
                    s.Letter = Js.S(p, "DriveLetter");
                    // The boot partition is the running Windows volume, so it is the one marked
                    // IsWindows.
                    s.IsWindows = Js.B(p, "IsBoot") == true;
                    string tag;
                    // Prot also sets tag, which names a letterless partition below.
                    s.Prot = Prot(p, out tag);
                    string label;
                    if (s.Letter != "")
                    {
                        long? f;
                        if (free.TryGetValue(s.Letter, out f)) s.Free = f;
                        labels.TryGetValue(s.Letter, out label);
                        // The name is the letter followed by "(Windows)" for the boot partition,
                        // or else by the volume label in brackets when one exists; a letter with
                        // no matching volume gets no Free value and no label.
                        s.Name = s.Letter + ":" + (s.IsWindows ? " (Windows)" : !string.IsNullOrEmpty(label) ? " (" + label + ")" : "");
                    }
                    else s.Name = tag ?? "Phân vùng " + s.Number;
                    di.Segs.Add(s);
                    // Max keeps pos from moving backwards when a partition overlaps or lies inside
                    // an earlier one.
                    pos = Math.Max(pos, off + s.Size);
                }
                // Adds the trailing space up to the disk size; for example, on a 500 GB disk whose
                // last partition ends 100 MB early, the 100 MB gap exceeds Slack and shows as
                // free.
                AddFree(di, pos, di.Size);
                res.Add(di);
            }
            // Disks are ordered by number, whatever order the script returned them in.
            res.Sort((a, b) => a.Number.CompareTo(b.Number));
            return res;
        }

        static void AddFree(DiskInfo d, long from, long to)
        {
            // Negative ranges also fail this test, so overlapping partitions never produce a free
            // segment.
            if (to - from < Slack) return;
            Seg s = new Seg();
            // Letter and Prot are set to empty strings so that string checks on a free segment see
            // empty values rather than null.
            s.Disk = d.Number; s.Kind = "free"; s.Name = "Chưa cấp phát"; s.Letter = ""; s.Prot = "";
            s.Offset = from; s.Size = to - from;
            d.Segs.Add(s);
        }

        // Why a partition must not be touched ("" when it may be); tag is the short name of a partition without a letter.
        static string Prot(Dictionary<string, object> p, out string tag)
        {
            string gpt = Js.S(p, "GptType").ToLowerInvariant(), type = Js.S(p, "Type");
            long mbr = Js.L(p, "MbrType") ?? 0;
            // The checks run in a fixed order and the first match wins (EFI, MSR, Recovery, System
            // Reserved, then hidden or Unknown); a partition that matches none gets "" and keeps a
            // null tag.
            tag = null;
            if (gpt.Contains(EfiGuid) || type == "System" || mbr == 0xEF) { tag = "EFI"; return "Phân vùng hệ thống EFI: chứa trình khởi động Windows."; }
            if (gpt.Contains(MsrGuid) || type == "Reserved") { tag = "MSR"; return "Phân vùng MSR dành riêng của Windows."; }
            if (gpt.Contains(RecGuid) || type == "Recovery" || mbr == 0x27) { tag = "Recovery"; return "Phân vùng khôi phục (Recovery) của Windows."; }
            // A system partition that is not the boot partition; the running Windows volume has
            // IsBoot set, so it never lands here.
            if (Js.B(p, "IsSystem") == true && Js.B(p, "IsBoot") != true) { tag = "System Reserved"; return "Phân vùng khởi động hệ thống (System Reserved)."; }
            if (Js.B(p, "IsHidden") == true || type == "Unknown") { tag = "OEM"; return "Phân vùng ẩn / của hãng (OEM)."; }
            return "";
        }

        void FitMap()
        {
            map.Height = map.PreferredHeight;
            // Both the map and the label are docked Top inside the card and nothing fills it, so
            // the card height is their sum plus the card's padding.
            mapCard.Height = map.Height + lSel.Height + mapCard.Padding.Vertical;
        }

        void LoadMap()
        {
            // Clicks are ignored while a read is in flight; the flag and bRefresh are reset only
            // on the UI thread.
            if (loading) return;
            loading = true; bRefresh.Enabled = false;
            status.Text = "Đang đọc bản đồ ổ đĩa...";
            Task.Run(delegate
            {
                List<DiskInfo> d = null;
                string err = null;
                // Runs on a pool thread; any failure of the script or of the parse becomes err and
                // is shown instead of a map.
                try { d = Build(Sys.PS(MapScript, 90)); } catch (Exception ex) { err = ex.Message; }
                // Skips the UI update once the page is disposed, because BeginInvoke needs a live
                // handle.
                if (IsDisposed) return;
                BeginInvoke((Action)delegate
                {
                    loading = false; bRefresh.Enabled = true;
                    if (err != null) { status.Text = "Không đọc được bản đồ ổ đĩa: " + err; logp.Append("Lỗi đọc bản đồ ổ đĩa: " + err); return; }
                    // DiskMapView selects by reference: find the same partition (or the same free space) in the new data.
                    Seg old = map.Selected, sel = null;
                    // Partitions are matched by disk and number, free space by disk and offset,
                    // because free segments always carry number 0; when nothing matches, sel stays
                    // null and the selection is cleared.
                    if (old != null)
                        foreach (DiskInfo di in d)
                            foreach (Seg s in di.Segs)
                                if (s.Disk == old.Disk && s.Kind == old.Kind && (s.Kind == "part" ? s.Number == old.Number : s.Offset == old.Offset)) sel = s;
                    disks = d;
                    map.SetData(d, sel);
                    FitMap();
                    status.Text = d.Count == 0 ? "Không thấy ổ đĩa nào." : d.Count + " ổ đĩa · cập nhật lúc " + DateTime.Now.ToString("HH:mm:ss");
                    // Refreshes the detail line and the buttons for the restored or cleared
                    // selection.
                    ShowSel();
                });
            });
        }

        DiskInfo DiskOf(Seg s)
        {
            // Returns null when nothing is selected or the disk is no longer listed; callers use
            // that as their nothing-selected check.
            foreach (DiskInfo d in disks) if (s != null && d.Number == s.Disk) return d;
            return null;
        }

        void ShowSel()
        {
            Seg s = map.Selected;
            DiskInfo d = DiskOf(s);
            if (d == null) lSel.Text = "Bấm vào một phân vùng để xem chi tiết.";
            else
                lSel.Text = "Disk " + d.Number + " · " + s.Name + (s.Kind == "part" ? " (phân vùng " + s.Number + ")" : "") +
                    " · " + Fmt.Size(s.Size) + (s.Free.HasValue ? " · trống " + Fmt.Size(s.Free.Value) : "") +
                    " · bắt đầu ở " + Fmt.Size(s.Offset) + (s.IsWindows ? " · Windows đang chạy" : "") +
                    (string.IsNullOrEmpty(s.Prot) ? "" : "\r\nKhông được đụng tới: " + s.Prot);
            UpdateButtons();
        }

        bool CanExtend(Seg s)
        {
            // Only an unprotected partition qualifies, and only when the very next segment is free
            // space; a gap smaller than Slack never becomes a segment, so it can never enable
            // this.
            if (s == null || s.Kind != "part" || !string.IsNullOrEmpty(s.Prot)) return false;
            Seg n = map.Next(s);
            return n != null && n.Kind == "free";
        }

        void UpdateButtons()
        {
            Seg s = map.Selected;
            // Reads need only a selection; the write test also needs a lettered partition whose
            // volume reported free space, which StartTest checks again.
            bQuick.Enabled = bFull.Enabled = bHealth.Enabled = !busy && s != null;
            bWrite.Enabled = !busy && s != null && s.Kind == "part" && !string.IsNullOrEmpty(s.Letter) && s.Free.HasValue;
            bExtend.Enabled = !busy && CanExtend(s);
            bStop.Enabled = busy;
            // Refresh is blocked both while an action runs and while a map read is in flight.
            bRefresh.Enabled = !busy && !loading;
        }

        /// <summary>
        /// Every busy change goes through here so the buttons always match the flag.
        /// </summary>
        void SetBusy(bool b) { busy = b; UpdateButtons(); }

        bool Admin(string what)
        {
            if (AppInfo.IsAdmin) return true;
            MessageBox.Show(this, what + " cần quyền quản trị. Mở lại toolkit bằng Run as administrator.",
                "ObreLia Toolkit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // ---------- mo rong ----------

        void Extend()
        {
            Seg s = map.Selected;
            // Rechecks what the button state implied, because the selection or the busy flag can
            // change before the click is handled.
            if (busy || !CanExtend(s) || !Admin("Mở rộng phân vùng")) return;
            Seg n = map.Next(s);
            if (MessageBox.Show(this, "Mở rộng " + s.Name + " (Disk " + s.Disk + ", phân vùng " + s.Number + ") thêm " + Fmt.Size(n.Size) +
                    " chưa cấp phát ngay sau nó?\r\n\r\nNên sao lưu dữ liệu quan trọng trước.",
                    "ObreLia Toolkit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SetBusy(true);
            logp.SetProgress(-1);
            logp.Now.Text = "Đang mở rộng " + s.Name + "...";
            // The name and the disk/partition arguments are copied now, because the map may be
            // reloaded or reselected while the resize runs.
            string name = s.Name, q = "-DiskNumber " + s.Disk + " -PartitionNumber " + s.Number;
            Task.Run(delegate
            {
                // Resizes to the largest size Get-PartitionSupportedSize reports; with
                // ErrorActionPreference set to Stop, any error reaches the catch, which prints
                // ERR| followed by the message, and otherwise the script prints OK.
                string o = Sys.PS("$ErrorActionPreference='Stop'; try { Resize-Partition " + q + " -Size (Get-PartitionSupportedSize " + q + ").SizeMax; 'OK' } catch { 'ERR|' + $_.Exception.Message }", 300).Trim();
                // Success is judged only by the absence of the ERR| marker in the trimmed output.
                bool ok = !o.Contains("ERR|");
                logp.Append("Mở rộng " + name + ": " + (o == "" ? "(không có kết quả)" : o));
                BeginInvoke((Action)delegate
                {
                    SetBusy(false);
                    logp.SetProgress(0);
                    logp.Now.Text = ok ? "✓ Đã mở rộng " + name : "✗ Không mở rộng được " + name + ", mở Nhật ký để xem.";
                    // Reloads the map after either outcome so sizes and free space match the disk.
                    LoadMap();
                });
            });
        }

        // ---------- kiem tra be mat ----------

        void StartTest(string mode)
        {
            Seg s = map.Selected;
            DiskInfo d = DiskOf(s);
            // The same conditions UpdateButtons uses, checked again because this also runs on a
            // click.
            if (busy || d == null || (mode == "write" && (s.Kind != "part" || string.IsNullOrEmpty(s.Letter) || !s.Free.HasValue))) return;
            if (!Admin("Kiểm tra bề mặt ổ")) return;
            test = new DiskSurfaceTest();
            string what;
            if (mode == "write")
            {
                // At most 1 GB and never more than half of the free space.
                long bytes = Math.Min(1073741824L, s.Free.Value / 2);
                // The test file goes at the root of the selected letter; for example, 1.5 GB free
                // gives a 0.75 GB file, and 10 GB free hits the 1 GB cap.
                test.StartFileTest(s.Letter + @":\MiroRia_kiemtra.tmp", bytes);
                what = "Ghi & kiểm " + Fmt.Size(bytes) + " trên " + s.Name;
            }
            else
            {
                // The flag picks sampled reads for the quick mode and a full pass otherwise, over
                // the whole disk size from the map.
                test.StartSurface(d.Number, d.Size, mode == "sample", 1000);
                what = (mode == "sample" ? "Đọc nhanh" : "Đọc toàn bộ") + " Disk " + d.Number + " (" + d.Name + ")";
            }
            SetBusy(true);
            logp.Append("===== " + what + " =====");
            logp.Now.Text = what + "...";
            // The timer starts after SetBusy, and only ShowTest ends the busy state.
            timer.Start();
        }

        void ShowTest()
        {
            // Copied to a local so one tick works on a single test object.
            DiskSurfaceTest t = test;
            if (t == null) return;
            double sec = t.ElapsedMs / 1000.0;
            // Falls back to processed bytes over elapsed time while the test has no average yet;
            // for example, 300 MB in 6 s gives 50 MB/s.
            double avg = t.AvgMBps > 0 ? t.AvgMBps : (sec > 0 ? t.Processed / 1048576.0 / sec : 0);
            // Integer percent; for example, 250 MB of 1000 MB gives 25, and a zero Total gives 0
            // instead of a division by zero.
            int pct = t.Total > 0 ? (int)(t.Processed * 100 / t.Total) : 0;
            string phase = t.Phase == "read-sample" ? "Đọc mẫu ngẫu nhiên" : t.Phase == "read-full" ? "Đọc toàn bộ" :
                t.Phase == "write" ? "Ghi file thử" : t.Phase == "verify" ? "Đọc lại & so sánh" : "Đang mở ổ";
            string[] bn = { "<5 ms", "5-20 ms", "20-50 ms", "50-150 ms", "150-500 ms", "≥500 ms" };
            string lat = "";
            // Labels and counts are paired by index, stopping at the shorter of the two arrays.
            for (int i = 0; i < bn.Length && i < t.Buckets.Length; i++) lat += bn[i] + ": " + t.Buckets[i].ToString("N0") + "   ";
            string txt = phase + "   " + pct + "%   (" + Fmt.Size(t.Processed) + " / " + Fmt.Size(t.Total) + ")   thời gian " + Fmt.Dur(t.ElapsedMs) +
                "\r\nTốc độ MB/s: hiện tại " + t.CurMBps.ToString("N0") + " · trung bình " + avg.ToString("N0") + " · thấp nhất " + t.MinMBps.ToString("N0") +
                (t.Mode == "write" ? " · ghi " + t.WriteMBps.ToString("N0") + " · đọc " + t.ReadMBps.ToString("N0") : "") +
                "\r\nĐộ trễ: " + lat +
                "\r\nLỗi đọc: " + t.ReadErrors + " · lỗi ghi: " + t.WriteErrors + " · sai dữ liệu: " + t.VerifyErrors;
            // The worker only appends to BadList, so reading the first n entries by index is safe while it runs.
            int nb = t.BadList.Count;
            if (nb > 0) txt += "\r\nVị trí lỗi: ";
            // Shows at most 20 positions, followed by the total count when there are more.
            for (int i = 0; i < nb && i < 20; i++) txt += (i > 0 ? ", " : "") + t.BadList[i];
            if (nb > 20) txt += "... (" + nb + ")";
            if (t.Done && t.Error != "") txt += "\r\nLỗi: " + t.Error;
            lRes.Text = txt;
            logp.SetProgress(pct);
            // Until Done, a tick only refreshes the text and progress; the rest runs once, because
            // the timer stops here.
            if (!t.Done) return;
            timer.Stop();
            SetBusy(false);
            logp.SetProgress(0);
            int errs = t.ReadErrors + t.WriteErrors + t.VerifyErrors;
            if (t.Error != "") { logp.Now.Text = "✗ " + t.Error; logp.Append("Lỗi: " + t.Error); }
            else
            {
                // Cancel is tested before the error count, so a stopped test reads as stopped even
                // if it found errors.
                logp.Now.Text = (t.Cancel ? "Đã dừng" : errs == 0 ? "✓ Xong, không có lỗi" : "⚠ Xong, có " + errs + " lỗi") + " · " + Fmt.Dur(t.ElapsedMs);
                logp.Append(logp.Now.Text + " · trung bình " + avg.ToString("N0") + " MB/s");
            }
        }

        // ---------- suc khoe NVMe ----------

        void Health()
        {
            DiskInfo d = DiskOf(map.Selected);
            // Reads the log on the UI thread without setting busy; a null log, reported as not
            // NVMe, is the only failure handled here.
            if (busy || d == null || !Admin("Đọc sức khỏe ổ")) return;
            byte[] log = NvmeHealth.GetHealthLog(d.Number);
            lRes.Text = log == null ? "Không đọc được nhật ký sức khỏe của Disk " + d.Number + " (" + d.Name + "). Chỉ ổ NVMe mới có nhật ký này."
                : "Sức khỏe NVMe - Disk " + d.Number + " (" + d.Name + ")\r\n" + HealthText(log);
            logp.Now.Text = log == null ? "Không đọc được nhật ký sức khỏe của Disk " + d.Number + "." : "Đã đọc sức khỏe Disk " + d.Number + ".";
        }

        // The fields of the NVMe SMART / Health Information log (log page 02h).
        public static string HealthText(byte[] b)
        {
            // The composite temperature is two little-endian bytes in kelvin; for example, 0x2C
            // then 0x01 is 300 K, shown as 27 °C.
            int temp = (b[1] | b[2] << 8) - 273;
            // Byte 0 is the critical warning bitmap, byte 3 the available spare and byte 5 the
            // percentage used; the 16-byte counters at 32 and 48 count units of 1000 blocks of 512
            // bytes, hence the factor 512000, so 2,000 units is 1,024,000,000 bytes.
            return "Cảnh báo nghiêm trọng: " + (b[0] == 0 ? "không" : "0x" + b[0].ToString("X2") + " ⚠ CẢNH BÁO") +
                "\r\nNhiệt độ: " + temp + " °C" +
                "\r\nDự phòng còn lại: " + b[3] + "%" +
                "\r\nĐã dùng: " + b[5] + "% tuổi thọ" +
                "\r\nĐã đọc: " + Fmt.Size((long)(NvmeHealth.U128(b, 32) * 512000)) +
                "\r\nĐã ghi: " + Fmt.Size((long)(NvmeHealth.U128(b, 48) * 512000)) +
                "\r\nSố lần bật: " + NvmeHealth.U128(b, 112).ToString("N0") +
                "\r\nThời gian hoạt động: " + Fmt.Hours(NvmeHealth.U128(b, 128)) +
                "\r\nTắt máy đột ngột: " + NvmeHealth.U128(b, 144).ToString("N0") +
                "\r\nLỗi dữ liệu (media errors): " + NvmeHealth.U128(b, 160).ToString("N0");
        }
    }
}
