/*
 * Guards opening the toolkit with a password, checked by comparing a SHA-256 hex digest, and can
 * remember the unlock on this machine. LoginForm calls Gate.Check on each attempt; on success
 * Gate.Remember writes or deletes a machine-bound token file and the dialog closes with OK.
 * Gate.Remembered lets callers skip the dialog when that file holds the expected token. Every
 * fifth wrong attempt locks input for thirty seconds, counted down by a one-second timer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace MiroRia
{
    // Khóa mở toolkit bằng mật khẩu (chỉ lưu mã băm SHA-256, không lưu mật khẩu rõ)
    public static class Gate
    {
        /// <summary>
        /// Compared as an ordinal string with Sha output, so it must stay 64 lowercase hex
        /// characters.
        /// </summary>
        private const string PassHash = "4c2bf7bd1bff539f172a97b91c36d71ac8c67742c09eec6e4cb2fec3a637c757";

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters.
        /// </summary>
        private static string Sha(string s)
        {
            using (SHA256 h = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h.ComputeHash(Encoding.UTF8.GetBytes(s))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static bool Check(string pass)
        {
            // Null counts as empty, and leading and trailing spaces are trimmed before a fixed
            // prefix is added, so " abc " and "abc" give the same digest.
            return Sha("HKToolkit|" + (pass ?? "").Trim()) == PassHash;
        }

        // Nhớ trên máy này: file chứa mã gắn với tên máy, không phải mật khẩu
        private static string RememberFile { get { return Path.Combine(AppConfig.DataDir, "unlock.dat"); } }
        /// <summary>
        /// Derived from the machine name and the stored digest, so the file stops matching on
        /// another machine or after the digest changes.
        /// </summary>
        private static string Token { get { return Sha(Environment.MachineName + "|" + PassHash); } }

        public static bool Remembered()
        {
            // Any read error counts as not remembered.
            try { return File.Exists(RememberFile) && File.ReadAllText(RememberFile).Trim() == Token; }
            catch { return false; }
        }

        /// <summary>
        /// Passing false deletes the file. Errors are swallowed, so a failed write just leaves the
        /// unlock unremembered.
        /// </summary>
        public static void Remember(bool on)
        {
            try
            {
                if (on) { Directory.CreateDirectory(AppConfig.DataDir); File.WriteAllText(RememberFile, Token); }
                else if (File.Exists(RememberFile)) File.Delete(RememberFile);
            }
            catch { }
        }
    }

    /// <summary>
    /// Closes with DialogResult.OK only after a correct password, or with Cancel from the exit
    /// button or Escape.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly TextBox tb;
        private readonly CheckBox remember;
        private readonly Label msg;
        /// <summary>
        /// Counts every wrong attempt for the life of the dialog and is never reset.
        /// </summary>
        private int fails;
        private readonly Timer lockTimer = new Timer();
        private int lockLeft;
        private readonly RoundButton ok;

        public LoginForm()
        {
            Text = "ObreLia Toolkit 1.1.3";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            this.Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(Theme.S(420), Theme.S(330));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            PictureBox logo = new PictureBox();
            logo.Image = Theme.LoadImage("logo_header.png");
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.SetBounds(Theme.S(90), Theme.S(18), Theme.S(240), Theme.S(75));

            Label lb = new Label();
            lb.Text = "Nhập mật khẩu để mở toolkit";
            lb.Font = new Font("Segoe UI Semibold", 11.5F); lb.ForeColor = Theme.Text;
            lb.TextAlign = ContentAlignment.MiddleCenter;
            lb.SetBounds(0, Theme.S(102), ClientSize.Width, Theme.S(28));

            tb = new TextBox();
            tb.UseSystemPasswordChar = true;
            tb.Font = new Font("Segoe UI", 12F);
            tb.SetBounds(Theme.S(50), Theme.S(140), Theme.S(320), Theme.S(32));

            remember = new CheckBox();
            remember.Text = "Nhớ trên máy này (chỉ tích trên máy của mình)";
            remember.ForeColor = Theme.Muted;
            remember.SetBounds(Theme.S(50), Theme.S(180), Theme.S(340), Theme.S(24));

            msg = new Label();
            msg.ForeColor = Theme.Bad; msg.TextAlign = ContentAlignment.MiddleCenter;
            msg.SetBounds(0, Theme.S(206), ClientSize.Width, Theme.S(22));

            ok = Theme.Btn("Mở toolkit", true, "\uE785"); ok.AutoSize = false;
            ok.SetBounds(Theme.S(50), Theme.S(232), Theme.S(196), Theme.S(40));
            RoundButton cancel = Theme.Btn("Thoát", false); cancel.AutoSize = false;
            cancel.SetBounds(Theme.S(256), Theme.S(232), Theme.S(114), Theme.S(40));

            Label note = new Label();
            note.Text = "Chưa có mật khẩu? Zalo 0900.000.000 - obrelia.com";
            note.ForeColor = Theme.Muted; note.Font = new Font("Segoe UI", 9F);
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.SetBounds(0, Theme.S(290), ClientSize.Width, Theme.S(22));

            this.Controls.AddRange(new Control[] { logo, lb, tb, remember, msg, ok, cancel, note });
            // Enter runs the open button and Escape runs the exit button.
            this.AcceptButton = ok;
            this.CancelButton = cancel;

            ok.Click += delegate { TryOpen(); };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            lockTimer.Interval = 1000;
            // Runs once per second: at zero it stops, re-enables the input and clears the message;
            // otherwise it shows the seconds left.
            lockTimer.Tick += delegate
            {
                lockLeft--;
                if (lockLeft <= 0)
                {
                    lockTimer.Stop();
                    ok.Enabled = true; tb.Enabled = true; msg.Text = ""; tb.Focus();
                }
                else msg.Text = "Sai nhiều lần, thử lại sau " + lockLeft + " giây";
            };
            this.Shown += delegate { tb.Focus(); };
        }

        private void TryOpen()
        {
            // Returns early while the lockout has the button disabled, so an attempt routed here
            // during the countdown does nothing.
            if (!ok.Enabled) return;
            if (Gate.Check(tb.Text))
            {
                Gate.Remember(remember.Checked);
                Logger.Write("Mở khóa thành công");
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            fails++;
            Logger.Write("Sai mật khẩu lần " + fails);
            tb.SelectAll(); tb.Focus();
            // Fires on the 5th, 10th, 15th failure and so on. Failures 6 to 9 only show the count,
            // and the 10th locks input again.
            if (fails % 5 == 0)
            {
                // Thirty ticks of the 1000 ms timer make the 30-second wait shown in the message.
                lockLeft = 30;
                ok.Enabled = false; tb.Enabled = false;
                msg.Text = "Sai nhiều lần, thử lại sau 30 giây";
                lockTimer.Start();
            }
            else msg.Text = "Sai mật khẩu (lần " + fails + ")";
        }
    }
}
