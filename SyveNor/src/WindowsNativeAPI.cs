/*
 * Declares the kernel32 calls that open a file or device and read, write, seek and size it, each
 * taking a SafeFileHandle so the handle is closed when it is disposed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SyveNor
{
    public static class WindowsNativeAPI
    {
        // FileShare and FileMode hold the Win32 share modes and creation dispositions
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName,
            PInvoke.EFileAccess dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(SafeFileHandle hFile, out Int64 lpFileSize);

        /// <summary>
        /// The distance is split into a signed low 32-bit part and a high part; the return value
        /// holds the low 32 bits of the new position.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UInt32 SetFilePointer(
            SafeFileHandle hFile,
            Int32 lDistanceToMove,
            out Int32 lpDistanceToMoveHigh,
            MoveMethod dwMoveMethod);

        /// <summary>
        /// [Out] makes the marshaler copy the bytes read back into the managed array.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(
            SafeFileHandle hFile,
            [Out] byte[] lpBuffer,
            UInt32 nNumberOfBytesToRead,
            ref UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(
            SafeFileHandle hFile,
            byte[] lpBuffer,
            UInt32 nNumberOfBytesToWrite,
            ref UInt32 lpNumberOfBytesWritten,
            IntPtr lpOverlapped);
    }
}
