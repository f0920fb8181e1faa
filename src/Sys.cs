using System;
using System.IO;
using System.Text;

namespace MiroRia
{
    // Goi PowerShell va chuong trinh trong thu muc he thong.
    public static class Sys
    {
        // Duong dan chuong trinh trong System32.
        public static string Sys32(string name) { return Path.Combine(Environment.SystemDirectory, name); }

        // Chay script PowerShell (khong profile, xuat UTF-8), tra ve chu da in ra; "" neu khong chay duoc.
        public static string PS(string script, int timeoutSeconds)
        {
            string full = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'; " + script;
            string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(full));
            try
            {
                ProcResult r = Proc.Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc,
                    timeoutSeconds * 1000, Encoding.UTF8);
                return r.Output ?? "";
            }
            catch (Exception ex) { Logger.Write("PowerShell lỗi: " + ex.Message); return ""; }
        }
    }
}
