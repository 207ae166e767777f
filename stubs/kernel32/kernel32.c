/* Stand-in for kernel32.dll under Mono on Linux: the few Win32 file and device calls
   that SyveNor makes, done on POSIX files. A name in the Win32 device namespaces
   (\\.\NAME, \\?\NAME) opens the file NAME in the folder named by KERNEL32_DEVICES,
   a disk image standing in for the disk or the volume. Errors set errno to the
   Win32 error code, which Mono keeps as the last Win32 error (SetLastError = true).
   Share modes are not enforced. Built by kernel32.targets. */
#define _FILE_OFFSET_BITS 64
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef int32_t LONG;
typedef void *HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define INVALID_SET_FILE_POINTER 0xFFFFFFFFu
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NEGATIVE_SEEK 131

#define IOCTL_DISK_GET_DRIVE_GEOMETRY 0x70000
#define IOCTL_DISK_GET_PARTITION_INFO 0x74004
#define FSCTL_ALLOW_EXTENDED_DASD_IO 0x90083

#define FIXED_MEDIA 12
#define BYTES_PER_SECTOR 512
#define SECTORS_PER_TRACK 63
#define TRACKS_PER_CYLINDER 255

typedef struct
{
    int64_t Cylinders;
    DWORD MediaType;
    DWORD TracksPerCylinder;
    DWORD SectorsPerTrack;
    DWORD BytesPerSector;
} DISK_GEOMETRY;

typedef struct
{
    int64_t StartingOffset;
    int64_t PartitionLength;
    DWORD HiddenSectors;
    DWORD PartitionNumber;
    uint8_t PartitionType;
    uint8_t BootIndicator;
    uint8_t RecognizedPartition;
    uint8_t RewritePartition;
} PARTITION_INFORMATION;

static BOOL fail(int win32Error)
{
    errno = win32Error;
    return 0;
}

static int win32_error(int posixError)
{
    switch (posixError)
    {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EEXIST: return ERROR_FILE_EXISTS;
    case EBADF: return ERROR_INVALID_HANDLE;
    default: return ERROR_INVALID_PARAMETER;
    }
}

static int fd_of(HANDLE h)
{
    return (int)(intptr_t)h;
}

HANDLE CreateFileW(const uint16_t *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
                   DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    char name[4096];
    size_t inLength = 0;
    while (lpFileName[inLength] != 0)
        inLength++;
    char *in = (char *)lpFileName, *out = name;
    size_t inLeft = inLength * 2, outLeft = sizeof(name) - 1;
    iconv_t utf16ToUtf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf16ToUtf8, &in, &inLeft, &out, &outLeft);
    iconv_close(utf16ToUtf8);
    *out = 0;

    char path[8192];
    const char *devices = getenv("KERNEL32_DEVICES");
    if ((strncmp(name, "\\\\.\\", 4) == 0 || strncmp(name, "\\\\?\\", 4) == 0) && devices != NULL)
        snprintf(path, sizeof(path), "%s/%s", devices, name + 4);
    else
        snprintf(path, sizeof(path), "%s", name);

    int flags;
    if ((dwDesiredAccess & GENERIC_READ) && (dwDesiredAccess & GENERIC_WRITE))
        flags = O_RDWR;
    else if (dwDesiredAccess & GENERIC_WRITE)
        flags = O_WRONLY;
    else
        flags = O_RDONLY;
    switch (dwCreationDisposition)
    {
    case 1: flags |= O_CREAT | O_EXCL; break;  /* CREATE_NEW */
    case 2: flags |= O_CREAT | O_TRUNC; break; /* CREATE_ALWAYS */
    case 3: break;                             /* OPEN_EXISTING */
    case 4: flags |= O_CREAT; break;           /* OPEN_ALWAYS */
    case 5: flags |= O_TRUNC; break;           /* TRUNCATE_EXISTING */
    default:
        fail(ERROR_INVALID_PARAMETER);
        return INVALID_HANDLE_VALUE;
    }
    int fd = open(path, flags, 0666);
    if (fd < 0)
    {
        fail(win32_error(errno));
        return INVALID_HANDLE_VALUE;
    }
    return (HANDLE)(intptr_t)fd;
}

BOOL GetFileSizeEx(HANDLE hFile, int64_t *lpFileSize)
{
    struct stat st;
    if (fstat(fd_of(hFile), &st) != 0)
        return fail(win32_error(errno));
    *lpFileSize = st.st_size;
    return 1;
}

DWORD SetFilePointer(HANDLE hFile, LONG lDistanceToMove, LONG *lpDistanceToMoveHigh, DWORD dwMoveMethod)
{
    int64_t distance = lpDistanceToMoveHigh != NULL
        ? (int64_t)(((uint64_t)(uint32_t)*lpDistanceToMoveHigh << 32) | (uint32_t)lDistanceToMove)
        : (int64_t)lDistanceToMove;
    if (dwMoveMethod > 2)
    {
        fail(ERROR_INVALID_PARAMETER);
        return INVALID_SET_FILE_POINTER;
    }
    int whence = dwMoveMethod == 0 ? SEEK_SET : dwMoveMethod == 1 ? SEEK_CUR : SEEK_END;
    off_t position = lseek(fd_of(hFile), (off_t)distance, whence);
    if (position < 0)
    {
        fail(errno == EINVAL ? ERROR_NEGATIVE_SEEK : win32_error(errno));
        return INVALID_SET_FILE_POINTER;
    }
    if (lpDistanceToMoveHigh != NULL)
        *lpDistanceToMoveHigh = (LONG)((int64_t)position >> 32);
    errno = 0;
    return (DWORD)position;
}

BOOL ReadFile(HANDLE hFile, void *lpBuffer, DWORD nNumberOfBytesToRead, DWORD *lpNumberOfBytesRead, void *lpOverlapped)
{
    DWORD done = 0;
    while (done < nNumberOfBytesToRead)
    {
        ssize_t got = read(fd_of(hFile), (char *)lpBuffer + done, nNumberOfBytesToRead - done);
        if (got < 0 && errno == EINTR)
            continue;
        if (got < 0)
        {
            *lpNumberOfBytesRead = done;
            return fail(win32_error(errno));
        }
        if (got == 0)
            break;
        done += (DWORD)got;
    }
    *lpNumberOfBytesRead = done;
    return 1;
}

BOOL WriteFile(HANDLE hFile, const void *lpBuffer, DWORD nNumberOfBytesToWrite, DWORD *lpNumberOfBytesWritten, void *lpOverlapped)
{
    DWORD done = 0;
    while (done < nNumberOfBytesToWrite)
    {
        ssize_t put = write(fd_of(hFile), (const char *)lpBuffer + done, nNumberOfBytesToWrite - done);
        if (put < 0 && errno == EINTR)
            continue;
        if (put < 0)
        {
            *lpNumberOfBytesWritten = done;
            return fail(win32_error(errno));
        }
        done += (DWORD)put;
    }
    *lpNumberOfBytesWritten = done;
    return 1;
}

BOOL SetEndOfFile(HANDLE hFile)
{
    off_t position = lseek(fd_of(hFile), 0, SEEK_CUR);
    if (position < 0 || ftruncate(fd_of(hFile), position) != 0)
        return fail(win32_error(errno));
    return 1;
}

BOOL DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, void *lpInBuffer, DWORD nInBufferSize,
                     void *lpOutBuffer, DWORD nOutBufferSize, DWORD *lpBytesReturned, void *lpOverlapped)
{
    struct stat st;
    if (fstat(fd_of(hDevice), &st) != 0)
        return fail(win32_error(errno));
    if (dwIoControlCode == IOCTL_DISK_GET_DRIVE_GEOMETRY)
    {
        DISK_GEOMETRY geometry;
        if (lpOutBuffer == NULL || nOutBufferSize < sizeof(geometry))
            return fail(ERROR_INSUFFICIENT_BUFFER);
        geometry.MediaType = FIXED_MEDIA;
        geometry.TracksPerCylinder = TRACKS_PER_CYLINDER;
        geometry.SectorsPerTrack = SECTORS_PER_TRACK;
        geometry.BytesPerSector = BYTES_PER_SECTOR;
        geometry.Cylinders = st.st_size / ((int64_t)BYTES_PER_SECTOR * SECTORS_PER_TRACK * TRACKS_PER_CYLINDER);
        memcpy(lpOutBuffer, &geometry, sizeof(geometry));
        *lpBytesReturned = sizeof(geometry);
        return 1;
    }
    if (dwIoControlCode == IOCTL_DISK_GET_PARTITION_INFO)
    {
        PARTITION_INFORMATION partition;
        if (lpOutBuffer == NULL || nOutBufferSize < sizeof(partition))
            return fail(ERROR_INSUFFICIENT_BUFFER);
        memset(&partition, 0, sizeof(partition));
        partition.PartitionLength = st.st_size;
        memcpy(lpOutBuffer, &partition, sizeof(partition));
        *lpBytesReturned = sizeof(partition);
        return 1;
    }
    if (dwIoControlCode == FSCTL_ALLOW_EXTENDED_DASD_IO)
    {
        *lpBytesReturned = 0;
        return 1;
    }
    return fail(ERROR_INVALID_FUNCTION);
}
