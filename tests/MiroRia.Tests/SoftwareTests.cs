/*
 * Holds the shared kit that all these test classes use: control lookup, hosting, temp folders,
 * file restore and a served map. It also holds the software catalog tests. CatalogLoader tries its
 * sources in a set order: a file beside the exe, the server, the saved cache, then the built-in
 * list. The tests check that order, where the catalog is cached, and the warnings it gives.
 * SheetList parses CSV rows, falls back to its own cache, and merges rows into catalog groups with
 * unique ids. The page test joins these together, with an uninstall registry entry marking one
 * item as installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiroRia.Tests
{
    // Small kit shared by the page tests: find controls, host a page as MainForm does, keep shared files.
    static class Tk
    {
        /// <summary>
        /// Walks depth first and yields each parent before its children. Get and Btn therefore
        /// return the first match in that order.
        /// </summary>
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
        }
        /// <summary>
        /// First throws when nothing matches, so a missing control fails the test at the lookup
        /// itself. f limits the match further.
        /// </summary>
        public static T Get<T>(Control c, Func<T, bool> f = null) where T : Control { return All(c).OfType<T>().First(x => f == null || f(x)); }
        /// <summary>
        /// Matches on a prefix so that counts appended to button text, such as "Cài đặt (2)", do
        /// not have to be known.
        /// </summary>
        public static Button Btn(Control c, string text) { return Get<Button>(c, b => b.Text.StartsWith(text)); }
        /// <summary>
        /// Joins the panel's current line with the full log text. It is used as an assert message
        /// so a failed wait shows what the page reported.
        /// </summary>
        public static string Log(Control page) { LogPanel p = Get<LogPanel>(page); return p.Now.Text + "\n" + Get<TextBox>(p).Text; }
        /// <summary>
        /// Docks the page into a fixed-size form, shows the form, then calls OnShown itself, since
        /// a plain Form has no step that calls it. The caller disposes the form, and the page with
        /// it.
        /// </summary>
        public static Form Host(Control page)
        {
            Form f = new Form { Width = 1100, Height = 720 };
            page.Dock = DockStyle.Fill;
            f.Controls.Add(page);
            f.Show();
            ((IPage)page).OnShown();
            return f;
        }
        public static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }
        /// <summary>
        /// Upper-case hex without dashes. For example, hash bytes 0A FF give "0AFF".
        /// </summary>
        public static string Hex(byte[] b, HashAlgorithm h) { return BitConverter.ToString(h.ComputeHash(b)).Replace("-", ""); }
        public static string TempDir()
        {
            // A new folder under the temp path, named "mr-" plus the first 8 hex digits of a new
            // GUID. The caller deletes it.
            string d = Path.Combine(Path.GetTempPath(), "mr-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
        // Puts the files back as they were (or removes them) when disposed.
        public static IDisposable Keep(params string[] paths)
        {
            // A file that is missing now is stored as null, so on dispose it is deleted again,
            // removing whatever the test wrote there.
            Dictionary<string, byte[]> old = paths.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
            return new Undo(delegate
            {
                foreach (var kv in old) if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllBytes(kv.Key, kv.Value);
            });
        }
        /// <summary>
        /// Runs its action on every Dispose call. Each using in these tests calls it once.
        /// </summary>
        public sealed class Undo : IDisposable
        {
            readonly Action a;
            public Undo(Action a) { this.a = a; }
            public void Dispose() { a(); }
        }
        // A server answering each path from a map of bodies (a string body is sent as text/html).
        public static LocalServer Serve(Dictionary<string, object> map, List<string> hits = null)
        {
            return new LocalServer(c =>
            {
                // The leading slash is dropped so that keys like "cat" or "a.zip" match the
                // request path.
                string p = c.Request.Url.AbsolutePath.TrimStart('/');
                // Requests may be handled on other threads, so adding to the shared hits list is
                // done under a lock.
                lock (map) { if (hits != null) hits.Add(p); }
                object body;
                // Unknown paths get a 404 with no body. The installer test checks the message for
                // that case.
                if (!map.TryGetValue(p, out body)) { c.Response.StatusCode = 404; return; }
                // Only string bodies of .html paths are sent as text/html, and other strings as
                // text/plain. Byte arrays go out through the two-argument Send.
                if (body is string) LocalServer.Send(c, Encoding.UTF8.GetBytes((string)body), p.EndsWith(".html") ? "text/html" : "text/plain");
                else LocalServer.Send(c, (byte[])body);
            });
        }
    }

    [Collection("app")]
    public class SoftwareTests
    {
        /// <summary>
        /// The sheet loader's cache of the last CSV it fetched. Tests that load a sheet save and
        /// restore it.
        /// </summary>
        static readonly string SheetCache = Path.Combine(AppConfig.DataDir, "sheet_cache.csv");

        [Fact]
        public void PageListsCatalogAndSheetSuggestsNotInstalledAndFilters()
        {
            Ui.Hook();
            const string reg = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiroRiaTestZeta";
            // An uninstall entry under the current user whose DisplayName matches the detect
            // pattern "^Zeta Viewer" of item zeta. The page must report that item as installed.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(reg)) k.SetValue("DisplayName", "Zeta Viewer 2.0");
            var map = new Dictionary<string, object>();
            using (Tk.Keep(AppConfig.CachePath, SheetCache))
            using (LocalServer s = Tk.Serve(map))
            {
                map["cat"] = Tk.Json(new
                {
                    version = "t1", sheet = s.Url + "sheet.csv",
                    categories = new[] { new { id = "c1", name = "Nhóm 1", items = new object[] {
                        new { id = "alpha", name = "Alpha Tool", detect = "^Alpha Tool", @default = true },
                        new { id = "zeta", name = "Zeta Viewer", detect = "^Zeta Viewer", @default = true },
                        new { id = "beta", name = "Beta Edit", detect = "^Beta" } } } }
                });
                // A header line and one row with an empty group. The row goes into
                // SheetList.DefaultGroup and is listed after the catalog items.
                map["sheet.csv"] = "Nhóm,Tên,Mới nhất\n,Gamma Note,http://127.0.0.1/g.exe\n";
                AppConfig cfg = AppConfig.Defaults();
                cfg.CatalogUrl = s.Url + "cat";
                SoftwarePage p = new SoftwarePage(cfg);
                Catalog got = null;
                // The event marks the end of loading, and the wait below uses it instead of
                // IsBusy.
                p.CatalogLoaded += c => got = c;
                try
                {
                    using (Tk.Host(p))
                    {
                        Assert.True(Ui.Pump(() => got != null, 20000), Tk.Log(p));
                        ListView lv = Tk.Get<ListView>(p);
                        Func<IEnumerable<string>> names = () => lv.Items.Cast<ListViewItem>().Select(i => i.Text);
                        // Catalog items keep their order, and sheet rows follow them.
                        Assert.Equal(new[] { "Alpha Tool", "Zeta Viewer", "Beta Edit", "Gamma Note" }, names());
                        Assert.Equal(SheetList.DefaultGroup, lv.Items[3].Group.Header);
                        // Suggested: the default items that are not installed.
                        Assert.Equal(new[] { "Alpha Tool" }, lv.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => i.Text));
                        Assert.Equal("Đã cài trên máy", lv.Items[1].SubItems[3].Text);
                        // The label shows the catalog version, the source it came from, and how
                        // many rows the sheet added.
                        Assert.NotNull(Tk.Get<Label>(p, l => l.Text == "Danh sách t1 (máy chủ) + 1 từ Google Sheet"));
                        // The search ignores letter case: "ZETA" still matches "Zeta Viewer".
                        Tk.Get<SearchBox>(p).Box.Text = "ZETA";
                        Assert.Equal(new[] { "Zeta Viewer" }, names());
                    }
                }
                finally { Registry.CurrentUser.DeleteSubKeyTree(reg); }
            }
        }

        [Fact]
        public void CatalogSourcesInOrderWithWarnings()
        {
            string side = Path.Combine(AppConfig.ExeDir, "software-catalog.json");
            // Switches the server between answering with served and replying 500, so the later
            // steps can test the fallbacks in turn.
            bool up = true;
            string served = "{\"version\":\"srv\",\"categories\":[]}";
            using (Tk.Keep(AppConfig.CachePath, side))
            using (LocalServer s = new LocalServer(c => { if (up) LocalServer.Send(c, Encoding.UTF8.GetBytes(served)); else c.Response.StatusCode = 500; }))
            {
                AppConfig cfg = AppConfig.Defaults();
                cfg.CatalogUrl = s.Url;
                var w = new List<string>();
                string src;
                File.WriteAllText(side, "{\"version\":\"side\",\"categories\":[]}");
                // A valid file beside the exe wins over the working server.
                Assert.Equal("side", CatalogLoader.Load(cfg, out src, w).version);
                Assert.Equal("file cạnh exe", src);

                // A file without categories counts as broken, so the loader warns and moves on to
                // the server.
                File.WriteAllText(side, "{\"version\":\"x\"}");
                Assert.Equal("srv", CatalogLoader.Load(cfg, out src, w).version);
                Assert.Equal("máy chủ", src);
                // The cache holds exactly the bytes the server sent. The next step reads it back.
                Assert.Equal(served, File.ReadAllText(AppConfig.CachePath));
                Assert.StartsWith("File software-catalog.json cạnh exe bị lỗi", w.Single());

                File.Delete(side);
                up = false;
                w.Clear();
                // With the side file gone and the server returning 500, the cache written above is
                // used, and there is one warning about the server.
                Assert.Equal("srv", CatalogLoader.Load(cfg, out src, w).version);
                Assert.Equal("bản lưu lần trước", src);
                Assert.StartsWith("Không tải được danh sách từ máy chủ", w.Single());

                // A broken cache falls through to the built-in list. There are now two warnings,
                // server first, which is why index 1 holds the cache warning.
                File.WriteAllText(AppConfig.CachePath, "{");
                w.Clear();
                Assert.NotEmpty(CatalogLoader.Load(cfg, out src, w).categories);
                Assert.Equal("bản có sẵn trong app", src);
                Assert.StartsWith("Bản lưu tạm bị lỗi", w[1]);
            }
        }

        [Fact]
        public void SheetRowsMergeIntoGroupsAndFallBackToCache()
        {
            var map = new Dictionary<string, object>();
            // The columns are group, name, latest link, fixed link, description, arguments and
            // "preselect". The first row holds a quoted description with a comma and doubled
            // quotes, and "có" as preselect. The second has only an ftp link and is dropped. The
            // third has only a fixed link and "0" as preselect. The fourth is chrome in group
            // "Mới".
            map["s.csv"] = "Nhóm,Tên,Mới nhất,Cố định,Mô tả,Tham số,Chọn sẵn\r\n"
                + "trình duyệt,Foo Bar,http://h/a.exe,,\"Nén, \"\"giải\"\" nén\",/S,có\r\n"
                + ",No Link,ftp://h/x,,,,\r\n"
                + "Mới,Foo Bar,,https://h/b.exe,,,0\r\n"
                + "Mới,chrome,http://h/c.exe,,,,\r\n";
            map["s.html"] = "<html>login</html>";
            using (Tk.Keep(SheetCache))
            using (LocalServer s = Tk.Serve(map))
            {
                var w = new List<string>();
                string src;
                List<SoftItem> items = SheetList.Load(s.Url + "s.csv", w, out src);
                Assert.Equal("Google Sheet", src);
                // Rows are counted from the header as row 1, so the ftp row is row 3. It is the
                // only warning.
                Assert.StartsWith("Sheet dòng 3 (No Link)", w.Single());
                w.Clear();
                // A page in place of the CSV (sheet not shared): warned, and the cache is used.
                Assert.Equal(3, SheetList.Load(s.Url + "s.html", w, out src).Count);
                Assert.Equal("Google Sheet (bản lưu lần trước)", src);
                Assert.Contains("chưa chia sẻ", w[0]);

                Assert.Equal("Nén, \"giải\" nén", items[0].desc);
                Assert.Equal("/S", items[0].args);
                // Preselect "có" gives true. "0" and an empty cell give false.
                Assert.Equal(new[] { true, false, false }, items.Select(i => i.@default));
                // The row with only a fixed link gets a single version, "fixed".
                Assert.Equal(new[] { "fixed" }, items[1].versions.Select(v => v.id));
                Catalog cat = CatalogLoader.Parse("{\"categories\":[{\"id\":\"browser\",\"name\":\"Trình duyệt\",\"items\":[{\"id\":\"sheet-chrome\"}]}]}");
                SheetList.Merge(cat, items);
                // "trình duyệt" matches the existing category named "Trình duyệt" regardless of
                // case, so those rows join "browser". "Mới" becomes a new category, "sheet-moi".
                Assert.Equal(new[] { "browser", "sheet-moi" }, cat.categories.Select(c => c.id));
                Assert.Equal(new[] { "sheet-chrome", "sheet-foo-bar" }, cat.categories[0].items.Select(i => i.id));
                // Ids are "sheet-" plus the name as a lower-case slug, with "-2" added on a clash.
                // The second "Foo Bar" becomes sheet-foo-bar-2, and chrome becomes sheet-chrome-2
                // because the catalog already holds sheet-chrome.
                Assert.Equal(new[] { "sheet-foo-bar-2", "sheet-chrome-2" }, cat.categories[1].items.Select(i => i.id));
            }
        }
    }
}
