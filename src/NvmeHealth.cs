/*
 * GetHealthLog builds a protocol-specific property query in one buffer and sends it with
 * DeviceIoControl, which writes its reply into the same buffer. It returns a copy of the 512-byte
 * log page, or null if opening, the call or the bounds check fails. U128 turns a 16-byte
 * little-endian counter from that page into a double.
 */
namespace MiroRia
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    /// <summary>Nhật ký sức khoẻ NVMe (SMART/Health Information page) lấy qua IOCTL storage protocol.</summary>
    public static class NvmeHealth
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inLen, byte[] outBuf, int outLen, out int ret, IntPtr ov);

        public static byte[] GetHealthLog(int disk)
        {
            try
            {
                using (var h = CreateFile(@"\\.\PhysicalDrive" + disk, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    // 560 bytes: an 8-byte query header, a 40-byte protocol block starting at byte
                    // 8, and 512 bytes of log data after it.
                    byte[] buf = new byte[560];
                    BitConverter.GetBytes(50).CopyTo(buf, 0);
                    BitConverter.GetBytes(0).CopyTo(buf, 4);      // PropertyStandardQuery
                    BitConverter.GetBytes(3).CopyTo(buf, 8);      // ProtocolSpecificProperty
                    BitConverter.GetBytes(2).CopyTo(buf, 12);     // DataType = log page
                    BitConverter.GetBytes(2).CopyTo(buf, 16);     // ProtocolDataRequestValue = log 0x02
                    BitConverter.GetBytes(40).CopyTo(buf, 24);    // offset của log trong buffer
                    BitConverter.GetBytes(512).CopyTo(buf, 28);   // length
                    int ret;
                    if (!DeviceIoControl(h, 0x2D1400, buf, buf.Length, buf, buf.Length, out ret, IntPtr.Zero)) return null;
                    // The returned offset counts from the protocol block at byte 8, so 8 is added,
                    // and the bounds check keeps the 512-byte copy inside buf.
                    int off = 8 + BitConverter.ToInt32(buf, 24);
                    int len = BitConverter.ToInt32(buf, 28);
                    if (len < 512 || off + 512 > buf.Length) return null;
                    byte[] log = new byte[512];
                    Array.Copy(buf, off, log, 0, 512);
                    return log;
                }
            }
            catch { return null; }
        }

        /// <summary>Ghép uint128 little-endian thành số (đủ chính xác cho số tuổi thọ đến petabyte).</summary>
        public static double U128(byte[] b, int o)
        {
            // The high 64 bits are scaled by 2^64 in double arithmetic, so large counters are
            // rounded to about 16 significant digits.
            return BitConverter.ToUInt64(b, o) + BitConverter.ToUInt64(b, o + 8) * 1.8446744073709552E+19;
        }
    }
}
