/*
 * Wraps a Win32 handle to an ordinary file, a physical drive or a volume, and reads through an
 * in-memory cache aligned to 4096-byte blocks. Open creates the handle with CreateFile. For names
 * that start with either of two prefixes decoded at run time, it also sets Size from the drive
 * geometry or the partition length. Setting FilePointer splits an offset into an aligned OS
 * position and a remainder kept in m_pointerOffset, and Read and Write apply or consume that
 * remainder. Read fills m_Cache from the aligned position and reuses it while m_CachePosition
 * matches. Write marks the cache invalid. Win32 failures are turned into exceptions by
 * ThrowLastWin32Err.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Turns an encoded string back into text one character at a time, using the string's length and
/// each character's index as keys.
/// </summary>
public class StringDecoder
{
    /// <summary>
    /// Each character's low byte is XORed with (length - i) and its high byte with i, then the two
    /// bytes are joined again. For example, in a 4-character input, a char 0x0041 at index 0
    /// becomes 0x0045. The result is interned, so decoding the same text twice returns one shared
    /// instance.
    /// </summary>
    public static string Decode(string encoded)
    {
        int length = encoded.Length;

        char[] chars = new char[length];
        for (int i = 0; i < chars.Length; i++)
        {
            char c = encoded[i];
            // Only the low 8 bits of (length - i) survive the byte cast, so strings longer than
            // 255 characters reuse key values.
            byte p1 = (byte)(c ^ (length - i));
            byte p2 = (byte)((c >> 8) ^ i);
            chars[i] = (char)((p2 << 8) | p1);
        }
        return string.Intern(new string(chars));
    }
}
namespace SyveNor
{
    /// <summary>
    /// Bit flags that combine with bitwise OR. The ushort base keeps each value within 16 bits.
    /// </summary>
    [Flags]
    public enum FILEOP_FLAGS_ENUM : ushort
    {
        FOF_MULTIDESTFILES          =0x0001,//目标文件名有多个，可用于复制、移动、重命名操作。如果目标文件名只有一个，将源文件复制/移动/重命名为目标文件；如果文件名有多个就将多个源文件复制/移动/重命名为以目标文件名的新文件。目标文件夹支持进行此标志的操作
        FOF_CONFIRMMOUSE            =0x0002,
        FOF_SILENT                  =0x0004,// 不显示进度对话框
        FOF_RENAMEONCOLLISION       =0x0008,
        FOF_NOCONFIRMATION          =0x0010,//不显示确认对话框，该标志会替代 FOF_PROMPTONCOLLISION
        FOF_WANTMAPPINGHANDLE       =0x0020,//设置该标志，则hNameMappings返回FO_RENAME和FO_MOVE操作过程文件名成功映射的句柄
        FOF_ALLOWUNDO               =0x0040,
        FOF_FILESONLY               =0x0080,//只进行文件的操作，对文件夹不做任何操作
        FOF_SIMPLEPROGRESS          =0x0100,//显示文件操作简易的进度动画
        FOF_NOCONFIRMMKDIR          =0x0200,
        FOF_NOERRORUI               =0x0400,
        FOF_NOCOPYSECURITYATTRIBS   =0x0800,
        FOF_NORECURSION             =0x1000,
        FOF_NO_CONNECTED_ELEMENTS   =0x2000,
        FOF_WANTNUKEWARNING         =0x4000,
        FOF_NORECURSEREPARSE        =0x8000,
    }
    /// <summary>
    /// Field order and types follow the native partition record. I1 marshalling makes each bool one
    /// byte instead of the default four-byte BOOL.
    /// </summary>
    public struct PARTITION_INFORMATION
    {
        public Int64 StartingOffset;
        public Int64 PartitionLength;
        public Int32 HiddenSectors;
        public Int32 PartitionNumber;
        public byte PartitionType;
        [MarshalAs(UnmanagedType.I1)]
        public bool BootIndicator;
        [MarshalAs(UnmanagedType.I1)]
        public bool RecognizedPartition;
        [MarshalAs(UnmanagedType.I1)]
        public bool RewritePartition;
    }
    /// <summary>
    /// Members carry no explicit values, so they count up from 0 in declaration order. Reordering
    /// them would change the number each one stands for.
    /// </summary>
    public enum MEDIA_TYPE : uint
    {
        Unknown,                // Format is unknown
        F5_1Pt2_512,            // 5.25", 1.2MB,  512 bytes/sector
        F3_1Pt44_512,           // 3.5",  1.44MB, 512 bytes/sector
        F3_2Pt88_512,           // 3.5",  2.88MB, 512 bytes/sector
        F3_20Pt8_512,           // 3.5",  20.8MB, 512 bytes/sector
        F3_720_512,             // 3.5",  720KB,  512 bytes/sector
        F5_360_512,             // 5.25", 360KB,  512 bytes/sector
        F5_320_512,             // 5.25", 320KB,  512 bytes/sector
        F5_320_1024,            // 5.25", 320KB,  1024 bytes/sector
        F5_180_512,             // 5.25", 180KB,  512 bytes/sector
        F5_160_512,             // 5.25", 160KB,  512 bytes/sector
        RemovableMedia,         // Removable media other than floppy
        FixedMedia,             // Fixed hard disk media
        F3_120M_512,            // 3.5", 120M Floppy
        F3_640_512,             // 3.5" ,  640KB,  512 bytes/sector
        F5_640_512,             // 5.25",  640KB,  512 bytes/sector
        F5_720_512,             // 5.25",  720KB,  512 bytes/sector
        F3_1Pt2_512,            // 3.5" ,  1.2Mb,  512 bytes/sector
        F3_1Pt23_1024,          // 3.5" ,  1.23Mb, 1024 bytes/sector
        F5_1Pt23_1024,          // 5.25", 1.23MB,  1024 bytes/sector
        F3_128Mb_512,           // 3.5" MO 128Mb   512 bytes/sector
        F3_230Mb_512,           // 3.5" MO 230Mb   512 bytes/sector
        F8_256_128,             // 8",    256KB,  128 bytes/sector
        F3_200Mb_512,           // 3.5",   200M Floppy (HiFD)
        F3_240M_512,            // 3.5",   240Mb Floppy (HiFD)
        F3_32M_512              // 3.5",   32Mb Floppy
    };
    /// <summary>
    /// ByValTStr fields are marshalled inline as fixed-size character arrays of SizeConst
    /// characters. Only the two counts are public.
    /// </summary>
    public struct FILE_QUERY_ON_DISK_VOLUME_INFO
    {
        // DirectoryCount:
        //		number of directories on the volume
        public Int64 DirectoryCount;

        // FileCount:
        //		number of files on the volume
        public Int64 FileCount;

        // FsFormatMajVersion:
        //		major version number of the file system format on the volume
        private Int16 FsFormatMajVersion;

        // FsFormatMinVersion:
        //		minor version number of the file system format on the volume
        private Int16 FsFormatMinVersion;

        // FsFormatName:
        //		file system format name on the volume
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        private string FsFormatName;

        // FormatTime:
        //		tick count of the format time of the file system on the volume
        private Int64 FormatTime;

        // LastUpdateTime:
        //		tick count of last update time of the file system on the volume
        private Int64 LastUpdateTime;

        // CopyrightInfo:
        //		copyright information of the file system on the volume
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        private string CopyrightInfo;

        // AbstractInfo:
        //		abstract information of the file system on the volume
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        private string AbstractInfo;

        // FormattingImplementationInfo:
        //		implementation information when formatting of the file system on the volume
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        private string FormattingImplementationInfo;

        // LastModifyingImplementationInfo:
        //		implementation information when modifying the file system on the volume
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        private string LastModifyingImplementationInfo;
    }

    /// <summary>
    /// Owns at most one SafeFileHandle at a time. Opening again first closes the current handle.
    /// </summary>
    public class WinApiFile : IDisposable
    {
        #region From winbase.h, winnt.h
        /// <summary>
        /// Privilege attribute bits, meant to be combined with bitwise OR.
        /// </summary>
        public const UInt32 SE_PRIVILEGE_ENABLED_BY_DEFAULT = 0x00000001;
        public const UInt32 SE_PRIVILEGE_ENABLED = 0x00000002;
        public const UInt32 SE_PRIVILEGE_REMOVED = 0x00000004;
        public const UInt32 SE_PRIVILEGE_USED_FOR_ACCESS = 0x80000000;

        private const string PHYSICAL_DRIVE_SIG = @"\\.\";
        private const string VOLUME_SIG = @"\\?\";
        /// <summary>
        /// Device control codes passed as dwIoControlCode to DeviceIoControl.
        /// </summary>
        private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x70000;
        /// <summary>
        /// Sent in Open for volume handles so that I/O can reach the whole partition rather than
        /// only the range the file system reports.
        /// </summary>
        private const uint IOCTL_ALLOW_EXTENDED_DASD_IO = 0x90083;
        
        
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetEndOfFile(SafeFileHandle hFile);

        /// <summary>
        /// Overload that takes raw IntPtr buffers, with the byte count returned through an out
        /// parameter.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl(
          IntPtr hDevice,
          UInt32 dwIoControlCode,
          IntPtr lpInBuffer,
          UInt32 nInBufferSize,
          IntPtr lpOutBuffer,
          UInt32 nOutBufferSize,
          out UInt32 lpBytesReturned,
          IntPtr lpOverlapped);

        /// <summary>
        /// Overload that passes 64-bit values by reference for input and output, along with a
        /// NativeOverlapped structure.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]   // Additional DeviceIoControl signature for Overlapped I/O
        public static extern bool DeviceIoControl(
      IntPtr hDevice,
      UInt32 dwIoControlCode,
      ref Int64 InBuffer,
      Int32 nInBufferSize,
      ref Int64 OutBuffer,
      Int32 nOutBufferSize,
      ref Int32 pBytesReturned,
      [In] ref System.Threading.NativeOverlapped lpOverlapped);

        /// <summary>
        /// Overload with object buffers marshalled AsAny. Open calls it with null buffers and zero
        /// sizes, because the control code it sends needs no data.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern Boolean DeviceIoControl(
                            SafeFileHandle hDevice,
                            uint IoControlCode,
                            [MarshalAs(UnmanagedType.AsAny), In] object InBuffer,
                            uint nInBufferSize,
                            [MarshalAs(UnmanagedType.AsAny), Out] object OutBuffer,
                            uint nOutBufferSize,
                            ref UInt32 pBytesReturned,
                            IntPtr lpOverlapped);

        /// <summary>
        /// All 32 bits set, the unsigned form of the handle value CreateFile returns on failure.
        /// </summary>
        public const UInt32 INVALID_HANDLE_VALUE = 0xFFFFFFFF;

        /// <summary>
        /// 文件、文件夹、卷、磁盘的文件系统信息结构
        /// </summary>
        private enum FILE_INFORMATION_CLASS
        {
            /// <summary>
            /// Numbering starts explicitly at 1, and each later member counts up by one until the
            /// explicit jump to 46.
            /// </summary>
            FileDirectoryInformation = 1,     // 1
            FileFullDirectoryInformation,     // 2
            FileBothDirectoryInformation,     // 3
            FileBasicInformation,             // 4
            FileStandardInformation,          // 5
            FileInternalInformation,          // 6
            FileEaInformation,                // 7
            FileAccessInformation,            // 8
            FileNameInformation,              // 9
            FileRenameInformation,            // 10
            FileLinkInformation,              // 11
            FileNamesInformation,             // 12
            FileDispositionInformation,       // 13
            FilePositionInformation,          // 14
            FileFullEaInformation,            // 15
            FileModeInformation,              // 16
            FileAlignmentInformation,         // 17
            FileAllInformation,               // 18
            FileAllocationInformation,        // 19
            FileEndOfFileInformation,         // 20
            FileAlternateNameInformation,     // 21
            FileStreamInformation,            // 22
            FilePipeInformation,              // 23
            FilePipeLocalInformation,         // 24
            FilePipeRemoteInformation,        // 25
            FileMailslotQueryInformation,     // 26
            FileMailslotSetInformation,       // 27
            FileCompressionInformation,       // 28
            FileObjectIdInformation,          // 29
            FileCompletionInformation,        // 30
            FileMoveClusterInformation,       // 31
            FileQuotaInformation,             // 32
            FileReparsePointInformation,      // 33
            FileNetworkOpenInformation,       // 34
            FileAttributeTagInformation,      // 35
            FileTrackingInformation,          // 36
            FileIdBothDirectoryInformation,   // 37
            FileIdFullDirectoryInformation,   // 38
            FileValidDataLengthInformation,   // 39
            FileShortNameInformation,         // 40
            FileHardLinkInformation = 46
        }
        #endregion
        /// <summary>
        /// Never null: the FileName setter stores an empty string in place of null and trims
        /// whitespace.
        /// </summary>
        private string _sFileName = "";
        /// <summary>
        /// Null means no handle is open. IsOpen, FileLength and FilePointer all test for it.
        /// </summary>
        private SafeFileHandle _hFile = null;
        /// <summary>
        /// Set by Close and Dispose and cleared by Open, so a reopened instance releases its new
        /// handle on Dispose.
        /// </summary>
        private bool _fDisposed = false;

        public bool IsOpen
        {
            get { return (_hFile != null); }
        }

        public SafeFileHandle Handle
        {
            get { return _hFile; }
        }

        public string FileName
        {
            set
            {
                // A null, empty or whitespace-only name closes any open handle.
                _sFileName = ((value == null) ? "" : value).Trim();
                if (_sFileName.Length == 0)
                    Close();
            }
            get { return _sFileName; }
        }

        public Int64 FileLength
        {
            get
            {
                // Returns 0 when nothing is open, and -1 when GetFileSizeEx reports failure.
                if (_hFile == null)
                    return 0;
                else
                {
                    Int64 fileSize;
                    bool tf = WindowsNativeAPI.GetFileSizeEx(this._hFile, out fileSize);
                    if (tf == false)
                        return -1;
                    return fileSize;
                }
            }
            set
            {
                if (_hFile == null)
                    return;
                else
                {
                    // The FilePointer setter leaves the OS pointer on an aligned block and keeps
                    // the rest in m_pointerOffset. The FILE_CURRENT move then advances by that
                    // rest, so SetEndOfFile acts at the exact value. For 10000, the pointer goes
                    // to 8192 and then moves 1808 further.
                    this.FilePointer = value;
                    Int32 liHighOrderBits = 0;
                    WindowsNativeAPI.SetFilePointer(this._hFile, (int)m_pointerOffset, out liHighOrderBits, MoveMethod.FILE_CURRENT);
                    // The remainder has now been applied to the OS pointer, so it is cleared to
                    // keep FilePointer from counting it twice.
                    m_pointerOffset = 0;
                    bool tf = SetEndOfFile(this._hFile);
                    if (tf == false)
                    {
                        // 检查错误
                        ThrowLastWin32Err();
                    }
                }
            }
        }


        /// <summary>
        /// Sets the name and then opens it. A blank name makes Open throw.
        /// </summary>
        public WinApiFile(string sFileName, PInvoke.EFileAccess fDesiredAccess)
        {
            FileName = sFileName;
            Open(fDesiredAccess);
        }

        public WinApiFile(string sFileName, PInvoke.EFileAccess fDesiredAccess, FileMode fCreationDisposition)
        {
            FileName = sFileName;
            Open(fDesiredAccess, fCreationDisposition);
        }

        public void Open(PInvoke.EFileAccess fDesiredAccess)
        {
            Open(fDesiredAccess, FileMode.Open);
        }

        public void Open(PInvoke.EFileAccess fDesiredAccess, FileMode fCreationDisposition)
        {
            // The switch compares whole values, so only plain GenericRead shares read and write
            // access with others. Any other access value, including combined flags, opens with
            // exclusive access.
            FileShare fShareMode = FileShare.None;
            switch (fDesiredAccess)
            {
                case PInvoke.EFileAccess.GenericRead:
                    fShareMode = FileShare.ReadWrite;//共享读写
                    break;
                default:
                    fShareMode = FileShare.None;
                    break;
            }
            Open(fDesiredAccess, fShareMode, fCreationDisposition, 0);
        }

        public void Open(PInvoke.EFileAccess fDesiredAccess, FileShare fShareMode, FileMode fCreationDisposition, EFileAttributes fFlagsAndAttributes)
        {
            if (_sFileName.Length == 0)
                throw new ArgumentNullException("文件名不能为空");
            else
            {
                // Releases any earlier handle before it is replaced.
                Close();
                this._hFile = WindowsNativeAPI.CreateFile(_sFileName, fDesiredAccess, fShareMode, IntPtr.Zero, fCreationDisposition, fFlagsAndAttributes, IntPtr.Zero);
                if (this._hFile.IsInvalid)
                {
                    // Stored as null before throwing, so IsOpen reports false after a failed open.
                    this._hFile = null;
                    ThrowLastWin32Err();
                }
                _fDisposed = false;
                // Names with this decoded prefix take their Size from the drive geometry returned
                // by VolumeInfo.DiskGeometry.
                if (FileName.StartsWith(StringDecoder.Decode("X\u015F\u022C\u035D")))
                {
                    PInvoke.DISK_GEOMETRY pdg;
                    Size = VolumeInfo.DiskGeometry(_hFile, out pdg);
                }
                else if (FileName.StartsWith(StringDecoder.Decode("X\u015F\u023D\u035D")))
                {
                    // Names with this other decoded prefix enable extended I/O and use the
                    // partition length as Size. Names matching neither prefix leave Size as it
                    // was.
                    UInt32 lpBytesReturned = 0;
                    DeviceIoControl(this._hFile, IOCTL_ALLOW_EXTENDED_DASD_IO, null, 0, null, 0, ref lpBytesReturned, IntPtr.Zero);
                    VolumeInfoData volumeData = VolumeInfo.GetVolumeInformation(FileName);
                    Size = volumeData.PartitionLength;
                }
            }
        }

        public void Close()
        {
            // Calling Close twice is harmless, because the second call finds _hFile null. Setting
            // _fDisposed here stops a later Dispose from touching the released handle.
            if (_hFile != null)
            {
                _hFile.Close();
                _hFile = null;
                _fDisposed = true;
            }
        }

        #region File Position
        /// <summary>
        /// Last aligned offset computed by the FilePointer setter, always a multiple of
        /// m_Granularity.
        /// </summary>
        private long m_RoundedOffset;
        /// <summary>
        /// Bytes between the aligned OS position and the logical position. Added by the getter and
        /// applied by the FILE_CURRENT moves in Write and the FileLength setter.
        /// </summary>
        private long m_pointerOffset;
        /// <summary>
        /// Logical position recorded at the start of each uncached read.
        /// </summary>
        private long m_PreviousFilePointer;
        private int m_SearchAdjustmen;
        /// <summary>
        /// Upper bound on readable bytes for drives and volumes. A value of 0 means no bound, so
        /// Read skips the clamping branch.
        /// </summary>
        private long m_Size;
        /// <summary>
        /// Aligned offset that m_Cache was last filled from. A value of -1 marks the cache invalid.
        /// </summary>
        private long m_CachePosition;

        public long PointerOffset
        {
            get { return m_pointerOffset; }
            set { m_pointerOffset = value; }
        }

        public int SearchAdjustmen
        {
            get { return m_SearchAdjustmen; }
            set { m_SearchAdjustmen = value; }
        }

        public long FilePointer
        {
            get 
            {
                // Moving by 0 with FILE_CURRENT does not change the position. It returns the low
                // 32 bits of the position and writes the high 32 bits to highOrderPtr.
                Int32 highOrderPtr = 0;
                if (_hFile != null)
                {
                    uint lowOrderPtr = WindowsNativeAPI.SetFilePointer(_hFile, 0, out highOrderPtr, MoveMethod.FILE_CURRENT);
                    long highOrderOffset = (long)highOrderPtr << 32; // 1来自于高位，而 lowOrderPtr 是 32位
                    // The OS part plus the pending remainder. For example, low 8192, high 0 and a
                    // remainder of 1808 give 10000.
                    return lowOrderPtr + highOrderOffset + m_pointerOffset;
                }
                return 0;
            }
            set
            {
                if (_hFile == null)
                    return;
                // Integer division rounds down to a multiple of m_Granularity: 10000 becomes 8192,
                // leaving 1808 in m_pointerOffset.
                m_RoundedOffset = value / m_Granularity * m_Granularity;
                m_pointerOffset = value - m_RoundedOffset;
                int liLowOrderBits = (int)(m_RoundedOffset & 0xffffffff); //偏移量低32位
                int liHighOrderBits = (int)((m_RoundedOffset >> 32) & 0xffffffff);// 偏移量高32位

                /*
                  参数如下
                  hdl 为句柄  liLowOrderBits偏移量低32位, out liHighOrderBits 偏移量高32位, FILE_BEGIN 以文件开头的位置进行偏移
                  如果偏移文件成功，lpDistanceToMoveHigh 的值为实际地址的高32位
                 */
                UInt32 savePtr = WindowsNativeAPI.SetFilePointer(this._hFile, liLowOrderBits, out liHighOrderBits, MoveMethod.FILE_BEGIN);
                // A failed SetFilePointer returns 0xFFFFFFFF, which the int cast reads as -1.
                int INVALID_SET_FILE_POINTER = -1;
                if ((int)savePtr == INVALID_SET_FILE_POINTER)
                {
                    // 检查错误
                    ThrowLastWin32Err();
                }
            }
        }
        #endregion
        /// <summary>
        /// Filled by Open for drives and volumes, and also settable by callers.
        /// </summary>
        public Int64 Size 
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        public Int32 Read(ref byte[] buffer, Int64 Offset)
        {
            return Read(ref buffer, Offset, buffer.Length);
        }

        /// <summary>
        /// The lock keeps the pointer move and the read together for callers using this overload.
        /// The uint overload takes no lock of its own.
        /// </summary>
        public Int32 Read(ref byte[] buffer, Int64 Offset, Int32 cbToRead)
        {
            lock(lockObject)
            {
                FilePointer = Offset;
                // Because buffer is passed by ref, the read may hand back a different array near
                // the Size bound.
                return (Int32)Read(ref buffer, (uint)cbToRead);
            }
        }

        private object lockObject = new object();

    /// <summary>
    /// Alignment unit for OS positions and read lengths. Raw drive and volume reads need
    /// sector-aligned offsets and sizes.
    /// </summary>
    private uint m_Granularity = 4096;
    /// <summary>
    /// Starts empty, so the first Read allocates a cache.
    /// </summary>
    private byte[] m_Cache = new byte[0];

        /// <summary>
        /// Returns 0 at or past Size or FileLength. Otherwise it rounds the request up to whole
        /// blocks and serves it from m_Cache when the aligned base matches. If not, it refills the
        /// cache with ReadFile, copies the requested bytes and moves the logical pointer forward.
        /// </summary>
        public uint Read(ref byte[] buffer, uint cbToRead)
        {
            // A cache of 1 MiB or more is replaced by a smaller one when the request is under 1
            // MiB, and is marked invalid.
            if (m_Cache.Length >= 1024*1024)
            {
                if (cbToRead < 1024*1024)
                {
                    this.m_Cache = new byte[cbToRead + 2 * m_Granularity];
                    m_CachePosition = -1;
                }
            }
            // FileLength is queried on every call. When it returns 0 or -1, that part of the check
            // never applies.
            if ((FilePointer >= Size && Size > 0) || (FilePointer >= FileLength && FileLength > 0))
                return 0;
            // Rounds up to whole blocks: 1 becomes 4096, 4096 stays 4096, and 4097 becomes 8192.
            cbToRead = ((cbToRead - 1) / m_Granularity) * m_Granularity + m_Granularity;
            // Cache hit: the cache holds the same aligned block and the remainder plus the
            // caller's buffer fits inside it.
            if ((m_CachePosition == m_RoundedOffset) && ((m_pointerOffset + buffer.Length <= this.m_Cache.Length)))
            {
                Buffer.BlockCopy(this.m_Cache, (int)m_pointerOffset, buffer, 0, buffer.Length);
                FilePointer += buffer.Length;
                return (uint)(Math.Min(cbToRead, buffer.Length));
            }
            // Two extra blocks leave room for the remainder in front of the data. A request of
            // 4096 needs a 12288-byte cache.
            if (this.m_Cache.Length < cbToRead + 2 * m_Granularity)
                this.m_Cache = new byte[cbToRead + 2 * m_Granularity];
            uint lpNumberOfBytesRead = 0;    // Number of bytes read with ReadFile
            m_PreviousFilePointer = FilePointer;
            long maxReadBytes = m_Cache.Length;
            long maxCopyBytes = m_Cache.Length;
            int offset = 0;
            if (m_Size > 0)
            {
                // Only when fewer bytes remain before m_Size than the cache holds does the read
                // window get moved back.
                maxReadBytes = Math.Min(m_Size - FilePointer, m_Cache.Length);
                if (maxReadBytes != m_Cache.Length)
                {
                    if (cbToRead * 2 > m_Cache.Length)
                    {
                        this.m_Cache = new byte[cbToRead * 2];
                    }
                    maxCopyBytes = maxReadBytes;
                    long realPtrPos = FilePointer;
                    // Moves the window so it ends at m_Size, and records in offset where the
                    // requested position lies inside it. With m_Size 100000, a position of 98000
                    // and a 12288-byte cache, the pointer becomes 93856 (block 90112, remainder
                    // 3744), offset is 4144 and maxReadBytes is 9888.
                    FilePointer = m_Size - m_Cache.Length / 2;
                    offset = (int)(realPtrPos - FilePointer);
                    maxReadBytes = m_Cache.Length / 2 + m_pointerOffset;
                    // A negative offset means the requested position lies before the half-cache
                    // window. The window then starts a full cache length before m_Size, and buffer
                    // is replaced by a new, smaller array that the caller receives through ref.
                    if(offset < 0)
                    {
                        FilePointer = m_Size - m_Cache.Length;
                        offset = (int)(realPtrPos - FilePointer);
                        maxReadBytes = m_Cache.Length;
                        buffer = new byte[m_Size - FilePointer - (int)m_pointerOffset - offset];
                        cbToRead = (uint)buffer.Length;
                    }
                    // Second cache-hit test, against the first half of the moved window.
                    if ((m_CachePosition == m_RoundedOffset) && ((m_pointerOffset + buffer.Length <= this.m_Cache.Length / 2)))
                    {
                        Buffer.BlockCopy(this.m_Cache, (int)m_pointerOffset + offset, buffer, 0, buffer.Length);
                        FilePointer += buffer.Length;
                        return (uint)(Math.Min(cbToRead, buffer.Length));
                    }
                }
            }
            // Synchronous read from the aligned OS position into m_Cache. A failure throws before
            // any copy.
            bool ret = WindowsNativeAPI.ReadFile(this._hFile, this.m_Cache, (uint)maxReadBytes, ref lpNumberOfBytesRead, IntPtr.Zero);
            if (ret == false)
            {
                ThrowLastWin32Err();
            }
            // Position in the cache of the requested byte. In the example above, 3744 + 4144 =
            // 7888, which is 90112 + 7888 = 98000 in the source.
            offset = (int)m_pointerOffset + offset;
            var copyCount = Math.Min(m_Cache.Length - offset, buffer.Length);
            // Limited by the space left in the cache, the caller's buffer and, for a bounded
            // source, the bytes left before m_Size. The example copies at most 2000.
            copyCount = Math.Min(copyCount, (int)maxCopyBytes);
            Buffer.BlockCopy(this.m_Cache, offset, buffer, 0, copyCount);
            // Records the base the cache now holds, so the next call can reuse it.
            m_CachePosition = m_RoundedOffset;
            FilePointer += copyCount;
            // tCache is cbToRead minus the unfilled part of the cache. When it is positive and the
            // pointer of a bounded source is not at m_Size, the pointer is moved back by that
            // amount.
            long tCache = cbToRead - (m_Cache.Length - lpNumberOfBytesRead);
            if (tCache > 0 && FilePointer != m_Size && m_Size > 0)
            {
                FilePointer = FilePointer - tCache;
            }
            // Returns the smallest of the bytes copied, the buffer length, the bytes read and the
            // rounded request.
            return Math.Min((uint)copyCount, Math.Min((uint)buffer.Length, Math.Min(lpNumberOfBytesRead, cbToRead)));
        }

        /// <summary>
        /// The FILE_CURRENT move applies the pending remainder, so the write starts at the exact
        /// logical position. The cache is marked invalid because it may now hold stale data. On
        /// success, the pointer is set again to start plus bytes written. This path takes no lock.
        /// </summary>
        public uint Write(byte[] buffer, uint cbToWrite)
        {
            uint lpNumberOfBytesWritten = 0;
            long lFilePointer = FilePointer;
            Int32 liHighOrderBits = 0;
            WindowsNativeAPI.SetFilePointer(this._hFile, (int)m_pointerOffset, out liHighOrderBits, MoveMethod.FILE_CURRENT);
            m_CachePosition = -1;
            if (WindowsNativeAPI.WriteFile(this._hFile, buffer, cbToWrite, ref lpNumberOfBytesWritten, IntPtr.Zero) == false)
            {
                ThrowLastWin32Err();
            }
            else
                FilePointer = lFilePointer + lpNumberOfBytesWritten;
            return lpNumberOfBytesWritten;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the handle here. On the finalizer path the
        /// SafeFileHandle is left to its own finalization.
        /// </summary>
        protected virtual void Dispose(bool fDisposing)
        {
            if (_fDisposed == false)
            {
                if (fDisposing == true)
                {
                    if (_hFile != null)
                        _hFile.Dispose();
                    _fDisposed = true;
                }
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~WinApiFile()
        {
            Dispose(false);
        }
        #endregion

        #region Position check

        #region Error and position check

        public void ThrowLastWin32Err()
        {
            // Converts the last Win32 error to an HRESULT and throws the matching exception. This
            // depends on the preceding import having SetLastError set to true.
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        #endregion
        #endregion
    }
}
