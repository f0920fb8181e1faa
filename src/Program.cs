/*
 * Starts the WinForms app: sets TLS and error logging, runs update cleanup, shows the login dialog
 * unless this launch follows an update or Gate.Remembered() is true, then runs MainForm.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace MiroRia
{
    static class Program
    {
        public const string Version = AppInfo.Version;

        [STAThread]
        static void Main(string[] args)
        {
            // Replaces the process-wide protocol set, so later HTTPS calls use only TLS 1.2 or
            // 1.1.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions are logged and shown, and the app keeps running.
            Application.ThreadException += (s, e) =>
            {
                Logger.Write("LỖI: " + e.Exception);
                MessageBox.Show("Có lỗi không mong muốn:\r\n" + e.Exception.Message, "ObreLia Toolkit",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Exceptions on other threads are only logged.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Logger.Write("LỖI NẶNG: " + e.ExceptionObject);
            };
            Logger.Write("Khởi động " + AppInfo.Name + " " + AppInfo.Version);
            Updater.Cleanup();
            MainForm.JustUpdated = Updater.JustUpdated(args);
            if (!MainForm.JustUpdated && !Gate.Remembered())
            {
                using (LoginForm login = new LoginForm())
                {
                    // Any result other than OK ends Main before MainForm is created.
                    if (login.ShowDialog() != DialogResult.OK) return;
                }
            }
            Application.Run(new MainForm());
        }
    }
}
