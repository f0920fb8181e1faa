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
    }
}
