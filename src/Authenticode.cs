/*
 * Checks a file's Authenticode signature with WinVerifyTrust and reads the subject of the first
 * signer's certificate. Verify copies a file-info block and a trust-data block into unmanaged
 * memory. It runs a verify call that keeps the provider state open, follows that state through the
 * WTHelper functions to a certificate context, then runs a second call with the close action. Only
 * after that close call are the unmanaged buffers freed.
 */
using System;
using System.Runtime.InteropServices;

namespace MiroRia
{
    // Kiểm tra chữ ký số Authenticode của file.
    // Dùng WinVerifyTrust chế độ "chỉ hỏi" (không online check, không popup) rồi lấy người ký.
    public static class Authenticode
    {
        /// <summary>
        /// Action identifier passed by reference to both WinVerifyTrust calls. It is a static field
        /// rather than a constant because a ref argument needs a variable.
        /// </summary>
        static Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid action, IntPtr data);
        [DllImport("wintrust.dll")]
        static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);
        [DllImport("wintrust.dll")]
        static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);
        [DllImport("wintrust.dll")]
        static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

        /// <summary>
        /// Sequential layout maps each field to the native offset in declared order, so the fields
        /// must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// hWVTStateData is written by the verify call and must be passed back unchanged to the
        /// close call. The other fields are set once before the first call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        // true nếu file có chữ ký hợp lệ. signer = tên người/công ty ký (CN=...).
        public static bool Verify(string path, out string signer, out int code)
        {
            signer = null;
            var fileInfo = new WINTRUST_FILE_INFO();
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fileInfo.pcwszFilePath = path;
            // The path string is marshalled into this buffer as unmanaged memory, which is why the
            // finally block calls DestroyStructure before freeing it.
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            var data = new WINTRUST_DATA();
            data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            data.dwUIChoice = 2;                   // WTD_UI_NONE
            data.fdwRevocationChecks = 0;          // WTD_REVOKE_NONE
            data.dwUnionChoice = 1;                // WTD_CHOICE_FILE
            data.pFile = pFileInfo;
            data.dwStateAction = 1;                // WTD_STATEACTION_VERIFY
            data.dwProvFlags = 0x00000010;         // WTD_CACHE_ONLY_URL_RETRIEVAL: không online

            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            Marshal.StructureToPtr(data, pData, false);
            try
            {
                // Zero means the signature verified. Any other value is returned to the caller in
                // code so it can be shown in an error.
                code = WinVerifyTrust(IntPtr.Zero, ref GenericVerifyV2, pData);
                // Lấy thông tin người ký trước khi đóng state
                var wd = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                try
                {
                    // The state handle is read from the unmanaged copy because the native call
                    // writes it there, not into data. The walk goes provider data, then the first
                    // signer, then the first certificate of its chain; any null step leaves signer
                    // null.
                    if (wd.hWVTStateData != IntPtr.Zero)
                    {
                        IntPtr prov = WTHelperProvDataFromStateData(wd.hWVTStateData);
                        if (prov != IntPtr.Zero)
                        {
                            IntPtr pSigner = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
                            if (pSigner != IntPtr.Zero)
                            {
                                IntPtr cert = WTHelperGetProvCertFromChain(pSigner, 0);
                                if (cert != IntPtr.Zero)
                                {
                                    // The certificate entry starts with a 32-bit size field, so
                                    // with pointer alignment the certificate context pointer sits
                                    // at offset IntPtr.Size on both 32- and 64-bit processes.
                                    IntPtr pCertContext = Marshal.ReadIntPtr(cert, IntPtr.Size);
                                    if (pCertContext != IntPtr.Zero)
                                    {
                                        // The certificate object wraps the native context only
                                        // long enough to copy its Subject distinguished-name
                                        // string.
                                        using (var c = new System.Security.Cryptography.X509Certificates.X509Certificate2(pCertContext))
                                            signer = c.Subject;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
                // The close must come after the signer is read, because it releases the provider
                // data the pointers above refer to. Skipping it would leave the state allocated.
                wd.dwStateAction = 2;              // WTD_STATEACTION_CLOSE
                // The modified copy is written back so the close call sees the same state handle.
                Marshal.StructureToPtr(wd, pData, false);
                WinVerifyTrust(IntPtr.Zero, ref GenericVerifyV2, pData);
                // The result reflects the first call only. signer can be set even when
                // verification failed, and can be null when it passed.
                return code == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(pData);
                // Frees the unmanaged string created for pcwszFilePath, which FreeHGlobal alone
                // would not release.
                Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFileInfo);
            }
        }
    }
}
