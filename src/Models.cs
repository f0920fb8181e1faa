/*
 * Declares the plain data shapes the catalog is deserialized into. A Catalog holds categories of
 * SoftItem entries. Each entry has one or more SoftVersion download choices, and each version's
 * CatalogSource says how to find the file. The catalog also carries optional app update, Windows
 * release, promo and referral data. Only SoftItem has behaviour: it picks a version by id, with a
 * fallback.
 */
using System.Collections.Generic;

namespace MiroRia
{
    /// <summary>Nguon link tai cua mot phien ban.</summary>
    public class CatalogSource
    {
        public string type { get; set; }     // page_search | github_release | direct
        public string url { get; set; }      // manifest URL (hoac URL goc)
        public string pattern { get; set; }  // regex tim link
        public string pick { get; set; }     // first | largest ("" = tu dong)
        public string @base { get; set; }    // base url noi url tuong doi (optional)
    }

    /// <summary>
    /// One selectable download of an item; when args is set it replaces the item-level args for
    /// this version.
    /// </summary>
    public class SoftVersion
    {
        public string id { get; set; }       // fixed | latest | w10_64 | x64 | ...
        public string label { get; set; }    // "Mới nhất", "Cố định", "Win 10", ...
        public CatalogSource source { get; set; }
        public string file { get; set; }
        public string sha256 { get; set; }
        public string args { get; set; }     // ghi de tham so cai cua muc
    }

    public class SoftItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public string type { get; set; }     // exe | msi | zip | pkg | auto
        public string args { get; set; }     // optional; auto = doan theo loai goi
        public List<string> publisher { get; set; }
        public string detect { get; set; }   // regex ten DisplayName
        public string exe { get; set; }      // zip/pkg: file trong goi
        public string shortcut { get; set; }
        public int size { get; set; }        // optional MB
        public bool @default { get; set; }
        public List<int> success_codes { get; set; }
        public List<SoftVersion> versions { get; set; }

        // noi bo, khong ghi xuong catalog
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool custom { get; set; }
        /// <summary>
        /// Both properties are marked ScriptIgnore, so JavaScriptSerializer neither writes nor
        /// reads them; SheetList sets them at runtime to flag rows that came from the sheet and the
        /// group they belong to.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string customGroup { get; set; }

        /// <summary>
        /// Returns the version whose id equals vid exactly, otherwise the first version, and null
        /// only when the list is null or empty; for example, with versions [latest, fixed] a vid of
        /// x64 yields latest.
        /// </summary>
        public SoftVersion GetVersion(string vid)
        {
            if (versions == null || versions.Count == 0) return null;
            foreach (SoftVersion v in versions) if (v.id == vid) return v;
            return versions[0];
        }
    }

    public class Category
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<SoftItem> items { get; set; }
    }

    public class AppUpdate
    {
        public string version { get; set; }
        public string url { get; set; }
        public string notes { get; set; }
        public string sha256 { get; set; }
    }

    public class Catalog
    {
        public int schema { get; set; }
        public string version { get; set; }
        public string notice { get; set; }
        public string sheet { get; set; }
        public AppUpdate app { get; set; }
        public List<Category> categories { get; set; }
        // 1.1.2: danh sach ban Windows; 1.1.3: cau chao ban quyen
        public List<WinRelease> windows { get; set; }
        public List<PromoItem> promos { get; set; }
        public string referral { get; set; }
    }
}
