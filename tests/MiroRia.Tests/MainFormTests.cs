using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ShowsEveryPageWithoutError()
        {
            Ui.Hook();
            using (MainForm f = new MainForm())
            {
                f.Show();
                Ui.Pump(() => f.CurrentPage is SoftwarePage && !((IPage)f.CurrentPage).IsBusy, 30000);
                Assert.IsType<SoftwarePage>(f.CurrentPage);
                foreach (string key in new[] { "iso", "driver", "disk", "fix", "setup", "history", "sysinfo", "settings", "about", "soft" })
                {
                    Assert.True(f.ShowPage(key), key);
                    Ui.Pump(() => false, 300);
                }
                Assert.Empty(Ui.Errors);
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
                    Assert.False(f.ShowPage("about"));
                    Assert.IsType<SoftwarePage>(f.CurrentPage);
                    go.Set();
                    Ui.Pump(() => !((IPage)f.CurrentPage).IsBusy, 30000);
                    Assert.True(f.ShowPage("about"));
                }
            }
        }
    }
}
