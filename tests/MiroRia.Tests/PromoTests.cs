/*
 * Checks that promos listed in a catalog file beside the exe change the built-in ones. One entry
 * replaces only the title, one turns its promo off, and a new id is queued behind the first one
 * shown. After firing all three, the toast shows the first. Its "later" button moves to the queued
 * one, and a second press hides the toast. The outer Undo clears Promo's static toast field once
 * the window has gone.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class PromoTests
    {
        [Fact]
        public void CatalogPromosOverrideFieldsSilenceOneAndQueueTheSecond()
        {
            Ui.Hook();
            // A valid file in this place is read before the server (see
            // CatalogSourcesInOrderWithWarnings), so this test needs no server.
            string side = Path.Combine(AppConfig.ExeDir, "software-catalog.json");
            // The toast lives on this test's window: Promo forgets it after, as a new run of the program would.
            using (new Tk.Undo(() => typeof(Promo).GetField("toast", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null)))
            using (Tk.Keep(side))
            {
                File.WriteAllText(side, Tk.Json(new
                {
                    categories = new object[0], referral = "Ghi chú giới thiệu",
                    promos = new object[] { new { id = "win", title = "Tiêu đề mới" }, new { id = "office", off = true }, new { id = "t-next", title = "Sau", text = "Chữ sau" } }
                }));
                using (MainForm f = new MainForm())
                {
                    f.Show();
                    Assert.True(Ui.Pump(() => f.CurrentPage is SoftwarePage && !((IPage)f.CurrentPage).IsBusy, 20000));
                    // "office" fires between the other two but is turned off in the catalog, so
                    // the queue only ever holds "win" and "t-next".
                    Promo.Fire("win");
                    Promo.Fire("office");
                    Promo.Fire("t-next");
                    // Runs the message loop for 300 ms so the toast can be created and shown
                    // before it is looked up.
                    Ui.Pump(() => false, 300);
                    PromoToast t = Tk.Get<PromoToast>(f);
                    Label[] l = t.Controls.OfType<Label>().ToArray();
                    // Title from the catalog, text kept from the built-in one.
                    Assert.Equal(new[] { "Tiêu đề mới", "✕", "Khách cần Windows bản quyền? Nhắn Zalo Huỳnh Khang để được tư vấn cho khách.", "Ghi chú giới thiệu" },
                        l.Select(x => x.Text));
                    Tk.Btn(t, "Để sau").PerformClick();
                    // The toast stays open after the first press, because "t-next" was waiting.
                    // The same label objects now show that promo's title and text.
                    Assert.True(t.Visible);
                    Assert.Equal(new[] { "Sau", "Chữ sau" }, new[] { l[0].Text, l[2].Text });
                    Tk.Btn(t, "Để sau").PerformClick();
                    Ui.Pump(() => false, 300);
                    Assert.False(t.Visible);
                }
            }
        }
    }
}
