/*
 * Loads the software catalog JSON from the first source that works, in a fixed order. It
 * normalizes the result so callers can loop over categories, items and versions without null
 * checks. Each failing source adds a message to the caller's warnings list and the next source is
 * tried; the embedded copy is last and has no fallback. A successful server download is also saved
 * to the cache file, which feeds the third source on a later run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace MiroRia
{
    // Tải và đọc danh sách phần mềm (catalog JSON).
    public static class CatalogLoader
    {
        /// <summary>
        /// Manifest resource name of the embedded catalog, used only by the final fallback.
        /// </summary>
        public const string ResourceName = "MiroRia.catalog.json";

        public static Catalog Parse(string json)
        {
            // Raises the serializer's length limit to 32 × 1024 × 1024 characters so a large
            // catalog is not rejected.
            var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            var cat = ser.Deserialize<Catalog>(json);
            // A document without categories counts as invalid, which makes Load move on to the
            // next source.
            if (cat == null || cat.categories == null)
                throw new Exception("Danh sách không hợp lệ (thiếu categories).");
            foreach (var c in cat.categories)
            {
                // Missing item and version lists become empty lists, so downstream loops never see
                // null.
                if (c.items == null) c.items = new List<SoftItem>();
                foreach (var it in c.items)
                    if (it.versions == null) it.versions = new List<SoftVersion>();
            }
            return cat;
        }

        // Ưu tiên: file cạnh exe -> máy chủ -> bản lưu lần trước -> bản có sẵn trong app.
        public static Catalog Load(AppConfig cfg, out string sourceDesc, List<string> warnings)
        {
            // 1) file nằm cạnh exe: dùng để test, hoặc người dùng ghi đè
            string local = Path.Combine(AppConfig.ExeDir, "software-catalog.json");
            // A local file that fails to parse only adds a warning; loading then continues with
            // the server.
            if (File.Exists(local))
            {
                try
                {
                    var cat = Parse(File.ReadAllText(local, Encoding.UTF8));
                    sourceDesc = "file cạnh exe";
                    return cat;
                }
                catch (Exception e) { warnings.Add("File software-catalog.json cạnh exe bị lỗi: " + e.Message); }
            }

            // 2) máy chủ
            try
            {
                // The server request has a 15000 ms timeout; any network or parse failure falls
                // through to the cached copy.
                string txt = Net.GetString(cfg.CatalogUrl, 15000);
                var cat = Parse(txt);
                // A failed cache write is ignored and the downloaded catalog is still returned.
                try
                {
                    Directory.CreateDirectory(AppConfig.DataDir);
                    // The raw text is cached without a byte-order mark and read back as UTF-8 by
                    // the cache step.
                    File.WriteAllText(AppConfig.CachePath, txt, new UTF8Encoding(false));
                }
                catch { }
                sourceDesc = "máy chủ";
                return cat;
            }
            catch (Exception e) { warnings.Add("Không tải được danh sách từ máy chủ: " + e.Message); }

            // 3) bản lưu lần trước
            try
            {
                if (File.Exists(AppConfig.CachePath))
                {
                    var cat = Parse(File.ReadAllText(AppConfig.CachePath, Encoding.UTF8));
                    sourceDesc = "bản lưu lần trước";
                    return cat;
                }
            }
            catch (Exception e) { warnings.Add("Bản lưu tạm bị lỗi: " + e.Message); }

            // 4) nhúng sẵn trong app
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            using (var r = new StreamReader(s, Encoding.UTF8))
            {
                var cat = Parse(r.ReadToEnd());
                sourceDesc = "bản có sẵn trong app";
                return cat;
            }
        }
    }
}
