/*
 * Checks that Updater.Download fetches an update from a local server into the update folder under
 * AppConfig.DataDir, names it after the catalog version, and accepts it only when its SHA-256 and
 * version agree with the catalog entry. A good file already on disk is reused without a new
 * request, and a mismatching download is refused and deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace MiroRia.Tests
{
    [Collection("app")]
    public class UpdaterTests
    {
        [Fact]
        public void DownloadIsCheckedAgainstSha256AndVersion()
        {
            byte[] exe = File.ReadAllBytes(typeof(AppConfig).Assembly.Location);  // version 1.1.3
            // The expected digest comes from the test assembly's own bytes, so the served file is
            // known to match only for version 1.1.3.
            string sha = Tk.Hex(exe, SHA256.Create()), dir = Path.Combine(AppConfig.DataDir, "update");
            int hits = 0;
            // Every request increments hits, so the count after the second call shows whether the
            // server was contacted again.
            using (LocalServer s = new LocalServer(c => { hits++; LocalServer.Send(c, exe); }))
            {
                Func<string, string, string> get = (ver, sum) => Updater.Download(new AppUpdate { version = ver, url = s.Url + "m.exe", sha256 = sum }, null, null);
                string file = Path.Combine(dir, "MiroRia-1.1.3.exe");
                // Removes any file left by an earlier run so that the first call really downloads.
                if (File.Exists(file)) File.Delete(file);
                // The digest is passed in lower case here and unchanged in the second call, so
                // both forms must be accepted.
                Assert.Equal(file, get("1.1.3", sha.ToLowerInvariant()));
                Assert.Equal(exe, File.ReadAllBytes(file));
                // A valid file already there is used again.
                Assert.Equal(file, get("1.1.3", sha));
                Assert.Equal(1, hits);

                // Any wrong 64-character digest must throw, and the file that failed the check
                // must be deleted rather than kept for reuse.
                Assert.ThrowsAny<Exception>(() => get("1.1.3", new string('0', 64)));
                Assert.False(File.Exists(file));
                // A file older than the version the catalog names is refused too.
                Assert.ThrowsAny<Exception>(() => get("1.1.4", sha));
                // Nothing may be saved under the name of the version that was refused.
                Assert.False(File.Exists(Path.Combine(dir, "MiroRia-1.1.4.exe")));
            }
        }
    }
}
