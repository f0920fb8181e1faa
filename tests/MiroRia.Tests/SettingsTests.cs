/*
 * Tests SettingsPage saving and AppConfig.Load. A non-http catalog address blocks the save and
 * leaves both the config object and the file as they were. A valid save writes every field. The
 * reset button only refills the form. Load replaces blank, stale or unknown values and survives a
 * broken file. Tk.Keep puts back the real config file afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class SettingsTests
    {
        [Fact]
        public void SaveRefusesNonHttpAddressSavesAllFieldsAndResetOnlyFills()
        {
            using (Tk.Keep(AppConfig.ConfigPath))
            {
                // The address box is not on the page: the address comes from the loaded settings.
                File.WriteAllText(AppConfig.ConfigPath, "{\"CatalogUrl\":\"ftp://127.0.0.1/c.json\"}");
                // The catalog address comes only from the loaded file. Load keeps the ftp value as
                // it is, so the page's check on save is what refuses it.
                AppConfig cfg = AppConfig.Load();
                using (Form f = Tk.Host(new SettingsPage(cfg)))
                using (Ui.Answer(DialogResult.OK))
                {
                    // The second text box is the technician name. It is filled so the test can
                    // show that nothing reached cfg.
                    Tk.All(f).OfType<TextBox>().ElementAt(1).Text = "Tech A";
                    Tk.Btn(f, "Lưu cài đặt").PerformClick();
                    // Ui.Seen holds the texts of shown messages, and Ui.Answer(OK) answers them.
                    Assert.Contains(Ui.Seen, t => t.Contains("Địa chỉ danh sách phải là link http(s)."));
                    Assert.Null(cfg.TechName);
                    // The file still holds the exact bytes written above, so Save never ran.
                    Assert.Equal("{\"CatalogUrl\":\"ftp://127.0.0.1/c.json\"}", File.ReadAllText(AppConfig.ConfigPath));
                }

                cfg = AppConfig.Defaults();
                cfg.CatalogUrl = "http://127.0.0.1/c.json";
                using (Form f = Tk.Host(new SettingsPage(cfg)))
                {
                    TextBox[] tb = Tk.All(f).OfType<TextBox>().ToArray();
                    // The surrounding spaces are trimmed on save, as the expected "/tmp/dl" below
                    // shows.
                    tb[0].Text = " /tmp/dl ";
                    tb[1].Text = "Tech A";
                    tb[2].Text = "0900";
                    Tk.Get<CheckBox>(f).Checked = true;
                    // The radio whose text starts with "Cố định" is stored as DefaultVersion
                    // "fixed".
                    Tk.Get<RadioButton>(f, r => r.Text.StartsWith("Cố định")).Checked = true;
                    Tk.Btn(f, "Lưu cài đặt").PerformClick();
                    AppConfig c = AppConfig.Load();
                    Assert.Equal(new object[] { "http://127.0.0.1/c.json", "/tmp/dl", true, "fixed", "Tech A", "0900" },
                        new object[] { c.CatalogUrl, c.DownloadDir, c.KeepInstallers, c.DefaultVersion, c.TechName, c.TechPhone });

                    // The reset only sets the controls back to the defaults and does not save. The
                    // file still says "fixed" afterwards.
                    Tk.Btn(f, "Khôi phục mặc định").PerformClick();
                    Assert.Equal(AppConfig.Defaults().DownloadDir, tb[0].Text);
                    Assert.False(Tk.Get<CheckBox>(f).Checked);
                    Assert.True(Tk.Get<RadioButton>(f, r => r.Text == "Mới nhất").Checked);
                    Assert.Equal("fixed", AppConfig.Load().DefaultVersion);
                }
            }
        }

        [Fact]
        public void LoadCorrectsBlankAndDataDirValues()
        {
            AppConfig d = AppConfig.Defaults();
            using (Tk.Keep(AppConfig.ConfigPath))
            {
                // A CatalogUrl of only spaces and an empty DownloadDir fall back to the defaults,
                // while the valid DefaultVersion and TechName are kept.
                File.WriteAllText(AppConfig.ConfigPath, "{\"CatalogUrl\":\" \",\"DownloadDir\":\"\",\"DefaultVersion\":\"fixed\",\"TechName\":\"T\"}");
                AppConfig c = AppConfig.Load();
                Assert.Equal(new[] { d.CatalogUrl, d.DownloadDir, "fixed", "T" }, new[] { c.CatalogUrl, c.DownloadDir, c.DefaultVersion, c.TechName });
                // The old Downloads folder under the data folder goes back to the default; any other choice is "latest".
                File.WriteAllText(AppConfig.ConfigPath, "{\"DownloadDir\":\"" + Path.Combine(AppConfig.DataDir, "DOWNLOADS") + "\\\\\",\"DefaultVersion\":\"x\"}");
                c = AppConfig.Load();
                Assert.Equal(new[] { d.DownloadDir, "latest" }, new[] { c.DownloadDir, c.DefaultVersion });
                // A file that is not valid JSON does not throw, and Load returns the defaults.
                File.WriteAllText(AppConfig.ConfigPath, "{");
                Assert.Equal(d.CatalogUrl, AppConfig.Load().CatalogUrl);
            }
        }
    }
}
