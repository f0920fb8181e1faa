/*
 * Decides whether catalog items are installed. Zip and portable items count as installed when
 * their executable is found under the item's own folder in the apps directory. Other items match a
 * pattern against display names from the Windows uninstall registry. GetInstalledNames reads the
 * registry once, and its list is passed to IsInstalled for every item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MiroRia
{
    // Nhận diện phần mềm đã cài: khớp tên trong registry Uninstall + thư mục bản chép tay.
    public static class Detector
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // Tên hiển thị của mọi mục đã cài (HKLM 32/64-bit + HKCU), đọc một lần cho cả danh sách.
        public static List<string> GetInstalledNames()
        {
            var names = new List<string>();
            // Both hives in both registry views are read, so machine-wide, per-user, 32-bit and
            // 64-bit entries share one list. A name found in several places is kept once.
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (var hive in hives)
                foreach (var view in views)
                {
                    // A key that cannot be opened is skipped, so a failure in one view only drops
                    // that view's names.
                    try
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = baseKey.OpenSubKey(UninstallKey))
                        {
                            if (key == null) continue;
                            foreach (var sub in key.GetSubKeyNames())
                            using (var sk = key.OpenSubKey(sub))
                            {
                                if (sk == null) continue;
                                string n = sk.GetValue("DisplayName") as string;
                                if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
                            }
                        }
                    }
                    catch { }
                }
            return names;
        }

        public static bool IsInstalled(SoftItem it, List<string> names)
        {
            // Zip and portable items never use registry names. exe is used as a search pattern
            // anywhere under AppsDir\id, so it may contain wildcards.
            if (it.type == "zip" || it.type == "portable")
            {
                if (string.IsNullOrEmpty(it.exe)) return false;
                string dir = Path.Combine(AppConfig.AppsDir, it.id);
                if (!Directory.Exists(dir)) return false;
                try { return Directory.GetFiles(dir, it.exe, SearchOption.AllDirectories).Length > 0; }
                catch { return false; }
            }
            if (string.IsNullOrEmpty(it.detect) || names == null) return false;
            try
            {
                // detect is a case-insensitive regular expression; for example, "^foo" matches
                // "FOO Tools 2". An invalid pattern throws, is caught, and the item counts as not
                // installed.
                var rx = new Regex(it.detect, RegexOptions.IgnoreCase);
                foreach (var n in names) if (rx.IsMatch(n)) return true;
            }
            catch { }
            return false;
        }
    }
}
