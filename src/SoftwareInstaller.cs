/*
 * Downloads and installs one catalog item. Install resolves the version's link, then either reuses
 * a local file whose SHA-256 matches or downloads one, possibly renaming it to the name the
 * download reports. It settles the installer type for auto items, checks the hash and the
 * Authenticode signer, and then extracts, copies, launches or runs the installer. Every failure
 * ends as a message in InstallResult, and the finally block removes the installer and any partial
 * download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace MiroRia
{
    /// <summary>
    /// Outcome of Install. Message carries display text for both success and failure.
    /// </summary>
    public class InstallResult
    {
        public bool Ok;
        public string Message;
    }

    // Cài một phần mềm trong catalog: ghép link (hỗ trợ link luôn mới), tải, kiểm SHA-256,
    // kiểm chữ ký số, giải nén/cài/mở.
    public class SoftwareInstaller
    {
        readonly AppConfig cfg;
        readonly Action<string> log;
        /// <summary>
        /// Volatile so that a write from another thread is seen by the running install. It is
        /// polled by the download callback and checked once more before installing.
        /// </summary>
        public volatile bool CancelRequested;

        public SoftwareInstaller(AppConfig cfg, Action<string> log)
        {
            this.cfg = cfg;
            this.log = log;
        }

        // Ghép một bước link. Kiểu: direct (mặc định), page (có link luôn mới).
        public static string ResolveUrl(CatalogSource src)
        {
            if (src == null || string.IsNullOrEmpty(src.url)) throw new Exception("Catalog thiếu link tải.");
            // The type defaults to direct: direct links go through SheetList.DirectLink, and page
            // links are scraped from the page HTML.
            string type = (src.type ?? "direct").ToLowerInvariant();
            if (type == "direct") return SheetList.DirectLink(src.url);
            if (type == "page")
            {
                string html = Net.GetString(src.url, 30000);
                string best = null;
                // Each match of pattern is a candidate, taking the first capture group when it
                // matched, otherwise the whole match. Without pick "max" the first candidate wins.
                // With "max" the highest version text wins, e.g. "app-1.10.zip" beats
                // "app-1.9.zip" because 10 > 9.
                foreach (Match m in Regex.Matches(html, src.pattern ?? "", RegexOptions.IgnoreCase))
                {
                    string cand = m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value;
                    if (best == null) { best = cand; if (src.pick != "max") break; continue; }
                    if (CompareVersionText(cand, best) > 0) best = cand;
                }
                if (best == null) throw new Exception("Không tìm thấy link bản mới nhất trên trang của hãng (trang có thể đã đổi). Hãy thử bản cố định.");
                // Links taken from HTML may contain entities such as &amp;, so they are decoded
                // before the URI is built.
                best = WebUtility.HtmlDecode(best);
                // A relative link is resolved against base when one is given, otherwise against
                // the page URL.
                Uri baseUri = new Uri(string.IsNullOrEmpty(src.@base) ? src.url : src.@base);
                return new Uri(baseUri, best).ToString();
            }
            throw new Exception("Kiểu nguồn chưa hỗ trợ: " + type);
        }

        /// <summary>
        /// Compares runs of digits left to right as numbers; a missing run counts as -1, so "1.2"
        /// sorts below "1.2.0". Runs longer than 15 digits are cut to their first 15 so long.Parse
        /// cannot overflow. Example: "v2.10" against "v2.9" ties on 2, then 10 &gt; 9 gives a
        /// positive result.
        /// </summary>
        public static int CompareVersionText(string a, string b)
        {
            var ra = Regex.Matches(a, "[0-9]+"); var rb = Regex.Matches(b, "[0-9]+");
            for (int i = 0; i < Math.Max(ra.Count, rb.Count); i++)
            {
                long va = i < ra.Count ? long.Parse(ra[i].Value.Length > 15 ? ra[i].Value.Substring(0,15) : ra[i].Value) : -1;
                long vb = i < rb.Count ? long.Parse(rb[i].Value.Length > 15 ? rb[i].Value.Substring(0,15) : rb[i].Value) : -1;
                if (va != vb) return va.CompareTo(vb);
            }
            return 0;
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with an underscore; for example,
        /// "a/b:c" becomes "a_b_c".
        /// </summary>
        static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        // Ghép đường dẫn con và bảo đảm kết quả nằm bên trong thư mục gốc.
        static string CombineInside(string baseDir, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(baseDir, rel));
            // The root gets exactly one trailing separator so a sibling such as C:\Apps2 is not
            // accepted as inside C:\Apps. GetFullPath collapses "..", so "..\x" fails the prefix
            // check and throws.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Đường dẫn nằm ngoài thư mục cho phép: " + rel);
            return full;
        }

        /// <summary>
        /// Returns the hash as uppercase hex; callers compare ignoring case, so catalog values may
        /// use either case.
        /// </summary>
        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var h = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        // Cài. progress(pct, text): pct 0..100, hoặc -1 = chỉ đổi chữ.
        public InstallResult Install(SoftItem it, string versionId, Action<int, string> progress)
        {
            var r = new InstallResult();
            string file = null;
            // type and file are declared outside the try so the finally block can decide what to
            // delete. A missing type means exe.
            string type = (it.type ?? "exe").ToLowerInvariant();
            try
            {
                var v = it.GetVersion(versionId);
                if (v == null) throw new Exception("Catalog chưa khai báo phiên bản nào.");
                // Version args override item args; an empty string means no arguments.
                string args = v.args ?? it.args ?? "";

                progress(0, "Đang lấy link...");
                string url = ResolveUrl(v.source);
                log(it.name + " [" + v.label + "]: " + url);

                // The file name comes from the version, else the last URL path segment, else the
                // id plus an extension by type. For example, id "tool" with type zip gives
                // "tool.zip".
                string fileName = !string.IsNullOrEmpty(v.file) ? v.file : Path.GetFileName(new Uri(url).LocalPath);
                if (string.IsNullOrEmpty(fileName)) fileName = it.id + (type == "msi" ? ".msi" : type == "zip" ? ".zip" : ".exe");
                fileName = SafeFileName(fileName);
                Directory.CreateDirectory(cfg.DownloadDir);
                file = Path.Combine(cfg.DownloadDir, fileName);

                // Dùng file đã có sẵn nếu SHA-256 khớp (vd: bản tải qua mạng khác, xong mạng nhà mở lại).
                bool alreadyHave = false;
                // A local file is reused only when a hash is known. The BoCai folder next to the
                // exe is tried before the download folder, and a match there is copied into the
                // download folder so later steps work on one path.
                if (!string.IsNullOrEmpty(v.sha256))
                {
                    string bocai = Path.Combine(Path.Combine(AppConfig.ExeDir, "BoCai"), fileName);
                    foreach (string cand in new[] { bocai, file })
                    {
                        if (!File.Exists(cand)) continue;
                        progress(0, "Kiểm file có sẵn...");
                        if (string.Equals(Sha256(cand), v.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            if (cand != file) File.Copy(cand, file, true);
                            alreadyHave = true;
                            log("  Dùng file có sẵn, khỏi tải: " + cand);
                            break;
                        }
                    }
                }

                if (!alreadyHave)
                    {
                    // Percent is done * 100 / total; for example, 5 MB of 20 MB gives 25. When the
                    // total is unknown, the percent stays 0 and only the byte count changes. The
                    // last delegate lets the download stop once CancelRequested is set.
                    string actualName = Net.Download(url, file,
                    (done, total) =>
                    {
                        if (total > 0) progress((int)(done * 100 / total), "Đang tải " + (done * 100 / total) + "% (" + Net.FormatSize(done) + "/" + Net.FormatSize(total) + ")");
                        else progress(0, "Đang tải " + Net.FormatSize(done));
                    },
                    () => CancelRequested);
                    // The file is renamed to the name the download reports only when the catalog
                    // fixed no name and either the item is custom or the guessed name has no
                    // extension. An existing file with that name is replaced.
                    if (string.IsNullOrEmpty(v.file) && !string.IsNullOrEmpty(actualName) && (it.custom || Path.GetExtension(fileName).Length == 0))
                    {
                        string realPath = Path.Combine(cfg.DownloadDir, SafeFileName(actualName));
                        if (!string.Equals(realPath, file, StringComparison.OrdinalIgnoreCase))
                        {
                            if (File.Exists(realPath)) File.Delete(realPath);
                            File.Move(file, realPath);
                            file = realPath;
                        }
                    }
                    log("  Đã tải " + Path.GetFileName(file) + " (" + Net.FormatSize(new FileInfo(file).Length) + ")");
                }

                // Tự nhận loại bộ cài theo đuôi file tải về
                if (type == "auto")
                {
                    // Auto items choose a type from the extension. .msi defaults to "/qn
                    // /norestart" when no args are given, and .zip is extracted. .exe uses the
                    // given args, then a guessed silent switch, then a manual run. Any other
                    // extension is only downloaded.
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".msi") { type = "msi"; if (args.Length == 0) args = "/qn /norestart"; }
                    else if (ext == ".zip") type = "zip";
                    else if (ext == ".exe")
                    {
                        if (args.Length > 0) type = "exe";
                        else
                        {
                            string guessed = SheetList.GuessSilentArgs(file, out string flavor);
                            if (guessed != null)
                            {
                                type = "exe"; args = guessed;
                                log("  Nhận ra bộ cài " + flavor + ", cài im lặng: " + guessed);
                            }
                            else
                            {
                                type = "run";
                                log("  Không nhận ra loại bộ cài, sẽ mở để tự bấm cài.");
                            }
                        }
                    }
                    else type = "download";
                }

                // SHA-256 nếu catalog có
                if (!string.IsNullOrEmpty(v.sha256))
                {
                    // The hash is checked after any rename, including for a reused file, so the
                    // file that gets installed is the one that was hashed.
                    progress(100, "Đang kiểm mã SHA-256...");
                    string got = Sha256(file);
                    if (!string.Equals(got, v.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Mã SHA-256 không khớp: file tải về khác bản đã kiểm, không cài để an toàn.");
                    log("  SHA-256 khớp.");
                }

                // Chữ ký số cho bộ cài Windows
                if (type == "msi" || type == "exe" || type == "run" || type == "portable")
                {
                    // Zip and download types skip the signature check.
                    progress(100, "Đang kiểm chữ ký số...");
                    string signer; int code;
                    bool valid = Authenticode.Verify(file, out signer, out code);
                    // When the catalog lists publishers, a valid signature is required and the
                    // signer subject must contain one of them, ignoring case. Without a list, an
                    // unsigned file is only logged.
                    if (it.publisher != null && it.publisher.Count > 0)
                    {
                        if (!valid) throw new Exception("Chữ ký số không hợp lệ (mã 0x" + code.ToString("X8") + "), không cài để an toàn.");
                        bool ok = false;
                        foreach (var pub in it.publisher) if (signer != null && signer.IndexOf(pub, StringComparison.OrdinalIgnoreCase) >= 0) ok = true;
                        if (!ok) throw new Exception("Chữ ký không phải của hãng (" + signer + "), không cài để an toàn.");
                        log("  Chữ ký hợp lệ: " + ShortSigner(signer));
                    }
                    else log("  " + (valid ? "Có chữ ký: " + ShortSigner(signer) : "Bộ cài không có chữ ký số (catalog cho phép)."));
                }

                // Last cancel check; after this point the install runs to completion.
                if (CancelRequested) throw new OperationCanceledException("Đã dừng theo yêu cầu.");

                progress(-1, "Đang cài đặt...");
                if (type == "zip")
                {
                    string dir = CombineInside(AppConfig.AppsDir, it.id);
                    // Any earlier extraction is removed first, since extracting over existing
                    // files would throw.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    Directory.CreateDirectory(dir);
                    ZipFile.ExtractToDirectory(file, dir);
                    // The exe is looked up at its relative path, then by name anywhere in the
                    // folder. Custom items with no match fall back to the first .exe at the top
                    // level, then anywhere.
                    string exePath = string.IsNullOrEmpty(it.exe) ? null : CombineInside(dir, it.exe);
                    if (exePath != null && !File.Exists(exePath))
                    {
                        string[] found = Directory.GetFiles(dir, it.exe, SearchOption.AllDirectories);
                        exePath = found.Length > 0 ? found[0] : null;
                    }
                    if (exePath == null && it.custom)
                    {
                        string[] exes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                        if (exes.Length == 0) exes = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories);
                        if (exes.Length > 0) exePath = exes[0];
                    }
                    // Shortcuts go to the common desktop and the common Start menu programs
                    // folder. They are made only when a shortcut name is given, or derived from
                    // the item name for custom items.
                    string scName = !string.IsNullOrEmpty(it.shortcut) ? it.shortcut : (it.custom ? SafeFileName(it.name) : null);
                    if (exePath != null && !string.IsNullOrEmpty(scName))
                    {
                        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                        string programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                        Shortcut.Create(Path.Combine(desktop, scName + ".lnk"), exePath, Path.GetDirectoryName(exePath));
                        Shortcut.Create(Path.Combine(programs, scName + ".lnk"), exePath, Path.GetDirectoryName(exePath));
                        log("  Đã tạo shortcut \"" + scName + "\" ngoài Desktop.");
                    }
                    log("  Đã giải nén vào " + dir);
                    r.Ok = true; r.Message = "Xong";
                }
                else if (type == "portable")
                {
                    string dir = CombineInside(AppConfig.AppsDir, it.id);
                    Directory.CreateDirectory(dir);
                    // The file is copied rather than moved, so the cleanup in finally can still
                    // delete the downloaded original.
                    string exePath = CombineInside(dir, string.IsNullOrEmpty(it.exe) ? Path.GetFileName(file) : it.exe);
                    File.Copy(file, exePath, true);
                    string scName = !string.IsNullOrEmpty(it.shortcut) ? it.shortcut : SafeFileName(it.name);
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                    string programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                    Shortcut.Create(Path.Combine(desktop, scName + ".lnk"), exePath, dir);
                    Shortcut.Create(Path.Combine(programs, scName + ".lnk"), exePath, dir);
                    log("  Đã chép vào " + dir + " và tạo shortcut \"" + scName + "\" ngoài Desktop.");
                    r.Ok = true; r.Message = "Xong (bấm shortcut ngoài Desktop để mở)";
                }
                else if (type == "run")
                {
                    // The installer is handed to the user, and its file is kept because the
                    // finally block skips deletion for run.
                    Process.Start(file);
                    r.Ok = true; r.Message = it.custom ? "Đã mở bộ cài, làm tiếp trên cửa sổ của nó" : "Đã mở " + it.name + ", làm tiếp trên cửa sổ của nó";
                }
                else if (type == "download")
                {
                    // explorer's /select switch opens the download folder with the file
                    // highlighted.
                    Process.Start("explorer.exe", "/select,\"" + file + "\"");
                    r.Ok = true; r.Message = "Đã tải về " + Path.GetFileName(file);
                }
                else
                {
                    ProcResult res;
                    // MSI packages go through msiexec from the system folder. Both paths wait up
                    // to 2,700,000 ms, which is 45 minutes.
                    if (type == "msi")
                        res = Proc.RunInstaller(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + file + "\" " + args, 2700000);
                    else
                        res = Proc.RunInstaller(file, args, 2700000);
                    if (res.TimedOut) throw new Exception("Cài quá 45 phút chưa xong, đã bỏ qua.");

                    int code = res.ExitCode;
                    // Besides zero, 3010 and 1641 count as success and are reported as needing a
                    // restart. The item may list extra success codes.
                    bool ok = code == 0 || code == 3010 || code == 1641 || (it.success_codes != null && it.success_codes.Contains(code));
                    if (!ok) throw new Exception(ExitText(code));
                    r.Ok = true;
                    r.Message = (code == 3010 || code == 1641) ? "Xong, cần khởi động lại máy" : "Xong";
                    log("  Mã kết thúc: " + code);
                }
            }
            catch (WebException e)
            {
                // An HTTP error response reports its status code, with a note for 404; other web
                // failures report the exception message.
                var resp = e.Response as HttpWebResponse;
                r.Ok = false;
                r.Message = resp != null ? "Lỗi tải: máy chủ báo " + (int)resp.StatusCode + (resp.StatusCode == HttpStatusCode.NotFound ? " (không có file)" : "") : "Lỗi mạng: " + e.Message;
            }
            catch (Exception e)
            {
                r.Ok = false;
                r.Message = e.Message;
            }
            finally
            {
                // The installer is deleted only after success and when the config does not keep
                // installers. Run and download files stay because the user still needs them.
                if (file != null && !cfg.KeepInstallers && r.Ok && type != "run" && type != "download")
                {
                    try { File.Delete(file); } catch { }
                }
                // A leftover .part file from an interrupted download is removed whenever a file
                // path was set.
                if (file != null && File.Exists(file + ".part")) { try { File.Delete(file + ".part"); } catch { } }
            }
            return r;
        }

        /// <summary>
        /// Returns the CN value of a subject and strips quotes when it is quoted; for example,
        /// CN="A, B", O=C gives A, B. Without a CN it returns the whole subject.
        /// </summary>
        static string ShortSigner(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return "(không rõ)";
            var m = Regex.Match(subject, @"CN=(""[^""]+""|[^,]+)");
            return m.Success ? m.Groups[1].Value.Trim('"') : subject;
        }

        /// <summary>
        /// Maps known installer exit codes to messages; any other code is reported by its number.
        /// </summary>
        static string ExitText(int ec)
        {
            switch (ec)
            {
                case 1602: return "Đã hủy cài đặt (mã 1602).";
                case 1603: return "Bộ cài báo lỗi nghiêm trọng (mã 1603).";
                case 1618: return "Windows đang cài một chương trình khác, thử lại sau (mã 1618).";
                case 1638: return "Đã có bản khác của phần mềm này (mã 1638).";
                case 1925: return "Thiếu quyền quản trị (mã 1925).";
                default: return "Bộ cài kết thúc với mã lỗi " + ec + ".";
            }
        }
    }
}
