/*
 * Checks a file's embedded Authenticode signature by calling WinVerifyTrust from wintrust.dll with
 * the generic verify action. VerifyEmbeddedSignature builds a WinTrustFileInfo that holds the path
 * in unmanaged memory, copies it into a block that WinTrustData points to, and passes WinTrustData
 * to the native call. Both objects are disposed afterwards to release that memory. The enums carry
 * native constant values, and the two classes use sequential layout so their field order matches
 * what the native side reads. Only a Success result counts as verified.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Client.Update
{
    /// <summary>
    /// This class encapsulates some of the utility functions in wintrust.dll
    /// </summary>
    sealed internal class WinTrust
    {
        #region Constant definitions

        // GUID for generic verification action
        private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        // .NET Framework 2.0 does not provide managed wrapper for INVALID_HANDLE_VALUE
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        #endregion

        #region Constants

        /// <summary>
        /// Bits are combined with bitwise OR; WinTrustData starts from
        /// RevocationCheckChainExcludeRoot and may add DisableMD2AndMD4.
        /// </summary>
        [Flags]
        private enum ProvFlags : uint
        {
            UseIe4TrustFlag = 0x00000001,
            NoIe4ChainFlag = 0x00000002,
            NoPolicyUsageFlag = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RevocationCheckChainExcludeRoot = 0x00000080,
            SaferFlag = 0x00000100,
            HashOnlyFlag = 0x00000200,
            UseDefaultOsverCheck = 0x00000400,
            LifetimeSigningFlag = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000,
            DisableMD2AndMD4 = 0x00002000,
            MOTW = 0x00004000,
        }

        private enum RevocationChecks : uint
        {
            None = 0,
            WholeChain = 1,
        }

        /// <summary>
        /// Only Success is tested by the caller; every other value, listed here or not, makes
        /// VerifyEmbeddedSignature return false.
        /// </summary>
        private enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800b0001,
            ActionUnknown = 0x800b0002,
            SubjectFormUnknown = 0x800b0003,
            SubjectNotTrusted = 0x800b0004,
            FileNotSigned = 0x800B0100,
            SubjectExplicitlyDistrusted = 0x800B0111,
            SignatureOrFileCorrupt = 0x80096010,
            SubjectCertExpired = 0x800B0101,
            SubjectCertificateRevoked = 0x800B010C,
            UntrustedRoot = 0x800B0109,
        }

        private enum StateAction : uint
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004,
        }

        private enum UIChoice : uint
        {
            All = 1,
            None = 2,
            NoBad = 3,
            NoGood = 4
        }

        private enum UIContext : uint
        {
            Execute = 0,
            Install = 1
        }

        private enum UnionChoice : uint
        {
            File = 1,
            Catalog = 2,
            Blob = 3,
            Signer = 4,
            Certificate = 5
        }

        #endregion

        #region Structures

        /// <summary>
        /// Passed to the native call as a pointer to its marshaled layout, so field order and types
        /// define the structure; reordering or adding fields changes what the native side reads.
        /// cbStruct records the marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData : IDisposable
        {
            private uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));

            private IntPtr pPolicyCallbackData = IntPtr.Zero;
            private IntPtr pSIPClientData = IntPtr.Zero;

            private UIChoice dwUIChoice = WinTrust.UIChoice.None;

            /// <summary>
            /// fdwRevocationChecks, dwStateAction and dwUIContext are never assigned, so they stay
            /// at their zero values: None, Ignore and Execute.
            /// </summary>
            private RevocationChecks fdwRevocationChecks;

            private UnionChoice dwUnionChoice = WinTrust.UnionChoice.File;
            
            /// <summary>
            /// Points to a marshaled copy of a WinTrustFileInfo, allocated in the constructor and
            /// released by Dispose.
            /// </summary>
            private IntPtr pFile = IntPtr.Zero;

            private StateAction dwStateAction;

            private IntPtr hWVTStateData = IntPtr.Zero;

            private string pwszURLReference;

            private ProvFlags dwProvFlags = ProvFlags.RevocationCheckChainExcludeRoot;

            private UIContext dwUIContext;

            /// <summary>
            /// Example: version 6.1 with a non-empty service pack string, or 6.2 and any later
            /// version, gets DisableMD2AndMD4; 6.1 without a service pack and 6.0 do not.
            /// </summary>
            public WinTrustData(string filePath, out WinTrustFileInfo fileInfo)
            {
                //Disable MD2 and MD4 support for Win7 SP1 and later
                if (Environment.OSVersion.Version.Major > 6
                   || (Environment.OSVersion.Version.Major == 6
                       && (Environment.OSVersion.Version.Minor > 1
                          || (Environment.OSVersion.Version.Minor == 1 && !String.IsNullOrEmpty(Environment.OSVersion.ServicePack)))))
                {
                    this.dwProvFlags |= ProvFlags.DisableMD2AndMD4;
                }

                // StructureToPtr copies the fields, including the path pointer but not the string
                // itself, so fileInfo is handed back through the out parameter and must stay
                // undisposed until the native call returns.
                fileInfo = new WinTrustFileInfo(filePath);
                this.pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, this.pFile, false);
            }

            ~WinTrustData()
            {
                Dispose();
            }

            /// <summary>
            /// pFile is zeroed after freeing because the finalizer calls Dispose again; without the
            /// reset, that second call would free the block twice.
            /// </summary>
            public void Dispose()
            {
                if (this.pFile != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(this.pFile);

                this.pFile = IntPtr.Zero;
            }
        }


        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private class WinTrustFileInfo : IDisposable
        {
            private uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));

            private IntPtr pcwszFilePath = IntPtr.Zero;
            private IntPtr hFile = IntPtr.Zero;
            private IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string filePath)
            {
                // The path is copied into unmanaged memory that Dispose frees; the pointer is what
                // the native structure carries.
                this.pcwszFilePath = Marshal.StringToCoTaskMemAuto(filePath);
            }

            ~WinTrustFileInfo()
            {
                Dispose();
            }

            public void Dispose()
            {
                if (this.pcwszFilePath != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(this.pcwszFilePath);

                this.pcwszFilePath = IntPtr.Zero;
            }
        }

        #endregion

        #region External functions

        /// <summary>
        /// LPStruct marshals the Guid as a pointer to it, and the WinTrustData class is marshaled
        /// by reference.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern WinVerifyTrustResult WinVerifyTrust(
            [In] IntPtr hwnd,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] WinTrustData pWVTData);

        #endregion

        #region Public functions

        public static bool VerifyEmbeddedSignature(string fileName)
        {
            WinTrustFileInfo fileInfo = null;
            WinTrustData trustData = null;

            trustData = new WinTrustData(fileName, out fileInfo);

            try
            {
                Guid action = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);
                // INVALID_HANDLE_VALUE as the window handle means no interactive user, and
                // UIChoice.None means no dialog is shown.
                return WinVerifyTrust(INVALID_HANDLE_VALUE, action, trustData) == WinVerifyTrustResult.Success;
            }
            finally
            {
                // Both are disposed even when the native call throws; freeing the path first is
                // harmless because the native call has already returned.
                if (fileInfo != null)
                    fileInfo.Dispose();
                if (trustData != null)
                    trustData.Dispose();
            }
        }
        #endregion
    }
}
