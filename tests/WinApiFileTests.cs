/*
 * Exercises WinApiFile on files in a fresh temporary folder: reads at many offsets, a write and a
 * length change, the sizes it reports for a disk path \\.\NAME and a volume path \\?\NAME, and the
 * exceptions for bad names. The constructor points KERNEL32_DEVICES at the folder, and the device
 * tests put there an image named after the device in the path they open. xUnit builds a new
 * instance per test, so each test has its own folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using SyveNor;
using Xunit;

public class WinApiFileTests : IDisposable
{
    /// <summary>
    /// Two cylinders of 255 tracks, 63 sectors and 512 bytes: 16,450,560 bytes.
    /// </summary>
    private const long TwoCylinders = 2L * 255 * 63 * 512;
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "WinApiFileTests-" + Guid.NewGuid().ToString("N"));

    public WinApiFileTests()
    {
        Directory.CreateDirectory(m_Folder);
        Environment.SetEnvironmentVariable("KERNEL32_DEVICES", m_Folder);
    }

    public void Dispose()
    {
        Directory.Delete(m_Folder, true);
    }

    private static byte[] Pattern(int length)
    {
        // i*7 alone repeats every 256 bytes; adding i/251 breaks that, so byte 256 is 1793 mod 256
        // = 1, not 0, and a read from the wrong multiple of 256 fails.
        return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 251)).ToArray();
    }

    private string WriteFile(string name, byte[] content)
    {
        string path = Path.Combine(m_Folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void AFileIsReadAtAnyOffset()
    {
        byte[] content = Pattern(20000);
        string path = WriteFile("data.bin", content);

        WinApiFile file = new WinApiFile(path, PInvoke.EFileAccess.GenericRead);
        Assert.Equal(20000, file.FileLength);
        foreach (int offset in new[] { 0, 5000, 9000, 19500 })
        {
            byte[] buffer = new byte[300];
            file.Read(ref buffer, offset);
            Assert.Equal(content.Skip(offset).Take(300), buffer);
        }
        file.Dispose();
        Assert.True(file.Handle.IsClosed);
    }

    [Fact]
    public void WritingPlacesBytesAndSetsTheLength()
    {
        string path = WriteFile("write.bin", new byte[10000]);
        byte[] block = Pattern(4096);

        using (WinApiFile file = new WinApiFile(path, PInvoke.EFileAccess.GenericRead | PInvoke.EFileAccess.GenericWrite))
        {
            byte[] read = new byte[4096];
            file.Read(ref read, 512L);
            // Write takes no offset, so the position is set to 512 after the read before writing.
            file.FilePointer = 512;
            Assert.Equal(4096u, file.Write(block, 4096));
            file.Read(ref read, 512L);
            Assert.Equal(block, read);
            // 12,388 bytes, more than the original 10,000, so the file grows; the checks after
            // dispose read the new length from disk.
            file.FileLength = 3 * 4096 + 100;
        }

        byte[] written = File.ReadAllBytes(path);
        Assert.Equal(3 * 4096 + 100, written.Length);
        Assert.Equal(block, written.Skip(512).Take(4096));
    }

    [Fact]
    public void ADiskHasTheSizeOfItsGeometryAndReadsASector()
    {
        string image = Path.Combine(m_Folder, "PhysicalDrive0");
        byte[] sector = Pattern(512);
        using (FileStream stream = new FileStream(image, FileMode.Create))
        {
            // 1000 bytes past two whole cylinders; Size must still be TwoCylinders, the geometry's
            // product, not the image's length.
            stream.SetLength(TwoCylinders + 1000);
            stream.Position = 512 * 100;
            stream.Write(sector, 0, 512);
        }

        using (WinApiFile disk = new WinApiFile(@"\\.\PhysicalDrive0", PInvoke.EFileAccess.GenericRead))
        {
            Assert.Equal(TwoCylinders, disk.Size);
            byte[] buffer = new byte[512];
            disk.Read(ref buffer, 512L * 100);
            Assert.Equal(sector, buffer);
        }
    }

    [Fact]
    public void AVolumeHasThePartitionsLength()
    {
        WriteFile("Volume1", Pattern(123456));

        using (WinApiFile volume = new WinApiFile(@"\\?\Volume1", PInvoke.EFileAccess.GenericRead))
        {
            Assert.Equal(123456, volume.Size);
        }
    }

    [Fact]
    public void AnEmptyNameOrAMissingFileThrows()
    {
        // A name of only whitespace counts as empty and throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new WinApiFile(" ", PInvoke.EFileAccess.GenericRead));
        Assert.ThrowsAny<Exception>(() => new WinApiFile(Path.Combine(m_Folder, "missing.bin"), PInvoke.EFileAccess.GenericRead));

        WinApiFile file = new WinApiFile(WriteFile("named.bin", new byte[10]), PInvoke.EFileAccess.GenericRead);
        file.FileName = "";
        Assert.False(file.IsOpen);
    }

    [Fact]
    public void ReadsInAFixedOrderReturnTheBytesWritten()
    {
        byte[] content = Pattern(100000);
        string path = WriteFile("reads.bin", content);
        byte[] disk = Pattern((int)TwoCylinders);
        WriteFile("PhysicalDrive1", disk);

        using (WinApiFile file = new WinApiFile(path, PInvoke.EFileAccess.GenericRead))
        {
            // Pairs of offset and length; offsets such as 12388 and 100 are not multiples of 512,
            // and the reads jump back and forth, so each one must seek on its own.
            AssertReads(file, content, new long[] { 0, 512, 12388, 512, 100, 256, 5000, 1000, 5100, 100, 98000, 999, 40960, 4096 });
        }
        using (WinApiFile device = new WinApiFile(@"\\.\PhysicalDrive1", PInvoke.EFileAccess.GenericRead))
        {
            long size = device.Size;
            // On the device the reads take the last sector, end 617 bytes before the end (size-873
            // plus 256), and take 1,048,576 bytes from offset 0.
            AssertReads(device, disk, new long[] { size - 512, 256, size - 873, 256, size - 2000, 256, 0, 512, 12388, 512, size - 20000, 4096, 0, 1048576, 100, 300 });
        }
    }

    private static void AssertReads(WinApiFile file, byte[] content, long[] offsetsAndLengths)
    {
        for (int i = 0; i < offsetsAndLengths.Length; i += 2)
        {
            long offset = offsetsAndLengths[i];
            byte[] buffer = new byte[offsetsAndLengths[i + 1]];
            file.Read(ref buffer, offset);
            Assert.True(content.Skip((int)offset).Take(buffer.Length).SequenceEqual(buffer), "read at " + offset);
        }
    }
}
