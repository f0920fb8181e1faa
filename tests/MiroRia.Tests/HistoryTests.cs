using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class HistoryTests
    {
        [Fact]
        public void PageListsNewestFirstAndUndoesSelected()
        {
            Ui.Hook();
            string a = "test-" + Guid.NewGuid().ToString("N"), b = "test-" + Guid.NewGuid().ToString("N");
            using (Tk.Keep(Path.Combine(AppConfig.DataDir, "history.json")))
            {
                // No registry or service change and a task the catalog does not know: nothing to put back.
                History.Add(new ChangeRecord { id = a, taskId = "test-none", title = "Việc A", time = "01/01/2026 10:00" });
                History.Add(new ChangeRecord { id = b, taskId = "test-none", title = "Việc B", time = "01/01/2026 11:00" });
                HistoryPage p = new HistoryPage();
                using (Tk.Host(p))
                using (Ui.Answer(DialogResult.Yes))
                {
                    ListView lv = Tk.Get<ListView>(p);
                    Func<string, ListViewItem> row = id => lv.Items.Cast<ListViewItem>().Single(i => ((ChangeRecord)i.Tag).id == id);
                    Assert.True(row(b).Index < row(a).Index);
                    row(b).Selected = true;
                    Tk.Btn(p, "Hoàn tác").PerformClick();
                    Assert.True(Ui.Pump(() => !p.IsBusy && Ui.Seen.Any(t => t.Contains("Việc B")), 10000));
                    Assert.Equal("Đã hoàn tác", row(b).SubItems[2].Text);
                    Assert.Equal("Đang áp dụng", row(a).SubItems[2].Text);
                    Assert.Equal(new[] { false, true }, History.Load().Where(r => r.id == a || r.id == b).Select(r => r.undone));
                }
            }
        }

        [Fact]
        public void KeepsNewest500AndNeverOverwritesAnUnreadableFile()
        {
            string path = Path.Combine(AppConfig.DataDir, "history.json");
            using (Tk.Keep(path))
            {
                History.Save(Enumerable.Range(0, 500).Select(i => new ChangeRecord { id = "k" + i }).ToList());
                History.Add(new ChangeRecord { id = "k500" });
                List<ChangeRecord> l = History.Load();
                Assert.Equal(new object[] { 500, "k1", "k500" }, new object[] { l.Count, l[0].id, l[499].id });

                string cut = File.ReadAllText(path);
                cut = cut.Substring(0, cut.Length - 2);
                File.WriteAllText(path, cut);
                Assert.ThrowsAny<Exception>(() => History.Add(new ChangeRecord { id = "k501" }));
                Assert.ThrowsAny<Exception>(() => History.MarkUndone("k1"));
                Assert.Equal(cut, File.ReadAllText(path));
            }
        }
    }
}
