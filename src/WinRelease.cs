/*
 * Holds plain data for the Windows image catalog: WinRelease is one selectable release whose
 * ToString shows its name, and EsdFile is one ESD download with its language, architecture, size,
 * checksum, URL and editions.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MiroRia
{
    // ===== Windows   ISO =====
    // Mot ban phat hanh Windows trong danh sach.
    public class WinRelease
    {
        public string id { get; set; }
        public string name { get; set; }
        public string cab { get; set; }
        public string page { get; set; }
        public string note { get; set; }
        public override string ToString() { return name; }
    }

    // Mot tap tin ESD trong catalog.
    public class EsdFile
    {
        public string FileName, Lang, LangName, Arch, Sha1, Url, Kind;
        public long Size;
        public List<string> Editions = new List<string>();
        /// <summary>
        /// Build is the first two dot-separated numbers of FileName, e.g. "22621.1.x" gives
        /// "22621.1"; it is empty when FileName is null or does not start that way.
        /// </summary>
        public string Build { get { Match m = Regex.Match(FileName ?? "", @"^(\d+\.\d+)"); return m.Success ? m.Groups[1].Value : ""; } }
    }
}
