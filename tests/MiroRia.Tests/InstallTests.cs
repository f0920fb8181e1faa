/*
 * Drives the software installer end to end against a local HTTP server. Small builders make a
 * one-entry zip and catalog items. WithPage serves a catalog, hosts a SoftwarePage in a temporary
 * working folder, waits for its list and then hands the page to a fact that clicks buttons and
 * reads the status column. The other facts call SoftwareInstaller directly through Install and
 * Item. They check the refusal messages for a hash mismatch, an HTML page and a 404, and the exe
 * path that picks a link from a page, passes arguments and accepts listed exit codes. All classes
 * share the "app" collection, so xUnit runs them one at a time.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class InstallTests
    {
        /// <summary>
        /// Builds an archive in memory with a single entry, bin/tool.exe, whose content is the text
        /// "tool". The page test later reads that exact text back from the installed folder.
        /// </summary>
        static byte[] Zip()
        {
            using (MemoryStream m = new MemoryStream())
            {
                // The archive has to be disposed before m.ToArray(), because ZipArchive writes the
                // central directory when it is disposed. Reading the stream earlier would give a
                // zip that cannot be opened.
                using (ZipArchive z = new ZipArchive(m, ZipArchiveMode.Create))
                using (StreamWriter w = new StreamWriter(z.CreateEntry("bin/tool.exe").Open())) w.Write("tool");
                return m.ToArray();
            }
        }

        /// <summary>
        /// Anonymous object that Tk.Json turns into one catalog item. It has a single version with
        /// id "fixed". It is marked default, so the page checks it on load and the install button
        /// counts it. sha is written as given; the stop test passes null.
        /// </summary>
        static object ZipItem(string id, string url, string sha)
        {
            return new { id = id, name = "Tool " + id, type = "zip", exe = "tool.exe", @default = true,
                versions = new[] { new { id = "fixed", label = "1.0", sha256 = sha, source = new { url = url } } } };
        }

        // Runs a page over a served catalog in a temp folder (the Apps folder is relative to it), then puts back the
        // current folder.
        static void WithPage(Dictionary<string, object> map, Func<string, object[]> items, Action<SoftwarePage, string> act)
        {
            // The current directory is captured before it is changed, so the finally can restore
            // it even when the page or the action throws.
            string tmp = Tk.TempDir(), cwd = Environment.CurrentDirectory;
            // The page writes the fetched catalog to AppConfig.CachePath, so that file is saved
            // here and put back afterwards.
            using (Tk.Keep(AppConfig.CachePath))
            using (LocalServer s = Tk.Serve(map))
            {
                // The catalog body is added only after the server starts, because the item URLs
                // need s.Url. The handler looks in the map on each request, so the late entry is
                // still served.
                map["cat"] = Tk.Json(new { categories = new[] { new { id = "c", name = "C", items = items(s.Url) } } });
                AppConfig cfg = AppConfig.Defaults();
                cfg.CatalogUrl = s.Url + "cat";
                cfg.DownloadDir = Path.Combine(tmp, "dl");
                // With the working folder set to tmp, installs land under tmp and are removed with
                // it in the finally.
                Environment.CurrentDirectory = tmp;
                try
                {
                    SoftwarePage p = new SoftwarePage(cfg);
                    using (Tk.Host(p))
                    {
                        // Waits up to 20000 ms until loading has finished and at least one row
                        // exists. Before that, the action would find no rows and a disabled or
                        // zero-count install button.
                        Assert.True(Ui.Pump(() => !p.IsBusy && Tk.Get<ListView>(p).Items.Count > 0, 20000));
                        act(p, tmp);
                    }
                }
                finally { Environment.CurrentDirectory = cwd; Directory.Delete(tmp, true); }
            }
        }

        /// <summary>
        /// Column index 3 is where the page writes each row's install state. Both page facts read
        /// their results only from there.
        /// </summary>
        static string Status(SoftwarePage p, int row) { return Tk.Get<ListView>(p).Items[row].SubItems[3].Text; }

        [Fact]
        public void PageInstallsCheckedZipAfterSha256()
        {
            byte[] zip = Zip();
            var map = new Dictionary<string, object> { { "t.zip", zip } };
            // Tk.Hex returns upper-case hex. It is lowered here so the catalog hash is the
            // lower-case SHA-256 of exactly the bytes that t.zip serves.
            WithPage(map, u => new[] { ZipItem("ztool", u + "t.zip", Tk.Hex(zip, SHA256.Create()).ToLowerInvariant()) }, (p, tmp) =>
            {
                // Btn matches by prefix. "(1)" is the number of checked rows, and the only item is
                // checked because it is marked default.
                Tk.Btn(p, "Cài đặt (1)").PerformClick();
                // IsBusy is already true when PerformClick returns, which shows that the install
                // runs in the background. The pump below waits for it to finish.
                Assert.True(p.IsBusy);
                Assert.True(Ui.Pump(() => !p.IsBusy, 20000));
                Assert.Equal("✔ Xong", Status(p, 0));
                // The entry path inside the zip is kept under the item's folder, which is
                // MiroRia\Apps\ztool relative to the working folder.
                Assert.Equal("tool", File.ReadAllText(Path.Combine(tmp, "MiroRia\\Apps", "ztool", "bin", "tool.exe")));
                // After a successful install, the downloaded archive is gone from the download
                // folder.
                Assert.False(File.Exists(Path.Combine(tmp, "dl", "t.zip")));
            });
        }

        [Fact]
        public void StopSkipsTheRest()
        {
            var hits = new List<string>();
            var map = new Dictionary<string, object> { { "a.zip", Zip() }, { "b.zip", Zip() } };
            WithPage(map, u => new[] { ZipItem("a", u + "a.zip", null), ZipItem("b", u + "b.zip", null) }, (p, tmp) =>
            {
                // Stop is clicked right after start, before the first download can finish. The
                // first row should then report the stop, the second should be skipped, and nothing
                // should be extracted for "a".
                Tk.Btn(p, "Cài đặt (2)").PerformClick();
                Tk.Btn(p, "Dừng").PerformClick();
                Assert.True(Ui.Pump(() => !p.IsBusy, 20000));
                Assert.Equal("✖ Đã dừng theo yêu cầu.", Status(p, 0));
                Assert.Equal("Đã bỏ qua (dừng)", Status(p, 1));
                Assert.False(Directory.Exists(Path.Combine(tmp, "MiroRia\\Apps", "a")));
            });
        }

        /// <summary>
        /// Only DownloadDir differs from the defaults. The logger and progress callbacks ignore
        /// their input, and the version id "latest" matches the single version that Item builds.
        /// </summary>
        static InstallResult Install(SoftItem it, string dir)
        {
            AppConfig cfg = AppConfig.Defaults();
            cfg.DownloadDir = dir;
            return new SoftwareInstaller(cfg, s => { }).Install(it, "latest", (a, b) => { });
        }

        /// <summary>
        /// Builds an item with id "t" and one version, "latest". Install asks for that version, so
        /// the source and the optional hash under test are always the ones used.
        /// </summary>
        static SoftItem Item(string type, CatalogSource src, string sha = null)
        {
            return new SoftItem { id = "t", name = "T", type = type,
                versions = new List<SoftVersion> { new SoftVersion { id = "latest", source = src, sha256 = sha } } };
        }

        [Fact]
        public void RefusesWrongSha256WebPageAndMissingFile()
        {
            string tmp = Tk.TempDir();
            var map = new Dictionary<string, object> { { "a.zip", Zip() }, { "p.html", "<html>moved</html>" } };
            using (LocalServer s = Tk.Serve(map))
            {
                Assert.StartsWith("Mã SHA-256 không khớp", Install(Item("zip", new CatalogSource { url = s.Url + "a.zip" }, new string('0', 64)), tmp).Message);
                // Serve sends string bodies of .html paths as text/html. The installer rejects
                // that page instead of saving it as the zip.
                Assert.StartsWith("Máy chủ trả về trang web", Install(Item("zip", new CatalogSource { url = s.Url + "p.html" }), tmp).Message);
                // A path missing from the map gets a 404 from Serve with no body, and the message
                // names that code.
                Assert.Equal("Lỗi tải: máy chủ báo 404 (không có file)", Install(Item("zip", new CatalogSource { url = s.Url + "no.zip" }), tmp).Message);
            }
            // The folder is removed only after the server has been disposed.
            Directory.Delete(tmp, true);
        }

        [Fact]
        public void ExeFromNewestPageLinkRunsWithArgsAndSuccessCodes()
        {
            // setup.exe is compiled at run time. outFile records the arguments that the installer
            // received.
            string tmp = Tk.TempDir(), outFile = Path.Combine(tmp, "args.txt"), exe = Path.Combine(tmp, "setup.exe");
            // A tiny installer: writes its arguments and exits with the last one as its code.
            CompilerResults cr = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static int Main(string[] a) { System.IO.File.WriteAllText(@\"" + outFile + "\", string.Join(\" \", a)); return int.Parse(a[a.Length - 1]); } }");
            Assert.Empty(cr.Errors);
            // The page lists 1.9, 1.10 and 1.2, and only setup-1.10.exe is served. With pick
            // "max", the versions must compare as numbers (10 > 9). Comparing them as text would
            // pick 1.9 and get a 404.
            var map = new Dictionary<string, object> { { "setup-1.10.exe", File.ReadAllBytes(exe) },
                { "dl.html", "<a href=\"setup-1.9.exe\">1.9</a> <a href=\"setup-1.10.exe\">1.10</a> <a href=\"setup-1.2.exe\">1.2</a>" } };
            using (LocalServer s = Tk.Serve(map))
            {
                // The capture group yields a bare file name. It is served from the same root as
                // dl.html.
                SoftItem it = Item("exe", new CatalogSource { type = "page", url = s.Url + "dl.html", pattern = "href=\"(setup-[0-9.]+\\.exe)\"", pick = "max" });
                it.args = "/S 7";
                // 7 is listed as a success code, so the first run is Ok even though its exit code
                // is not zero.
                it.success_codes = new List<int> { 7 };
                InstallResult r = Install(it, Path.Combine(tmp, "dl"));
                Assert.True(r.Ok, r.Message);
                Assert.Equal("/S 7", File.ReadAllText(outFile));
                it.args = "/S 5";
                Assert.Equal("Bộ cài kết thúc với mã lỗi 5.", Install(it, Path.Combine(tmp, "dl")).Message);
                // An item that names its publisher needs a valid signature (the stand-in finds none): not run.
                File.Delete(outFile);
                it.publisher = new List<string> { "Vendor" };
                Assert.StartsWith("Chữ ký số không hợp lệ (mã 0x800B0100)", Install(it, Path.Combine(tmp, "dl")).Message);
                Assert.False(File.Exists(outFile));
            }
            Directory.Delete(tmp, true);
        }
    }
}
