/*
 * Holds the Win32 access rights, the layout of the geometry a drive reports, and the seek origins
 * that the CreateFile, DeviceIoControl and SetFilePointer declarations in the other files take.
 */
using System;

namespace SyveNor
{
    public class PInvoke
    {
        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        public struct DISK_GEOMETRY
        {
            public Int64 Cylinders;
            public MEDIA_TYPE MediaType;
            public UInt32 TracksPerCylinder;
            public UInt32 SectorsPerTrack;
            public UInt32 BytesPerSector;
        }
    }

    // Win32 file attributes and flags of CreateFile; WinApiFile passes none of them (0)
    [Flags]
    public enum EFileAttributes : uint
    {
    }

    public enum MoveMethod : uint
    {
        FILE_BEGIN = 0,
        FILE_CURRENT = 1,
    }
}
