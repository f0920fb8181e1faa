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
            using (MainForm f = new MainForm())
            using (Ui.Answer(DialogResult.OK))
            {
                f.Show();
                // The software page is busy while its catalog loads; the window stays on it.
                Ui.Pump(() => f.CurrentPage is SoftwarePage, 5000);
                Assert.True(((IPage)f.CurrentPage).IsBusy);
                Assert.False(f.ShowPage("about"));
                Assert.IsType<SoftwarePage>(f.CurrentPage);
                Ui.Pump(() => !((IPage)f.CurrentPage).IsBusy, 30000);
                Assert.True(f.ShowPage("about"));
            }
        }
    }
}
