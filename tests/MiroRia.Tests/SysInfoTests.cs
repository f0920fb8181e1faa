/*
 * Sets the machine's Secure Boot state value in the registry, opens the system info page, and
 * checks how that row is listed and grouped. It then checks that "copy all" writes one bracketed
 * header per group, with each row under its own header. The finally restores or removes only what
 * the test changed.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class SysInfoTests
    {
        const string Key = @"SYSTEM\CurrentControlSet\Control\SecureBoot";

        [Fact]
        public void PageListsRegistryRowsAndCopiesThemUnderHeaders()
        {
            Ui.Hook();
            // Records whether the SecureBoot key existed, so that the whole key is deleted
            // afterwards only if the test created it.
            bool had = Registry.LocalMachine.OpenSubKey(Key) != null;
            RegistryKey k = Registry.LocalMachine.CreateSubKey(Key + @"\State");
            // The previous value is kept so the finally can write it back, or delete the value
            // when there was none.
            object old = k.GetValue("UEFISecureBootEnabled");
            // A DWord of 1 is shown as "Đang bật (UEFI)" in the Windows group.
            k.SetValue("UEFISecureBootEnabled", 1, RegistryValueKind.DWord);
            try
            {
                SysInfoPage p = new SysInfoPage();
                using (Tk.Host(p))
                {
                    ListView lv = Tk.Get<ListView>(p);
                    Assert.True(Ui.Pump(() => lv.Items.Count > 0, 20000));
                    ListViewItem sb = lv.Items.Cast<ListViewItem>().Single(i => i.Text == "Secure Boot");
                    Assert.Equal(new[] { "Windows", "Đang bật (UEFI)" }, new[] { sb.Group.Header, sb.SubItems[1].Text });
                    Tk.Btn(p, "Sao chép tất cả").PerformClick();
                    string t = Clipboard.GetText();
                    // One line starting with "[" per ListView group, so the copy holds a header
                    // for every group and no others.
                    Assert.Equal(lv.Groups.Count, t.Split('\n').Count(l => l.StartsWith("[")));
                    int w = t.IndexOf("[Windows]");
                    // The row's position must lie between "[Windows]" and the next "[". This needs
                    // another group to follow Windows, because IndexOf returns -1 otherwise.
                    Assert.InRange(t.IndexOf("Secure Boot: Đang bật (UEFI)"), w, t.IndexOf("[", w + 1));
                }
            }
            finally
            {
                if (old == null) k.DeleteValue("UEFISecureBootEnabled"); else k.SetValue("UEFISecureBootEnabled", old);
                k.Close();
                if (!had) Registry.LocalMachine.DeleteSubKeyTree(Key);
            }
        }
    }
}
