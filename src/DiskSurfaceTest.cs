/*
 * Runs disk tests on a background thread and reports progress through public fields that a caller
 * polls. StartSurface reads a physical drive in 1 MiB blocks, either at random offsets or from
 * start to end. StartFileTest writes a file of repeatable pseudo-random blocks, reads it back,
 * compares each block and deletes the file. Both begin with Reset, record read latency into
 * Buckets and update speed through Tick. At the end they set Running false and Done true, with any
 * exception message placed in Error.
 */
namespace MiroRia
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    /// <summary>Kiểm tra bề mặt ổ. sample: đọc thuần mẫu ngẫu nhiên (an toàn, không ghi gì).
    /// full: đọc toàn bộ PhysicalDrive. write: ghi file thử, đọc lại so sánh dữ liệu rồi xoá file.</summary>
    public class DiskSurfaceTest
    {
        /// <summary>
        /// Direct Win32 calls let reads and writes use unbuffered handles and a page-aligned buffer
        /// from VirtualAlloc.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string n, uint a, uint s, IntPtr sa, uint d, uint f, IntPtr t);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle h, IntPtr buf, uint n, out uint done, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle h, IntPtr buf, uint n, out uint done, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr a, UIntPtr size, uint type, uint prot);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr a, UIntPtr size, uint type);

        /// <summary>
        /// All I/O is done in 1 MiB blocks, and speeds are computed as blocks per second, that is
        /// MiB/s.
        /// </summary>
        private const int BLOCK = 1048576;
        /// <summary>
        /// Volatile because the worker thread writes these while the caller reads them; Cancel is
        /// checked between blocks, so a stop takes effect after the current block.
        /// </summary>
        public volatile bool Cancel, Running, Done;
        public string Error = "";
        public string Phase = "";      // read-sample | read-full | write | verify
        public string Mode = "";       // sample | full | write (file test)
        public long Total, Processed, ElapsedMs;
        public int ReadErrors, WriteErrors, VerifyErrors, Blocks;
        public double CurMBps, AvgMBps, MinMBps, WriteMBps, ReadMBps;
        /// <summary>
        /// Latency histogram with six buckets split at the Lim thresholds in milliseconds.
        /// </summary>
        public int[] Buckets = new int[6];
        public System.Collections.Generic.List<string> BadList = new System.Collections.Generic.List<string>();
        private readonly Stopwatch sw = new Stopwatch();
        private static readonly double[] Lim = { 5, 20, 50, 150, 500 };
        private long lastT, lastP;

        /// <summary>
        /// Clears counters before a run. Buckets is replaced by a new array, so a caller still
        /// holding the old one keeps the previous run's counts. Mode, Phase and Total are set by
        /// the Start methods.
        /// </summary>
        private void Reset()
        {
            Cancel = false; Done = false; Error = ""; Processed = 0; ElapsedMs = 0;
            ReadErrors = WriteErrors = VerifyErrors = 0; Blocks = 0;
            Buckets = new int[6]; CurMBps = AvgMBps = MinMBps = WriteMBps = ReadMBps = 0;
            BadList.Clear(); sw.Reset(); lastT = 0; lastP = 0;
        }

        /// <summary>
        /// Counts the thresholds the latency reaches. For example, 30 ms passes 5 and 20 and stops
        /// at 50, landing in bucket 2, while 500 ms or more lands in bucket 5.
        /// </summary>
        private void AddLat(double ms)
        {
            int i = 0;
            while (i < 5 && ms >= Lim[i]) i++;
            Buckets[i]++;
        }

        /// <summary>
        /// Recomputes the current speed at most every 700 ms from bytes processed since the last
        /// sample. MinMBps ignores the first window, while lastT is still 0, and a value of 0 means
        /// it is not yet set.
        /// </summary>
        private void Tick()
        {
            long now = sw.ElapsedMilliseconds; ElapsedMs = now;
            if (now - lastT >= 700)
            {
                CurMBps = (Processed - lastP) / (double)BLOCK / ((now - lastT) / 1000.0);
                if (lastT > 0 && (MinMBps == 0 || CurMBps < MinMBps)) MinMBps = CurMBps;
                lastT = now; lastP = Processed;
            }
        }

        /// <summary>
        /// Fills arr with a xorshift sequence seeded from the block index, so the verify pass can
        /// rebuild block i's expected contents without storing them; the same index always gives
        /// the same data.
        /// </summary>
        private static void Fill(long[] arr, long block)
        {
            ulong x = (ulong)block * 0x9E3779B97F4A7C15UL + 0x2545F4914F6CDD1DUL;
            for (int i = 0; i < arr.Length; i++)
            {
                x ^= x << 13; x ^= x >> 7; x ^= x << 17;
                arr[i] = (long)x;
            }
        }

        /// <summary>
        /// Total is set before the thread starts so a poller sees the target at once: samples × 1
        /// MiB in sample mode, the drive size otherwise.
        /// </summary>
        public void StartSurface(int disk, long size, bool sample, int samples)
        {
            Reset();
            Mode = sample ? "sample" : "full";
            Total = sample ? (long)samples * BLOCK : size;
            Running = true;
            var th = new System.Threading.Thread(() => RunSurface(disk, size, sample, samples)) { IsBackground = true };
            th.Start();
        }

        private void RunSurface(int disk, long size, bool sample, int samples)
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                buf = VirtualAlloc(IntPtr.Zero, (UIntPtr)BLOCK, 0x3000, 0x04);
                // Opened read-only with read/write sharing and unbuffered, so reads reach the
                // device instead of the cache; the error message expects administrator rights for
                // physical drive access.
                using (var h = CreateFile(@"\\.\PhysicalDrive" + disk, 0x80000000, 3, IntPtr.Zero, 3, 0x20000000, IntPtr.Zero))
                {
                    if (h.IsInvalid) throw new Exception("Không mở được ổ (cần quyền quản trị). Mã lỗi " + Marshal.GetLastWin32Error());
                    Phase = sample ? "read-sample" : "read-full";
                    sw.Start();
                    // A fixed seed makes sample mode visit the same offsets on every run over the
                    // same size.
                    var rnd = new Random(20261204);
                    long blocks = size / BLOCK;
                    // Full mode rounds up so a trailing partial block is also attempted.
                    long total = sample ? samples : (size + BLOCK - 1) / BLOCK;
                    for (long i = 0; i < total && !Cancel; i++)
                    {
                        // Sample offsets are whole-block positions from 0 up to blocks - 2.
                        long off = sample ? (long)(rnd.NextDouble() * (blocks - 1)) * BLOCK : i * BLOCK;
                        long left = size - off;
                        // Clipped to what remains and rounded down to 4096 so unbuffered reads
                        // stay sector-sized. For example, 1.5 MiB left reads 1 MiB and 5000 bytes
                        // left reads 4096, while under 4096 gives 0 and ends the loop.
                        uint len = (uint)(Math.Min(BLOCK, left) / 4096 * 4096);
                        if (len == 0) break;
                        long pos;
                        SetFilePointerEx(h, off, out pos, 0);
                        long t0 = sw.ElapsedTicks;
                        uint done;
                        bool ok = ReadFile(h, buf, len, out done, IntPtr.Zero);
                        // Latency in ms from Stopwatch ticks; only successful reads go into
                        // Buckets.
                        double ms = (sw.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
                        if (!ok || done != len)
                        {
                            ReadErrors++;
                            // The bad list keeps at most 100 entries, with the position given in
                            // MiB.
                            if (BadList.Count < 100) BadList.Add(string.Format("{0:N0} MB (lỗi {1})", off / BLOCK, Marshal.GetLastWin32Error()));
                        }
                        else AddLat(ms);
                        // Processed grows even after a failed read, so progress still moves toward
                        // Total.
                        Processed += len; Blocks++;
                        Tick();
                    }
                }
            }
            catch (Exception ex) { Error = ex.Message; }
            finally
            {
                if (buf != IntPtr.Zero) VirtualFree(buf, UIntPtr.Zero, 0x8000);
                sw.Stop(); ElapsedMs = sw.ElapsedMilliseconds;
                // Average speed is taken over the whole run, including cancelled or failed runs.
                AvgMBps = ElapsedMs > 0 ? Processed / (double)BLOCK / (ElapsedMs / 1000.0) : 0;
                Running = false; Done = true;
            }
        }

        public void StartFileTest(string path, long bytes)
        {
            Reset();
            // Twice the size because progress counts both the write pass and the read-back pass.
            Mode = "write"; Total = bytes * 2;
            Running = true;
            var th = new System.Threading.Thread(() => RunFile(path, bytes)) { IsBackground = true };
            th.Start();
        }

        private void RunFile(string path, long bytes)
        {
            IntPtr buf = IntPtr.Zero;
            // pat holds the expected block as 64-bit words and readBack the data read back. Only
            // whole blocks are tested, so bytes beyond the last full MiB are dropped.
            long[] pat = new long[BLOCK / 8], readBack = new long[BLOCK / 8];
            long blocks = bytes / BLOCK;
            try
            {
                buf = VirtualAlloc(IntPtr.Zero, (UIntPtr)BLOCK, 0x3000, 0x04);
                sw.Start();
                Phase = "write"; long tw = sw.ElapsedMilliseconds;
                // Created fresh with no sharing, unbuffered and write-through, so data reaches the
                // disk and the verify pass cannot be served from cache.
                using (var f = CreateFile(path, 0x40000000, 0, IntPtr.Zero, 2, 0x20000000u | 0x80000000u, IntPtr.Zero))
                {
                    if (f.IsInvalid) throw new Exception("Không tạo được file thử. Mã lỗi " + Marshal.GetLastWin32Error());
                    for (long i = 0; i < blocks && !Cancel; i++)
                    {
                        // Block i is seeded with i, matching the Fill call in the verify loop.
                        Fill(pat, i);
                        Marshal.Copy(pat, 0, buf, pat.Length);
                        uint done;
                        if (!WriteFile(f, buf, BLOCK, out done, IntPtr.Zero) || done != BLOCK)
                        {
                            // After more than 20 failed writes the pass stops; earlier failed
                            // blocks still count toward Processed.
                            WriteErrors++; if (WriteErrors > 20) break;
                        }
                        Processed += BLOCK; Tick();
                    }
                }
                long writeMs = sw.ElapsedMilliseconds - tw;
                WriteMBps = writeMs > 0 ? Processed / (double)BLOCK / (writeMs / 1000.0) : 0;
                // written fixes how many blocks are verified; resetting lastT and lastP keeps the
                // first verify speed sample from spanning the write pass.
                long written = Processed; Phase = "verify";
                long tv = sw.ElapsedMilliseconds; lastT = tv; lastP = Processed;
                using (var f = CreateFile(path, 0x80000000, 1, IntPtr.Zero, 3, 0x20000000, IntPtr.Zero))
                {
                    if (f.IsInvalid) throw new Exception("Không mở lại được file thử. Mã lỗi " + Marshal.GetLastWin32Error());
                    // Reads are sequential, so the i-th block read is compared with Fill(pat, i).
                    for (long i = 0; i < written / BLOCK && !Cancel; i++)
                    {
                        long t0 = sw.ElapsedTicks;
                        uint done;
                        bool ok = ReadFile(f, buf, BLOCK, out done, IntPtr.Zero);
                        double ms = (sw.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
                        if (!ok || done != BLOCK) { ReadErrors++; }
                        else
                        {
                            AddLat(ms);
                            Marshal.Copy(buf, readBack, 0, readBack.Length);
                            Fill(pat, i);
                            for (int j = 0; j < pat.Length; j++)
                                if (pat[j] != readBack[j])
                                {
                                    VerifyErrors++;
                                    // The loop breaks at the first differing word, so VerifyErrors
                                    // counts bad blocks, not bad words.
                                    if (BadList.Count < 100) BadList.Add(string.Format("MB thứ {0:N0} sai dữ liệu", i));
                                    break;
                                }
                        }
                        Processed += BLOCK; Tick();
                    }
                }
                long verMs = sw.ElapsedMilliseconds - tv;
                // Read speed uses only the bytes added after the write pass.
                ReadMBps = verMs > 0 ? (Processed - written) / (double)BLOCK / (verMs / 1000.0) : 0;
            }
            catch (Exception ex) { Error = ex.Message; }
            finally
            {
                if (buf != IntPtr.Zero) VirtualFree(buf, UIntPtr.Zero, 0x8000);
                // Inside finally, so the test file is removed after success, error or cancel; a
                // failed delete is ignored.
                try { System.IO.File.Delete(path); } catch { }
                sw.Stop(); ElapsedMs = sw.ElapsedMilliseconds;
                Running = false; Done = true;
            }
        }
    }
}
