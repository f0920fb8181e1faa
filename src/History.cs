using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MiroRia
{
    /// <summary>Giá trị registry TRƯỚC khi app thay đổi. createdRoot: nút registry do app tạo ra -> hoàn tác thì xóa nút đó.</summary>
    public class RegVal
    {
        public string key { get; set; }
        public string name { get; set; }
        public bool keyExisted { get; set; }
        public string createdRoot { get; set; }
        public bool existed { get; set; }
        public string kind { get; set; }
        public string data { get; set; }     // number: dạng chuỗi; binary: hex
    }

    /// <summary>Trạng thái 1 dịch vụ TRƯỚC khi đổi.</summary>
    public class SvcState
    {
        public string name { get; set; }
        public int start { get; set; }        // 2 auto, 3 manual, 4 disabled
        public bool running { get; set; }
    }

    /// <summary>Một lần app động vào hệ thống + cách trả lại.</summary>
    public class ChangeRecord
    {
        public string id { get; set; }
        public string taskId { get; set; }
        public string title { get; set; }
        public string time { get; set; }
        public List<RegVal> reg { get; set; }
        public List<SvcState> svc { get; set; }
        public Dictionary<string, string> extra { get; set; }
        public bool undone { get; set; }

        /// <summary>
        /// New records start with empty collections, so callers can add to them without null
        /// checks.
        /// </summary>
        public ChangeRecord() { reg = new List<RegVal>(); svc = new List<SvcState>(); extra = new Dictionary<string, string>(); }

        /// <summary>
        /// Returns null for a missing key. (Not named Extra: Mono's JavaScriptSerializer then leaves extra empty on load.)
        /// </summary>
        public string ExtraValue(string k) { string v; return extra.TryGetValue(k, out v) ? v : null; }
    }

    /// <summary>Lưu/đọc lịch sử thay đổi vào history.json trong thư mục dữ liệu.</summary>
    public static class History
    {
        private static string PathFile { get { return System.IO.Path.Combine(AppConfig.DataDir, "history.json"); } }
        private static readonly object gate = new object();

        // forWrite: Add and MarkUndone save the list back, so a read or parse error is thrown
        // instead of giving an empty list that would overwrite the history.
        public static List<ChangeRecord> Load(bool forWrite = false)
        {
            lock (gate)
            {
                try
                {
                    // A missing file gives an empty list, and so does a read or parse error
                    // (logged) unless forWrite, so callers never get null.
                    if (!File.Exists(PathFile)) return new List<ChangeRecord>();
                    System.Web.Script.Serialization.JavaScriptSerializer j = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // JavaScriptSerializer's default limit is about 2 million characters. Load and
                    // Save use the same 20 MB cap so anything saved can be read back.
                    j.MaxJsonLength = 20 * 1024 * 1024;
                    List<ChangeRecord> l = j.Deserialize<List<ChangeRecord>>(File.ReadAllText(PathFile, Encoding.UTF8));
                    return l ?? new List<ChangeRecord>();
                }
                catch (Exception ex) { Logger.Write("Đọc lịch sử lỗi: " + ex.Message); if (forWrite) throw; return new List<ChangeRecord>(); }
            }
        }

        public static void Save(List<ChangeRecord> l)
        {
            lock (gate)
            {
                // Creates the data folder on first save. Errors while writing are not caught here.
                Directory.CreateDirectory(AppConfig.DataDir);
                System.Web.Script.Serialization.JavaScriptSerializer j = new System.Web.Script.Serialization.JavaScriptSerializer();
                j.MaxJsonLength = 20 * 1024 * 1024;
                File.WriteAllText(PathFile, j.Serialize(l), Encoding.UTF8);
            }
        }

        public static void Add(ChangeRecord r)
        {
            // The gate is held from load to save, so two writers can't lose each other's change.
            lock (gate)
            {
                List<ChangeRecord> l = Load(true);
                l.Add(r);
                // Keeps the newest 500. With 503 records, the 3 oldest at the front are removed.
                if (l.Count > 500) l.RemoveRange(0, l.Count - 500);
                Save(l);
            }
        }

        /// <summary>Bản ghi chưa hoàn tác, mới nhất, của 1 việc.</summary>
        public static ChangeRecord LastActive(string taskId)
        {
            List<ChangeRecord> l = Load();
            for (int i = l.Count - 1; i >= 0; i--)
                if (l[i].taskId == taskId && !l[i].undone) return l[i];
            return null;
        }

        public static void MarkUndone(string id)
        {
            lock (gate)
            {
                List<ChangeRecord> l = Load(true);
                // Marks every record with this id, and saves even if none matched.
                foreach (ChangeRecord r in l) if (r.id == id) r.undone = true;
                Save(l);
            }
        }
    }
}
