/*
 * Checks the login form's count of wrong passwords. Four wrong tries each show their number, and
 * the fifth disables the box and the button behind a 30-second countdown. The form opens again
 * when the countdown reaches its end. The test writes the private lockLeft field to skip the wait,
 * then checks that Exit cancels and disposes the form.
 */
using System.Windows.Forms;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class LoginTests
    {
        [Fact]
        public void WrongPasswordsAreCountedFifthLocksAndExitCancels()
        {
            using (LoginForm f = new LoginForm())
            {
                f.Show();
                TextBox tb = Tk.Get<TextBox>(f);
                Button ok = Tk.Btn(f, "Mở toolkit");
                // The message label is found by its position in the form's Controls. Changing the
                // order in which the form adds controls breaks this lookup.
                Control msg = f.Controls[4];
                for (int i = 1; i <= 4; i++)
                {
                    tb.Text = "sai " + i;
                    ok.PerformClick();
                    Assert.Equal("Sai mật khẩu (lần " + i + ")", msg.Text);
                }
                // The fifth click shows the lock message instead of a sixth count.
                ok.PerformClick();
                Assert.Equal("Sai nhiều lần, thử lại sau 30 giây", msg.Text);
                Assert.False(ok.Enabled || tb.Enabled);
                // The text changes from 30 to 29 seconds within 3 s, which shows that a timer
                // counts the lock down by itself.
                Assert.True(Ui.Pump(() => msg.Text.EndsWith(" 29 giây"), 3000));
                // Skip to the last second of the lock: the window opens again.
                typeof(LoginForm).GetField("lockLeft", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, 1);
                Assert.True(Ui.Pump(() => ok.Enabled && tb.Enabled && msg.Text == "", 3000));
                // Opening again after the lock leaves DialogResult unset; only a correct password
                // or Exit would set it.
                Assert.Equal(DialogResult.None, f.DialogResult);
                Tk.Btn(f, "Thoát").PerformClick();
                Assert.Equal(DialogResult.Cancel, f.DialogResult);
                Assert.True(f.IsDisposed);
            }
        }
    }
}
