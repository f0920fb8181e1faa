using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class DiskTests
    {
        // Disk 0: EFI, MSR, C: (Windows), Recovery, then free space; a bad area and NVMe health values. Disk 1: a free
        // gap before E:, E:, D:, free space; no health log. Partitions are listed out of disk order on purpose.
        const string Machine = @"{""disks"":[
 {""Number"":1,""FriendlyName"":""WDC WD10EZEX"",""Size"":1000204886016,""PartitionStyle"":""GPT""},
 {""Number"":0,""FriendlyName"":""Samsung SSD 980 500GB"",""Size"":500107862016,""PartitionStyle"":""GPT"",""BadMB"":[[282240,32]],
  ""Health"":{""CriticalWarning"":4,""Temperature"":27,""AvailableSpare"":100,""PercentageUsed"":3,""DataUnitsRead"":2000000,
  ""DataUnitsWritten"":3000000,""PowerCycles"":42,""PowerOnHours"":10000,""UnsafeShutdowns"":5,""MediaErrors"":7}}],
""partitions"":[
 {""DiskNumber"":1,""PartitionNumber"":2,""Offset"":107584946176,""Size"":322122547200,""Type"":""Basic"",""GptType"":""{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}"",""MbrType"":null,""DriveLetter"":""D"",""IsSystem"":false,""IsBoot"":false,""IsHidden"":false,""IsActive"":false},
 {""DiskNumber"":1,""PartitionNumber"":1,""Offset"":210763776,""Size"":107374182400,""Type"":""Basic"",""GptType"":""{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}"",""MbrType"":null,""DriveLetter"":""E"",""IsSystem"":false,""IsBoot"":false,""IsHidden"":false,""IsActive"":false},
 {""DiskNumber"":0,""PartitionNumber"":4,""Offset"":214871048192,""Size"":629145600,""Type"":""Recovery"",""GptType"":""{de94bba4-06d1-4d40-a16a-bfd50179d6ac}"",""MbrType"":null,""DriveLetter"":"""",""IsSystem"":false,""IsBoot"":false,""IsHidden"":true,""IsActive"":false},
 {""DiskNumber"":0,""PartitionNumber"":3,""Offset"":122683392,""Size"":214748364800,""Type"":""Basic"",""GptType"":""{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}"",""MbrType"":null,""DriveLetter"":""C"",""IsSystem"":false,""IsBoot"":true,""IsHidden"":false,""IsActive"":false},
 {""DiskNumber"":0,""PartitionNumber"":1,""Offset"":1048576,""Size"":104857600,""Type"":""System"",""GptType"":""{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}"",""MbrType"":null,""DriveLetter"":"""",""IsSystem"":true,""IsBoot"":false,""IsHidden"":false,""IsActive"":false},
 {""DiskNumber"":0,""PartitionNumber"":2,""Offset"":105906176,""Size"":16777216,""Type"":""Reserved"",""GptType"":""{e3c9e316-0b5c-4db8-817d-f92df00215ae}"",""MbrType"":null,""DriveLetter"":"""",""IsSystem"":false,""IsBoot"":false,""IsHidden"":false,""IsActive"":false}],
""volumes"":[
 {""DriveLetter"":""C"",""SizeRemaining"":50000000000,""FileSystemLabel"":"""",""FileSystem"":""NTFS""},
 {""DriveLetter"":""D"",""SizeRemaining"":123456789012,""FileSystemLabel"":""Data"",""FileSystem"":""NTFS""},
 {""DriveLetter"":""E"",""SizeRemaining"":16777216,""FileSystemLabel"":"""",""FileSystem"":""NTFS""}],
""adapter"":null}";

        [Fact]
        public void SegmentsFollowDiskOrderWithGapsProtectionWindowsAndFreeSpace()
        {
            List<DiskPage.DiskInfo> d = DiskPage.Build(Machine);
            Assert.Equal(new[] { 0, 1 }, d.Select(x => x.Number));
            List<DiskPage.Seg> s0 = d[0].Segs, s1 = d[1].Segs;
            // The 1 MB alignment before EFI is no free segment; the space after Recovery is.
            Assert.Equal(new[] { "EFI", "MSR", "C: (Windows)", "Recovery", "Chưa cấp phát" }, s0.Select(s => s.Name));
            Assert.Equal(new[] { true, true, false, true, false }, s0.Select(s => s.Prot != ""));
            Assert.Equal(new[] { false, false, true, false, false }, s0.Select(s => s.IsWindows));
            Assert.Equal(new[] { "part", "part", "part", "part", "free" }, s0.Select(s => s.Kind));
            Assert.Equal(500107862016L - 214871048192L - 629145600L, s0[4].Size);
            Assert.Equal(50000000000L, s0[2].Free);
            Assert.Null(s0[0].Free);
            Assert.Equal(new[] { "Chưa cấp phát", "E:", "D: (Data)", "Chưa cấp phát" }, s1.Select(s => s.Name));
            Assert.Equal(new[] { 0L, 210763776L, 107584946176L, 429707493376L }, s1.Select(s => s.Offset));
            Assert.Equal(210763776L, s1[0].Size);
            Assert.Equal(123456789012L, s1[2].Free);
            Assert.Equal(new[] { 0, 1, 2, 0 }, s1.Select(s => s.Number));
        }

        [Fact]
        public void PageDrawsMapAndExtendsIntoFreeSpace()
        {
            using (Env env = new Env())
            using (MainForm f = new MainForm())
            {
                DiskPage page = Open(f);
                DiskMapView map = All<DiskMapView>(page).Single();
                Button ext = Btn(page, "Mở rộng");
                Click(map, "Recovery");
                Assert.False(ext.Enabled);                     // protected, though free space follows
                Click(map, "E:");
                Assert.False(ext.Enabled);                     // a partition follows
                Click(map, "D: (Data)");
                Assert.True(ext.Enabled);
                Assert.Contains(All<Label>(page), l => l.Text.Contains("Disk 1 · D: (Data) (phân vùng 2)"));
                DiskPage.Seg old = map.Selected;
                using (Ui.Answer(DialogResult.Yes))
                {
                    ext.PerformClick();
                    Assert.True(Ui.Pump(() => env.Lines().Any(l => l.Contains("Resize-Partition")), 20000));
                }
                string line = env.Lines().Single(l => l.Contains("Resize-Partition"));
                Assert.StartsWith("powershell.exe: ", line);
                Assert.Contains("Resize-Partition -DiskNumber 1 -PartitionNumber 2 -Size (Get-PartitionSupportedSize -DiskNumber 1 -PartitionNumber 2).SizeMax", line);
                // The map is read again and the same partition stays selected, as an instance of the new data.
                Assert.True(Ui.Pump(() => map.Selected != null && !ReferenceEquals(map.Selected, old) && !page.IsBusy, 20000));
                Assert.Equal("D: (Data)", map.Selected.Name);
                Assert.Equal("free", map.Next(map.Selected).Kind);

                Assert.Empty(Ui.Errors);
            }
        }

        [Fact]
        public void SurfaceTestsAndNvmeHealthRunOnTheStandInDisks()
        {
            using (Env env = new Env())
            using (MainForm f = new MainForm())
            {
                DiskPage page = Open(f);
                DiskMapView map = All<DiskMapView>(page).Single();
                LogPanel logp = All<LogPanel>(page).Single();

                // The fixed seed samples MB 282,249 first, inside the bad area of disk 0; no other sample falls there.
                Click(map, "C: (Windows)");
                Run(page, "Đọc nhanh (mẫu)");
                Assert.StartsWith("⚠ Xong, có 1 lỗi · ", logp.Now.Text);
                Assert.Contains(All<Label>(page), l => l.Text.Contains("Lỗi đọc: 1 ·") && l.Text.Contains(string.Format("Vị trí lỗi: {0:N0} MB (lỗi 23)", 282249)));

                Btn(page, "Đọc toàn bộ ổ").PerformClick();
                Ui.Pump(() => false, 1500);
                Btn(page, "Dừng").PerformClick();
                Assert.True(Ui.Pump(() => !page.IsBusy, 20000));
                Assert.StartsWith("Đã dừng · ", logp.Now.Text);

                // E: has 16 MB free, so 8 MB are written, read back and compared, then the file is deleted.
                Click(map, "E:");
                Run(page, "Ghi & kiểm file thử");
                Assert.StartsWith("✓ Xong, không có lỗi · ", logp.Now.Text);
                Assert.Contains(All<Label>(page), l => l.Text.StartsWith("Đọc lại & so sánh   100%   (" + Fmt.Size(16777216) + " / "));
                Assert.False(File.Exists(@"E:\MiroRia_kiemtra.tmp"));

                Btn(page, "Sức khỏe NVMe").PerformClick();
                Assert.Contains(All<Label>(page), l => l.Text.StartsWith("Không đọc được nhật ký sức khỏe của Disk 1"));
                Click(map, "C: (Windows)");
                Btn(page, "Sức khỏe NVMe").PerformClick();
                string t = All<Label>(page).Single(l => l.Text.StartsWith("Sức khỏe NVMe - Disk 0")).Text;
                foreach (string want in new[] { "0x04", "Nhiệt độ: 27 °C", "Dự phòng còn lại: 100%", "Đã dùng: 3% tuổi thọ",
                    "Đã đọc: " + Fmt.Size(1024000000000L), "Đã ghi: " + Fmt.Size(1536000000000L), "Số lần bật: 42",
                    "Thời gian hoạt động: " + Fmt.Hours(10000), "Tắt máy đột ngột: 5", "Lỗi dữ liệu (media errors): 7" })
                    Assert.Contains(want, t);
                Assert.Empty(Ui.Errors);
            }
        }

        // The main window on the disk page, once the map of the test's machine is drawn.
        static DiskPage Open(MainForm f)
        {
            Ui.Hook();
            f.Show();
            Ui.Pump(() => f.CurrentPage is SoftwarePage && !((IPage)f.CurrentPage).IsBusy, 30000);
            Assert.True(f.ShowPage("disk"));
            DiskPage page = (DiskPage)f.CurrentPage;
            Assert.True(Ui.Pump(() => Hits(All<DiskMapView>(page).Single()).Count == 9, 20000));
            return page;
        }

        static void Run(DiskPage page, string button)
        {
            Btn(page, button).PerformClick();
            Assert.True(page.IsBusy);
            Assert.True(Ui.Pump(() => !page.IsBusy, 60000));
        }

        static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T) yield return (T)k;
                foreach (T t in All<T>(k)) yield return t;
            }
        }

        static Button Btn(Control page, string text) { return All<Button>(page).Single(b => b.Text == text); }

        static List<KeyValuePair<Rectangle, DiskPage.Seg>> Hits(DiskMapView m)
        {
            return (List<KeyValuePair<Rectangle, DiskPage.Seg>>)typeof(DiskMapView).GetField("hits", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m);
        }

        // A left click in the middle of the named box, as the user would make it.
        static void Click(DiskMapView m, string name)
        {
            Rectangle r = Hits(m).First(h => h.Value.Name == name).Key;
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(m, new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
        }

        // The machine file, stub log and disk images of this test, for the PowerShell and kernel32 stand-ins in stubs/.
        sealed class Env : IDisposable
        {
            readonly string dir = Path.Combine(Path.GetTempPath(), "miroria-disk-" + Guid.NewGuid().ToString("N"));
            string Log { get { return Path.Combine(dir, "stubs.log"); } }

            public Env()
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "machine.json"), Machine);
                Environment.SetEnvironmentVariable("MIRORIA_MACHINE", Path.Combine(dir, "machine.json"));
                Environment.SetEnvironmentVariable("MIRORIA_STUB_LOG", Log);
                Environment.SetEnvironmentVariable("MIRORIA_DISKS", dir);
            }

            public string[] Lines() { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("MIRORIA_MACHINE", null);
                Environment.SetEnvironmentVariable("MIRORIA_STUB_LOG", null);
                Environment.SetEnvironmentVariable("MIRORIA_DISKS", null);
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
