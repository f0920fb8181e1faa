/*
 * Defines the jobs offered on the repair and setup pages and carries them out. TaskCatalog holds
 * fixed task definitions grouped by page section. TaskEngine.Apply picks a handler by task Id;
 * each handler writes what it changed into a ChangeRecord, and the record goes to History when the
 * task is undoable and something was recorded. UndoRecord replays a record: registry values are
 * rewritten from their encoded text, and for set-ip the adapter's earlier DHCP or static settings
 * are put back. Network changes run as PowerShell scripts, and their output is searched for CUR|
 * and ERR| markers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MiroRia
{
    /// <summary>Một việc trên trang Sửa lỗi / Thiết lập. Fields: "key|label|default" (default tùy chọn).</summary>
    public class SysTask
    {
        /// <summary>
        /// Id picks the handler in TaskEngine.Apply, so it must match one of its switch cases or
        /// Apply fails.
        /// </summary>
        public string Id, Title, When, Time, Warn;
        /// <summary>
        /// Reboot makes Apply report a restart only when the task succeeded; Undoable decides
        /// whether a record reaches History.
        /// </summary>
        public bool Reboot, Undoable, Toggle;
        /// <summary>
        /// Each entry follows the key|label|default format in the summary; the key is what handlers
        /// look up in the input dictionary, for example ip and gw for set-ip.
        /// </summary>
        public string[] Fields;
        /// <summary>
        /// May be null. For set-ip it reads field 4 of ReadAdapter, so the task counts as applied
        /// when the default-route adapter already has DHCP disabled.
        /// </summary>
        public Func<bool> IsApplied;
    }

    /// <summary>
    /// Static task definitions that pages fetch by group key and that callers look up by Id.
    /// </summary>
    public static class TaskCatalog
    {
        // Group key (TaskListPage's section) -> its tasks, in the order the page shows them.
        static readonly Dictionary<string, SysTask[]> groups = new Dictionary<string, SysTask[]>
        {
            { "autodesk", new SysTask[] {
                new SysTask { Id = "adsk-reboot", Title = "Autodesk báo cần khởi động lại máy",
                    When = "Bộ cài AutoCAD / Revit / 3ds Max dừng lại vì Windows đang chờ khởi động lại, khởi động lại rồi vẫn báo.",
                    Time = "vài giây", Undoable = true },
                new SysTask { Id = "adsk-clean", Title = "Gỡ sạch Autodesk cũ",
                    When = "Trước khi cài bản Autodesk mới, khi bản cũ gỡ không hết làm bộ cài báo lỗi hoặc báo đã cài.",
                    Time = "5-30 phút",
                    Warn = "Gỡ mọi phần mềm Autodesk trên máy (AutoCAD, Revit...), rồi xóa thư mục và registry Autodesk còn sót. Không hoàn tác được." } } },
            { "network", new SysTask[] {
                new SysTask { Id = "set-ip", Title = "Đặt IP tĩnh cho card mạng",
                    When = "Máy cần địa chỉ cố định: chia sẻ máy in, chia sẻ file, camera, mở port.",
                    Time = "vài giây", Toggle = true, Undoable = true,
                    Fields = new string[] { "ip|Địa chỉ IP", "gw|Cổng mặc định" },
                    IsApplied = delegate { string[] c = TaskEngine.ReadAdapter(); return c != null && c[4] == "Disabled"; } } } },
        };

        /// <summary>
        /// Returns a new list each time, so callers can change it without touching the catalog; an
        /// unknown key gives an empty list.
        /// </summary>
        public static List<SysTask> Group(string key)
        {
            SysTask[] g;
            return groups.TryGetValue(key, out g) ? new List<SysTask>(g) : new List<SysTask>();
        }

        /// <summary>
        /// Linear search over every group; with duplicate Ids the first group in dictionary order
        /// wins, and an unknown Id gives null.
        /// </summary>
        public static SysTask Find(string id)
        {
            foreach (SysTask[] g in groups.Values)
                foreach (SysTask t in g) if (t.Id == id) return t;
            return null;
        }
    }

    /// <summary>
    /// Carries out the task handlers and their undo. Registry paths start with HKLM or HKCU and,
    /// apart from the uninstall cleanup, are opened in the 64-bit view.
    /// </summary>
    public static class TaskEngine
    {
        // Pending-restart markers that installers check: { key, value name }.
        static readonly string[][] PendingMarkers =
        {
            new string[] { @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations" },
            new string[] { @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations2" },
            new string[] { @"HKLM\SOFTWARE\Microsoft\Updates", "UpdateExeVolatile" },
        };
        /// <summary>
        /// Relative to the hive root; CleanAutodesk reads it in both hives and both views.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// 30 × 60 × 1000 = 1,800,000 ms, a 30-minute limit for each uninstaller.
        /// </summary>
        const int UninstallTimeoutMs = 30 * 60 * 1000;

        /// <summary>
        /// The record gets a 32-hex-digit id with no dashes and an invariant-culture local
        /// timestamp, before the handler fills in its changes.
        /// </summary>
        public static bool Apply(SysTask t, Dictionary<string, string> input, Action<string> log, out bool reboot)
        {
            reboot = false;
            ChangeRecord rec = new ChangeRecord { id = Guid.NewGuid().ToString("N"), taskId = t.Id, title = t.Title,
                time = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) };
            bool ok;
            try
            {
                switch (t.Id)
                {
                    case "adsk-reboot": ok = ClearPending(rec, log); break;
                    case "adsk-clean": ok = CleanAutodesk(log); break;
                    case "set-ip": ok = SetIp(input, rec, log); break;
                    // An unknown Id returns at once, with no History entry and reboot left false.
                    default: log("Không có việc: " + t.Id); return false;
                }
                // A record is kept whenever something was changed, even when a later step failed, so it can be undone.
                if (t.Undoable && (rec.reg.Count > 0 || rec.extra.Count > 0)) History.Add(rec);
            }
            catch (Exception ex) { log("Lỗi: " + ex.Message); ok = false; }
            // A failed task never asks for a restart.
            reboot = ok && t.Reboot;
            return ok;
        }

        /// <summary>
        /// Restores values in record order, logging and skipping any that fail, then reapplies the
        /// network settings for set-ip records.
        /// </summary>
        public static bool UndoRecord(ChangeRecord r, Action<string> log)
        {
            bool ok = true;
            foreach (RegVal v in r.reg)
            {
                try { RestoreValue(v); log("Đã trả lại " + v.key + "\\" + v.name); }
                catch (Exception ex) { log("Không trả lại được " + v.key + "\\" + v.name + ": " + ex.Message); ok = false; }
            }
            if (r.taskId == "set-ip")
            {
                int prefix;
                // A missing or unparsable prefix stays 0; for a static restore, SetAdapter then
                // refuses with its missing-data message.
                int.TryParse(r.ExtraValue("prefix"), out prefix);
                // Only a stored Disabled means the adapter was static before; any other value
                // returns it to DHCP.
                bool dhcp = r.ExtraValue("dhcp") != "Disabled";
                log(dhcp ? "Bật lại DHCP cho " + r.ExtraValue("alias") : "Đặt lại IP cũ " + r.ExtraValue("ip") + " cho " + r.ExtraValue("alias"));
                // &= keeps an earlier registry failure from being hidden by a successful adapter
                // reset.
                ok &= SetAdapter(r.ExtraValue("alias"), dhcp, r.ExtraValue("ip"), prefix, r.ExtraValue("gw"), log);
            }
            // Only a full undo is marked, so a partial one can be tried again.
            try { if (ok) History.MarkUndone(r.id); }
            catch (Exception ex) { log("Lỗi: " + ex.Message); ok = false; }
            return ok;
        }

        // ---------------- adsk-reboot ----------------

        static bool ClearPending(ChangeRecord rec, Action<string> log)
        {
            // Only values that exist are deleted; a missing key or value is skipped and leaves no
            // entry in rec.
            bool ok = true;
            foreach (string[] m in PendingMarkers)
            {
                try
                {
                    // OpenKey returns null for a missing key, which the next line treats the same
                    // as a missing value.
                    using (RegistryKey k = OpenKey(m[0], true))
                    {
                        // DoNotExpandEnvironmentNames keeps ExpandString data as stored, so undo
                        // writes back the same raw text.
                        object v = k == null ? null : k.GetValue(m[1], null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (v == null) continue;
                        RegistryValueKind kind = k.GetValueKind(m[1]);
                        // The value is recorded before it is deleted; if the delete throws, the
                        // entry remains, and undo only rewrites the unchanged value.
                        rec.reg.Add(new RegVal { key = m[0], name = m[1], keyExisted = true, existed = true, kind = kind.ToString(), data = Encode(v, kind) });
                        k.DeleteValue(m[1]);
                        log("Đã xóa dấu chờ khởi động lại: " + m[0] + "\\" + m[1]);
                    }
                }
                catch (Exception ex) { log("Không xóa được " + m[0] + "\\" + m[1] + ": " + ex.Message); ok = false; }
            }
            if (rec.reg.Count == 0 && ok) log("Windows không có dấu chờ khởi động lại nào.");
            if (ok) log("Xong. Mở bộ cài ngay, KHÔNG khởi động lại máy trước khi cài.");
            return ok;
        }

        // Registry data as text: numbers in decimal, binary as hex, MultiString as a JSON array (keeps empty items).
        static string Encode(object v, RegistryValueKind kind)
        {
            // Examples: DWord 4096 becomes "4096", Binary bytes 0x01 0xAB become "01AB", and
            // MultiString {"a", ""} becomes ["a",""].
            switch (kind)
            {
                // Mono's registry reads an empty item back as null; Windows has "" there.
                case RegistryValueKind.MultiString: return new JavaScriptSerializer().Serialize(Array.ConvertAll((string[])v, x => x ?? ""));
                case RegistryValueKind.DWord:
                case RegistryValueKind.QWord: return Convert.ToString(v, CultureInfo.InvariantCulture);
                // BitConverter yields "01-AB"; removing the dashes leaves two hex digits per byte,
                // which Decode reads back in pairs.
                case RegistryValueKind.Binary: return BitConverter.ToString((byte[])v).Replace("-", "");
                default: return v.ToString();
            }
        }

        /// <summary>
        /// The inverse of Encode, driven by the kind stored next to the data. Text that does not
        /// fit the kind throws here, and UndoRecord logs that value as failed.
        /// </summary>
        static object Decode(string data, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.MultiString: return new JavaScriptSerializer().Deserialize<string[]>(data);
                case RegistryValueKind.DWord: return int.Parse(data, CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return long.Parse(data, CultureInfo.InvariantCulture);
                case RegistryValueKind.Binary:
                    // "01AB" gives two bytes, 0x01 and 0xAB; an odd trailing character is left out
                    // by the integer division.
                    byte[] b = new byte[data.Length / 2];
                    for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
                    return b;
                default: return data;
            }
        }

        static void RestoreValue(RegVal v)
        {
            // When createdRoot is set, undo deletes that whole key tree and ignores the rest of
            // the entry; a missing tree does not throw.
            if (!String.IsNullOrEmpty(v.createdRoot))
            {
                string[] p = SplitHive(v.createdRoot);
                using (RegistryKey b = RegistryKey.OpenBaseKey(Hive(p[0]), RegistryView.Registry64)) b.DeleteSubKeyTree(p[1], false);
                return;
            }
            string[] hp = SplitHive(v.key);
            using (RegistryKey b = RegistryKey.OpenBaseKey(Hive(hp[0]), RegistryView.Registry64))
            using (RegistryKey k = v.existed ? b.CreateSubKey(hp[1]) : b.OpenSubKey(hp[1], true))
            {
                // Only reachable when the value did not exist and its key is gone too, so there is
                // nothing to delete.
                if (k == null) return;
                if (v.existed)
                {
                    RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), v.kind);
                    k.SetValue(v.name, Decode(v.data, kind), kind);
                }
                else k.DeleteValue(v.name, false);
            }
        }

        // "HKLM\path" -> { "HKLM", "path" }
        static string[] SplitHive(string key) { int i = key.IndexOf('\\'); return new string[] { key.Substring(0, i), key.Substring(i + 1) }; }
        /// <summary>
        /// Any prefix other than HKCU maps to LocalMachine.
        /// </summary>
        static RegistryHive Hive(string h) { return h == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine; }

        /// <summary>
        /// Returns null when the subkey is absent; the caller owns the returned key and must
        /// dispose it.
        /// </summary>
        static RegistryKey OpenKey(string key, bool write)
        {
            string[] p = SplitHive(key);
            using (RegistryKey b = RegistryKey.OpenBaseKey(Hive(p[0]), RegistryView.Registry64)) return b.OpenSubKey(p[1], write);
        }

        // ---------------- adsk-clean ----------------

        // Uninstalls every program whose Uninstall entry's Publisher is Autodesk, then deletes the folders and keys left.
        // A failed uninstaller is logged and the cleanup goes on; the job fails only when a folder or key stays.
        static bool CleanAutodesk(Action<string> log)
        {
            // Set false only by folder or key deletions; uninstaller results are logged but never
            // change it.
            bool ok = true;
            List<object[]> found = new List<object[]>();           // { hive, view, subkey name }
            // Case-insensitive set of file-plus-arguments strings, so a product listed in more
            // than one hive or view is uninstalled only once.
            HashSet<string> ran = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Four passes: HKLM 64-bit, HKLM 32-bit, HKCU 64-bit, HKCU 32-bit.
            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    List<string[]> entries = new List<string[]>();      // { name, DisplayName, UninstallString, QuietUninstallString }
                    try
                    {
                        using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey u = b.OpenSubKey(UninstallKey))
                        {
                            // continue leaves the using blocks with entries empty, so the pass
                            // does nothing.
                            if (u == null) continue;
                            foreach (string sub in u.GetSubKeyNames())
                                using (RegistryKey sk = u.OpenSubKey(sub))
                                {
                                    string pub = sk == null ? null : sk.GetValue("Publisher") as string;
                                    // Substring match ignoring case, so any Publisher text that
                                    // contains the name is caught.
                                    if (pub == null || pub.IndexOf("Autodesk", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    // DisplayName falls back to the subkey name so that log lines
                                    // always have a label.
                                    entries.Add(new string[] { sub, sk.GetValue("DisplayName") as string ?? sub,
                                        sk.GetValue("UninstallString") as string, sk.GetValue("QuietUninstallString") as string });
                                }
                        }
                    }
                    catch (Exception ex) { log("Không đọc được danh sách đã cài: " + ex.Message); }
                    // Uninstallers run only after the registry handles for this pass are closed;
                    // entries gathered before a read error still run.
                    foreach (string[] e in entries)
                    {
                        found.Add(new object[] { hive, view, e[0] });
                        Uninstall(e, ran, log);
                    }
                }
            if (found.Count == 0) log("Không thấy phần mềm Autodesk nào trong danh sách đã cài.");

            // Each known folder root gets its vendor subfolder removed recursively.
            foreach (Environment.SpecialFolder sf in new Environment.SpecialFolder[] { Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string root = Environment.GetFolderPath(sf);
                if (root == "") continue;                    // never a path relative to the working folder
                string dir = Path.Combine(root, "Autodesk");
                if (!Directory.Exists(dir)) continue;
                try { Directory.Delete(dir, true); log("Đã xóa thư mục " + dir); }
                catch (Exception ex) { log("Không xóa được thư mục " + dir + ": " + ex.Message); ok = false; }
            }

            // Removes the vendor key under SOFTWARE in every hive and view; a key already gone
            // counts as success.
            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                    ok &= DeleteKey(hive, view, @"SOFTWARE\Autodesk", log);
            // Every Uninstall subkey found earlier is removed, even when its uninstaller failed.
            foreach (object[] f in found)
                ok &= DeleteKey((RegistryHive)f[0], (RegistryView)f[1], UninstallKey + "\\" + f[2], log);
            return ok;
        }

        // e = { subkey name, DisplayName, UninstallString, QuietUninstallString }. A command already run is not run again.
        static void Uninstall(string[] e, HashSet<string> ran, Action<string> log)
        {
            string file, args;
            // Looks for a brace-wrapped 36-character product code in UninstallString.
            Match g = Regex.Match(e[2] ?? "", @"\{[0-9A-Fa-f-]{36}\}");
            // For example, "MsiExec.exe /X{code}" becomes system msiexec with "/x {code} /qn
            // /norestart". A subkey name that is itself a product code takes precedence over the
            // one in the string.
            if ((g.Success && (e[2] ?? "").IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                || Regex.IsMatch(e[0], @"^\{[0-9A-Fa-f-]{36}\}$"))
            {
                file = Sys.Sys32("msiexec.exe");
                args = "/x " + (Regex.IsMatch(e[0], @"^\{[0-9A-Fa-f-]{36}\}$") ? e[0] : g.Value) + " /qn /norestart";
            }
            else
            {
                // QuietUninstallString is preferred; UninstallString is used only when the quiet
                // one is empty.
                string cmd = (String.IsNullOrEmpty(e[3]) ? e[2] ?? "" : e[3]).Trim();
                if (cmd == "") { log("Không có lệnh gỡ cho " + e[1] + ", chỉ xóa phần còn sót."); return; }
                SplitCommand(cmd, out file, out args);
            }
            // The check runs before logging, so a repeated command is skipped silently.
            if (!ran.Add(file + " " + args)) return;
            log("Đang gỡ " + e[1] + "...");
            try
            {
                ProcResult r = Proc.Run(file, args, UninstallTimeoutMs);
                // 1605: not installed any more; 1641/3010: done, restart wanted.
                bool done = !r.TimedOut && (r.ExitCode == 0 || r.ExitCode == 1605 || r.ExitCode == 1641 || r.ExitCode == 3010);
                // A failed or timed-out uninstall is only logged; the cleanup after it runs
                // regardless.
                log(done ? "Đã gỡ " + e[1] : "Gỡ " + e[1] + " chưa xong (mã " + r.ExitCode + (r.TimedOut ? ", quá giờ" : "") + "), vẫn dọn phần còn sót.");
            }
            catch (Exception ex) { log("Không chạy được lệnh gỡ " + e[1] + ": " + ex.Message); }
        }

        // "\"C:\\x\\u.exe\" /s" or "C:\\Program Files\\x\\u.exe /s" -> program + arguments.
        static void SplitCommand(string s, out string file, out string args)
        {
            int cut;
            if (s.StartsWith("\"") && (cut = s.IndexOf('"', 1)) > 0) { file = s.Substring(1, cut - 1); args = s.Substring(cut + 1).Trim(); return; }
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            cut = exe >= 0 ? exe + 4 : s.IndexOf(' ');
            // No cut point, or ".exe" at the very end, means the whole string is the program and
            // there are no arguments.
            if (cut < 0 || cut >= s.Length) { file = s; args = ""; return; }
            file = s.Substring(0, cut); args = s.Substring(cut).Trim();
        }

        /// <summary>
        /// Returns true when the key is absent or deleted, and false only when deletion throws.
        /// </summary>
        static bool DeleteKey(RegistryHive hive, RegistryView view, string path, Action<string> log)
        {
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                {
                    // Opened read-only just to test whether the key exists; the handle is closed
                    // before the tree is deleted.
                    using (RegistryKey k = b.OpenSubKey(path)) if (k == null) return true;
                    b.DeleteSubKeyTree(path, false);
                }
                log("Đã xóa registry " + (hive == RegistryHive.CurrentUser ? "HKCU\\" : "HKLM\\") + path);
                return true;
            }
            catch (Exception ex) { log("Không xóa được registry " + path + ": " + ex.Message); return false; }
        }

        // ---------------- set-ip ----------------

        // The adapter that has the default route: { alias, ip, prefix, gateway, "Enabled"/"Disabled" (DHCP) }, or null.
        public static string[] ReadAdapter()
        {
            // Takes the first configuration that has an IPv4 gateway on an adapter that is up, and
            // prints one line: CUR|alias|ip|prefix|gateway|Dhcp.
            string o = Sys.PS("$c=Get-NetIPConfiguration -ErrorAction SilentlyContinue | ?{ $_.IPv4DefaultGateway -and $_.NetAdapter.Status -eq 'Up' } | Select-Object -First 1; " +
                "if($c){ $i=Get-NetIPInterface -InterfaceIndex $c.InterfaceIndex -AddressFamily IPv4; 'CUR|' + $c.InterfaceAlias + '|' + $c.IPv4Address[0].IPAddress + '|' + " +
                "$c.IPv4Address[0].PrefixLength + '|' + $c.IPv4DefaultGateway[0].NextHop + '|' + $i.Dhcp }", 60);
            // Searching for the marker skips any output printed before it.
            int i = o.IndexOf("CUR|");
            if (i < 0) return null;
            string[] f = o.Substring(i + 4).Trim().Split('|');
            return f.Length < 5 ? null : f;
        }

        static bool SetIp(Dictionary<string, string> input, ChangeRecord rec, Action<string> log)
        {
            string ip, gw;
            // Both inputs are checked before anything on the adapter is touched.
            if (!IPv4(input, "ip", "Địa chỉ IP", log, out ip) || !IPv4(input, "gw", "Cổng mặc định", log, out gw)) return false;
            string[] cur = ReadAdapter();
            int prefix;
            // The prefix length is kept from the adapter's current address; only the IP and the
            // gateway change.
            if (cur == null || !int.TryParse(cur[2], out prefix)) { log("Không tìm thấy card mạng đang dùng (có cổng mặc định)."); return false; }
            log("Card " + cur[0] + ": " + (cur[4] == "Disabled" ? "IP tĩnh " : "DHCP, ") + cur[1] + "/" + prefix + ", cổng " + cur[3]);
            log("Đặt IP tĩnh " + ip + "/" + prefix + ", cổng " + gw + "...");
            rec.title = "Đặt IP tĩnh " + ip + " (cổng " + gw + ") cho " + cur[0];
            if (!SetAdapter(cur[0], false, ip, prefix, gw, log))
            {
                log("Trả lại cài đặt cũ...");
                // On failure the old settings are put back: DHCP unless it was Disabled, otherwise
                // the old static address and gateway. This result is not checked.
                SetAdapter(cur[0], cur[4] != "Disabled", cur[1], prefix, cur[3], log);
                return false;
            }
            // The old settings are stored only after success, so a failed attempt leaves rec empty
            // and Apply saves no history.
            rec.extra["alias"] = cur[0]; rec.extra["ip"] = cur[1]; rec.extra["prefix"] = prefix.ToString();
            rec.extra["gw"] = cur[3]; rec.extra["dhcp"] = cur[4];
            log("Xong.");
            return true;
        }

        // Only a dotted IPv4 address of 4 parts passes; the parsed form is what goes into a script.
        static bool IPv4(Dictionary<string, string> input, string key, string label, Action<string> log, out string v)
        {
            string s;
            v = null;
            if (input == null || !input.TryGetValue(key, out s) || String.IsNullOrWhiteSpace(s)) { log("Chưa nhập " + label + "."); return false; }
            IPAddress a;
            s = s.Trim();
            // The four-part check is needed because IPAddress.TryParse also accepts shorter forms
            // such as "10.1".
            if (s.Split('.').Length != 4 || !IPAddress.TryParse(s, out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            { log(label + " không hợp lệ: " + s + " (cần dạng 192.168.1.10)."); return false; }
            // The text from the parsed address, not the user's raw input, is what later goes into
            // the script.
            v = a.ToString();
            return true;
        }

        // PowerShell single-quoted literal; every kind of quote PowerShell accepts is doubled.
        static string Q(string s) { return "'" + Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'"; }

        // Puts the adapter on DHCP, or on a static address (gateway optional). Prints "ERR|..." when a step fails.
        static bool SetAdapter(string alias, bool dhcp, string ip, int prefix, string gw, Action<string> log)
        {
            IPAddress a;
            // DHCP needs only the alias. A static address needs an IP that parses and a prefix
            // from 1 to 32.
            if (String.IsNullOrEmpty(alias) || (!dhcp && (ip == null || !IPAddress.TryParse(ip, out a) || prefix < 1 || prefix > 32)))
            { log("Thiếu thông tin card mạng để đặt lại."); return false; }
            // Existing IPv4 addresses and the default route are removed first, ignoring errors.
            // The DHCP switch stops on error, so the catch below can report it.
            string s = "try { $a=" + Q(alias) + "; " +
                "Get-NetIPAddress -InterfaceAlias $a -AddressFamily IPv4 -ErrorAction SilentlyContinue | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue; " +
                "Get-NetRoute -InterfaceAlias $a -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue; " +
                "Set-NetIPInterface -InterfaceAlias $a -AddressFamily IPv4 -Dhcp " + (dhcp ? "Enabled" : "Disabled") + " -ErrorAction Stop; ";
            // The gateway is added only when it parses, so a record with no gateway restores an
            // address without a default route.
            if (!dhcp)
                s += "New-NetIPAddress -InterfaceAlias $a -AddressFamily IPv4 -IPAddress " + Q(IPAddress.Parse(ip).ToString()) + " -PrefixLength " + prefix +
                    (gw != null && IPAddress.TryParse(gw, out a) ? " -DefaultGateway " + Q(a.ToString()) : "") + " -ErrorAction Stop | Out-Null; ";
            s += "} catch { 'ERR|' + $_.Exception.Message }";
            // The script prints nothing on success; any ERR| marker in the output means a step
            // failed.
            string o = Sys.PS(s, 120);
            int i = o.IndexOf("ERR|");
            if (i < 0) return true;
            log("Lỗi: " + o.Substring(i + 4).Trim());
            return false;
        }
    }
}
