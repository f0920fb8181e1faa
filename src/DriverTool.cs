/*
 * Builds a list of the third-party driver packages held in the Windows driver store, exports
 * chosen ones into a backup folder through pnputil, records them in a JSON manifest, and later
 * reads such a folder back to reinstall them. ScanInstalled starts from the oem-name-to-package
 * map of GetOemPackages, fills details first from WMI signed-driver rows and then from each
 * package's own .inf through InfReader, and sorts by class and device text. Export and
 * WriteManifest are called for each backup, and the manifest is merged with any earlier one by
 * package name. ScanBackup reads that manifest, rescans every .inf under the folder and flags
 * packages already present, and Restore adds one package by its .inf path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Text;
using System.Web.Script.Serialization;

namespace MiroRia
{
    /// <summary>
    /// One driver package as shown to the user. Each source fills only fields that are still empty,
    /// so the first source to supply a value wins. Oem is set only by installed scans, InfPath only
    /// by backup scans, and AlreadyInstalled only by ScanBackup.
    /// </summary>
    public class DriverEntry
    {
        public string Oem { get; set; }        // oem12.inf trong Windows
        public string Package { get; set; }    // tên thư mục gói
        public string InfPath { get; set; }    // đường dẫn file .inf (khi khôi phục từ sao lưu)
        /// <summary>
        /// Device names joined with "; ", or placeholder text when no attached device uses the
        /// package; also the second sort key.
        /// </summary>
        public string Devices { get; set; }
        public string Provider { get; set; }
        public string Version { get; set; }
        public string Date { get; set; }
        /// <summary>
        /// Holds the raw Windows class name until ClassName turns it into display text.
        /// </summary>
        public string Class { get; set; }
        public bool AlreadyInstalled { get; set; }
    }

    /// <summary>
    /// Shape of drivers.json; the lowercase property names become the JSON keys as
    /// JavaScriptSerializer writes them.
    /// </summary>
    public class DriverManifest
    {
        public string tool { get; set; }
        public string computer { get; set; }
        public string model { get; set; }
        public string windows { get; set; }
        public string created { get; set; }
        /// <summary>
        /// Entries written here carry only Package, Devices, Provider, Version, Date and Class; the
        /// other fields stay at their defaults.
        /// </summary>
        public List<DriverEntry> drivers { get; set; }
    }

    public static class InfReader
    {
        // Đọc [Version]/[Strings] của file .inf để lấy hãng, ngày, lớp, phiên bản
        public static void Read(string infPath, DriverEntry e)
        {
            // Both maps compare keys case-insensitively and keep only the first value seen for a
            // key, so a repeated key later in the file is ignored.
            var ver = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var strs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Name of the current section in lowercase; it is empty before the first header, so
            // lines above any section are skipped.
            string sec = "";
            try
            {
                // With BOM detection on, a file that starts with a UTF-8 or UTF-16 BOM is read in
                // that encoding, otherwise in the system ANSI code page.
                using (var sr = new StreamReader(infPath, Encoding.Default, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t.StartsWith(";")) continue;
                        if (t.StartsWith("["))
                        {
                            int k = t.IndexOf(']');
                            // For example "[Strings]" gives "strings"; a header with no ']' sets
                            // the section to empty, so lines are skipped until the next valid
                            // header.
                            sec = k > 0 ? t.Substring(1, k - 1).Trim().ToLowerInvariant() : "";
                            continue;
                        }
                        if (sec != "version" && sec != "strings") continue;
                        int eq = t.IndexOf('=');
                        // Skips lines that have no '=' or that start with '='.
                        if (eq <= 0) continue;
                        string key = t.Substring(0, eq).Trim();
                        string val = t.Substring(eq + 1);
                        // A comment starts at the first ';' outside quotes.
                        int semi = -1; bool quoted = false;
                        // For example, the value  "Acme; Inc" ; note  cuts at the ';' after the
                        // closing quote, because the first ';' is inside quotes; trimming then
                        // leaves Acme; Inc.
                        for (int i = 0; i < val.Length && semi < 0; i++) { if (val[i] == '"') quoted = !quoted; else if (val[i] == ';' && !quoted) semi = i; }
                        if (semi >= 0) val = val.Substring(0, semi);
                        // Trim('"') removes every leading and trailing quote, not just one pair.
                        val = val.Trim().Trim('"').Trim();
                        if (sec == "version")
                        {
                            if (!ver.ContainsKey(key)) ver[key] = val;
                        }
                        else if (!strs.ContainsKey(key))
                        {
                            strs[key] = val;
                        }
                    }
                }
            }
            catch { }
            // When the file can't be read, the empty catch leaves whatever was parsed so far, and
            // the steps below fill fields from that. The delegate swaps a value of the form
            // %token% for its [Strings] entry: Provider "%MfgName%" with MfgName=Acme becomes
            // "Acme". An unknown token, or a value that only partly matches the form, is returned
            // unchanged.
            Func<string, string> resolve = delegate (string s)
            {
                if (string.IsNullOrEmpty(s)) return s;
                if (s.StartsWith("%") && s.EndsWith("%") && s.Length > 2)
                {
                    string inner = s.Substring(1, s.Length - 2);
                    string r;
                    if (strs.TryGetValue(inner, out r)) return r;
                }
                return s;
            };
            string v;
            // Only empty fields are filled, so values already taken from WMI or the manifest take
            // precedence over the .inf.
            if (string.IsNullOrEmpty(e.Class) && ver.TryGetValue("Class", out v)) e.Class = resolve(v);
            if (string.IsNullOrEmpty(e.Provider) && ver.TryGetValue("Provider", out v)) e.Provider = resolve(v);
            if (ver.TryGetValue("DriverVer", out v))
            {
                string[] pp = v.Split(',');
                if (string.IsNullOrEmpty(e.Date) && pp.Length > 0)
                {
                    // Ngày theo locale gốc của file .inf (mm/dd/yyyy...), đổi sang dd/MM/yyyy
                    DateTime d;
                    string ds = pp[0].Trim();
                    e.Date = DateTime.TryParseExact(ds, new[] { "MM/dd/yyyy", "M/d/yyyy" },
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)
                        ? d.ToString("dd/MM/yyyy") : ds;
                }
                // If DriverVer has no comma, Version stays empty.
                if (string.IsNullOrEmpty(e.Version) && pp.Length > 1) e.Version = pp[1].Trim();
            }
        }
    }

    /// <summary>
    /// Stateless helpers: each call reads the registry, disk or WMI again, and nothing is cached
    /// between calls.
    /// </summary>
    public static class DriverTool
    {
        public static string PnpUtil
        {
            // Always uses the copy of pnputil in the system directory.
            get { return Path.Combine(Environment.SystemDirectory, "pnputil.exe"); }
        }

        // Tên oem trong Windows -> tên thư mục gói trong DriverStore
        public static Dictionary<string, string> GetOemPackages()
        {
            // Keys are oem file names such as "oem12.inf", and values are DriverStore package
            // folder names. The registry is read first, and matching file contents is the
            // fallback.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The 64-bit view is opened explicitly, so a 32-bit process sees the real
            // DriverDatabase and not the redirected view.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var root = baseKey.OpenSubKey(@"SYSTEM\DriverDatabase\DriverInfFiles"))
            {
                if (root != null)
                foreach (string oem in root.GetSubKeyNames())
                {
                    if (!oem.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) continue;
                    using (var sub = root.OpenSubKey(oem))
                    {
                        if (sub == null) continue;
                        // "Active" names the current package. When it is missing, the key's
                        // default value is used: the first element if it is a multi-string, or the
                        // value itself if it is a plain string.
                        string active = sub.GetValue("Active") as string;
                        if (string.IsNullOrEmpty(active))
                        {
                            object def = sub.GetValue("");
                            string[] arr = def as string[];
                            if (arr != null && arr.Length > 0) active = arr[0];
                            else active = def as string;
                        }
                        // Oem keys with no usable value are left out here, but the file scan below
                        // may still find them.
                        if (!string.IsNullOrEmpty(active)) map[oem] = active;
                    }
                }
            }
            // oemN.inf không có trong registry -> dò lại bằng cách khớp nội dung với package gốc trong DriverStore\FileRepository.
            try
            {
                // Only oem*.inf files missing from the map are matched. The repository index is
                // built lazily, at most once and only if at least one file is missing, because it
                // walks the whole FileRepository.
                string infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
                Dictionary<long, List<string>> repo = null;
                foreach (string p in Directory.GetFiles(infDir, "oem*.inf"))
                {
                    string key = Path.GetFileName(p);
                    if (map.ContainsKey(key)) continue;
                    if (repo == null) repo = RepoIndex();
                    string pkg = FindPackage(p, repo);
                    if (pkg != null) map[key] = pkg;
                }
            }
            catch { }
            // Any exception in the fallback stops it but keeps the registry entries and the
            // matches found before the failure.
            return map;
        }

        /// <summary>
        /// Groups each package's main .inf by byte length, so FindPackage compares only files of
        /// the same size. The main .inf name comes from the folder name, and folders without that
        /// file are skipped.
        /// </summary>
        private static Dictionary<long, List<string>> RepoIndex()
        {
            var idx = new Dictionary<long, List<string>>();
            string repo = Path.Combine(Environment.SystemDirectory, @"DriverStore\FileRepository");
            // Listing the directories is outside the try, so a missing repository throws to
            // GetOemPackages, whose catch ends the fallback.
            foreach (string dir in Directory.GetDirectories(repo))
            {
                var cand = Path.Combine(dir, InfNameFromPackage(Path.GetFileName(dir)));
                try
                {
                    if (!File.Exists(cand)) continue;
                    long len = new FileInfo(cand).Length;
                    List<string> pkgs;
                    if (!idx.TryGetValue(len, out pkgs)) { pkgs = new List<string>(); idx[len] = pkgs; }
                    pkgs.Add(cand);
                }
                catch { }
            }
            return idx;
        }

        /// <summary>
        /// Returns the folder name of the package whose main .inf is byte-identical to the oem
        /// copy, or null. Only candidates of equal length are read in full, and the first match
        /// wins if two packages hold identical files.
        /// </summary>
        private static string FindPackage(string oemInf, Dictionary<long, List<string>> repo)
        {
            long len = new FileInfo(oemInf).Length;
            List<string> cands;
            if (!repo.TryGetValue(len, out cands)) return null;
            byte[] target = File.ReadAllBytes(oemInf);
            foreach (string c in cands)
            {
                byte[] data = File.ReadAllBytes(c);
                // The length test also keeps the byte loop inside the bounds of data.
                bool same = data.Length == target.Length;
                for (int i = 0; same && i < target.Length; i++) if (target[i] != data[i]) same = false;
                // For example ...\FileRepository\foo.inf_amd64_x\foo.inf returns
                // "foo.inf_amd64_x".
                if (same) return Path.GetFileName(Path.GetDirectoryName(c));
            }
            return null;
        }

        // Tên gói đã có trong Windows
        public static HashSet<string> GetInstalledPackageNames()
        {
            // Package folder names, compared case-insensitively; ScanBackup checks backup folder
            // names against this set.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string v in GetOemPackages().Values) set.Add(v);
            return set;
        }

        // Tên thư mục gói xxx.inf_amd64_xxxx -> tên file xxx.inf
        private static string InfNameFromPackage(string pkg)
        {
            // For "netfoo.inf_amd64_1a2b", i points at ".inf_", and keeping i + 4 characters gives
            // "netfoo.inf". No match, or a match at position 0, returns the name unchanged.
            int i = pkg.IndexOf(".inf_", StringComparison.OrdinalIgnoreCase);
            return i > 0 ? pkg.Substring(0, i + 4) : pkg;
        }

        // DMTF datetime -> dd/MM/yyyy
        private static string DmtfDate(object v)
        {
            // Empty text is returned for a non-string value, an empty string or a value the
            // converter rejects.
            string s = v as string;
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                DateTime d = ManagementDateTimeConverter.ToDateTime(s);
                return d.ToString("dd/MM/yyyy");
            }
            catch { return ""; }
        }

        /// <summary>
        /// One entry per oem name, so every device using the same package merges into a single
        /// entry.
        /// </summary>
        public static List<DriverEntry> ScanInstalled()
        {
            var byOem = GetOemPackages();
            var entries = new Dictionary<string, DriverEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in byOem)
            {
                var e = new DriverEntry();
                e.Oem = kv.Key;
                e.Package = kv.Value;
                entries[kv.Key] = e;
            }

            // Thiết bị đang cắm (Win32_PnPSignedDriver chỉ trả về driver có đi kèm thiết bị)
            try
            {
                // Rows whose InfName is not a known oem name, such as inbox drivers, are skipped
                // below.
                var q = new ManagementObjectSearcher(
                    "SELECT DeviceName, DriverProviderName, DriverVersion, DriverDate, DeviceClass, InfName FROM Win32_PnPSignedDriver");
                using (q)
                    foreach (ManagementObject mo in q.Get())
                    {
                        string inf = mo["InfName"] as string;
                        DriverEntry e;
                        if (inf == null || !entries.TryGetValue(inf, out e)) continue;
                        string name = mo["DeviceName"] as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            // The search is padded with "; " on both sides so only whole names
                            // match. With Devices "Mouse A; Mouse AB", adding "Mouse A" finds ";
                            // Mouse A; " and is skipped, while "Mouse" is not found and is
                            // appended.
                            if (string.IsNullOrEmpty(e.Devices)) e.Devices = name;
                            else if (("; " + e.Devices + "; ").IndexOf("; " + name + "; ", StringComparison.OrdinalIgnoreCase) < 0)
                                e.Devices += "; " + name;
                        }
                        // The first device row that supplies a value wins for each field.
                        if (string.IsNullOrEmpty(e.Provider)) e.Provider = mo["DriverProviderName"] as string;
                        if (string.IsNullOrEmpty(e.Version)) e.Version = mo["DriverVersion"] as string;
                        if (string.IsNullOrEmpty(e.Date)) e.Date = DmtfDate(mo["DriverDate"]);
                        if (string.IsNullOrEmpty(e.Class)) e.Class = mo["DeviceClass"] as string;
                    }
            }
            catch { }

            // Bổ sung từ .inf trong DriverStore cho gói không có thiết bị (vẫn giá trị để sao lưu)
            string repo = Path.Combine(Environment.SystemDirectory, @"DriverStore\FileRepository");
            foreach (var e in entries.Values)
            {
                // The .inf is read only when Class, Provider or Version is empty; a missing Date
                // alone does not trigger a read. If WMI failed, this step is the only source.
                if (string.IsNullOrEmpty(e.Class) || string.IsNullOrEmpty(e.Provider) || string.IsNullOrEmpty(e.Version))
                {
                    // Path of the package's main .inf: repository\package\name.inf.
                    string inf = Path.Combine(Path.Combine(repo, e.Package), InfNameFromPackage(e.Package));
                    if (File.Exists(inf)) InfReader.Read(inf, e);
                }
                if (string.IsNullOrEmpty(e.Devices)) e.Devices = "(không có thiết bị đang cắm) " + InfNameFromPackage(e.Package);
                if (string.IsNullOrEmpty(e.Class)) e.Class = "Khác";
                // ClassName is applied here once, so Class in the result, and later in the
                // manifest, is display text.
                e.Class = ClassName(e.Class);
            }
            var list = new List<DriverEntry>(entries.Values);
            // Sorts by class display text, then by device text, ignoring case.
            list.Sort(delegate (DriverEntry a, DriverEntry b)
            {
                int c = string.Compare(a.Class, b.Class, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Devices, b.Devices, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        // Tên lớp thiết bị của Windows -> tiếng Việt dễ hiểu
        public static string ClassName(string cls)
        {
            // The match ignores case, and unknown names pass through unchanged (null stays null).
            // Each display text either matches no key or maps to itself, so a second call changes
            // nothing.
            switch ((cls ?? "").ToUpperInvariant())
            {
                case "DISPLAY": return "Card màn hình (Display)";
                case "NET": return "Mạng LAN/Wi-Fi (Net)";
                case "MEDIA": return "Âm thanh (Media)";
                case "BLUETOOTH": return "Bluetooth";
                case "SYSTEM": return "Chipset / Hệ thống (System)";
                case "HDC":
                case "SCSIADAPTER": return "Ổ cứng / Lưu trữ";
                case "USB": return "USB";
                case "HIDCLASS":
                case "KEYBOARD":
                case "MOUSE": return "Bàn phím, chuột, touchpad (HID)";
                case "CAMERA":
                case "IMAGE": return "Camera / Máy quét (Image)";
                case "PRINTER":
                case "PRINTQUEUE": return "Máy in";
                case "BIOMETRIC": return "Vân tay (Biometric)";
                case "SOFTWARECOMPONENT": return "Thành phần phần mềm";
                case "AUDIOPROCESSINGOBJECT": return "Xử lý âm thanh (APO)";
                case "EXTENSION": return "Gói mở rộng (Extension)";
                case "FIRMWARE": return "Firmware";
                case "MONITOR": return "Màn hình (Monitor)";
                case "SECURITYDEVICES": return "Bảo mật (TPM...)";
                default: return cls;
            }
        }

        /// <summary>
        /// The export goes into destRoot\package. ScanBackup later uses that folder name as the
        /// package name, which is how it finds manifest entries again.
        /// </summary>
        public static ProcResult Export(DriverEntry e, string destRoot)
        {
            string dest = Path.Combine(destRoot, e.Package);
            Directory.CreateDirectory(dest);
            // The argument string is built by concatenation: the destination is quoted, the oem
            // name is not.
            return Proc.Run(PnpUtil, "/export-driver " + e.Oem + " \"" + dest + "\"", 600000);
        }

        // Gộp vào manifest sao lưu đang có trong destRoot (giữ lại driver đã sao lưu từ trước)
        public static void WriteManifest(string destRoot, List<DriverEntry> done, string model, string windows)
        {
            // Merges into any existing drivers.json instead of replacing it.
            string jsonPath = Path.Combine(destRoot, "drivers.json");
            DriverManifest m = null;
            var ser = new JavaScriptSerializer();
            try
            {
                if (File.Exists(jsonPath))
                    m = ser.Deserialize<DriverManifest>(File.ReadAllText(jsonPath, Encoding.UTF8));
            }
            catch { m = null; }
            // A missing, unreadable or invalid manifest starts an empty one, so the file ends up
            // holding only this run's entries.
            if (m == null || m.drivers == null)
            {
                m = new DriverManifest();
                m.drivers = new List<DriverEntry>();
            }
            // The header fields are overwritten on every run, so they describe the latest backup
            // and not the earlier entries kept in the list.
            m.tool = AppInfo.Name + " " + AppInfo.Version;
            m.computer = Environment.MachineName;
            m.model = model;
            m.windows = windows;
            m.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            foreach (var e in done)
            {
                // Removing by package name before adding keeps one entry per package, with the
                // newest copy winning.
                m.drivers.RemoveAll(delegate (DriverEntry x) { return string.Equals(x.Package, e.Package, StringComparison.OrdinalIgnoreCase); });
                m.drivers.Add(new DriverEntry { Package = e.Package, Devices = e.Devices, Provider = e.Provider,
                    Version = e.Version, Date = e.Date, Class = e.Class });
            }
            // Written as UTF-8 without a BOM and read back with Encoding.UTF8 in ScanBackup.
            File.WriteAllText(jsonPath, ser.Serialize(m), new UTF8Encoding(false));
            // Writes a plain-text readme with restore instructions, including the manual pnputil
            // command; it is written with a BOM and overwritten on every run.
            File.WriteAllText(Path.Combine(destRoot, "DOC_TRUOC.txt"),
                "Bản sao lưu driver tạo bởi ObreLia Toolkit (https://obrelia.com)\r\n" +
                "Máy: " + model + " - " + Environment.MachineName + "\r\n" +
                "Windows: " + windows + "\r\nNgày: " + m.created + "\r\n\r\n" +
                "Khôi phục: mở ObreLia Toolkit > Driver > Khôi phục > chọn thư mục này, tích driver cần cài.\r\n" +
                "Hoặc cài tay: pnputil /add-driver \"<thư mục này>\\*.inf\" /subdirs /install\r\n",
                new UTF8Encoding(true));
        }

        // Đọc thư mục sao lưu (quét *.inf, dùng drivers.json nếu có để tra thiết bị/phiên bản)
        public static List<DriverEntry> ScanBackup(string root, out string info)
        {
            // info stays empty unless a manifest can be read.
            info = "";
            // If the manifest repeats a package, the later entry replaces the earlier one.
            var byPkg = new Dictionary<string, DriverEntry>(StringComparer.OrdinalIgnoreCase);
            string jsonPath = Path.Combine(root, "drivers.json");
            if (File.Exists(jsonPath))
            {
                try
                {
                    var m = new JavaScriptSerializer().Deserialize<DriverManifest>(File.ReadAllText(jsonPath, Encoding.UTF8));
                    if (m != null)
                    {
                        info = "Sao lưu từ máy " + m.model + " (" + m.computer + "), " + m.windows + ", ngày " + m.created;
                        if (m.drivers != null)
                            foreach (var e in m.drivers)
                                if (e.Package != null) byPkg[e.Package] = e;
                    }
                }
                catch { }
            }
            var installed = GetInstalledPackageNames();
            var list = new List<DriverEntry>();
            // Finds every .inf at any depth. The package name is the immediate parent folder, so
            // several .inf files in one package give several entries, and an .inf at the root
            // takes the root folder's name.
            foreach (string inf in Directory.GetFiles(root, "*.inf", SearchOption.AllDirectories))
            {
                string dir = Path.GetDirectoryName(inf);
                string pkg = Path.GetFileName(dir);
                var e = new DriverEntry();
                e.InfPath = inf;
                e.Package = pkg;
                DriverEntry known;
                // Manifest values are copied first, so InfReader only fills the gaps.
                if (byPkg.TryGetValue(pkg, out known))
                {
                    e.Devices = known.Devices;
                    e.Provider = known.Provider;
                    e.Version = known.Version;
                    e.Date = known.Date;
                    e.Class = known.Class;
                }
                InfReader.Read(inf, e);
                if (string.IsNullOrEmpty(e.Devices)) e.Devices = Path.GetFileName(inf);
                if (string.IsNullOrEmpty(e.Class)) e.Class = "Khác";
                // Class values from the manifest are already display text, so ClassName is applied
                // only to classes read from the .inf or to the fallback.
                if (known == null) e.Class = ClassName(e.Class);
                // Compares the backup folder name with the package names in the DriverStore, so an
                // installed package with the same folder name counts as present.
                e.AlreadyInstalled = installed.Contains(pkg);
                list.Add(e);
            }
            list.Sort(delegate (DriverEntry a, DriverEntry b)
            {
                int c = string.Compare(a.Class, b.Class, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Devices, b.Devices, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        public static ProcResult Restore(DriverEntry e)
        {
            // Installs by the .inf path kept from ScanBackup, with /install.
            return Proc.Run(PnpUtil, "/add-driver \"" + e.InfPath + "\" /install", 900000);
        }

        // Thiết bị lỗi driver (ConfigManagerErrorCode khác 0; bỏ qua device bị disable = lỗi 22)
        public static List<string> MissingDevices()
        {
            // WMI returns only devices with a nonzero error code. Code 22 is skipped, code 28 is
            // labelled as having no driver, and any other code is shown as a number.
            var list = new List<string>();
            try
            {
                using (var q = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                    foreach (ManagementObject mo in q.Get())
                    {
                        string name = mo["Name"] as string;
                        // A device with no name is labelled with its PnP device ID instead.
                        if (string.IsNullOrEmpty(name)) name = "Thiết bị không rõ tên " + (mo["PNPDeviceID"] as string ?? "");
                        uint code = Convert.ToUInt32(mo["ConfigManagerErrorCode"]);
                        if (code == 22) continue;
                        list.Add((string.IsNullOrEmpty(name) ? "Thiết bị không rõ tên" : name) +
                            (code == 28 ? " (chưa có driver)" : " (lỗi " + code + ")"));
                    }
            }
            catch { }
            // If the WMI query fails, the catch returns the devices listed up to that point.
            return list;
        }
    }
}
