/*
 * Opens the main window with a catalog served locally, and checks two things: every page can be
 * shown without an error being caught, and a busy page blocks navigation. Ui.Hook starts
 * collecting UI errors into Ui.Errors. Tk.Keep saves the config and cache files and puts them back
 * afterwards. The saved AppConfig makes MainForm load its catalog from the local server.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class MainFormTests
    {
        [Fact]
        public void ShowsEveryPageWithoutError()
        {
            Ui.Hook();
            // A served catalog with a newer app version, a notice and one Windows release that has only a page.
            string cat = "{\"categories\":[],\"notice\":\"Thông báo thử\",\"app\":{\"version\":\"9.9\",\"url\":\"http://127.0.0.1:9/x.exe\"}," +
                "\"windows\":[{\"id\":\"w11-page\",\"name\":\"Windows thử\",\"page\":\"http://127.0.0.1:9/\",\"note\":\"ghi chú\"}]}";
            using (Tk.Keep(AppConfig.ConfigPath, AppConfig.CachePath))
            using (LocalServer s = Tk.Serve(new System.Collections.Generic.Dictionary<string, object> { { "c.json", cat } }))
            {
                new AppConfig { CatalogUrl = s.Url + "c.json" }.Save();
                using (MainForm f = new MainForm())
                {
                    f.Show();
                    // The result of this wait is not asserted. The IsType check right after it
                    // fails if the first page never became the software page.
                    Ui.Pump(() => f.CurrentPage is SoftwarePage && !((IPage)f.CurrentPage).IsBusy, 30000);
                    Assert.IsType<SoftwarePage>(f.CurrentPage);
                    Assert.True(Tk.Get<StatusPill>(f).Visible);
                    Assert.Contains(Tk.All(f), c => c is Label && c.Text == "Thông báo thử");
                    // "soft" comes last so the walk ends on the starting page. Every ShowPage must
                    // return true, because nothing is loading at that point.
                    foreach (string key in new[] { "iso", "driver", "disk", "fix", "setup", "history", "sysinfo", "settings", "about", "soft" })
                    {
                        Assert.True(f.ShowPage(key), key);
                        // A condition that is always false just runs the message loop for 300 ms.
                        // This lets each page's deferred work run, so any error it raises reaches
                        // Ui.Errors.
                        Ui.Pump(() => false, 300);
                        // The ISO page's combo holds exactly one entry, the release that has only
                        // a page link.
                        if (key == "iso") Assert.Equal("Windows thử", Tk.Get<ComboBox>(f.CurrentPage).Items.Cast<object>().Single().ToString());
                    }
                    Assert.Empty(Ui.Errors);
                }
            }
        }

        [Fact]
        public void BusyPageIsNotLeft()
        {
            Ui.Hook();
            // The catalog server answers only when let go, so the software page stays busy until then.
            var go = new System.Threading.ManualResetEvent(false);
            using (Tk.Keep(AppConfig.ConfigPath, AppConfig.CachePath))
            using (LocalServer s = new LocalServer(c => { go.WaitOne(20000); LocalServer.Send(c, System.Text.Encoding.UTF8.GetBytes("{\"categories\":[]}")); }))
            using (new Tk.Undo(() => go.Set()))
            {
                new AppConfig { CatalogUrl = s.Url }.Save();
                using (MainForm f = new MainForm())
                using (Ui.Answer(DialogResult.OK))
                {
                    f.Show();
                    Ui.Pump(() => f.CurrentPage is SoftwarePage, 5000);
                    Assert.True(((IPage)f.CurrentPage).IsBusy);
                    // Leaving is refused while the page is busy. ShowPage returns false and the
                    // current page stays the same.
                    Assert.False(f.ShowPage("about"));
                    Assert.IsType<SoftwarePage>(f.CurrentPage);
                    go.Set();
                    // Once go is set, the catalog answers, the page stops being busy, and the same
                    // request to show "about" is accepted.
                    Ui.Pump(() => !((IPage)f.CurrentPage).IsBusy, 30000);
                    Assert.True(f.ShowPage("about"));
                }
            }
        }
    }
}
