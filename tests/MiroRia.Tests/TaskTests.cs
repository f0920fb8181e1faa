/*
 * Runs system tasks taken from TaskCatalog through TaskEngine.Apply and UndoRecord, against the
 * registry and against scripts named after Windows tools that sit first on PATH and log how they
 * were called. Each test checks the system state and the log, and compares History record counts
 * before and after, removing the records it created. The cases are: clearing reboot-pending values
 * and putting them back with their kinds, refusing bad set-ip input before any change, setting a
 * static address and undoing it, restoring the old address after a failed change, and the
 * uninstall-and-clean task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class TaskTests
    {
        const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        const string Updates = @"SOFTWARE\Microsoft\Updates";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // A temp folder put at the front of PATH, holding small programs standing in for Windows tools, and
        // MIRORIA_STUB_LOG pointing at a log in it. Dispose puts PATH and the log setting back.
        sealed class Tools : IDisposable
        {
            /// <summary>
            /// Each instance gets its own folder, so scripts and logs from one test never mix with
            /// another's.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "miroria-tasks-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// PATH and the log variable are read when the field is initialised, before the
            /// constructor changes them, so Dispose restores the values from before this Tools.
            /// </summary>
            readonly string path = Environment.GetEnvironmentVariable("PATH"), oldLog = Environment.GetEnvironmentVariable("MIRORIA_STUB_LOG");
            public string LogFile { get { return Path.Combine(Dir, "stub.log"); } }
            /// <summary>
            /// Returns an empty array until some script has logged, so callers never need to check
            /// that the file exists.
            /// </summary>
            public string[] Lines { get { return File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0]; } }
            // The scripts that change the adapter (a page left open by another test may still read it in the background).
            public string[] Changes { get { return Lines.Where(l => l.Contains("Set-NetIPInterface")).ToArray(); } }
            public Tools()
            {
                Directory.CreateDirectory(Dir);
                // Putting Dir first means a script named like a tool is found before any program
                // of that name elsewhere on PATH.
                Environment.SetEnvironmentVariable("PATH", Dir + ":" + path);
                Environment.SetEnvironmentVariable("MIRORIA_STUB_LOG", LogFile);
            }
            public string Add(string name, string script)
            {
                string p = Path.Combine(Dir, name);
                // Carriage returns are removed so the shebang line does not end in "\r", which
                // would become part of the interpreter name.
                File.WriteAllText(p, script.Replace("\r", ""));
                // chmod must finish before Add returns, otherwise the first call to the script
                // could find it not yet executable.
                using (Process c = Process.Start("chmod", "+x \"" + p + "\"")) c.WaitForExit();
                return p;
            }
            // powershell.exe that answers the set-ip read with the given CUR line and logs every other script.
            public void PowerShell(string cur)
            {
                // The script reads its last argument as base64 of UTF-16LE text. A script
                // containing the literal 'CUR|' is the read of the adapter state, and it prints
                // cur (a Python expression, hence the extra quotes in callers). Any other script
                // goes to the log on one line with newlines replaced, so Changes gets one entry
                // per script.
                Add("powershell.exe", "#!/usr/bin/env python3\nimport sys, os, base64\n" +
                    "s = base64.b64decode(sys.argv[-1]).decode('utf-16-le')\n" +
                    "if \"'CUR|'\" in s: print(" + cur + ")\n" +
                    "else: open(os.environ['MIRORIA_STUB_LOG'], 'a').write('powershell.exe: ' + s.replace('\\n', ' ') + '\\n')\n");
            }
            public void Dispose()
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("MIRORIA_STUB_LOG", oldLog);
                // A failed delete is ignored so that cleanup never hides the test's own result.
                try { Directory.Delete(Dir, true); } catch { }
            }
        }

        /// <summary>
        /// Returns null when no record has that id.
        /// </summary>
        static ChangeRecord Record(string id) { return History.Load().FirstOrDefault(r => r.id == id); }
        /// <summary>
        /// Rewrites the history without that record, so repeated runs do not pile up entries. A
        /// null record is ignored.
        /// </summary>
        static void Forget(ChangeRecord r) { if (r != null) History.Save(History.Load().Where(x => x.id != r.id).ToList()); }
        static int Count(string taskId) { return History.Load().Count(r => r.taskId == taskId); }

        [Fact]
        public void AdskRebootClearsPendingMarkersAndUndoPutsThemBack()
        {
            // Includes an empty item, as Windows writes for a pending delete.
            string[] ops = { @"\??\C:\Windows\Temp\old.dll", "", @"\??\C:\Program Files\Autodesk\x.dll", @"!\??\C:\y.dll" };
            try
            {
                using (RegistryKey sm = Registry.LocalMachine.CreateSubKey(SessionManager))
                using (RegistryKey up = Registry.LocalMachine.CreateSubKey(Updates))
                {
                    sm.SetValue("PendingFileRenameOperations", ops, RegistryValueKind.MultiString);
                    // The second value is made absent so that only two values are captured. This
                    // is what the count of 2 below shows.
                    sm.DeleteValue("PendingFileRenameOperations2", false);
                    up.SetValue("UpdateExeVolatile", 3, RegistryValueKind.DWord);
                }
                SysTask t = TaskCatalog.Find("adsk-reboot");
                List<string> log = new List<string>();
                bool reboot;
                // With an empty parameter set, the task succeeds and asks for no reboot.
                Assert.True(TaskEngine.Apply(t, new Dictionary<string, string>(), log.Add, out reboot));
                Assert.False(reboot);
                using (RegistryKey sm = Registry.LocalMachine.OpenSubKey(SessionManager))
                using (RegistryKey up = Registry.LocalMachine.OpenSubKey(Updates))
                {
                    Assert.Null(sm.GetValue("PendingFileRenameOperations"));
                    Assert.Null(up.GetValue("UpdateExeVolatile"));
                }
                Assert.Contains(log, l => l.Contains("PendingFileRenameOperations"));

                ChangeRecord rec = History.LastActive("adsk-reboot");
                Assert.NotNull(rec);
                Assert.Equal(2, rec.reg.Count);     // the missing PendingFileRenameOperations2 is not recorded
                Assert.True(TaskEngine.UndoRecord(rec, log.Add));
                using (RegistryKey sm = Registry.LocalMachine.OpenSubKey(SessionManager))
                using (RegistryKey up = Registry.LocalMachine.OpenSubKey(Updates))
                {
                    // Mono's registry reads an empty item back as null.
                    Assert.Equal(ops, Array.ConvertAll((string[])sm.GetValue("PendingFileRenameOperations"), x => x ?? ""));
                    // Undo restores the MultiString kind as well as the items. Further down, the
                    // DWord value comes back as 3, again with its kind.
                    Assert.Equal(RegistryValueKind.MultiString, sm.GetValueKind("PendingFileRenameOperations"));
                    Assert.Null(sm.GetValue("PendingFileRenameOperations2"));
                    Assert.Equal(3, up.GetValue("UpdateExeVolatile"));
                    Assert.Equal(RegistryValueKind.DWord, up.GetValueKind("UpdateExeVolatile"));
                }
                // The record itself is marked undone rather than removed. Forget then removes it
                // so the history stays as it was.
                Assert.True(Record(rec.id).undone);
                Forget(rec);

                // Nothing pending: succeeds and records nothing.
                int n = Count("adsk-reboot");
                using (RegistryKey sm = Registry.LocalMachine.CreateSubKey(SessionManager)) sm.DeleteValue("PendingFileRenameOperations", false);
                using (RegistryKey up = Registry.LocalMachine.CreateSubKey(Updates)) up.DeleteValue("UpdateExeVolatile", false);
                // A null parameter dictionary is accepted as well as an empty one.
                Assert.True(TaskEngine.Apply(t, null, log.Add, out reboot));
                Assert.Equal(n, Count("adsk-reboot"));
            }
            finally
            {
                // Runs on failure too, so no pending-rename value is ever left behind to affect
                // the next boot.
                using (RegistryKey sm = Registry.LocalMachine.CreateSubKey(SessionManager)) sm.DeleteValue("PendingFileRenameOperations", false);
                using (RegistryKey up = Registry.LocalMachine.CreateSubKey(Updates)) up.DeleteValue("UpdateExeVolatile", false);
            }
        }

        [Fact]
        public void SetIpRefusesEmptyOrMalformedAddressAndChangesNothing()
        {
            using (Tools tools = new Tools())
            {
                tools.PowerShell("\"CUR|Ethernet|192.0.2.50|24|192.0.2.1|Enabled\"");
                SysTask t = TaskCatalog.Find("set-ip");
                int before = Count("set-ip");
                List<string> log = new List<string>();
                bool reboot;
                // An address with a quote and command text is refused by the format check, and the
                // refusal is logged before any script that changes the adapter runs.
                Assert.False(TaskEngine.Apply(t, new Dictionary<string, string> { { "ip", "192.0.2.60'; Remove-Item C:\\" }, { "gw", "192.0.2.1" } }, log.Add, out reboot));
                Assert.Contains(log, l => l.Contains("Địa chỉ IP không hợp lệ"));
                // Only three parts, so it is refused as well.
                Assert.False(TaskEngine.Apply(t, new Dictionary<string, string> { { "ip", "192.0.2" }, { "gw", "192.0.2.1" } }, log.Add, out reboot));
                // A gateway of only spaces counts as not entered and is refused with its own
                // message.
                Assert.False(TaskEngine.Apply(t, new Dictionary<string, string> { { "ip", "192.0.2.60" }, { "gw", " " } }, log.Add, out reboot));
                Assert.Contains(log, l => l.Contains("Chưa nhập Cổng mặc định"));
                // No adapter change ran and no record was added for any of the three refusals.
                Assert.Empty(tools.Changes);
                Assert.Equal(before, Count("set-ip"));
            }
        }

        [Fact]
        public void SetIpSetsStaticAddressKeepingPrefixAndUndoTurnsDhcpBackOn()
        {
            using (Tools tools = new Tools())
            {
                // An adapter name with a quote must stay one PowerShell literal.
                tools.PowerShell("\"CUR|LAN 'A'|192.0.2.50|26|192.0.2.1|Enabled\"");
                SysTask t = TaskCatalog.Find("set-ip");
                // DHCP is Enabled in the read, so the task does not count as applied yet. With
                // Disabled it does (see the failure test).
                Assert.False(t.IsApplied());
                List<string> log = new List<string>();
                bool reboot;
                Assert.True(TaskEngine.Apply(t, new Dictionary<string, string> { { "ip", " 192.0.2.60 " }, { "gw", "192.0.2.1" } }, log.Add, out reboot));
                string set = Assert.Single(tools.Changes);
                // Inside a single-quoted PowerShell literal, each quote is doubled: LAN 'A'
                // becomes 'LAN ''A'''.
                Assert.Contains("$a='LAN ''A'''", set);
                Assert.Contains("-Dhcp Disabled", set);
                // The prefix comes from the current adapter (26), not from any default, and the
                // gateway is taken as given.
                Assert.Contains("New-NetIPAddress -InterfaceAlias $a -AddressFamily IPv4 -IPAddress '192.0.2.60' -PrefixLength 26 -DefaultGateway '192.0.2.1'", set);

                // The record keeps the old alias, the DHCP state and the address, which is what
                // the undo needs.
                ChangeRecord rec = History.LastActive("set-ip");
                Assert.Equal("LAN 'A'", rec.ExtraValue("alias"));
                Assert.Equal("Enabled", rec.ExtraValue("dhcp"));
                Assert.Equal("192.0.2.50", rec.ExtraValue("ip"));
                Assert.True(TaskEngine.UndoRecord(rec, log.Add));
                // Changes[0] is the set. Changes[1] is the script that the undo ran.
                string undo = tools.Changes[1];
                Assert.Contains("-Dhcp Enabled", undo);
                // Because the old state was DHCP Enabled, the undo only turns DHCP back on and
                // adds no address.
                Assert.DoesNotContain("New-NetIPAddress", undo);
                Assert.True(Record(rec.id).undone);
                Forget(rec);
            }
        }

        [Fact]
        public void SetIpFailureRestoresOldStaticAddressAndRecordsNothing()
        {
            using (Tools tools = new Tools())
            {
                // This powershell.exe reports an error for the change and logs the scripts.
                tools.Add("powershell.exe", "#!/usr/bin/env python3\nimport sys, os, base64\n" +
                    "s = base64.b64decode(sys.argv[-1]).decode('utf-16-le')\n" +
                    "if \"'CUR|'\" in s: print('CUR|Ethernet|192.0.2.50|24|192.0.2.254|Disabled')\n" +
                    "else:\n    open(os.environ['MIRORIA_STUB_LOG'], 'a').write(s + '\\n')\n    print('ERR|Access denied')\n");
                SysTask t = TaskCatalog.Find("set-ip");
                // DHCP is Disabled in the read, so the task already counts as applied before it
                // runs.
                Assert.True(t.IsApplied());
                int before = Count("set-ip");
                List<string> log = new List<string>();
                bool reboot;
                // The ERR line makes Apply return false, and its text reaches the log.
                Assert.False(TaskEngine.Apply(t, new Dictionary<string, string> { { "ip", "192.0.2.60" }, { "gw", "192.0.2.1" } }, log.Add, out reboot));
                Assert.Contains(log, l => l.Contains("Access denied"));
                // Changes[0] is the failed change. Changes[1] puts back the old static address,
                // prefix and gateway taken from the read.
                Assert.Contains("-IPAddress '192.0.2.50' -PrefixLength 24 -DefaultGateway '192.0.2.254'", tools.Changes[1]);
                // A change that failed and was rolled back leaves no history record.
                Assert.Equal(before, Count("set-ip"));
            }
        }

        [Fact]
        public void AdskCleanUninstallsAutodeskAndRemovesItsFoldersAndKeys()
        {
            // The uninstall string below uses "/X" plus this code. The task must call msiexec with
            // "/x", the same code, "/qn /norestart".
            string guid = "{5783F2D7-D028-0409-0100-0060B0CE6BBA}";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
            // The using covers the whole try and finally, so the cleanup runs while the scripts
            // are still on PATH. Tools is disposed after it.
            using (Tools tools = new Tools())
            try
            {
                tools.Add("msiexec.exe", "#!/bin/sh\necho \"msiexec.exe: $*\" >> \"$MIRORIA_STUB_LOG\"\n");
                // The returned full path is quoted inside the uninstall strings below, and that
                // command is run with its arguments as given.
                string un = tools.Add("uninst.sh", "#!/bin/sh\necho \"uninst: $*\" >> \"$MIRORIA_STUB_LOG\"\n");
                // A machine-wide entry from the task's publisher, removed by running msiexec.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Uninstall + @"\MiroRiaTestAcad"))
                {
                    k.SetValue("DisplayName", "MiroRia Test AutoCAD"); k.SetValue("Publisher", "Autodesk, Inc.");
                    k.SetValue("UninstallString", "MsiExec.exe /X" + guid);
                }
                // A per-user entry from the same publisher, named without the ", Inc." suffix. It
                // runs its own quoted uninstaller.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall + @"\MiroRiaTestOdis"))
                {
                    k.SetValue("Publisher", "Autodesk"); k.SetValue("UninstallString", "\"" + un + "\" -i uninstall");
                }
                // An entry from another publisher. Its uninstaller must not run and its key must
                // stay.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Uninstall + @"\MiroRiaTestOther"))
                {
                    k.SetValue("Publisher", "Contoso"); k.SetValue("UninstallString", "\"" + un + "\" --other");
                }
                // Publisher keys under SOFTWARE in both hives. The task deletes the publisher key
                // as a whole, not just this child.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\MiroRiaTest")) k.SetValue("x", 1);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Autodesk\MiroRiaTest")) k.SetValue("x", 1);
                // A file in the publisher's roaming app data folder. Afterwards the whole
                // publisher folder must be gone.
                Directory.CreateDirectory(Path.Combine(folder, "MiroRiaTest"));
                File.WriteAllText(Path.Combine(folder, "MiroRiaTest", "a.txt"), "x");

                SysTask t = TaskCatalog.Find("adsk-clean");
                List<string> log = new List<string>();
                bool reboot;
                // The joined log is the assert message, so a failure shows the steps the task
                // reported.
                Assert.True(TaskEngine.Apply(t, new Dictionary<string, string>(), log.Add, out reboot), string.Join("\n", log));

                // Only "/qn /norestart" and the lower-case "/x" differ from the registry string,
                // so the call runs quietly and cannot restart the machine.
                Assert.Contains("msiexec.exe: /x " + guid + " /qn /norestart", tools.Lines);
                Assert.Contains("uninst: -i uninstall", tools.Lines);
                Assert.DoesNotContain(tools.Lines, l => l.Contains("--other"));
                Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall + @"\MiroRiaTestAcad"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall + @"\MiroRiaTestOdis"));
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Autodesk"));
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(Uninstall + @"\MiroRiaTestOther"));
                Assert.False(Directory.Exists(folder));
            }
            finally
            {
                // The false argument makes each delete ignore keys the task already removed.
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\MiroRiaTestAcad", false);
                Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\MiroRiaTestOdis", false);
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall + @"\MiroRiaTestOther", false);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Autodesk", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Autodesk", false);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
