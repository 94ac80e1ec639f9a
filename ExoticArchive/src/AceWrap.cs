/*
 * Wraps the list and extract calls of UnAceV2.dll in static methods that marshal packed structures
 * and give the DLL four static callbacks. The callbacks are handed to the DLL only in
 * CallAceInitDll, so FileList entries and the overwrite and progress events depend on that call
 * having run first. During a listing, StateCallback adds one FileInfo to the shared FileList for
 * each entry the DLL starts. During an extraction, StateCallback counts entries in ExtractIndex
 * and raises _ExtractProg, and RequestCallback asks FileOverwrite handlers before a file is
 * replaced. FileList, ExtractIndex and both events are static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AceDllWrapped
{
    /// <summary>
    /// One entry of the archive as the DLL lists it.
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        /// Copied by StateCallback from the DLL's file data during a listing: the name is the
        /// entry's source name as stored, and the time is decoded by DosDateTime.
        /// </summary>
        public string FileName;
        public ulong UnCompressedSize;
        public ulong CompressedSize;
        public DateTime FileDateTime;
    }

    /// <summary>
    /// Asks whether a file that exists is to be overwritten; it is unless a handler says no.
    /// </summary>
    public class FileOverwriteArgs : System.EventArgs
    {
        private string Filename;
        /// <summary>
        /// Starts as true, so when no FileOverwrite handler is attached, or a handler leaves it
        /// unchanged, RequestCallback answers that the file may be replaced.
        /// </summary>
        private bool bOverwrite = true;

        public FileOverwriteArgs(string _filename)
        {
            Filename = _filename;
        }

        public string FileName
        {
            get
            {
                return Filename;
            }
        }

        public bool Overwrite
        {
            get
            {
                return bOverwrite;
            }

            set
            {
                bOverwrite = value;
            }
        }
    }

    /// <summary>
    /// The DLL fills this and CallAceReadArchiveData copies it from the DLL's pointer. Pack = 1
    /// leaves no padding, so every field offset is the sum of the sizes before it. ArchiveName and
    /// AV stay raw pointers into the DLL's memory and are not copied as strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct sACEArchiveDataStruc
    {
        public IntPtr ArchiveName;
        public uint VolumeNumber, Flags, HostCreated, TimeCreated, VersionCreated, VersionExtract;
        public IntPtr AV;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Reserved;
    }

    /// <summary>
    /// Calls UnAceV2.dll, with the structures and callbacks of its SDK header (unacedef.h).
    /// </summary>
    public static class AceWrap
    {
        /// <summary>
        /// These values must match the SDK header. Operation and Code are compared against the
        /// callback structure, and the RETURN values are what the four callbacks give back to the
        /// DLL.
        /// </summary>
        private const uint ACE_CALLBACK_OPERATION_LIST = 0;
        private const uint ACE_CALLBACK_OPERATION_EXTRACT = 3;
        private const int ACE_CALLBACK_RETURN_OK = 0;
        private const int ACE_CALLBACK_RETURN_NO = 1;
        private const int ACE_CALLBACK_RETURN_CANCEL = 2;
        /// <summary>
        /// A request whose code is anything other than this one makes RequestCallback answer
        /// CANCEL.
        /// </summary>
        private const uint ACE_CALLBACK_REQUEST_OVERWRITE = 0x340;
        private const uint ACE_CALLBACK_STATE_STARTFILE = 0x410;
        private const uint ACE_CALLBACK_STATE_PROGRESS = 0x420;

        /// <summary>
        /// The DLL calls these through plain function pointers with the stdcall convention. The
        /// single argument points at a structure whose leading fields are those of
        /// sACECallbackStruc.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CallbackProc(IntPtr Callback);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEGlobalDataStruc
        {
            public IntPtr Obj;
            public uint MaxArchiveTestBytes, MaxFileBufSize;
            public IntPtr CommentBuf;
            public uint CommentBufSize, CommentState;
            public IntPtr DecryptPassword;
            public int UseVBStructures;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public byte[] Reserved1;
            public IntPtr EncryptPassword, TempDir, KeyPath, UserAV, IsGeneralKey, OwnerWindow;
            public uint CompressionLevel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)] public byte[] Reserved2;
            /// <summary>
            /// Delegates in a marshalled structure are passed as native function pointers. That is
            /// why the static readonly fields below must keep them alive after ACEInitDll returns.
            /// </summary>
            public CallbackProc InfoCallbackProc, ErrorCallbackProc, RequestCallbackProc, StateCallbackProc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Reserved3;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEInitDllStruc
        {
            public sACEGlobalDataStruc GlobalData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEReadArchiveDataStruc
        {
            public IntPtr ArchiveData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEFilesStruc
        {
            /// <summary>
            /// The marshaller turns each of these strings into an ANSI char pointer for the
            /// duration of the call that takes the structure.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string SourceDir, FileList, ExcludeList;
            public int FullMatch, RecurseSubDirs;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEListStruc
        {
            public sACEFilesStruc Files;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEExtractStruc
        {
            public sACEFilesStruc Files;
            [MarshalAs(UnmanagedType.LPStr)] public string DestinationDir;
            public int ExcludePath;
            [MarshalAs(UnmanagedType.LPStr)] public string DecryptPassword;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEFileDataStruc
        {
            public IntPtr SourceFileName, DestinationFileName;
            public uint Flags, CRC32, Method, Dictionary;
            public ulong CompressedSize, Size;
            public uint Time, Attributes;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACEProgressDataStruc
        {
            public IntPtr Addr;
            public uint Size;
            public ulong TotalProcessedSize, TotalCompressedSize, TotalSize, FileProcessedSize, FileCompressedSize, FileSize;
        }

        // The start that the callback structures of the SDK's unions share; ProgressData is only
        // there for the progress state.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct sACECallbackStruc
        {
            public uint StructureType, Code, Operation;
            public IntPtr GlobalData, ArchiveData, FileData, ProgressData;
        }

        /// <summary>
        /// The wrappers below treat a return value of 0 from these entry points as success and any
        /// other value as failure.
        /// </summary>
        [DllImport("UnAceV2.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ACEInitDll(ref sACEInitDllStruc DllData);

        [DllImport("UnAceV2.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ACEReadArchiveData([MarshalAs(UnmanagedType.LPStr)] string ArchiveName, ref sACEReadArchiveDataStruc ArchiveData);

        [DllImport("UnAceV2.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ACEList([MarshalAs(UnmanagedType.LPStr)] string ArchiveName, ref sACEListStruc List);

        [DllImport("UnAceV2.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ACEExtract([MarshalAs(UnmanagedType.LPStr)] string ArchiveName, ref sACEExtractStruc Extract);

        public delegate void FileOverwriteHandler(FileOverwriteArgs e);
        public static event FileOverwriteHandler FileOverwrite;

        public delegate void ExtractionProgress(ExoticArchive.ProgressArgs e);
        public static event ExtractionProgress _ExtractProg;

        /// <summary>
        /// Filled by CallAceList, one item an entry.
        /// </summary>
        public static List<FileInfo> FileList = new List<FileInfo>();

        // The DLL keeps the callbacks, so the delegates stay referenced for the life of the process.
        private static readonly CallbackProc InfoProc = InfoCallback;
        private static readonly CallbackProc ErrorProc = ErrorCallback;
        private static readonly CallbackProc RequestProc = RequestCallback;
        private static readonly CallbackProc StateProc = StateCallback;

        /// <summary>
        /// Holds the zero-based position of the entry currently being extracted. CallAceExtract
        /// sets it to -1, so the first STARTFILE of an extraction makes it 0.
        /// </summary>
        private static int ExtractIndex;

        public static bool CallAceInitDll()
        {
            sACEInitDllStruc DllData = new sACEInitDllStruc();

            DllData.GlobalData.MaxArchiveTestBytes = 0x1ffFF;
            DllData.GlobalData.MaxFileBufSize = 0x2ffFF;
            // Each Reserved array is allocated at its SizeConst, so the marshalled structure has
            // its full declared length.
            DllData.GlobalData.Reserved1 = new byte[60];
            DllData.GlobalData.Reserved2 = new byte[56];
            DllData.GlobalData.Reserved3 = new byte[64];
            DllData.GlobalData.InfoCallbackProc = InfoProc;
            DllData.GlobalData.ErrorCallbackProc = ErrorProc;
            DllData.GlobalData.RequestCallbackProc = RequestProc;
            DllData.GlobalData.StateCallbackProc = StateProc;
            DllData.Reserved = new byte[64];

            // This is the only place the four callbacks reach the DLL.
            return ACEInitDll(ref DllData) == 0;
        }

        /// <summary>
        /// True when the file is an ACE archive; data then holds its main header.
        /// </summary>
        public static bool CallAceReadArchiveData(string archive, ref sACEArchiveDataStruc data)
        {
            sACEReadArchiveDataStruc ArchiveData = new sACEReadArchiveDataStruc();
            ArchiveData.Reserved = new byte[64];

            // A nonzero return code and a null header pointer both mean the file cannot be read as
            // an archive, and data is then left unchanged.
            if (ACEReadArchiveData(archive, ref ArchiveData) != 0 || ArchiveData.ArchiveData == IntPtr.Zero)
                return false;

            // Marshal.PtrToStructure copies the header into the managed struct, but its pointer
            // fields still point into memory owned by the DLL.
            data = (sACEArchiveDataStruc)Marshal.PtrToStructure(ArchiveData.ArchiveData, typeof(sACEArchiveDataStruc));
            return true;
        }

        /// <summary>
        /// Adds the entries that match mask to FileList.
        /// </summary>
        public static bool CallAceList(string archive, string mask)
        {
            sACEListStruc List = new sACEListStruc();
            List.Files = Files(mask);
            List.Reserved = new byte[64];

            // Entries are appended to FileList through StateCallback and nothing here clears it,
            // so a second listing without AceDone in between adds the entries again.
            return ACEList(archive, ref List) == 0;
        }

        /// <summary>
        /// Extracts the entries that match mask below destination, with their stored paths unless
        /// excludePath is not 0.
        /// </summary>
        public static bool CallAceExtract(string archive, string mask, string destination, int excludePath)
        {
            sACEExtractStruc Extract = new sACEExtractStruc();
            Extract.Files = Files(mask);
            Extract.DestinationDir = destination;
            Extract.ExcludePath = excludePath;
            Extract.DecryptPassword = "";
            Extract.Reserved = new byte[64];

            // This must be reset before ACEExtract, because StateCallback increments it on each
            // STARTFILE of the extraction.
            ExtractIndex = -1;
            return ACEExtract(archive, ref Extract) == 0;
        }

        /// <summary>
        /// Releases the listing; the DLL stays initialised.
        /// </summary>
        public static void AceDone()
        {
            // Assigns a new list instead of calling Clear, so a caller still holding the old
            // FileList keeps its items.
            FileList = new List<FileInfo>();
        }

        /// <summary>
        /// Listing and extraction share this selection: the mask goes in as the file list,
        /// FullMatch is set to 1, and RecurseSubDirs stays 0.
        /// </summary>
        private static sACEFilesStruc Files(string mask)
        {
            sACEFilesStruc Files = new sACEFilesStruc();
            Files.SourceDir = "";
            Files.FileList = mask;
            Files.ExcludeList = "";
            Files.FullMatch = 1;
            Files.Reserved = new byte[60];
            return Files;
        }

        /// <summary>
        /// Unpacks an MS-DOS date and time: 7 bits of years after 1980, then 4 bits of month, 5 of
        /// day, 5 of hour, 6 of minute and 5 of seconds divided by two. For example, 2021-03-14
        /// 15:09:26 is stored as 41, 3, 14, 15, 9, 13, so Time &gt;&gt; 25 gives 41 + 1980 = 2021
        /// and 13 * 2 gives 26. Only even seconds can come back.
        /// </summary>
        private static DateTime DosDateTime(uint Time)
        {
            return new DateTime((int)(Time >> 25) + 1980, (int)(Time >> 21) & 15, (int)(Time >> 16) & 31,
                (int)(Time >> 11) & 31, (int)(Time >> 5) & 63, (int)(Time & 31) * 2);
        }

        /// <summary>
        /// Every information callback is acknowledged and otherwise ignored.
        /// </summary>
        private static int InfoCallback(IntPtr Callback)
        {
            return ACE_CALLBACK_RETURN_OK;
        }

        // Errors are left to the DLL, which goes on with the next entry.
        private static int ErrorCallback(IntPtr Callback)
        {
            return ACE_CALLBACK_RETURN_OK;
        }

        private static int RequestCallback(IntPtr Callback)
        {
            // Only the shared leading fields are read here; the FileData pointer is followed only
            // once the request is known to be an overwrite.
            sACECallbackStruc Request = (sACECallbackStruc)Marshal.PtrToStructure(Callback, typeof(sACECallbackStruc));

            if (Request.Code != ACE_CALLBACK_REQUEST_OVERWRITE)
                return ACE_CALLBACK_RETURN_CANCEL;

            sACEFileDataStruc File = (sACEFileDataStruc)Marshal.PtrToStructure(Request.FileData, typeof(sACEFileDataStruc));
            // Uses DestinationFileName, the path on disk that would be replaced, whereas
            // StateCallback reports SourceFileName, the name inside the archive.
            FileOverwriteArgs e = new FileOverwriteArgs(Marshal.PtrToStringAnsi(File.DestinationFileName));
            if (FileOverwrite != null)
                FileOverwrite(e);

            // Answers OK to replace the file or NO to skip it.
            return e.Overwrite ? ACE_CALLBACK_RETURN_OK : ACE_CALLBACK_RETURN_NO;
        }

        private static int StateCallback(IntPtr Callback)
        {
            sACECallbackStruc State = (sACECallbackStruc)Marshal.PtrToStructure(Callback, typeof(sACECallbackStruc));

            // States other than file start and progress are acknowledged without any work.
            if (State.Code != ACE_CALLBACK_STATE_STARTFILE && State.Code != ACE_CALLBACK_STATE_PROGRESS)
                return ACE_CALLBACK_RETURN_OK;

            // Both states that pass the filter carry file data, so the entry's stored name is read
            // once here for every branch.
            sACEFileDataStruc File = (sACEFileDataStruc)Marshal.PtrToStructure(State.FileData, typeof(sACEFileDataStruc));
            string FileName = Marshal.PtrToStringAnsi(File.SourceFileName);

            // A start state during a listing adds one FileList item with the sizes and the decoded
            // time of that entry.
            if (State.Code == ACE_CALLBACK_STATE_STARTFILE && State.Operation == ACE_CALLBACK_OPERATION_LIST)
            {
                FileInfo info = new FileInfo();
                info.FileName = FileName;
                info.UnCompressedSize = File.Size;
                info.CompressedSize = File.CompressedSize;
                info.FileDateTime = DosDateTime(File.Time);
                FileList.Add(info);
            }
            else if (State.Code == ACE_CALLBACK_STATE_STARTFILE && State.Operation == ACE_CALLBACK_OPERATION_EXTRACT)
            {
                // The start of each extracted entry advances the index, so progress events report
                // the position of the entry in this extraction.
                ExtractIndex++;
            }
            else if (State.Code == ACE_CALLBACK_STATE_PROGRESS && _ExtractProg != null)
            {
                sACEProgressDataStruc Progress = (sACEProgressDataStruc)Marshal.PtrToStructure(State.ProgressData, typeof(sACEProgressDataStruc));
                // Gives the share of the current entry already processed; for example, 512 of 2048
                // bytes gives 25. An empty entry reports 100 instead of dividing 0 by 0.
                float Percent = Progress.FileSize == 0 ? 100 : (float)Progress.FileProcessedSize * 100 / Progress.FileSize;

                // The DLL does not tell how many entries an extraction covers, so TotalFiles is 0.
                _ExtractProg(new ExoticArchive.ProgressArgs(FileName, Percent, ExtractIndex, 0));
            }

            // Every state, handled or not, lets the DLL continue.
            return ACE_CALLBACK_RETURN_OK;
        }
    }
}
