using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    // Each test runs in its own temp working directory, where DriverTool's INF folder and
    // "DriverStore\FileRepository" (one name under Mono) resolve.
    [Collection("app")]
    public class DriverTests : IDisposable
    {
        const string Repo = "DriverStore\\FileRepository", Pkg = "x.inf_amd64_0123456789abcdef";
        readonly string dir = Path.Combine(Path.GetTempPath(), "drv-" + Guid.NewGuid().ToString("N"));
        readonly string cwd = Environment.CurrentDirectory;

        public DriverTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "INF"));
            Environment.CurrentDirectory = dir;
            Environment.SetEnvironmentVariable("MIRORIA_STUB_LOG", Path.Combine(dir, "stub.log"));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("MIRORIA_STUB_LOG", null);
            Directory.Delete(dir, true);
        }

        static string Inf(string cls, string date, string ver)
        {
            return "[Version]\r\nClass=" + cls + "\r\nProvider=%Prov%\r\nDriverVer=" + date + "," + ver + "\r\n[Strings]\r\nProv=\"Acme\"\r\n";
        }

        // A driver package folder holding name.inf and name.sys; returns the inf's path.
        static string Package(string root, string pkg, string inf)
        {
            string d = Path.Combine(root, pkg), name = pkg.Substring(0, pkg.IndexOf(".inf") + 4);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, name), inf);
            File.WriteAllText(Path.Combine(d, name.Replace(".inf", ".sys")), "sys");
            return Path.Combine(d, name);
        }

        // One package installed as oem1.inf.
        DriverPage Installed(MainForm f)
        {
            File.Copy(Package(Repo, Pkg, Inf("Net", "07/25/2023", "1.2.3.4")), Path.Combine("INF", "oem1.inf"));
            Ui.Hook();
            Assert.True(f.ShowPage("driver"));
            DriverPage p = (DriverPage)f.CurrentPage;
            Assert.True(Ui.Pump(() => !p.IsBusy, 30000));
            return p;
        }

        static void Run(Task t)
        {
            Assert.True(Ui.Pump(() => t.IsCompleted, 60000));
            t.GetAwaiter().GetResult();
        }

        static ListView List(Control c)
        {
            return c as ListView ?? c.Controls.Cast<Control>().Select(List).FirstOrDefault(l => l != null);
        }

        static string[] Cells(ListViewItem row) { return row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }

        [Fact]
        public void BackupWritesCheckedPackagesAndManifest()
        {
            using (MainForm f = new MainForm())
            {
                DriverPage p = Installed(f);
                ListViewItem row = List(p).Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { "(không có thiết bị đang cắm) x.inf", "Acme", "1.2.3.4", "25/07/2023", "" }, Cells(row));
                Assert.Equal("Mạng LAN/Wi-Fi (Net)", row.Group.Name);
                Assert.False(row.Checked);

                string dest = Path.Combine(dir, "backup");
                Directory.CreateDirectory(dest);
                using (Ui.Answer(DialogResult.OK)) Run(p.Backup(dest));
                Assert.Contains(Ui.Seen, s => s.Contains("Chưa tích chọn driver nào."));
                Assert.Empty(Directory.GetFileSystemEntries(dest));

                row.Checked = true;
                Run(p.Backup(dest));
                Assert.StartsWith("\u2714", row.SubItems[4].Text);
                Assert.True(File.Exists(Path.Combine(dest, Pkg, "x.inf")) && File.Exists(Path.Combine(dest, Pkg, "x.sys")));
                Assert.True(File.Exists(Path.Combine(dest, "DOC_TRUOC.txt")));
                var m = new JavaScriptSerializer().Deserialize<DriverManifest>(File.ReadAllText(Path.Combine(dest, "drivers.json")));
                Assert.Equal(new[] { Pkg }, m.drivers.Select(d => d.Package));
            }
        }

        [Fact]
        public void RestoreListsBackupAndInstallsCheckedDrivers()
        {
            string bk = Path.Combine(dir, "backup");
            Package(bk, Pkg, Inf("Net", "07/25/2023", "1.2.3.4"));
            Package(bk, "y.inf_amd64_1", Inf("Media", "01/02/2024", "5.0"));
            using (MainForm f = new MainForm())
            {
                DriverPage p = Installed(f);
                Run(p.OpenBackup(bk));
                var rows = List(p).Items.Cast<ListViewItem>().ToDictionary(r => ((DriverEntry)r.Tag).Package);
                Assert.Equal(2, rows.Count);
                Assert.Equal("Đã có trên máy", rows[Pkg].SubItems[4].Text);
                Assert.False(rows[Pkg].Checked);
                Assert.True(rows["y.inf_amd64_1"].Checked);

                Run(p.RestoreChecked());
                Assert.Equal("pnputil.exe: /add-driver " + Path.Combine(bk, "y.inf_amd64_1", "y.inf") + " /install",
                    File.ReadAllLines(Path.Combine(dir, "stub.log")).Single());
                Assert.Equal(2, Directory.GetFiles("INF", "oem*.inf").Length);
                ListViewItem y = List(p).Items.Cast<ListViewItem>().Single(r => ((DriverEntry)r.Tag).Package == "y.inf_amd64_1");
                Assert.Equal("\u2714 Đã cài", y.SubItems[4].Text);
                Assert.False(y.Checked);
            }
        }

        [Fact]
        public void ManifestMergesWithEarlierBackupAndIsReadBack()
        {
            string bk = Path.Combine(dir, "backup");
            foreach (string pkg in new[] { "a.inf_amd64_1", "b.inf_amd64_2" }) Package(bk, pkg, Inf("Net", "01/02/2020", "0.1"));
            Package(bk, "c.inf_amd64_3", Inf("Display", "01/02/2020", "0.1"));
            Func<string, string, DriverEntry> e = (pkg, ver) => new DriverEntry
                { Oem = "oem9.inf", Package = pkg, Devices = "Dev " + pkg[0], Provider = "Prov", Version = ver, Date = "03/04/2021", Class = "Lớp" };
            DriverTool.WriteManifest(bk, new List<DriverEntry> { e("a.inf_amd64_1", "1.0"), e("b.inf_amd64_2", "2.0") }, "M1", "W1");
            DriverTool.WriteManifest(bk, new List<DriverEntry> { e("a.inf_amd64_1", "1.1") }, "M2", "W2");
            var m = new JavaScriptSerializer().Deserialize<DriverManifest>(File.ReadAllText(Path.Combine(bk, "drivers.json")));
            Assert.Equal(new[] { "b.inf_amd64_2", "a.inf_amd64_1" }, m.drivers.Select(d => d.Package));

            string info;
            var got = DriverTool.ScanBackup(bk, out info).ToDictionary(d => d.Package, d => new[] { d.Devices, d.Provider, d.Version, d.Date, d.Class });
            Assert.StartsWith("Sao lưu từ máy M2 (", info);
            Assert.Contains("W2", info);
            Assert.Equal(new[] { "Dev a", "Prov", "1.1", "03/04/2021", "Lớp" }, got["a.inf_amd64_1"]);
            Assert.Equal(new[] { "Dev b", "Prov", "2.0", "03/04/2021", "Lớp" }, got["b.inf_amd64_2"]);
            // Not in drivers.json: read from its inf.
            Assert.Equal(new[] { "c.inf", "Acme", "0.1", "02/01/2020", "Card màn hình (Display)" }, got["c.inf_amd64_3"]);
        }

        [Fact]
        public void InfReaderResolvesStringsAndConvertsDates()
        {
            string inf = Path.Combine(dir, "r.inf");
            File.WriteAllText(inf, "; head\r\n[Version]\r\nClass = %Cls% ; note\r\nProvider=\"%Prov%\"\r\nDriverVer = 7/5/2023, 10.1.2.3 ; note\r\n"
                + "[Manufacturer]\r\nProvider=Wrong\r\n[Strings]\r\nCls=Net\r\nProv = \"Acme; Inc.\"\r\n");
            var e = new DriverEntry();
            InfReader.Read(inf, e);
            Assert.Equal(new[] { "Net", "Acme; Inc.", "05/07/2023", "10.1.2.3" }, new[] { e.Class, e.Provider, e.Date, e.Version });

            File.WriteAllText(inf, "[Version]\r\nClass=%Missing%\r\nProvider=Plain\r\nDriverVer=2023-07-05,1.0\r\n");
            e = new DriverEntry { Provider = "Kept" };
            InfReader.Read(inf, e);
            Assert.Equal(new[] { "%Missing%", "Kept", "2023-07-05", "1.0" }, new[] { e.Class, e.Provider, e.Date, e.Version });
        }
    }
}
