/*
 * Declares the portable executable header layouts (the MS-DOS header, the file header, the 32-bit
 * optional header with its data directories, and the NT headers that combine them) along with the
 * NT signature value. The structs use sequential layout with fixed-size marshalled arrays, so each
 * one matches the byte size of its on-disk header. HPExeFile derives from these definitions and
 * only holds a FileInfo for a given path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IXVEVO.Client.Update
{
    /// <summary>
    /// Portable executable layout: the signature and the headers read from an exe file.
    /// </summary>
    public class ExeFile
    {
        #region Constant definitions

        /// <summary>
        /// "PE\0\0" read as a little-endian uint
        /// </summary>
        public const uint IMAGE_NT_SIGNATURE = 0x00004550;

        #endregion

        #region Structures

        /// <summary>
        /// MS-DOS header at the start of the file (64 bytes); e_lfanew is the file offset of the NT headers
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IMAGE_DOS_HEADER
        {
            /// <summary>
            /// The magic is marshalled as a fixed two-byte array; without SizeConst the header
            /// would not be 64 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] e_magic;
            public ushort e_cblp;
            public ushort e_cp;
            public ushort e_crlc;
            public ushort e_cparhdr;
            public ushort e_minalloc;
            public ushort e_maxalloc;
            public ushort e_ss;
            public ushort e_sp;
            public ushort e_csum;
            public ushort e_ip;
            public ushort e_cs;
            public ushort e_lfarlc;
            public ushort e_ovno;
            /// <summary>
            /// Reserved words: 2 + 13×2 + 4×2 + 2×2 + 10×2 + 4 adds up to 64 bytes for the whole
            /// header.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public ushort[] e_res;
            public ushort e_oemid;
            public ushort e_oeminfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public ushort[] e_res2;
            /// <summary>
            /// A signed offset from the start of the file to the NT headers.
            /// </summary>
            public int e_lfanew;
        }

        /// <summary>
        /// The layout adds up to 20 bytes: 2+2+4+4+4+2+2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IMAGE_FILE_HEADER
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            /// <summary>
            /// Equals 224 for the 32-bit optional header layout defined below.
            /// </summary>
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }

        /// <summary>
        /// Each entry is 8 bytes, a relative virtual address and a size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IMAGE_DATA_DIRECTORY
        {
            public uint VirtualAddress;
            public uint Size;
        }

        /// <summary>
        /// The layout adds up to 224 bytes: 96 bytes of fields, then 16 directories of 8 bytes
        /// each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IMAGE_OPTIONAL_HEADER32
        {
            public ushort Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public uint SizeOfCode;
            public uint SizeOfInitializedData;
            public uint SizeOfUninitializedData;
            public uint AddressOfEntryPoint;
            public uint BaseOfCode;
            /// <summary>
            /// Present only in this 32-bit layout, next to a 4-byte ImageBase.
            /// </summary>
            public uint BaseOfData;
            public uint ImageBase;
            public uint SectionAlignment;
            public uint FileAlignment;
            public ushort MajorOperatingSystemVersion;
            public ushort MinorOperatingSystemVersion;
            public ushort MajorImageVersion;
            public ushort MinorImageVersion;
            public ushort MajorSubsystemVersion;
            public ushort MinorSubsystemVersion;
            public uint Win32VersionValue;
            public uint SizeOfImage;
            public uint SizeOfHeaders;
            public uint CheckSum;
            public ushort Subsystem;
            public ushort DllCharacteristics;
            public uint SizeOfStackReserve;
            public uint SizeOfStackCommit;
            public uint SizeOfHeapReserve;
            public uint SizeOfHeapCommit;
            public uint LoaderFlags;
            /// <summary>
            /// The number of DataDirectory entries in use, which can be fewer than the 16
            /// marshalled.
            /// </summary>
            public uint NumberOfRvaAndSizes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public IMAGE_DATA_DIRECTORY[] DataDirectory;
        }

        /// <summary>
        /// NT headers at e_lfanew (248 bytes)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IMAGE_NT_HEADERS32
        {
            /// <summary>
            /// IMAGE_NT_SIGNATURE in a valid file.
            /// </summary>
            public uint Signature;
            public IMAGE_FILE_HEADER FileHeader;
            public IMAGE_OPTIONAL_HEADER32 OptionalHeader;
        }

        #endregion
    }

    /// <summary>
    /// An exe file on disk.
    /// </summary>
    public class HPExeFile : ExeFile
    {
        #region Class variables and properties

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public FileInfo FileInfo { get; private set; }

        #endregion

        #region Constructors / Destructors

        public HPExeFile(string filePath)
        {
            // FileInfo does not open the file or check that it exists; a null path throws
            // ArgumentNullException.
            FileInfo = new FileInfo(filePath);
        }

        #endregion
    }
}
