/*
 * Turns a shared Google Sheet into extra catalog items. Load fetches the sheet as CSV, falling
 * back to a local cached copy. Parse maps each data row to a SoftItem with direct-download
 * versions. Merge then gives those items unique ids and files them into categories by group name.
 * DirectLink and GuessSilentArgs are standalone helpers for share links and installer arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MiroRia
{
    /// <summary>
    /// Danh sach phan mem them trong Google Sheet, gop vao Catalog luc chay.
    /// Doc ban CSV xuat tu Google Sheet. "latest" mac dinh, "pinned" = link dat truoc.
    /// </summary>
    public static class SheetList
    {
        public const string DefaultGroup = "Phần mềm thêm";
        static string CachePath { get { return Path.Combine(AppConfig.DataDir, "sheet_cache.csv"); } }

        /// <summary>
        /// A sheet address is rewritten to the CSV export address for the same document id, keeping
        /// its gid number or using 0 when none is present; any other address is returned unchanged.
        /// </summary>
        public static string ToCsvUrl(string url)
        {
            if (url == null) return null;
            Match m = Regex.Match(url, @"docs\.google\.com/spreadsheets/d/([\w-]+)");
            if (!m.Success) return url;
            Match g = Regex.Match(url, @"gid=(\d+)");
            return "https://docs.google.com/spreadsheets/d/" + m.Groups[1].Value + "/export?format=csv&gid=" + (g.Success ? g.Groups[1].Value : "0");
        }

        /// <summary>
        /// warnings must not be null. A successful fetch is cached without a byte-order mark; on
        /// any failure a warning is added and the cached copy is used instead, and sourceDesc stays
        /// null when neither is available.
        /// </summary>
        public static List<SoftItem> Load(string sheetUrl, List<string> warnings, out string sourceDesc)
        {
            sourceDesc = null;
            if (string.IsNullOrWhiteSpace(sheetUrl)) return new List<SoftItem>();
            string csv = null;
            try
            {
                csv = Net.GetString(ToCsvUrl(sheetUrl.Trim()), 15000);
                // An HTML page instead of CSV is treated as a sheet that is not shared publicly.
                if (csv.TrimStart().StartsWith("<")) throw new Exception("Google Sheet chưa chia sẻ \"Bất kỳ ai có đường liên kết - Người xem\".");
                try { Directory.CreateDirectory(AppConfig.DataDir); File.WriteAllText(CachePath, csv, new UTF8Encoding(false)); } catch { }
                sourceDesc = "Google Sheet";
            }
            catch (Exception ex)
            {
                warnings.Add("Không đọc được Google Sheet: " + ex.Message);
                csv = null;
                try { if (File.Exists(CachePath)) { csv = File.ReadAllText(CachePath, Encoding.UTF8); sourceDesc = "Google Sheet (bản lưu lần trước)"; } } catch { }
            }
            return csv == null ? new List<SoftItem>() : Parse(csv, warnings);
        }

        public static List<SoftItem> Parse(string csv, List<string> warnings)
        {
            List<SoftItem> list = new List<SoftItem>();
            int row = 0;
            foreach (string[] c in ReadCsv(csv))
            {
                row++;
                // row counts CSV records, including blank ones and the header, so warning numbers
                // match record positions rather than physical lines when a quoted cell spans
                // several lines.
                if (row == 1) continue; // dong tieu de
                string group = Col(c, 0), name = Col(c, 1), latest = Col(c, 2), pinned = Col(c, 3);
                string desc = Col(c, 4), args = Col(c, 5), def = Col(c, 6);
                // Columns are group, name, latest link, pinned link, description, install args and
                // default; records with no name and no links, such as blank lines, are dropped
                // silently.
                if (name.Length == 0 && latest.Length == 0 && pinned.Length == 0) continue;
                if (!IsUrl(latest) && !IsUrl(pinned))
                {
                    warnings.Add("Sheet dòng " + row + " (" + name + "): chưa có link tải hợp lệ (phải bắt đầu bằng http), bỏ qua.");
                    continue;
                }
                if (name.Length == 0) name = "Phần mềm dòng " + row;
                SoftItem si = new SoftItem();
                si.id = "sheet-" + Slug(name);
                si.name = name;
                si.desc = desc.Length > 0 ? desc : "Từ danh sách Google Sheet";
                si.type = "auto";
                si.args = args.Length > 0 ? args : null;
                si.publisher = new List<string>();
                si.detect = "^" + Regex.Escape(name);
                // Any non-empty default value except không (in any case) or 0 turns the item on,
                // so x or yes both count as true.
                si.@default = def.Length > 0 && def.ToLowerInvariant() != "không" && def != "0";
                si.custom = true;
                si.customGroup = group.Length > 0 ? group : DefaultGroup;
                si.versions = new List<SoftVersion>();
                // latest is added first, so GetVersion falls back to it when asked for an id the
                // item lacks.
                if (IsUrl(latest)) si.versions.Add(MakeVersion("latest", "Mới nhất", latest));
                if (IsUrl(pinned)) si.versions.Add(MakeVersion("fixed", "", pinned));
                list.Add(si);
            }
            return list;
        }

        static SoftVersion MakeVersion(string id, string label, string url)
        {
            SoftVersion v = new SoftVersion();
            v.id = id; v.label = label;
            v.source = new CatalogSource(); v.source.type = "direct"; v.source.url = url;
            return v;
        }

        static string Col(string[] c, int i) { return i < c.Length ? (c[i] ?? "").Trim() : ""; }
        static bool IsUrl(string s) { return s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// FormD splits accented letters into a base letter plus combining marks; only ASCII
        /// letters and digits are kept, đ becomes d, and separators become hyphens. For example, Bộ
        /// gõ Việt 2.0 becomes bo-go-viet-2-0, and a name with nothing usable gets a random
        /// eight-character id.
        /// </summary>
        static string Slug(string s)
        {
            StringBuilder sb = new StringBuilder();
            string d = s.Normalize(NormalizationForm.FormD);
            foreach (char ch in d)
            {
                if (ch < 128 && char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
                else if (ch == 'đ' || ch == 'Đ') sb.Append('d');
                else if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '.') sb.Append('-');
            }
            string r = Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
            return r.Length > 0 ? r : Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Gop list vao danh muc: thuoc nhom cung ten thi them vao, khong thi tao nhom moi.</summary>
        public static void Merge(Catalog c, List<SoftItem> items)
        {
            // Seeds the id set from every existing item, so categories and their item lists must
            // be non-null; a clashing id gets -2, -3 and so on, so two rows both slugged sheet-abc
            // become sheet-abc and sheet-abc-2.
            HashSet<string> ids = new HashSet<string>();
            foreach (Category cat in c.categories) foreach (SoftItem s in cat.items) ids.Add(s.id);
            foreach (SoftItem si in items)
            {
                string id = si.id; int k = 2;
                while (ids.Contains(id)) id = si.id + "-" + (k++);
                si.id = id; ids.Add(id);

                Category target = null;
                // Group names match case-insensitively; if several categories share the name, the
                // last one in the list receives the item, and a missing group is created and
                // appended.
                foreach (Category cat in c.categories)
                    if (string.Equals(cat.name, si.customGroup, StringComparison.OrdinalIgnoreCase)) target = cat;
                if (target == null)
                {
                    target = new Category();
                    target.id = "sheet-" + Slug(si.customGroup);
                    target.name = si.customGroup;
                    target.items = new List<SoftItem>();
                    c.categories.Add(target);
                }
                target.items.Add(si);
            }
        }

        /// <summary>Doi link share Google Drive/Dropbox thanh link tai thang.</summary>
        public static string DirectLink(string url)
        {
            // A Drive share link with a file id of at least 20 characters becomes a
            // forced-download address for that id; a Dropbox link has dl=0 switched to dl=1;
            // anything else is returned as is.
            Match m = Regex.Match(url, @"drive\.google\.com/(?:file/d/|open\?id=|uc\?(?:[^#]*&)?id=)([\w-]{20,})");
            if (m.Success)
                return "https://drive.usercontent.google.com/download?id=" + m.Groups[1].Value + "&export=download&confirm=t";
            if (url.IndexOf("dropbox.com/", StringComparison.OrdinalIgnoreCase) >= 0)
                return Regex.Replace(url, @"([?&])dl=0", "$1dl=1");
            return url;
        }

        /// <summary>Do chuoi nhan dien trong file .exe (Inno / NSIS / WiX / InstallShield) de doan tham so cai im lang.</summary>
        public static string GuessSilentArgs(string exePath, out string kind)
        {
            kind = "không rõ";
            try
            {
                byte[] buf;
                using (FileStream fs = File.OpenRead(exePath))
                {
                    // Reads at most the first 16 MiB and loops because Read may return fewer bytes
                    // than requested; ASCII decoding keeps the marker strings searchable.
                    int max = (int)Math.Min(fs.Length, 16L * 1024 * 1024);
                    buf = new byte[max];
                    int got = 0;
                    while (got < max)
                    {
                        int r = fs.Read(buf, got, max - got);
                        if (r <= 0) break;
                        got += r;
                    }
                }
                string s = Encoding.ASCII.GetString(buf);
                // Markers are tested in this order and the first match decides; no match, or any
                // read error, returns null with kind left at its default.
                if (s.Contains("Inno Setup")) { kind = "Inno Setup"; return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"; }
                if (s.Contains("Nullsoft")) { kind = "NSIS"; return "/S"; }
                if (s.Contains("WixBundle") || s.Contains("WiX Toolset")) { kind = "WiX"; return "/install /quiet /norestart"; }
                if (s.Contains("InstallShield")) { kind = "InstallShield"; return "/s /v\"/qn REBOOT=ReallySuppress\""; }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks the text once as a small state machine. Inside quotes, a doubled quote becomes a
        /// literal quote and commas or newlines are kept. Outside quotes, a comma ends a cell, a
        /// carriage return is ignored and a line feed ends the record. For example, a,"b,""c"""
        /// gives the cells a and b,"c".
        /// </summary>
        static IEnumerable<string[]> ReadCsv(string text)
        {
            List<string> cols = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool inQ = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (inQ)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (ch == '"') inQ = false;
                    else cur.Append(ch);
                }
                else if (ch == '"') inQ = true;
                else if (ch == ',') { cols.Add(cur.ToString()); cur.Length = 0; }
                else if (ch == '\r') { }
                else if (ch == '\n') { cols.Add(cur.ToString()); cur.Length = 0; yield return cols.ToArray(); cols.Clear(); }
                else cur.Append(ch);
            }
            // A final record without a trailing line feed is still returned, while text ending in
            // a line feed adds no empty record.
            if (cur.Length > 0 || cols.Count > 0) { cols.Add(cur.ToString()); yield return cols.ToArray(); }
        }
    }
}
