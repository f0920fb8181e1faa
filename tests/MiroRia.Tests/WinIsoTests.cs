/*
 * Tests the Windows ISO page and WinIso against a local server that serves a small products
 * catalog, packed into a cab, and a random payload it names. Because every catalog entry carries
 * the same fixed SHA-1, any downloaded payload must fail the check. The first test drives the
 * page's language and kind choices, then starts a download and expects it to be refused and
 * removed. The second test checks that DownloadResume continues a partial file with a Range
 * request and restarts from zero when the server answers with the whole body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class WinIsoTests
    {
        /// <summary>
        /// Builds one File element of the catalog; the Sha1 is fixed, so it never matches the
        /// downloaded bytes.
        /// </summary>
        static string F(string name, string lang, string langName, string edition, string arch, string url, long size)
        {
            return "<File><FileName>" + name + "</FileName><LanguageCode>" + lang + "</LanguageCode><Language>" + langName
                + "</Language><Edition>" + edition + "</Edition><Architecture>" + arch + "</Architecture><Size>" + size
                + "</Size><Sha1>0000</Sha1><FilePath>" + url + "</FilePath></File>";
        }

        // Microsoft's products.cab in small: x64 and x86, consumer and business, one file listed for two editions.
        static byte[] Cab(string dir, string url, long size)
        {
            // The XML is written next to the cab in the caller's temp folder and is packed by the
            // gcab tool, which must be on the PATH.
            string xml = Path.Combine(dir, "products.xml"), cab = Path.Combine(dir, "products.cab");
            File.WriteAllText(xml, "<MCT><Catalogs><Catalog><PublishedMedia><Files>"
                + F("26100.1_CLIENTCONSUMER_RET_x64FRE_en-us.esd", "en-us", "English (United States)", "Professional", "x64", url, size)
                + F("26100.1_CLIENTCONSUMER_RET_x64FRE_en-us.esd", "en-us", "English (United States)", "Core", "x64", url, size)
                + F("26100.1_CLIENTBUSINESS_VOL_x64FRE_en-us.esd", "en-us", "English (United States)", "Enterprise", "x64", url, size)
                + F("26100.1_CLIENTCONSUMER_RET_x86FRE_fr-fr.esd", "fr-fr", "French", "Professional", "x86", url, size)
                + F("26100.1_CLIENTCONSUMER_RET_x64FRE_de-de.esd", "de-de", "Deutsch", "Professional", "x64", url, size)
                + "</Files></PublishedMedia></Catalog></Catalogs></MCT>");
            // WaitForExit makes sure the cab is fully written before its bytes are read.
            Process.Start(new ProcessStartInfo("gcab", "-c -n \"" + cab + "\" \"" + xml + "\"") { UseShellExecute = false }).WaitForExit();
            return File.ReadAllBytes(cab);
        }

        [Fact]
        public void PageListsCabLanguagesAndKindsAndRefusesBadSha1()
        {
            Ui.Hook();
            string tmp = Tk.TempDir();
            // A seeded generator gives the same 300000 bytes on every run; Cab records this length
            // as the entry's size.
            byte[] esd = new byte[300000];
            new Random(1).NextBytes(esd);
            var map = new Dictionary<string, object> { { "e.esd", esd } };
            // A fresh id keeps the cab cache under the MiroRia_wincab temp folder separate for
            // each run; that folder is removed at the end.
            WinRelease rel = new WinRelease { id = "t" + Guid.NewGuid().ToString("N"), name = "Test" };
            using (LocalServer s = Tk.Serve(map))
            {
                // The cab can only be built once the server is running, because its entries must
                // contain s.Url.
                map["p.cab"] = Cab(tmp, s.Url + "e.esd", esd.Length);
                AppConfig cfg = AppConfig.Defaults();
                cfg.DownloadDir = Path.Combine(tmp, "dl");
                rel.cab = s.Url + "p.cab";
                WinIsoPage p = new WinIsoPage(cfg, new List<WinRelease> { new WinRelease { id = "page", name = "Page", page = "http://127.0.0.1/" }, rel });
                using (Tk.Host(p))
                {
                    // In the assertions below, cb[1] holds the languages and cb[2] the kinds.
                    ComboBox[] cb = Tk.All(p).OfType<ComboBox>().ToArray();
                    Label info = Tk.Get<Label>(p, l => l.Text.StartsWith("Đang lấy danh sách"));
                    // Waits up to 20 s for the languages to load; if it times out, the label text
                    // is shown as the failure message.
                    Assert.True(Ui.Pump(() => cb[1].Items.Count > 0, 20000), info.Text);
                    // x64 only, one entry a language, sorted by name, en-us picked.
                    Assert.Equal(new[] { "Deutsch (de-de)", "English (United States) (en-us)" }, cb[1].Items.Cast<KeyValuePair<string, string>>().Select(k => k.Value));
                    // Index 1 is en-us in the sorted list.
                    Assert.Equal(1, cb[1].SelectedIndex);
                    // The consumer file's two editions appear together in the label.
                    Assert.Contains("Home, Pro", info.Text);
                    // Choosing the second kind shows the business file.
                    cb[2].SelectedIndex = 1;
                    Assert.Contains("Enterprise", info.Text);
                    // de-de has only a consumer file, so the business kind is missing for it.
                    cb[1].SelectedIndex = 0;
                    Assert.Equal("Không có loại này cho ngôn ngữ đã chọn.", info.Text);
                    // Goes back to en-us with the consumer kind before downloading.
                    cb[1].SelectedIndex = 1;
                    cb[2].SelectedIndex = 0;

                    Tk.Btn(p, "Tải & dựng ISO").PerformClick();
                    // Busy straight after the click means the work runs in the background while
                    // the UI is pumped.
                    Assert.True(p.IsBusy);
                    Assert.True(Ui.Pump(() => !p.IsBusy, 20000));
                    // Because the payload cannot match the fixed SHA-1, the log must report the
                    // mismatch and the download folder must be left empty.
                    Assert.Contains("File tải về sai mã SHA-1", Tk.Log(p));
                    Assert.Empty(Directory.GetFiles(cfg.DownloadDir));
                }
                // The editions of one file are merged under its name.
                Assert.Equal(new[] { "Professional", "Core" }, WinIso.LoadCab(rel).Single(f => f.FileName.Contains("CONSUMER_RET_x64FRE_en")).Editions);
            }
            Directory.Delete(tmp, true);
            // Removes the cab cache that was kept for this release id.
            Directory.Delete(Path.Combine(Path.GetTempPath(), "MiroRia_wincab", rel.id), true);
        }

        [Fact]
        public void DownloadResumesPartWithRangeAndStartsOverOn200()
        {
            string tmp = Tk.TempDir(), file = Path.Combine(tmp, "x.esd");
            byte[] all = new byte[700000];
            new Random(2).NextBytes(all);
            string range = null;
            // Runs once with a server that honours Range and once with one that ignores it.
            foreach (bool honour in new[] { true, false })
            {
                using (LocalServer s = new LocalServer(c =>
                {
                    range = c.Request.Headers["Range"];
                    // For "bytes=250000-", Substring(6) leaves "250000-" and trimming the dash
                    // gives 250000.
                    int from = honour && range != null ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
                    // A resumed reply gets 206 and a Content-Range such as "bytes
                    // 250000-699999/700000"; otherwise the body is the whole file with status 200.
                    if (from > 0) { c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (all.Length - 1) + "/" + all.Length); }
                    LocalServer.Send(c, all.Skip(from).ToArray());
                }))
                {
                    // The part holds the right first bytes when resumed, garbage when the server sends it all again.
                    File.WriteAllBytes(file + ".part", honour ? all.Take(250000).ToArray() : new byte[250000]);
                    // Arguments are the URL, the target file, the expected size, a progress
                    // callback, a cancel check that never cancels, and a log callback.
                    WinIso.DownloadResume(s.Url, file, all.Length, (d, t) => { }, () => false, l => { });
                    // In both passes the request must start at the length of the existing part.
                    Assert.Equal("bytes=250000-", range);
                    // In the second pass the part holds zeros, so the result matches only if the
                    // client discarded the part on a 200 reply instead of appending to it.
                    Assert.Equal(all, File.ReadAllBytes(file));
                    Assert.False(File.Exists(file + ".part"));
                }
            }
            Directory.Delete(tmp, true);
        }
    }
}
