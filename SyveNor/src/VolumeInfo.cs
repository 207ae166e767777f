/*
 * Asks Windows for the size of a disk or a volume through DeviceIoControl. DiskGeometry queries a
 * device handle the caller has already opened and multiplies the reported geometry into a byte
 * count. GetVolumeInformation opens the named volume itself, asks for its partition information
 * and keeps only the partition length. Both calls pass no input buffer and give the marshaled size
 * of the output struct.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SyveNor
{
    public class VolumeInfoData
    {
        public Int64 PartitionLength;
    }

    public static class VolumeInfo
    {
        private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x70000;
        private const uint IOCTL_DISK_GET_PARTITION_INFO = 0x74004;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            UInt32 dwIoControlCode,
            IntPtr lpInBuffer,
            UInt32 nInBufferSize,
            out PInvoke.DISK_GEOMETRY lpOutBuffer,
            UInt32 nOutBufferSize,
            out UInt32 lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            UInt32 dwIoControlCode,
            IntPtr lpInBuffer,
            UInt32 nInBufferSize,
            out PARTITION_INFORMATION lpOutBuffer,
            UInt32 nOutBufferSize,
            out UInt32 lpBytesReturned,
            IntPtr lpOverlapped);

        // the disk's size in bytes
        public static Int64 DiskGeometry(SafeFileHandle hDevice, out PInvoke.DISK_GEOMETRY pdg)
        {
            UInt32 bytesReturned;
            DeviceIoControl(hDevice, IOCTL_DISK_GET_DRIVE_GEOMETRY, IntPtr.Zero, 0, out pdg, (UInt32)Marshal.SizeOf(typeof(PInvoke.DISK_GEOMETRY)), out bytesReturned, IntPtr.Zero);
            // Cylinders is Int64, so the whole product is computed in 64 bits; two cylinders of
            // 255 tracks, 63 sectors and 512 bytes give 2*255*63*512 = 16,450,560 bytes, and bytes
            // past the last whole cylinder are not counted.
            return pdg.Cylinders * pdg.TracksPerCylinder * pdg.SectorsPerTrack * pdg.BytesPerSector;
        }

        public static VolumeInfoData GetVolumeInformation(string sVolumeName)
        {
            VolumeInfoData volumeData = new VolumeInfoData();
            // Read access with read and write sharing; FileMode.Open has the value of
            // OPEN_EXISTING, so a missing volume is not created, and the using block closes the
            // handle once the length is copied.
            using (SafeFileHandle hVolume = WindowsNativeAPI.CreateFile(sVolumeName, PInvoke.EFileAccess.GenericRead, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
            {
                PARTITION_INFORMATION partitionInfo;
                UInt32 bytesReturned;
                DeviceIoControl(hVolume, IOCTL_DISK_GET_PARTITION_INFO, IntPtr.Zero, 0, out partitionInfo, (UInt32)Marshal.SizeOf(typeof(PARTITION_INFORMATION)), out bytesReturned, IntPtr.Zero);
                volumeData.PartitionLength = partitionInfo.PartitionLength;
            }
            return volumeData;
        }
    }
}
