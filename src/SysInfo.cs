/*
 * Gathers hardware, Windows, disk, battery and network details from WMI and the registry and
 * flattens them into group/key/value text rows for a report. Every WMI read goes through Query,
 * which swallows failures and returns an empty or partial list. S and L then turn missing or
 * unreadable properties into "" or 0, so an absent class or property yields fewer rows or blank
 * values instead of an exception. Collect builds the rows section by section in a fixed order and
 * calls WindowsName and SecureBoot along the way. Model is a separate entry point that reuses the
 * same helpers, and each call queries the system afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace MiroRia
{
    /// <summary>Một dòng thông tin: nhóm + tên + giá trị.</summary>
    public class InfoRow
    {
        /// <summary>
        /// Group is the section heading that Collect gives to consecutive rows, Key labels the
        /// item, and Value holds text that is already formatted.
        /// </summary>
        public string Group;
        public string Key;
        public string Value;
        public InfoRow(string g, string k, string v) { Group = g; Key = k; Value = v; }
    }

    /// <summary>Thu thập phần cứng thật qua WMI. Mọi lệnh đều bọc try-catch: 
    /// thiếu quyền / thiếu property thì bỏ qua, không crash.
    /// Viết 100% .NET managed, không gọi powershell.exe nên antivirus không nảy cờ.</summary>
    public static class SysInfo
    {
        /// <summary>
        /// Materialises the results into a list. Any exception, such as an unknown namespace or
        /// class or access denied, is swallowed, and the rows gathered before the failure are
        /// returned, which may be none.
        /// </summary>
        private static List<ManagementObject> Query(string scope, string wql)
        {
            var list = new List<ManagementObject>();
            try
            {
                using (var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql)))
                    foreach (ManagementObject o in s.Get()) list.Add(o);
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Overload for the default namespace that most queries in Collect use.
        /// </summary>
        private static List<ManagementObject> Query(string wql) { return Query(@"root\cimv2", wql); }

        /// <summary>
        /// Returns the property as trimmed text, or "" when it is null or reading it throws.
        /// Numbers become their string form, so 4 cores gives "4".
        /// </summary>
        private static string S(ManagementObject o, string p)
        {
            try { var v = o[p]; return v == null ? "" : v.ToString().Trim(); } catch { return ""; }
        }
        /// <summary>
        /// Gives 0 for null or unreadable values, so callers cannot tell a real 0 from a missing
        /// property.
        /// </summary>
        private static long L(ManagementObject o, string p)
        {
            try { var v = o[p]; return v == null ? 0 : Convert.ToInt64(v); } catch { return 0; }
        }
        /// <summary>
        /// Uses binary gigabytes with at most one decimal: 8589934592 bytes gives "8 GB" and
        /// 500107862016 bytes gives "465.8 GB".
        /// </summary>
        private static string GB(long bytes) { return (bytes / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB"; }

        /// <summary>Tên model để tên file báo cáo (vd "Dell OptiPlex 7070").</summary>
        public static string Model()
        {
            // Only the first result is used. Trim removes the space left when one part is blank,
            // and no result gives "".
            foreach (var o in Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                return (S(o, "Manufacturer") + " " + S(o, "Model")).Trim();
            return "";
        }

        /// <summary>Tên Windows dễ đọc: "Windows 11 Pro 24H2 (build 26100.2314)".</summary>
        public static string WindowsName()
        {
            string caption = "";
            // If several instances come back, the last one wins. Caption stays "" if the query
            // fails.
            foreach (var o in Query("SELECT Caption FROM Win32_OperatingSystem")) caption = S(o, "Caption");

            // Bản mới ghi bản phát hành vào DisplayVersion; bản cũ ghi ReleaseId
            string ver = "", build = "";
            try
            {
                // The 64-bit view makes a 32-bit process read the real key instead of the
                // WOW64-redirected one.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null)
                    {
                        // The "as string" casts skip values of any other type, so DisplayVersion
                        // is preferred, then ReleaseId, then "".
                        ver = k.GetValue("DisplayVersion") as string ?? k.GetValue("ReleaseId") as string ?? "";
                        build = k.GetValue("CurrentBuild") as string ?? "";
                        var ubr = k.GetValue("UBR");
                        // CurrentBuild "26100" with UBR 2314 becomes "26100.2314".
                        if (ubr != null) build += "." + ubr;
                    }
            }
            catch { }
            // Only the outer spaces are trimmed, so if the registry read fails the text still ends
            // in "(build )".
            return (caption + " " + ver + " (build " + build + ")").Trim();
        }

        /// <summary>
        /// Each section adds its rows independently. A failing query drops only that section's
        /// rows, and the list order follows the sections below.
        /// </summary>
        public static List<InfoRow> Collect()
        {
            var rows = new List<InfoRow>();

            // ---------- MÁY ----------
            foreach (var o in Query("SELECT Name, Manufacturer, Model, TotalPhysicalMemory, UserName FROM Win32_ComputerSystem"))
            {
                rows.Add(new InfoRow("Máy", "Hãng / Model", (S(o, "Manufacturer") + " " + S(o, "Model")).Trim()));
                rows.Add(new InfoRow("Máy", "Tên máy", S(o, "Name")));
                rows.Add(new InfoRow("Máy", "Người dùng", S(o, "UserName")));
            }
            foreach (var o in Query("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
            {
                rows.Add(new InfoRow("Máy", "Số serial (Service Tag)", S(o, "SerialNumber")));
                string rd = S(o, "ReleaseDate");
                // ReleaseDate is a CIM datetime string. If converting it throws, the raw string is
                // kept.
                try { if (rd.Length > 0) rd = ManagementDateTimeConverter.ToDateTime(rd).ToString("dd/MM/yyyy"); } catch { }
                rows.Add(new InfoRow("Máy", "BIOS", S(o, "SMBIOSBIOSVersion") + (rd.Length > 0 ? " (" + rd + ")" : "")));
            }
            foreach (var o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                rows.Add(new InfoRow("Máy", "Mainboard", (S(o, "Manufacturer") + " " + S(o, "Product")).Trim()));

            // ---------- WINDOWS ----------
            rows.Add(new InfoRow("Windows", "Phiên bản", WindowsName()));
            foreach (var o in Query("SELECT OSArchitecture, InstallDate, LastBootUpTime FROM Win32_OperatingSystem"))
            {
                rows.Add(new InfoRow("Windows", "Kiến trúc", S(o, "OSArchitecture")));
                // If the date cannot be converted, for example because it is "", the whole row is
                // skipped.
                try { rows.Add(new InfoRow("Windows", "Ngày cài Windows",
                    ManagementDateTimeConverter.ToDateTime(S(o, "InstallDate")).ToString("dd/MM/yyyy HH:mm"))); } catch { }
                try { rows.Add(new InfoRow("Windows", "Khởi động lúc",
                    ManagementDateTimeConverter.ToDateTime(S(o, "LastBootUpTime")).ToString("dd/MM/yyyy HH:mm"))); } catch { }
            }
            // Bản quyền: 1 = đã kích hoạt (licensed)
            string lic = "Chưa kích hoạt";
            // Checks licensing products that match this application ID and have a partial key. The
            // first one with status 1 wins and ends the loop. Otherwise lic keeps the status of
            // the last product seen, and with no matches the default text stays.
            foreach (var o in Query("SELECT LicenseStatus, Description FROM SoftwareLicensingProduct " +
                                    "WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"))
            {
                long st = L(o, "LicenseStatus");
                if (st == 1) { lic = "Đã kích hoạt (" + S(o, "Description") + ")"; break; }
                lic = "Chưa kích hoạt (trạng thái " + st + ")";
            }
            rows.Add(new InfoRow("Windows", "Bản quyền", lic));
            rows.Add(new InfoRow("Windows", "Secure Boot", SecureBoot()));

            // ---------- CPU & RAM ----------
            foreach (var o in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                rows.Add(new InfoRow("CPU & RAM", "CPU", S(o, "Name") + " - " + S(o, "NumberOfCores") + " nhân / " + S(o, "NumberOfLogicalProcessors") + " luồng"));

            // ramTotal adds up Capacity and ramCount counts the modules that were reported.
            long ramTotal = 0; int ramCount = 0;
            foreach (var o in Query("SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, DeviceLocator FROM Win32_PhysicalMemory"))
            {
                long cap = L(o, "Capacity");
                ramTotal += cap; ramCount++;
                // Falls back to Speed when ConfiguredClockSpeed is empty or "0".
                string spd = S(o, "ConfiguredClockSpeed"); if (spd.Length == 0 || spd == "0") spd = S(o, "Speed");
                rows.Add(new InfoRow("CPU & RAM", "RAM khe " + S(o, "DeviceLocator"),
                    GB(cap) + " " + spd + " MHz - " + S(o, "Manufacturer") + " " + S(o, "PartNumber")));
            }
            string slots = "";
            // Two 8 GB modules with MemoryDevices 4 give "16 GB (2 thanh / 4 khe)". The slot part
            // is left out when no array is reported.
            foreach (var o in Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray")) slots = S(o, "MemoryDevices");
            rows.Add(new InfoRow("CPU & RAM", "Tổng RAM",
                GB(ramTotal) + " (" + ramCount + " thanh" + (slots.Length > 0 ? " / " + slots + " khe" : "") + ")"));

            // ---------- Ổ ĐĨA ----------
            var phys = Query(@"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk");
            // An empty result, whether there are no disks or the Storage namespace query failed,
            // switches to the Win32_DiskDrive branch.
            if (phys.Count > 0)
            {
                foreach (var o in phys)
                {
                    long media = L(o, "MediaType"), bus = L(o, "BusType"), hs = L(o, "HealthStatus");
                    // Only media codes 3, 4 and 5 are named. Bus codes without a mapping give "",
                    // and the bus part is then left out of the row.
                    string mt = media == 4 ? "SSD" : media == 3 ? "HDD" : media == 5 ? "SCM" : "Không rõ loại";
                    string bus2 = bus == 17 ? "NVMe" : bus == 11 ? "SATA" : bus == 7 ? "USB" : bus == 8 ? "RAID" : bus == 10 ? "SAS" : "";
                    // HealthStatus: 0 = Healthy, 1 = Warning, 2 = Unhealthy
                    string hst = hs == 0 ? "Tốt" : hs == 1 ? "CẢNH BÁO" : hs == 2 ? "HỎNG / SẮP HỎNG" : "?";
                    // For example: "476.9 GB - SSD NVMe - Sức khỏe: Tốt".
                    rows.Add(new InfoRow("Ổ đĩa", S(o, "FriendlyName"), GB(L(o, "Size")) + " - " + mt + (bus2.Length > 0 ? " " + bus2 : "") + " - Sức khỏe: " + hst));
                }
            }
            else // fallback máy cũ không có module Storage
            {
                foreach (var o in Query("SELECT Model, Size, InterfaceType FROM Win32_DiskDrive"))
                    rows.Add(new InfoRow("Ổ đĩa", S(o, "Model"), GB(L(o, "Size")) + " - " + S(o, "InterfaceType")));
            }
            // Phân vùng — để biết phân vùng nào sắp đầy
            foreach (var o in Query("SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"))
            {
                long size = L(o, "Size"), free = L(o, "FreeSpace");
                // Skipping zero-size volumes means the ternary below always takes its size > 0
                // branch.
                if (size <= 0) continue;
                // Integer division truncates. 50 GB free of 512 GB gives 5000 / 512 = 9, which is
                // under 10 and triggers the warning.
                int pct = size > 0 ? (int)(free * 100 / size) : 0;
                rows.Add(new InfoRow("Ổ đĩa", "Phân vùng " + S(o, "DeviceID") + " " + S(o, "VolumeName"),
                    "Trống " + GB(free) + " / " + GB(size) + " (" + pct + "%) - " + S(o, "FileSystem") + (pct < 10 ? "  ⚠ SẮP ĐẦY" : "")));
            }

            // ---------- CARD MÀN HÌNH ----------
            foreach (var o in Query("SELECT Name, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController"))
            {
                // The resolution is appended only when the horizontal value is present.
                string res = S(o, "CurrentHorizontalResolution");
                rows.Add(new InfoRow("Card màn hình", S(o, "Name"),
                    "Driver " + S(o, "DriverVersion") + (res.Length > 0 ? " - " + res + "x" + S(o, "CurrentVerticalResolution") : "")));
            }

            // ---------- PIN ----------
            var pin = Query("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
            // With no battery this single row is added, and the loop below does not run.
            if (pin.Count == 0)
                rows.Add(new InfoRow("Pin", "Pin", "Không có pin (máy bàn)"));
            foreach (var o in pin)
                rows.Add(new InfoRow("Pin", "Mức pin hiện tại", S(o, "EstimatedChargeRemaining") + "%" + (L(o, "BatteryStatus") == 2 ? " (đang cắm sạc)" : "")));

            // Độ chai pin = dung lượng đầy hiện tại / dung lượng thiết kế.
            if (pin.Count > 0)
            {
                long des = 0, full = 0;
                // Design and full-charge capacities from root\wmi are summed over all batteries
                // before the ratio is taken.
                foreach (var o in Query(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData")) des += L(o, "DesignedCapacity");
                foreach (var o in Query(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")) full += L(o, "FullChargedCapacity");
                if (des > 0 && full > 0)
                {
                    // Full 38000 against design 50000 gives 76%. Anything below 60 gets the
                    // replace warning. Nothing is shown if either sum is 0.
                    int health = (int)(full * 100 / des);
                    rows.Add(new InfoRow("Pin", "Độ chai pin",
                        "Còn " + health + "% so với lúc mới (" + full + " / " + des + " mWh)" + (health < 60 ? "  ⚠ NÊN THAY PIN" : "")));
                }
            }

            // ---------- MẠNG ----------
            foreach (var o in Query("SELECT Description, IPAddress, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True"))
            {
                string ip = "";
                // IPAddress is an array, and only its first entry is shown. It is "" when the
                // array is missing or empty.
                try { var a = o["IPAddress"] as string[]; if (a != null && a.Length > 0) ip = a[0]; } catch { }
                rows.Add(new InfoRow("Mạng", S(o, "Description"), "IP " + ip + " - MAC " + S(o, "MACAddress")));
            }

            return rows;
        }

        /// <summary>
        /// A missing key reports Legacy BIOS. A value of 1 reports on, and any other or missing
        /// value reports off. A non-numeric value throws inside Convert and falls to "Không rõ".
        /// </summary>
        private static string SecureBoot()
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    if (k == null) return "Không hỗ trợ (BIOS Legacy)";
                    var v = k.GetValue("UEFISecureBootEnabled");
                    return v != null && Convert.ToInt32(v) == 1 ? "Đang bật (UEFI)" : "Đang tắt (UEFI)";
                }
            }
            catch { return "Không rõ"; }
        }
    }
}
