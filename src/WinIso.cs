/*
 * Builds Windows installation ISOs from Microsoft's published ESD files. It keeps a fixed list of
 * releases and downloads a release's catalog cabinet, which it expands to list x64 ESD files. It
 * downloads a chosen file with HTTP Range resume, hashes it with SHA-1, reads and applies its
 * images through dism.exe, and packs a media folder into a bootable UDF ISO through IMAPI2 COM
 * objects. The methods share no state, so the caller chooses the order. Downloads and ISO writing
 * both go to a ".part" file that is renamed to the target only after success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace MiroRia {
    public static class WinIso {

        // ===== danh sách dựng sẵn =====
        public static List<WinRelease> Defaults() {
            return new List<WinRelease> {
                R("w11-latest", "Windows 11 mới nhất (25H2) - trang Microsoft", null,
                  "https://www.microsoft.com/vi-vn/software-download/windows11",
                  "Microsoft chỉ phát bản mới nhất qua trang tải chính thức: bấm nút mở trang, chọn Windows 11 rồi tải ISO. Hoặc dựng 24H2 rồi chạy Windows Update để lên 25H2."),
                R("w11-24h2", "Windows 11 24H2 (26100)", "https://download.microsoft.com/download/8e0c23e7-ddc2-45c4-b7e1-85a808b408ee/Products-Win11-24H2-6B.cab", null, null),
                R("w11-23h2", "Windows 11 23H2 (22631)", "https://download.microsoft.com/download/6/2/b/62b47bc5-1b28-4bfa-9422-e7a098d326d4/products_win11_20231208.cab", null, null),
                R("w11-22h2", "Windows 11 22H2 (22621)", "https://download.microsoft.com/download/b/1/9/b19bd7fd-78c4-4f88-8c40-3e52aee143c2/products_win11_20230510.cab.cab", null, null),
                R("w10-22h2", "Windows 10 22H2 (19045)", "https://download.microsoft.com/download/7/9/c/79cbc22a-0eea-4a0d-89c0-054a1b3aa8e0/products.cab", null, null),
            };
        }
        static WinRelease R(string id, string name, string cab, string page, string note) {
            return new WinRelease { id = id, name = name, cab = cab, page = page, note = note };
        }

        // ===== tải + đọc danh sách ISO của Microsoft (file .cab XML) =====
        public static List<EsdFile> LoadCab(WinRelease rel) {
            // Each release gets its own temp folder keyed by id, so catalogs of different releases
            // never overwrite each other.
            string td = Path.Combine(Path.GetTempPath(), "MiroRia_wincab", rel.id);
            Directory.CreateDirectory(td);
            string cab = Path.Combine(td, "products.cab");
            Net.Download(rel.cab, cab, null, null);

            string xmlDir = Path.Combine(td, "x");
            // The extraction folder is emptied first so that files[0] below can only be the XML
            // from this cab, not one left from an earlier run.
            if (Directory.Exists(xmlDir)) Directory.Delete(xmlDir, true);
            Directory.CreateDirectory(xmlDir);
            // The expand.exe exit code is not read. An empty output folder is the only failure
            // that is detected.
            Proc.Run(Path.Combine(Environment.SystemDirectory, "expand.exe"),
                     "\"" + cab + "\" -F:* \"" + xmlDir + "\"", 60000);
            string[] files = Directory.GetFiles(xmlDir);
            if (files.Length == 0) throw new Exception("Không giải nén được danh sách của Microsoft.");

            var doc = new XmlDocument();
            doc.Load(files[0]);
            var byName = new Dictionary<string, EsdFile>();
            // The catalog lists the same file once per edition. Entries are therefore grouped by
            // FileName, and the first node supplies the metadata while every node adds its
            // edition. For example, two nodes with one FileName, Professional and Home, become one
            // EsdFile with Editions [Professional, Home].
            foreach (XmlNode n in doc.SelectNodes("//File")) {
                var arch = Txt(n, "Architecture");
                if (!string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase)) continue;
                var fn = Txt(n, "FileName");
                if (string.IsNullOrEmpty(fn)) continue;
                EsdFile f;
                if (!byName.TryGetValue(fn, out f)) {
                    f = new EsdFile();
                    f.FileName = fn; f.Arch = arch;
                    f.Lang = Txt(n, "LanguageCode"); f.LangName = Txt(n, "Language");
                    f.Sha1 = Txt(n, "Sha1"); f.Url = Txt(n, "FilePath");
                    // An unparsable or missing Size leaves 0, which DownloadResume treats as
                    // unknown length.
                    long.TryParse(Txt(n, "Size"), out f.Size);
                    f.Kind = fn.IndexOf("CLIENTBUSINESS", StringComparison.OrdinalIgnoreCase) >= 0 ? "business" : "consumer";
                    byName[fn] = f;
                }
                f.Editions.Add(Txt(n, "Edition"));
            }
            var list = new List<EsdFile>(byName.Values);
            // Ordered by language name, ignoring case. List.Sort is not stable, so files sharing a
            // language name may come out in any order.
            list.Sort(delegate(EsdFile a, EsdFile b) { return string.Compare(a.LangName, b.LangName, StringComparison.OrdinalIgnoreCase); });
            return list;
        }

        /// <summary>
        /// Returns the trimmed text of a direct child element, or "" when it is absent, never null.
        /// </summary>
        static string Txt(XmlNode n, string name) {
            XmlNode c = n.SelectSingleNode(name);
            return c != null ? c.InnerText.Trim() : "";
        }

        // ===== tải file with resume theo HTTP Range: ngắt mạng / tắt máy là tải tiếp, không tải lại =====
        public static void DownloadResume(string url, string path, long size, Action<long, long> progress,
                                          Func<bool> cancelled, Action<string> log) {
            // The length of the .part file is the resume offset, so a restart of the program
            // continues where it stopped.
            string part = path + ".part";
            int fails = 0;
            while (true) {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // With a known size and a complete .part file, the loop ends without a request.
                if (size > 0 && have >= size) break;                     // đủ rồi
                try {
                    var req = Net.Create(url, 60000);
                    // Decompression stays off so the counted bytes match on-disk offsets used for
                    // Range.
                    req.AutomaticDecompression = DecompressionMethods.None;
                    if (have > 0) req.AddRange(have);
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        // If the server ignores the range and sends the whole body (200), the
                        // offset resets so FileMode.Create truncates instead of appending a full
                        // copy after the old bytes.
                        if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;  // máy chủ không cho tải tiếp
                        using (var s = resp.GetResponseStream())
                        using (var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20)) {
                            byte[] buf = new byte[1 << 18];
                            long got = have;
                            DateTime t = DateTime.MinValue;
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                                fs.Write(buf, 0, n); got += n;
                                // Cancellation is checked after each write, so the chunk already
                                // received stays in .part for a later resume.
                                if (cancelled()) throw new OperationCanceledException("Đã dừng theo yêu cầu.");
                                // Progress is throttled to about every 400 ms. Because t starts at
                                // MinValue, the first chunk reports at once.
                                if ((DateTime.Now - t).TotalMilliseconds > 400) { t = DateTime.Now; progress(got, size); }
                            }
                            progress(got, size);
                        }
                    }
                    // When the size is unknown, any stream that ends counts as done. A short file
                    // throws: for size 4,000,000,000 ending at 3,000,000,000, the IOException
                    // triggers a retry with Range starting at 3,000,000,000.
                    if (size <= 0 || new FileInfo(part).Length >= size) break;    // xong
                    throw new IOException("Tải thiếu dữ liệu.");
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception ex) {
                    // The counter is never reset by partial progress, so the ninth failure overall
                    // ends the download.
                    fails++;
                    if (fails > 8) throw new Exception("Mạng lỗi nhiều lần, dừng tải: " + ex.Message);
                    log("Mạng lỗi (" + ex.Message + "), thử tải tiếp lần " + fails + "...");
                    // If cancelled during this wait, the next attempt throws after its first
                    // chunk.
                    for (int i = 0; i < 10 && !cancelled(); i++) Thread.Sleep(500);   // ~5 giây, huỷ được
                }
            }
            // Any existing target is replaced, and the file is renamed only after the loop
            // completes.
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }

        // ===== SHA1 theo khối 1MB, báo tiến độ =====
        public static string Sha1Of(string path, Action<long, long> progress, Func<bool> cancelled) {
            using (SHA1 sha = SHA1.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
                byte[] buf = new byte[1 << 20];
                long done = 0, total = fs.Length;
                DateTime t = DateTime.MinValue;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if (cancelled()) throw new OperationCanceledException("Đã dừng theo yêu cầu.");
                    if ((DateTime.Now - t).TotalMilliseconds > 400) { t = DateTime.Now; progress(done, total); }
                }
                // The empty final block finishes the hash. sha.Hash is not available before it.
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        // ===== dism.exe =====
        public static string Dism { get { return Path.Combine(Environment.SystemDirectory, "dism.exe"); } }

        public static List<WimImage> WimInfo(string wim) {
            // /English keeps the "Index" and "Name" labels fixed so the regexes match whatever the
            // system language. The exit code is not checked; an empty result is the failure
            // signal.
            var r = Proc.Run(Dism, "/English /Get-WimInfo /WimFile:\"" + wim + "\"", 300000);
            var list = new List<WimImage>();
            WimImage cur = null;
            foreach (var line in r.Output.Split('\n')) {               // chỉ lấy Index + Name của từng bản trong ESD
                var m = Regex.Match(line, @"^\s*Index\s*:\s*(\d+)");
                // An Index line opens a new entry and the next Name line fills it. A Name
                // appearing before any Index is ignored.
                if (m.Success) { cur = new WimImage { Index = int.Parse(m.Groups[1].Value), Name = "" }; list.Add(cur); continue; }
                m = Regex.Match(line, @"^\s*Name\s*:\s*(.+)$");
                if (m.Success && cur != null) cur.Name = m.Groups[1].Value.Trim();
            }
            if (list.Count == 0) throw new Exception("DISM không đọc được file ESD: " + Tail(r.Output));
            return list;
        }

        public class WimImage { public int Index; public string Name; }

        public static void RunDism(string args, Action<string> log) {
            // Adds /English and allows up to four hours. A nonzero exit code throws with the last
            // lines of output.
            var r = Proc.Run(Dism, "/English " + args, 4 * 3600 * 1000);  // tối đa 4 tiếng
            if (r.ExitCode != 0) throw new Exception("DISM lỗi (mã " + r.ExitCode + "): " + Tail(r.Output));
        }

        static string Tail(string s) {
            s = (s ?? "").Trim();
            var lines = s.Split('\n');
            var keep = new List<string>();
            foreach (var l in lines) {
                var t = l.Trim();
                // Blank lines and lines starting with "[" (DISM's progress bars) are dropped.
                if (t.Length > 0 && !t.StartsWith("[")) keep.Add(t);
            }
            int from = Math.Max(0, keep.Count - 3);
            return string.Join(" ", keep.GetRange(from, keep.Count - from).ToArray());
        }

        // ===== đóng gói thư mục thành ISO khởi động bằng IMAPI2 =====
        public static void MakeIso(string mediaDir, string iso, string label, Action<long, long> progress, Func<bool> cancelled) {
            dynamic fsi = Activator.CreateInstance(Type.GetTypeFromProgID("IMAPI2FS.MsftFileSystemImage"));
            // FreeMediaBlocks = 0 below removes IMAPI2's media size cap so large images fit.
            fsi.FileSystemsToCreate = 4;                 // UDF
            fsi.UDFRevision = 0x102;
            fsi.FreeMediaBlocks = 0;
            fsi.VolumeName = label;

            // 0 = BIOS (etfsboot), 239 (0xEF) = UEFI (efisys)
            var bootStreams = new List<object>();        // đóng lại sau khi ghi xong ISO
            var opts = new List<object>();
            dynamic result = null;
            System.Runtime.InteropServices.ComTypes.IStream stream = null;
            // A 4-byte unmanaged cell that IStream.Read fills with the byte count. It is freed in
            // finally.
            IntPtr pcb = Marshal.AllocHGlobal(4);
            // The try starts before the boot streams open, so a failure in any later step still releases them.
            try {
                string bios = Path.Combine(mediaDir, @"boot\etfsboot.com");
                string uefi = Path.Combine(mediaDir, @"efi\microsoft\boot\efisys.bin");
                // At least one of the BIOS and UEFI boot files must exist. When both are found,
                // the BIOS entry is added first.
                if (File.Exists(bios)) opts.Add(BootOpt(bios, 0, bootStreams));
                if (File.Exists(uefi)) opts.Add(BootOpt(uefi, 0xef, bootStreams));
                if (opts.Count == 0) throw new Exception("Thiếu file khởi động (etfsboot.com / efisys.bin) trong bộ cài.");
                fsi.BootImageOptionsArray = opts.ToArray();

                // false adds the contents of mediaDir at the image root rather than the folder
                // itself.
                fsi.Root.AddTree(mediaDir, false);
                result = fsi.CreateResultImage();
                stream = (System.Runtime.InteropServices.ComTypes.IStream)result.ImageStream;
                long totalBlocks = (long)result.TotalBlocks;
                // The expected total for progress. For example, 2,500,000 blocks × 2048 bytes =
                // 5,120,000,000.
                long bytes = totalBlocks * (long)result.BlockSize;

                byte[] buf = new byte[1 << 20];
                // Written to .part. An exception or cancellation leaves that file and skips the
                // rename below.
                using (var outFs = new FileStream(iso + ".part", FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                    long done = 0;
                    DateTime t = DateTime.MinValue;
                    while (true) {
                        // Reads until the stream reports zero bytes.
                        stream.Read(buf, buf.Length, pcb);
                        int n = Marshal.ReadInt32(pcb);
                        if (n <= 0) break;
                        outFs.Write(buf, 0, n);
                        done += n;
                        if (cancelled()) throw new OperationCanceledException("Đã dừng theo yêu cầu.");
                        if ((DateTime.Now - t).TotalMilliseconds > 400) { t = DateTime.Now; progress(done, bytes); }
                    }
                    progress(done, bytes);
                }
            } finally {
                // COM objects are released and boot streams closed, then finalizers run, so that
                // handles on files in mediaDir are let go and DeleteDir can remove the folder.
                Marshal.FreeHGlobal(pcb);
                try { Marshal.FinalReleaseComObject(stream); } catch { }
                // stream khởi động mở trên file của bộ cài - đóng lại để nhả file
                foreach (object o in bootStreams) { try { ((dynamic)o).Close(); } catch { } }
                try { Marshal.FinalReleaseComObject(result); } catch { }
                try { Marshal.FinalReleaseComObject(fsi); } catch { }
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            if (File.Exists(iso)) File.Delete(iso);
            File.Move(iso + ".part", iso);
        }

        static object BootOpt(string file, int platform, List<object> streams) {
            // Type 1 makes the stream binary before loading. The stream must stay open until
            // IMAPI2 has read the image, so it goes into the caller's list, which MakeIso closes
            // in finally.
            dynamic st = Activator.CreateInstance(Type.GetTypeFromProgID("ADODB.Stream"));
            st.Open();
            st.Type = 1;                                 // binary
            st.LoadFromFile(file);
            streams.Add(st);                             // nuôi sống tới khi IMAPI2 đọc xong
            dynamic opt = Activator.CreateInstance(Type.GetTypeFromProgID("IMAPI2FS.BootOptions"));
            opt.AssignBootImage(st);
            // The platform is 0 for BIOS or 0xEF for UEFI, as passed by MakeIso. Emulation 0 boots
            // the image without disk emulation.
            opt.PlatformId = platform;
            opt.Emulation = 0;                           // không emulate đĩa, boot thẳng
            opt.Manufacturer = "Microsoft";
            return opt;
        }

        public static void DeleteDir(string dir) {
            // Makes up to six attempts. Attributes are reset to Normal first because read-only
            // files block Directory.Delete. After a failure it collects garbage and waits 1.5 s
            // for released handles, about 7.5 s at most. If the folder still exists at the end, it
            // returns without an error.
            for (int i = 0; i < 6 && Directory.Exists(dir); i++) {
                try {
                    foreach (var p in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        File.SetAttributes(p, FileAttributes.Normal);
                    Directory.Delete(dir, true);
                } catch {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Threading.Thread.Sleep(1500);
                }
            }
        }

        public static long FreeSpace(string dir) {
            // Free bytes on the drive holding dir, with relative paths resolved first. Any
            // exception yields -1, so callers should treat a negative value as unknown.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
            catch { return -1; }
        }
    }
}
