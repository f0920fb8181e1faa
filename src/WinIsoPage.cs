/*
 * Builds a Windows installation ISO from a Microsoft ESD file for the release, language and
 * edition kind picked in three drop-downs. Choosing a release fetches its file list on a
 * background task and fills the language list; the chosen language and kind then select one
 * EsdFile. Build checks admin rights and free space, then runs DoBuild on a background thread:
 * download with SHA-1 check, DISM exports into a temporary media folder, then ISO packaging.
 * Worker progress reaches the UI only through BeginInvoke, and the shared cancel flag, set by the
 * stop button, is polled between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiroRia
{
    // Phien ban Windows de dung thang: chon phien ban/ngon ngu/loai,
    // tai file ESD tu may chu Microsoft, kiem SHA-1, dung file Win___.iso bang DISM.
    public class WinIsoPage : UserControl, IPage
    {
        readonly AppConfig cfg;
        readonly ComboBox cRel, cLang, cKind;
        readonly Label lInfo, lNote;
        readonly CheckBox cDelEsd;
        readonly RoundButton bBuild, bStop, bPage, bOpen;
        readonly LogPanel logp;

        /// <summary>
        /// Null until the selected release's catalog loads; Selected, SetBusy and UpdateInfo treat
        /// null as nothing to build.
        /// </summary>
        List<EsdFile> files;
        /// <summary>
        /// busy mirrors the last SetBusy call; cancel is written by the stop button on the UI
        /// thread and read by the worker through the stop delegate in DoBuild.
        /// </summary>
        bool busy, cancel;
        /// <summary>
        /// Path of the last ISO built successfully, used by the open-folder button to select it in
        /// Explorer.
        /// </summary>
        string lastIso;

        public bool IsBusy { get { return busy; } }
        public void OnShown() {}

        public WinIsoPage(AppConfig cfg, List<WinRelease> releases)
        {
            this.cfg = cfg;

            logp = new LogPanel();

            CardPanel card = new CardPanel();
            card.Dock = DockStyle.Top;
            card.Height = Theme.S(330);
            card.Padding = new Padding(Theme.S(22), Theme.S(16), Theme.S(22), Theme.S(16));

            // ax is the caption column and wx the control column; y advances one row at a time,
            // though relayout later repositions everything below the combos.
            int ax = Theme.S(22), wx = Theme.S(190);
            int y = Theme.S(18);
            int step = Theme.S(42);
            int cw = Theme.S(440);

            cRel = Combo(card, "Phiên bản", ax, wx, y, cw); y += step;
            cLang = Combo(card, "Ngôn ngữ", ax, wx, y, cw); y += step;
            cKind = Combo(card, "Loại", ax, wx, y, cw); y += step;
            cKind.Items.Add("Bản thường: Home, Pro, Education... (giống ISO của Microsoft)");
            cKind.Items.Add("Bản doanh nghiệp: Enterprise");
            cKind.SelectedIndex = 0;

            lInfo = new Label();
            lInfo.UseMnemonic = false;
            lInfo.AutoSize = false;
            lInfo.ForeColor = Theme.Muted;
            lInfo.Location = new Point(wx, y);
            lInfo.Size = new Size(Theme.S(720), Theme.S(40));
            card.Controls.Add(lInfo);
            y += Theme.S(44);

            cDelEsd = new CheckBox();
            cDelEsd.Text = "Xóa file ESD sau khi dựng xong ISO (giữ lại nếu còn dựng ngôn ngữ / loại khác)";
            cDelEsd.AutoSize = false;
            cDelEsd.Checked = true;
            cDelEsd.Location = new Point(wx, y);
            card.Controls.Add(cDelEsd);
            y += Theme.S(36);

            bBuild = Theme.Btn("Tải & dựng ISO", true, "\uE896");
            bStop = Theme.Btn("Dừng", false, "\uE71A"); bStop.Enabled = false;
            bOpen = Theme.Btn("Mở thư mục ISO", false, "\uE838");
            // bPage replaces the build controls for releases with no cab, which LoadRelease
            // detects.
            bPage = Theme.Btn("Mở trang tải của Microsoft", true, "\uE774"); bPage.Visible = false;

            FlowLayoutPanel bf = new FlowLayoutPanel();
            bf.AutoSize = true; bf.WrapContents = false; bf.BackColor = Theme.Card;
            bf.Location = new Point(wx - Theme.S(3), y);
            Control[] all = new Control[] { bBuild, bStop, bOpen, bPage };
            foreach (Control b in all) { b.Margin = new Padding(Theme.S(3), 0, Theme.S(7), 0); bf.Controls.Add(b); }
            card.Controls.Add(bf);
            y += Theme.S(50);

            lNote = new Label();
            lNote.UseMnemonic = false;
            lNote.AutoSize = false;
            lNote.ForeColor = Theme.Muted;
            lNote.Location = new Point(ax, y);
            lNote.Size = new Size(Theme.S(820), Theme.S(40));
            lNote.Text = "File ESD tải thẳng từ máy chủ Microsoft (nguồn của Media Creation Tool), kiểm mã SHA-1 rồi dựng ISO bằng DISM có sẵn trong Windows. Cần khoảng 15 GB trống, mất 20-40 phút tùy mạng và máy.";
            card.Controls.Add(lNote);
            bf.BackColor = Color.Transparent;

            // Stacks lInfo, the checkbox, the button row and the note top to bottom, sizing each
            // to the height its wrapped text needs at the current width (never narrower than
            // Theme.S(200)), then resizes the card so it ends just below the note.
            EventHandler relayout = delegate
            {
                Size c = card.ClientSize;
                int pad = Theme.S(22);
                int w = c.Width - pad;
                lInfo.Width = Math.Max(Theme.S(200), w - lInfo.Left);
                // An empty label is measured as "A" so it keeps one line of height instead of
                // collapsing.
                lInfo.Height = TextRenderer.MeasureText(lInfo.Text.Length > 0 ? lInfo.Text : "A", lInfo.Font, new Size(lInfo.Width, 0), TextFormatFlags.WordBreak).Height + Theme.S(4);
                cDelEsd.Top = lInfo.Bottom + Theme.S(6);
                cDelEsd.Width = Math.Max(Theme.S(200), w - cDelEsd.Left);
                cDelEsd.Height = TextRenderer.MeasureText(cDelEsd.Text, cDelEsd.Font, new Size(cDelEsd.Width - Theme.S(22), 0), TextFormatFlags.WordBreak).Height + Theme.S(6);
                bf.Top = cDelEsd.Bottom + Theme.S(12);
                bf.AutoSize = false;
                bf.Size = new Size(Math.Max(Theme.S(200), w - bf.Left), bBuild.Height + Theme.S(2));
                lNote.Top = bf.Top + bf.Height + Theme.S(14);
                lNote.Width = Math.Max(Theme.S(200), w - lNote.Left);
                lNote.Height = TextRenderer.MeasureText(lNote.Text, lNote.Font, new Size(lNote.Width, 0), TextFormatFlags.WordBreak).Height + Theme.S(4);
                int need = lNote.Bottom + Theme.S(16);
                // Only assigned on change, because setting Height raises card.Resize and reruns
                // this handler.
                if (card.Height != need) card.Height = need;
            };
            // Rerun on size changes, on new info text and once the handle exists so the first
            // layout uses real sizes.
            card.Resize += relayout;
            lInfo.TextChanged += relayout;
            this.HandleCreated += relayout;

            Panel rest = new Panel();
            rest.Dock = DockStyle.Fill;
            rest.AutoScroll = true;
            rest.BackColor = Theme.Bg;
            rest.Controls.Add(card);

            this.Controls.Add(rest);
            this.Controls.Add(logp);

            logp.Now.Text = "Chọn phiên bản Windows cần dựng ISO. ISO lưu vào: " + cfg.DownloadDir;

            foreach (WinRelease r in releases) cRel.Items.Add(r);
            cRel.SelectedIndexChanged += delegate { LoadRelease(); };
            cLang.SelectedIndexChanged += delegate { UpdateInfo(); };
            cKind.SelectedIndexChanged += delegate { UpdateInfo(); };

            bBuild.Click += delegate { Build(); };
            // Only raises the flag; the worker stops at its next stop() check, and a running DISM
            // call is not interrupted since RunDism receives no stop delegate.
            bStop.Click += delegate { cancel = true; bStop.Enabled = false; logp.Now.Text = "Đang dừng..."; };
            bPage.Click += delegate { WinRelease r = cRel.SelectedItem as WinRelease; if (r != null) MainForm.OpenUrl(r.page); };
            // Selects the last built ISO in Explorer when it still exists, otherwise opens the
            // download folder, creating it first so Explorer has a target.
            bOpen.Click += delegate
            {
                string dir = cfg.DownloadDir;
                Directory.CreateDirectory(dir);
                if (lastIso != null && File.Exists(lastIso))
                    Process.Start("explorer.exe", "/select,\"" + lastIso + "\"");
                else
                    Process.Start("explorer.exe", "\"" + dir + "\"");
            };

            // Selecting index 1 (not 0) when there are at least two releases triggers LoadRelease
            // through SelectedIndexChanged; with one release nothing is preselected.
            if (cRel.Items.Count > 1) cRel.SelectedIndex = 1;
        }

        /// <summary>
        /// Adds a bold caption at x1 and a list-only combo at x2 on the same row, the caption
        /// nudged down Theme.S(4).
        /// </summary>
        static ComboBox Combo(Control parent, string label, int x1, int x2, int y, int w)
        {
            Label l = new Label();
            l.Text = label;
            l.AutoSize = true;
            l.Font = new Font("Segoe UI Semibold", 9.75f);
            l.Location = new Point(x1, y + Theme.S(4));
            ComboBox cb = new ComboBox();
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Location = new Point(x2, y);
            cb.Width = w;
            parent.Controls.Add(l);
            parent.Controls.Add(cb);
            return cb;
        }

        /// <summary>
        /// Resets catalog state for the newly chosen release. A release with an empty cab shows
        /// only the Microsoft page button and its note; otherwise the catalog loads off the UI
        /// thread and the result is applied back on it.
        /// </summary>
        void LoadRelease()
        {
            WinRelease r = cRel.SelectedItem as WinRelease;
            files = null;
            cLang.Items.Clear();
            lInfo.Text = "";
            if (r == null) return;
            bool pageOnly = string.IsNullOrEmpty(r.cab);
            bPage.Visible = pageOnly;
            bBuild.Visible = !pageOnly; bStop.Visible = !pageOnly; bOpen.Visible = !pageOnly;
            cLang.Enabled = !pageOnly; cKind.Enabled = !pageOnly; cDelEsd.Enabled = !pageOnly;
            if (pageOnly) { lInfo.Text = r.note ?? ""; return; }
            lInfo.Text = "Đang lấy danh sách từ Microsoft...";
            bBuild.Enabled = false;
            Task.Run(delegate
            {
                List<EsdFile> fs = null;
                string err = null;
                try { fs = WinIso.LoadCab(r); } catch (Exception ex) { err = ex.Message; }
                this.BeginInvoke((Action)delegate
                {
                    // Drops the result if another release was picked while this one loaded, so a
                    // slow response cannot overwrite a newer list.
                    if (cRel.SelectedItem != r) return;
                    // On failure files stays null and Build stays disabled, leaving the error
                    // visible.
                    if (err != null) { lInfo.Text = "Không lấy được danh sách: " + err; return; }
                    files = fs;
                    // tom ngon ngu (unique)
                    List<string> seen = new List<string>();
                    // pick keeps the en-us entry's position; without en-us the first language is
                    // chosen.
                    int pick = -1;
                    foreach (EsdFile f in fs)
                    {
                        if (seen.Contains(f.Lang)) continue;
                        seen.Add(f.Lang);
                        // Key holds the language code that Selected matches against; Value is the
                        // caption shown via DisplayMember.
                        cLang.Items.Add(new KeyValuePair<string, string>(f.Lang, f.LangName + " (" + f.Lang + ")"));
                        if (f.Lang == "en-us") pick = cLang.Items.Count - 1;
                    }
                    cLang.DisplayMember = "Value";
                    if (cLang.Items.Count > 0) cLang.SelectedIndex = pick >= 0 ? pick : 0;
                    // Re-enables Build only when no build is running.
                    bBuild.Enabled = !busy;
                    UpdateInfo();
                });
            });
        }

        /// <summary>
        /// Returns the first file whose language equals the chosen code and whose Kind matches the
        /// kind list: index 1 maps to "business", anything else to "consumer". Returns null before
        /// the catalog loads, with no language chosen, or with no matching pair.
        /// </summary>
        EsdFile Selected()
        {
            if (files == null || cLang.SelectedItem == null) return null;
            string lang = ((KeyValuePair<string, string>)cLang.SelectedItem).Key;
            string kind = cKind.SelectedIndex == 1 ? "business" : "consumer";
            foreach (EsdFile f in files) if (f.Lang == lang && f.Kind == kind) return f;
            return null;
        }

        void UpdateInfo()
        {
            EsdFile f = Selected();
            // While files is null the current text (loading or error message) is left in place.
            if (f == null) { if (files != null) lInfo.Text = "Không có loại này cho ngôn ngữ đã chọn."; return; }
            lInfo.Text = "Bản dựng " + f.Build + " · file ESD " + Net.FormatSize(f.Size) + (f.Kind == "business" ? " · Enterprise" : " · Home, Pro, Education...") +
                "\r\nTiếng Việt: Microsoft không phát bộ cài tiếng Việt, cài xong thêm gói ngôn ngữ trong Settings.";
        }

        void SetBusy(bool b)
        {
            busy = b;
            // Build stays disabled after a run if no catalog is loaded.
            bBuild.Enabled = !b && files != null;
            bStop.Enabled = b;
            cRel.Enabled = !b; cLang.Enabled = !b; cKind.Enabled = !b; cDelEsd.Enabled = !b;
        }

        /// <summary>
        /// Validates the selection, admin rights and disk space on the UI thread, derives the
        /// output paths, then hands the work to a background thread.
        /// </summary>
        void Build()
        {
            EsdFile f = Selected();
            WinRelease rel = cRel.SelectedItem as WinRelease;
            if (f == null || rel == null) return;

            if (!AppInfo.IsAdmin)
            {
                MessageBox.Show(this, "Dựng ISO cần quyền quản trị (DISM). Mở lại toolkit bằng Run as administrator.",
                    "ObreLia Toolkit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string dir = cfg.DownloadDir;
            Directory.CreateDirectory(dir);
            string esd = Path.Combine(dir, f.FileName);
            // The ESD size again if it is not on disk yet, plus three times its size for the
            // temporary media folder and the ISO; e.g. a 4 GB ESD not yet downloaded needs 4 + 12
            // = 16 GB, an existing one 12 GB.
            long need = (File.Exists(esd) ? 0 : f.Size) + f.Size * 3; // esd + thu muc tam + iso
            long free = WinIso.FreeSpace(dir);
            // A negative free value skips the warning; otherwise the user may still proceed with
            // Yes.
            if (free >= 0 && free < need)
            {
                DialogResult dr = MessageBox.Show(this, "Ổ chứa thư mục " + dir + " còn " + Net.FormatSize(free) + ", cần khoảng " + Net.FormatSize(need) + ".\r\nĐổi thư mục lưu ở mục Tùy chọn, hoặc bấm Yes để vẫn làm.",
                    "ObreLia Toolkit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr != DialogResult.Yes) return;
            }

            // e.g. id "w11-24h2" becomes "Win11_24h2", uppercased to "WIN11_24H2", then
            // "Win11_24H2"; the last Replace restores the casing the uppercasing removed.
            string tag = rel.id.Replace("w11-", "Win11_").Replace("w10-", "Win10_").ToUpperInvariant().Replace("WIN", "Win");
            string iso = Path.Combine(dir, tag + "_" + f.Build + "_" + f.Lang + "_" + (f.Kind == "business" ? "Enterprise_" : "") + "x64.iso");
            // Fixed scratch folder inside the download folder; the worker deletes it after every
            // run, successful or not.
            string work = Path.Combine(dir, "HK_ISO_tam");
            bool delEsd = cDelEsd.Checked;

            cancel = false;
            SetBusy(true);
            logp.SetOpen(true);
            logp.Append("===== Dựng " + Path.GetFileName(iso) + " =====");

            // The worker catches every exception so the UI callback always runs, SetBusy(false)
            // re-enables the controls and the error text reaches the log.
            Thread th = new Thread(delegate()
            {
                string err = null;
                try { DoBuild(f, esd, work, iso, delEsd); }
                catch (OperationCanceledException) { err = "Đã dừng. Lần sau bấm lại sẽ tải tiếp phần ESD còn thiếu."; }
                catch (Exception ex) { err = ex.Message; }
                WinIso.DeleteDir(work);
                this.BeginInvoke((Action)delegate
                {
                    SetBusy(false);
                    logp.SetProgress(0);
                    if (err == null)
                    {
                        lastIso = iso;
                        logp.Now.Text = "✓ Xong: " + iso;
                        // The ISO size is read here on the UI thread, only after success.
                        logp.Append("Xong: " + iso + " (" + Net.FormatSize(new FileInfo(iso).Length) + "). Ghi ra USB bằng Rufus hoặc chép vào Ventoy.");
                    }
                    else
                    {
                        logp.Now.Text = "✗ " + err;
                        logp.Append("Lỗi: " + err);
                    }
                });
            });
            th.IsBackground = true;
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        // --------- phan lam viec nen ---------

        void Step(string text, int pct)
        {
            // Marshals progress to the UI without waiting; callers pass -1 for pct when no total
            // is known.
            this.BeginInvoke((Action)delegate { logp.Now.Text = text; logp.SetProgress(pct); });
        }

        /// <summary>
        /// Runs on the worker thread in stages, each needing the previous one's output: a verified
        /// ESD, then boot.wim, then install.wim, then the ISO. Any failure throws, and cancellation
        /// throws OperationCanceledException.
        /// </summary>
        void DoBuild(EsdFile f, string esd, string work, string iso, bool delEsd)
        {
            Func<bool> stop = delegate { return cancel; };

            // 1 tai ESD (resume) + kiem SHA-1
            bool ok = false;
            // An ESD of exactly the expected size is hashed before reuse; a wrong hash deletes it
            // and falls through to a fresh download.
            if (File.Exists(esd) && new FileInfo(esd).Length == f.Size)
            {
                logp.Append("Đã có file ESD, kiểm SHA-1...");
                ok = Check(esd, f, stop);
                if (!ok) { logp.Append("File ESD cũ sai mã, tải lại."); File.Delete(esd); }
            }
            if (!ok)
            {
                logp.Append("Tải từ Microsoft: " + f.Url);
                DateTime t0 = DateTime.Now;
                WinIso.DownloadResume(f.Url, esd, f.Size, delegate(long done, long total)
                {
                    // Elapsed time is floored at one second so early callbacks do not divide by
                    // near zero; e.g. 600 MB after 120 s shows 5 MB/s.
                    double sec = Math.Max(1, (DateTime.Now - t0).TotalSeconds);
                    string line = "1/4 Tải ESD: " + Net.FormatSize(done) + " / " + Net.FormatSize(total) + "  (" + Net.FormatSize((long)(done / sec)) + "/s)";
                    // e.g. 1 GB of 4 GB gives 25; done * 100 is computed in long, so large sizes
                    // do not overflow.
                    Step(line, total > 0 ? (int)(done * 100 / total) : -1);
                }, stop, logp.Append);
                // A downloaded file with a wrong hash is deleted so the next attempt starts from
                // nothing instead of continuing corrupt data.
                if (!Check(esd, f, stop)) { File.Delete(esd); throw new Exception("File tải về sai mã SHA-1 (hỏng khi tải). Bấm lại để tải lại."); }
            }
            logp.Append("ESD đúng mã SHA-1 của Microsoft.");

            // 2 bung bo cai, tao boot.wim va install.wim theo ten tung image trong ESD
            WinIso.DeleteDir(work);
            // Stops rather than build on top of leftover files from an earlier run.
            if (Directory.Exists(work)) throw new Exception("Không xóa được thư mục tạm cũ: " + work);
            string media = Path.Combine(work, "media");
            Directory.CreateDirectory(media);

            List<WinIso.WimImage> imgs = WinIso.WimInfo(esd);
            WinIso.WimImage setup = null, pe = null, outer = null;
            List<WinIso.WimImage> editions = new List<WinIso.WimImage>();
            // Sorts images by name; the order of tests matters, since a name containing "setup
            // media" is taken as the media image before the broader "windows setup" test can claim
            // it. Every other image counts as an installable edition.
            foreach (WinIso.WimImage im in imgs)
            {
                string nm = im.Name.ToLowerInvariant();
                if (nm.Contains("setup media")) setup = im;
                else if (nm.Contains("windows pe")) pe = im;
                else if (nm.Contains("windows setup")) outer = im;
                else editions.Add(im);
            }
            // All three special images and at least one edition are required.
            if (setup == null || pe == null || outer == null || editions.Count == 0) throw new Exception("Cấu trúc ESD lạ, không dựng được.");

            if (stop()) throw new OperationCanceledException();
            Step("2/4 Bung bộ cài...", -1);
            // Applies the setup media image as the ISO's file tree.
            WinIso.RunDism("/Apply-Image /ImageFile:\"" + esd + "\" /Index:" + setup.Index + " /ApplyDir:\"" + media + "\"", logp.Append);
            string bootPath = Path.Combine(media, "sources\\boot.wim");
            // Removes the boot.wim that came with the media so the two exports below build it
            // anew, PE first and the bootable setup image second, appended to the same file.
            if (File.Exists(bootPath)) File.Delete(bootPath);
            WinIso.RunDism("/Export-Image /SourceImageFile:\"" + esd + "\" /SourceIndex:" + pe.Index + " /DestinationImageFile:\"" + bootPath + "\" /Compress:max", logp.Append);
            WinIso.RunDism("/Export-Image /SourceImageFile:\"" + esd + "\" /SourceIndex:" + outer.Index + " /DestinationImageFile:\"" + bootPath + "\" /Compress:max /Bootable", logp.Append);
            logp.Append("Đã tạo boot.wim.");

            string installPath = Path.Combine(media, "sources\\install.wim");
            int n = 0;
            foreach (WinIso.WimImage ed in editions)
            {
                if (stop()) throw new OperationCanceledException();
                n++;
                // Progress divides by editions plus one so this stage never reaches 100; e.g. with
                // 4 editions it shows 20, 40, 60, 80.
                Step("3/4 Xuất phiên bản " + n + "/" + editions.Count + ": " + ed.Name, n * 100 / (editions.Count + 1));
                // Each export appends to the same install.wim, keeping the ESD's edition order.
                WinIso.RunDism("/Export-Image /SourceImageFile:\"" + esd + "\" /SourceIndex:" + ed.Index + " /DestinationImageFile:\"" + installPath + "\" /Compress:max", logp.Append);
                logp.Append("  + " + ed.Name);
            }

            // 3 package thanh ISO
            string volume = Regex.Replace(Path.GetFileNameWithoutExtension(iso).ToUpperInvariant(), "[^A-Z0-9_]", "_");
            if (volume.Length > 32) volume = volume.Substring(0, 32);
            WinIso.MakeIso(media, iso, volume, delegate(long done, long total)
            {
                Step("4/4 Ghi ISO: " + Net.FormatSize(done) + " / " + Net.FormatSize(total), total > 0 ? (int)(done * 100 / total) : -1);
            }, stop);

            // Failure to delete the ESD is ignored, because the ISO is already complete by this
            // point.
            if (delEsd)
            {
                try { File.Delete(esd); logp.Append("Đã xóa file ESD."); } catch { }
            }
        }

        /// <summary>
        /// Hashes the file with SHA-1 and compares it to the catalog value ignoring case; an empty
        /// catalog hash skips the check and counts as a pass. The stop delegate lets a long hash be
        /// cancelled.
        /// </summary>
        bool Check(string esd, EsdFile f, Func<bool> stop)
        {
            if (string.IsNullOrEmpty(f.Sha1)) return true;
            string sha = WinIso.Sha1Of(esd, delegate(long d, long t)
            {
                // Shows the same percentage in the text and the bar, or 0% with -1 when the total
                // is unknown.
                Step("Kiểm SHA-1: " + (t > 0 ? d * 100 / t : 0) + "%", t > 0 ? (int)(d * 100 / t) : -1);
            }, stop);
            return string.Equals(sha, f.Sha1, StringComparison.OrdinalIgnoreCase);
        }
    }
}
