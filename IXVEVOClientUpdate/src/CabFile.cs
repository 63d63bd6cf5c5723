/*
 * Extracts the files of a cabinet archive that sits in a managed stream, optionally after a byte
 * offset, by driving the native FDI API in cabinet.dll. Managed delegates stand in for the C
 * runtime's alloc, open, read, write, seek and close routines, and native file handles are
 * GCHandles to managed objects that the callbacks turn back into stream readers or output entries.
 * During FDICopy the notify callback creates an Entry for each file, routes its decompressed bytes
 * to a MemoryStream or a file under a destination folder, and finishes it when the file closes.
 * Errors that cabinet.dll records land in a pinned ERF that ErrInfo reads back.
 */
namespace IXVEVO.Client.Update
{
    using System;
    using System.Runtime.InteropServices;
    using System.IO;

    /// <summary>
    /// The stream is only read, never disposed here; the caller keeps ownership and must keep it
    /// open and seekable while any ExtractFiles call runs.
    /// </summary>
    public class CabFile : IDisposable
    {
        public Stream CabStream { get; private set; }
        /// <summary>
        /// Every position the native side sees counts from this offset, so a cabinet embedded after
        /// other data looks as if it starts at byte 0.
        /// </summary>
        public long CabStreamOffset { get; private set; }

        /// <summary>
        /// Members take the values 0 upward in declaration order, so their order must not change or
        /// native error codes will map to the wrong names.
        /// </summary>
        public enum FDIERROR
        {
            NONE,
            CABINET_NOT_FOUND,
            NOT_A_CABINET,
            UNKNOWN_CABINET_VERSION,
            CORRUPT_CABINET,
            ALLOC_FAIL,
            BAD_COMPR_TYPE,
            MDI_FAIL,
            TARGET_FILE,
            RESERVE_MISMATCH,
            WRONG_CABINET,
            USER_ABORT
        } ;

        /// <summary>
        /// Filled in by cabinet.dll through the pinned address handed to FDICreate; fError is
        /// nonzero when a call failed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ERF
        {
            public Int32 erfOper;
            public Int32 erfType;
            public Int32 fError;
        } ;

        internal enum FDINOTIFICATIONTYPE
        {
            CABINET_INFO,
            PARTIAL_FILE,
            COPY_FILE,
            CLOSE_FILE_INFO,
            NEXT_CABINET,
            ENUMERATE
        } ;

        /// <summary>
        /// Declared as a class so a notify callback receives it from the native pointer; the string
        /// fields are marshalled from ANSI pointers, and for COPY_FILE psz1 is the file name and cb
        /// its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FDINOTIFICATION
        {
            public int cb;
            public string psz1;
            public string psz2;
            public string psz3;
            public IntPtr pv;
            public IntPtr hf;
            public UInt16 date;
            public UInt16 time;
            public UInt16 attribs;
            public UInt16 setID;
            public UInt16 iCabinet;
            public UInt16 iFolder;
            public FDIERROR fdie;
        } ;

        /// <summary>
        /// Handle is the GCHandle cast to IntPtr, which cabinet.dll stores as an opaque file
        /// handle; casting it back to GCHandle in the callbacks recovers the object.
        /// </summary>
        public abstract class HandleBase
        {
            protected GCHandle _Handle;

            public IntPtr Handle
            {
                get
                {
                    return (IntPtr)(_Handle);
                }
            }

            protected HandleBase()
            {
            }
        } ;

        /// <summary>
        /// One open view of the cabinet stream with its own position relative to Offset, so several
        /// native handles can share the single Stream.
        /// </summary>
        private class StreamHandle : HandleBase
        {
            private Stream _Stream;

            public Int64 Offset { get; private set; }
            public Int64 Position { get; private set; }

            public StreamHandle(Stream stream, Int64 offset)
            {
                // The handle keeps this object reachable while only native code refers to it;
                // FnClose frees it.
                _Handle = GCHandle.Alloc(this);

                _Stream = stream;
                Offset = offset;

                Position = 0L;
            }

            public int Read(Byte[] pv, int cb)
            {
                // Bytes left are counted from Offset plus Position, e.g. length 1000, offset 100,
                // position 850 leaves 50, so a request for 128 reads 50. When nothing is left, no
                // read happens and that count is returned as is.
                var cbRead = (int)Math.Min(_Stream.Length - Position - Offset, cb);
                if (cbRead > 0)
                {
                    // The shared stream is repositioned before every read because other handles
                    // may have moved it.
                    _Stream.Position = Offset + Position;
                    _Stream.Read(pv, 0, cbRead);

                    Position += cbRead;
                }

                return cbRead;
            }

            /// <summary>
            /// SeekOrigin's 0, 1 and 2 line up with the C seek origins that FDI passes.
            /// </summary>
            public Int64 Seek(int distance, SeekOrigin seektype)
            {
                switch (seektype)
                {
                    case SeekOrigin.Begin:
                        Position = distance;
                        break;
                    case SeekOrigin.Current:
                        Position += distance;
                        break;
                    default:
                        // An end-relative seek is turned into an offset-relative position: length
                        // 1000, offset 100 and distance -10 give 890.
                        Position = _Stream.Length + distance - Offset;
                        break;
                }

                return Position;
            }

        } ;

        /// <summary>
        /// Owns the FDI context and the delegates behind its callbacks, and records whether the
        /// current extraction goes to a callback or to a folder.
        /// </summary>
        private class FDIHelper : IDisposable
        {
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate IntPtr FNALLOC(int cb);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void FNFREE(IntPtr pv);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate IntPtr FNOPEN(string pszFile, int oflag, int pmode);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNREAD(IntPtr hf, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Byte[] pv, int cb);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNWRITE(IntPtr hf, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] Byte[] pv, int cb);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNCLOSE(IntPtr hf);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNSEEK(IntPtr hf, int dist, SeekOrigin seektype);
          [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate IntPtr FNFDINOTIFY(FDINOTIFICATIONTYPE fdint, FDINOTIFICATION pfdin);

            /// <summary>
            /// These fields keep the delegates alive for as long as cabinet.dll holds function
            /// pointers made from them; a collected delegate would leave those pointers dangling.
            /// </summary>
            private FNALLOC _FnAlloc;
            private FNFREE _FnFree;
            private FNOPEN _FnOpen;
            private FNCLOSE _FnClose;
            private FNREAD _FnRead;
            private FNWRITE _FnWrite;
            private FNSEEK _FnSeek;
            private FNFDINOTIFY _FnExtractNotify;

            private ExtractedFile _ExtractedFileDelegate;
            private string _DestFolder;

            private CabFile _CabFile;
            private bool _Disposed;
            
            public IntPtr HFDI { get; private set; }

            public FDIHelper(CabFile cabFile, GCHandle erfHandle)
            {
                _CabFile = cabFile;
                
                _FnAlloc = new FNALLOC(FnAlloc);
                _FnFree = new FNFREE(FnFree);
                _FnOpen = new FNOPEN(FnOpen);
                _FnClose = new FNCLOSE(FnClose);
                _FnRead = new FNREAD(FnRead);
                _FnWrite = new FNWRITE(FnWrite);
                _FnSeek = new FNSEEK(FnSeek);
                _FnExtractNotify = new FNFDINOTIFY(FnNotifyExtract);

                // The ERF's pinned address is given so that FDI can report errors into it; -1 is
                // passed as the CPU type.
                HFDI = CabFile.FDICreate(Marshal.GetFunctionPointerForDelegate(_FnAlloc),
                        Marshal.GetFunctionPointerForDelegate(_FnFree),
                        Marshal.GetFunctionPointerForDelegate(_FnOpen),
                        Marshal.GetFunctionPointerForDelegate(_FnRead),
                        Marshal.GetFunctionPointerForDelegate(_FnWrite),
                        Marshal.GetFunctionPointerForDelegate(_FnClose),
                        Marshal.GetFunctionPointerForDelegate(_FnSeek),
                        -1, erfHandle.AddrOfPinnedObject());
            }

            ~FDIHelper()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            
            /// <summary>
            /// Both Dispose and the finalizer destroy the native context; zeroing HFDI stops a
            /// second FDIDestroy.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_Disposed)
                {
                    if (HFDI != IntPtr.Zero)
                    {
                        CabFile.FDIDestroy(HFDI);

                        HFDI = IntPtr.Zero;
                    }

                    _Disposed = true;
                }
            }

            /// <summary>
            /// Callback mode: each file is gathered in memory and handed to the delegate when FDI
            /// closes it.
            /// </summary>
            public bool ExtractFiles(ExtractedFile delegateExtractedFile)
            {
                _DestFolder = null;
                _ExtractedFileDelegate = delegateExtractedFile;

                // The empty cabinet name and path reach FnOpen, which ignores them and always
                // opens CabStream; FDICopy returns nonzero on success.
                return CabFile.FDICopy(HFDI, String.Empty, String.Empty, 0,
                        Marshal.GetFunctionPointerForDelegate(_FnExtractNotify),
                        IntPtr.Zero, IntPtr.Zero) != 0;
            }

            /// <summary>
            /// Folder mode: each file is written to disk under destFolder as it is decompressed.
            /// </summary>
            public bool ExtractFiles(String destFolder)
            {
                _DestFolder = destFolder;
                _ExtractedFileDelegate = null;

                return CabFile.FDICopy(HFDI, String.Empty, String.Empty, 0,
                        Marshal.GetFunctionPointerForDelegate(_FnExtractNotify),
                        IntPtr.Zero, IntPtr.Zero) != 0;
            }

            private IntPtr FnAlloc(int cb)
            {
                return Marshal.AllocHGlobal(cb);
            }

            private void FnFree(IntPtr pv)
            {
                Marshal.FreeHGlobal(pv);
            }

            /// <summary>
            /// A new StreamHandle starts at position 0 on every open, so each native open is
            /// independent of the others.
            /// </summary>
            private IntPtr FnOpen(String pszFile, int oflag, int pmode)
            {
                return new StreamHandle(_CabFile.CabStream, _CabFile.CabStreamOffset).Handle;
            }

            private int FnRead(IntPtr hf, Byte[] pv, int cb)
            {
                var handle = (GCHandle)hf;
                return (handle.Target as StreamHandle).Read(pv, cb);
            }

            /// <summary>
            /// hf here is an Entry handle returned from the COPY_FILE notification, not a
            /// StreamHandle; the mode chosen in ExtractFiles picks disk or memory.
            /// </summary>
            private int FnWrite(IntPtr hf, Byte[] pv, int cb)
            {
                var handle = (GCHandle)hf;
                var e = handle.Target as Entry;
                if (!String.IsNullOrEmpty(_DestFolder))
                {
                    return e.Write(_DestFolder, pv, cb);
                }

                return e.Write(pv, cb);
            }

            /// <summary>
            /// Frees the GCHandle behind either kind of handle, after which its object can be
            /// collected; hf must not be used again.
            /// </summary>
            private int FnClose(IntPtr hf)
            {
                ((GCHandle)hf).Free();

                return 0;
            }

            private int FnSeek(IntPtr hf, int dist, SeekOrigin seektype)
            {
                var handle = (GCHandle)hf;
                return (int)(handle.Target as StreamHandle).Seek(dist, seektype);
            }

            /// <summary>
            /// Only COPY_FILE and CLOSE_FILE_INFO are handled; every other notification gets zero
            /// back.
            /// </summary>
            private IntPtr FnNotifyExtract(FDINOTIFICATIONTYPE fdint, FDINOTIFICATION fdin)
            {
                switch (fdint)
                {
                    case FDINOTIFICATIONTYPE.COPY_FILE:
                        {
                            // The returned Entry handle becomes the output file handle FDI passes
                            // to FnWrite; a MemoryStream is made only in callback mode.
                            return new Entry(fdin, (_ExtractedFileDelegate != null)).Handle;
                        }

                    // Callers read the entry only inside the delegate: right after it returns, the
                    // entry is disposed and its Data stream released.
                    case FDINOTIFICATIONTYPE.CLOSE_FILE_INFO:
                        {
                            var handle = (GCHandle)fdin.hf;
                            var e = (handle.Target as Entry);

                            if (_ExtractedFileDelegate != null)
                            {
                                // In extraction with callbcack scenario, caller has decided that this is a Entry with Data. Move Position to begining and invoke the callback
                                e.Data.Position = 0L;
                                _ExtractedFileDelegate(e);
                            }
                            else if (!String.IsNullOrEmpty(_DestFolder))
                            {
                                // A zero-length file gets no write, so it is created here.
                                e.Write(_DestFolder, new Byte[0], 0);
                            }

                            // Disposing closes the output FileStream, so the extracted file is
                            // complete on disk before FDI moves on.
                            e.Dispose();

                            // FDI leaves closing the output handle to this notification, so the
                            // Entry's GCHandle is freed here.
                            FnClose(fdin.hf);

                            // A nonzero result tells FDI the file was closed successfully.
                            return new IntPtr(1);
                        }
                }

                return IntPtr.Zero;
            }
        } ;

        /// <summary>
        /// Called once per extracted file in callback mode, with Data rewound to position 0.
        /// </summary>
        public delegate void ExtractedFile(Entry entry);

        /// <summary>
        /// Holds one file's metadata and its output, either a MemoryStream or a FileStream that the
        /// first folder write opens lazily.
        /// </summary>
        public class Entry : HandleBase, IDisposable
        {
            private bool _Disposed;
            private FileStream _FS;

            public String Name { get; private set; }
            public int Size { get; private set; }

            public DateTime LastWriteTime { get; private set; }

            public MemoryStream Data { get; private set; }

            public Entry(FDINOTIFICATION fdin, bool memoryStream)
            {
                _Handle = GCHandle.Alloc(this);

                Name = fdin.psz1;
                Size = fdin.cb;

                // The cb date and time use the MS-DOS layout: year since 1980 in bits 9 to 15,
                // month 5 to 8, day 0 to 4; hour 11 to 15, minute 5 to 10, seconds halved in 0 to
                // 4. Time 28079 gives 13:45:30.
                LastWriteTime = new DateTime(1980 + GetMask(fdin.date, 9, 15),
                                                    GetMask(fdin.date, 5, 8),
                                                    GetMask(fdin.date, 0, 4),
                                                    GetMask(fdin.time, 11, 15),
                                                    GetMask(fdin.time, 5, 10),
                                                    2 * GetMask(fdin.time, 0, 4));

                if (memoryStream)
                {
                    Data = new MemoryStream();
                }
            }

            ~Entry()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Streams are closed only on explicit Dispose; the finalizer path just marks the entry
            /// disposed.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_Disposed)
                {
                    if (disposing)
                    {
                        if (_FS != null)
                        {
                            _FS.Close();
                            _FS.Dispose();
                        }

                        _FS = null;

                        if (Data != null)
                        {
                            Data.Dispose();
                        }

                        Data = null;
                    }

                    _Disposed = true;
                }
            }

            public int Write(byte[] pv, int cb)
            {
                Data.Write(pv, 0, cb);

                return cb;
            }

            /// <summary>
            /// Folder-mode write: only the first call resolves the path and creates the file; later
            /// calls append to the same FileStream.
            /// </summary>
            public int Write(String destFolder, Byte[] pv, int cb)
            {
                if (_FS == null)
                {
                    var root = Path.GetFullPath(destFolder);
                    var fi = new FileInfo(Path.Combine(root, Name));
                    // A name that leaves the folder, e.g. root C:\out with name ..\x.txt resolving
                    // to C:\x.txt, gets -1, which FDI takes as a failed write.
                    if (!IsUnderFolder(root, fi.FullName))
                    {
                        return -1;
                    }

                    // Subfolders named inside the cabinet entry are created before the file is
                    // opened.
                    fi.Directory.Create();

                    // FileMode.Create replaces any file already at that path.
                    _FS = new FileStream(fi.FullName, FileMode.Create);
                }

                _FS.Write(pv, 0, cb);

                return cb;
            }

            private static bool IsUnderFolder(String folder, String fullPath)
            {
                // A separator is appended so that C:\out does not match C:\outside\a.txt; the
                // comparison ignores case, as Windows paths do.
                var prefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns bits startBit..endBit inclusive, shifted down to bit 0. Example: date
            /// 23247 gives year bits 45, month bits 6 and day bits 15.
            /// </summary>
            private int GetMask(int value, byte startBit, byte endBit)
            {
                var v = 0;
                var j = 1;
                // j holds the weight of the current output bit, doubling each step, so the
                // selected bits are rebuilt starting at bit 0.
                for (var b = startBit; b <= endBit; b++)
                {
                    if ((value & (1 << b)) != 0)
                    {
                        v += j;
                    }
                    j *= 2;
                }

                return v;
            }
        }
        
        [DllImport("cabinet.dll", CharSet = CharSet.Ansi, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FDICreate(IntPtr pfnalloc, IntPtr pfnfree, IntPtr pfnopen, IntPtr pfnread,
                                                IntPtr pfnwriter, IntPtr pfnclose, IntPtr pfnseek, Int32 cpuType, IntPtr perf);

        [DllImport("cabinet.dll", PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FDIDestroy(IntPtr hdfi);

        [DllImport("cabinet.dll", CharSet = CharSet.Ansi, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 FDICopy(IntPtr hdfi, String pszCabinet, String pszCabPath, Int32 flags,
                                                IntPtr fnNotify, IntPtr fnDecrypt, IntPtr userData);

        private GCHandle _ERFHandle;
        private FDIHelper _FDIHelper;

        private bool _Disposed;

        public CabFile(Stream cabStream, Int64 offset = 0L)
        {
            var erf = new ERF();

            // Pinned so its address stays fixed while FDI writes error details into it; the same
            // handle is read back by ErrInfo.
            _ERFHandle = GCHandle.Alloc(erf, GCHandleType.Pinned);
            // The FDI context is created here, so native setup happens before CabStream is
            // assigned; the stream is only read once an extraction starts.
            _FDIHelper = new FDIHelper(this, _ERFHandle);

            CabStream = cabStream;
            CabStreamOffset = offset;
        }

        ~CabFile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose frees the FDI context and the ERF handle; on the finalizer path
        /// the FDIHelper finalizer handles the context.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    _FDIHelper.Dispose();
                    _ERFHandle.Free();
                }

                _Disposed = true;
            }
        }

        /// <summary>
        /// Runs a full extraction synchronously; the delegate is called once per file before this
        /// returns.
        /// </summary>
        public bool ExtractFiles(ExtractedFile delegateExtractedFile)
        {
            return _FDIHelper.ExtractFiles(delegateExtractedFile);
        }

        public bool ExtractFiles(String destFolder)
        {
            return _FDIHelper.ExtractFiles(destFolder);
        }

        /// <summary>
        /// Returns a copy of the pinned ERF, so check it right after a failed ExtractFiles, before
        /// another call overwrites it.
        /// </summary>
        public ERF ErrInfo 
        { 
            get 
            {
                return (ERF)(_ERFHandle.Target);
            }
        }
    } ;
}
