using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace IXVEVO.Client.Update
{
    /// <summary>
    /// This class encapsulates IXVEVO softpaqs.
    /// </summary>
    public class Softpaq : HPExeFile
	{
        #region Class variables and properties
        /// <summary>
        /// Cabinet files start with the ASCII bytes "MSCF"; read as a little-endian uint by
        /// BinaryReader they give this value, so the scan compares whole 4-byte words.
        /// </summary>
        public const uint CAB_SIGNATURE = 0x4643534D;
        public const long ERROR_GETTING_CABOFFSET = -1;
        public const string FILE_PREFIX = "sp";
        public const string FILE_EXTENSION = ".exe";
        public const string CVA_FILE_EXTENSION = ".cva";
        public const string HTML_FILE_EXTENSION = ".html";
        #endregion

        #region Constructors / Destructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public Softpaq(string filePath) : base(filePath) { }

        #endregion

        #region Internal functions

        /// <summary>
        /// Extracts a file from a Softpaq Exe file using Cabinet API
        /// </summary>
        /// <param name="destFolder">Directory to extract the file to</param>
        /// <param name="cabOffset">Seek offset where the embedded cabinet file exists</param>
        /// <returns>Path where files were extracted, in case of failure return null</returns>
        private string ExtractViaCabAPI(string destFolder, long cabOffset, string destSubFolder)
        {
            string result = null;

            try
            {
                using (FileStream softpaqStream = new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read))
                using (CabFile cabFile = new CabFile(softpaqStream, cabOffset))
                {
                    result = Path.Combine(destFolder, destSubFolder);
                    // A false return turns the result into null, so callers see one failure value
                    // whether ExtractFiles fails or throws.
                    if (!cabFile.ExtractFiles(result))
                    {
                        result = null;
                    }
                }
            }
            catch
            {
                result = null;
            }

            return result;
        }

        #endregion

        #region Functions

        #region Extract functions

        /// <summary>
        /// Extract Softpaq payload file using the embedded cab offset
        /// </summary>
        /// <param name="destFolder">Folder to extract files to</param>
        /// <returns>True if the files were extracted, false otherwise</returns>
        public bool Extract(string destFolder)
        {
            try
            {
                bool result = false;
                long offset = 0;
                if (IsValidFilename)
                {
                    offset = CabOffset();
                    // CabOffset returns -1 on any failure, and an offset of 0 would be the DOS
                    // header itself, so only positive values are passed on.
                    if (offset > 0 && !String.IsNullOrEmpty(ExtractViaCabAPI(destFolder, offset, ".")))
                    {
                        result = true;
                    }
                }

                return result;
            }
            catch { }

            return false;
        }

        #endregion

        /// <summary>
        /// Locate the embedded Cab file signature
        /// </summary>
        /// <returns>Embedded Cab file offset from start of file, returns ERROR_GETTING_CABOFFSET on failure</returns>
        private long CabOffset()
        {
            long result = ERROR_GETTING_CABOFFSET; //Error case

            try
            {
                using (FileStream fs = new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    int structSize = Marshal.SizeOf(typeof(IMAGE_DOS_HEADER));
                    GCHandle gcdosHeader = GCHandle.Alloc(br.ReadBytes(structSize), GCHandleType.Pinned);

                    IMAGE_DOS_HEADER dh = (IMAGE_DOS_HEADER)Marshal.PtrToStructure(gcdosHeader.AddrOfPinnedObject(), typeof(IMAGE_DOS_HEADER));
                    gcdosHeader.Free();

                    // Returns early unless both magic bytes read "MZ".
                    if (dh.e_magic[0] != 'M' || dh.e_magic[1] != 'Z')
                    {
                        return ERROR_GETTING_CABOFFSET;
                    }

                    // e_lfanew is the file offset of the NT headers, so the seek is from the start
                    // of the file, not from the end of the DOS header.
                    fs.Seek(dh.e_lfanew, SeekOrigin.Begin);

                    structSize = Marshal.SizeOf(typeof(IMAGE_NT_HEADERS32));

                    GCHandle gcntHeader = GCHandle.Alloc(br.ReadBytes(structSize), GCHandleType.Pinned);

                    IMAGE_NT_HEADERS32 ntHeader = (IMAGE_NT_HEADERS32)Marshal.PtrToStructure(gcntHeader.AddrOfPinnedObject(), typeof(IMAGE_NT_HEADERS32));
                    gcntHeader.Free();

                    if (ntHeader.Signature != ExeFile.IMAGE_NT_SIGNATURE)
                    {
                        return ERROR_GETTING_CABOFFSET;
                    }

                    // Guards the subtraction below: a uint SizeOfImage smaller than two alignments
                    // would wrap to a huge start offset.
                    if (ntHeader.OptionalHeader.SizeOfImage < (ntHeader.OptionalHeader.SectionAlignment * 2))
                    {
                        return ERROR_GETTING_CABOFFSET;
                    }

                    //Begin to look 2 Sections from the end, to optimize the search
                    result = ntHeader.OptionalHeader.SizeOfImage - (ntHeader.OptionalHeader.SectionAlignment * 2);

                    // Example: SizeOfImage 0x20000 with SectionAlignment 0x1000 scans from 0x1E000
                    // up to 0x40000, a window of 0x22000 bytes around the image end.
                    uint maxOffsetToSearch = ntHeader.OptionalHeader.SizeOfImage + (ntHeader.OptionalHeader.SectionAlignment * 32);

                    uint uiData = 0;

                    // Moves one byte at a time because the cabinet need not be aligned; each pass
                    // reads 4 bytes, so it can run past the file end, and the EndOfStreamException
                    // it throws lands in the catch and gives the error value.
                    for (; result < maxOffsetToSearch; result++)
                    {
                        fs.Seek(result, SeekOrigin.Begin);

                        uiData = br.ReadUInt32();

                        if (uiData == CAB_SIGNATURE)
                        {
                            //Found it!
                            fs.Seek(result, SeekOrigin.Begin);
                            break;
                        }
                    }

                    // Needed because the loop also ends by running out of range; only a matching
                    // last read proves a signature was found.
                    if (uiData != CAB_SIGNATURE)
                    {
                        return ERROR_GETTING_CABOFFSET;
                    }
                }
            }
            catch
            {
                result = ERROR_GETTING_CABOFFSET;
            }

            return result;
        }

        /// <summary>
        /// Determines whether the Softpaq was extracted into the given sub folder
        /// </summary>
        /// <param name="extractedSubFolder">Sub folder of the extraction folder</param>
        /// <returns>True if the folder exists</returns>
        public bool IsExtracted(string extractedSubFolder)
        {
            // The extraction folder is the file name without its extension, next to the file, e.g.
            // sp12345.exe gives folder sp12345.
            string extractFolder = FileInfo.Name.Substring(0, FileInfo.Name.Length - FileInfo.Extension.Length);
            return Directory.Exists(Path.Combine(FileInfo.DirectoryName, extractFolder, extractedSubFolder));
        }

        /// <summary>
        /// Determines whether the install command file exists in the extraction folder
        /// </summary>
        /// <param name="installCmdFileName">Name of the install command file</param>
        /// <returns>True if the file exists</returns>
        public bool InstallCmdExists(string installCmdFileName)
        {
            string extractFolder = FileInfo.Name.Substring(0, FileInfo.Name.Length - FileInfo.Extension.Length);
            return File.Exists(Path.Combine(FileInfo.DirectoryName, extractFolder, installCmdFileName));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Determines whether the filename is in the expected form
        /// </summary>
        public bool IsValidFilename
        {
            get
            {
                try
                {
                    // Cheap prefix check before building the regex; ToLower matches the
                    // case-insensitive regex below.
                    if (!FileInfo.Name.ToLower().StartsWith(FILE_PREFIX)) return false;

                    // Builds sp\d{5,6}.exe; the doubled braces escape the quantifier from
                    // string.Format, and the dot is left unescaped, so it matches any character.
                    string validSoftpaqNamePattern = string.Format("{0}\\d{{5,6}}{1}", FILE_PREFIX, FILE_EXTENSION);
                    Regex newSoftpaqFileRegEx = new Regex(validSoftpaqNamePattern, RegexOptions.IgnoreCase);

                    // The pattern is not anchored, so any name that starts with sp and holds a
                    // match anywhere, such as sp12345.exe.bak, is accepted.
                    return (newSoftpaqFileRegEx.Matches(FileInfo.Name).Count > 0);
                }
                catch
                {
                }

                return false;
            }
        }

        #endregion
    }
}
