// Stand-in for WinFsp's .NET API (winfsp-msil.dll), which no package registry serves: only the
// members that DemeterFileSystem and Program use, so that the program builds without WinFsp.
// It mounts nothing. Where WinFsp is installed, the program is built against the real API.
#nullable disable
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp.Interop
{
    public struct FileInfo
    {
        public uint FileAttributes;
        public ulong AllocationSize;
        public ulong FileSize;
        public ulong CreationTime;
        public ulong LastAccessTime;
        public ulong LastWriteTime;
        public ulong ChangeTime;
        public uint HardLinks;
    }

    public struct VolumeInfo
    {
        public ulong TotalSize;
        public ulong FreeSize;
        private string volumeLabel;

        public void SetVolumeLabel(string volumeLabel) => this.volumeLabel = volumeLabel;
    }
}

namespace Fsp
{
    /// <summary>
    /// The callbacks a file system overrides. Those it leaves alone refuse the request.
    /// </summary>
    public class FileSystemBase
    {
        public const int STATUS_SUCCESS = 0;
        public const int STATUS_INVALID_DEVICE_REQUEST = unchecked((int)0xC0000010);
        public const int STATUS_END_OF_FILE = unchecked((int)0xC0000011);
        public const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
        public const int STATUS_OBJECT_NAME_INVALID = unchecked((int)0xC0000033);
        public const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
        public const int STATUS_SHARING_VIOLATION = unchecked((int)0xC0000043);
        public const int STATUS_FILE_LOCK_CONFLICT = unchecked((int)0xC0000054);
        public const int STATUS_DISK_FULL = unchecked((int)0xC000007F);
        public const int STATUS_IO_TIMEOUT = unchecked((int)0xC00000B5);
        public const int STATUS_UNEXPECTED_NETWORK_ERROR = unchecked((int)0xC00000C4);
        public const int STATUS_UNEXPECTED_IO_ERROR = unchecked((int)0xC00000E9);
        public const uint FILE_DIRECTORY_FILE = 0x00000001;
        public const uint FILE_DELETE_ON_CLOSE = 0x00001000;
        public const uint CleanupDelete = 0x01;

        /// <summary>
        /// Windows' generic NTSTATUS for a Win32 error: facility 7 with error severity.
        /// </summary>
        public static int NtStatusFromWin32(uint error) => unchecked((int)(0xC0070000 | (error & 0xFFFF)));

        public virtual int Init(object host) => STATUS_SUCCESS;
        public virtual int ExceptionHandler(Exception ex) => STATUS_UNEXPECTED_IO_ERROR;
        public virtual int GetVolumeInfo(out VolumeInfo volumeInfo) { volumeInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor) { fileAttributes = 0; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int GetSecurity(object fileNode, object fileDesc, ref byte[] securityDescriptor) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual int Open(string fileName, uint createOptions, uint grantedAccess, out object fileNode, out object fileDesc, out FileInfo fileInfo, out string normalizedName) { fileNode = fileDesc = normalizedName = null; fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Create(string fileName, uint createOptions, uint grantedAccess, uint fileAttributes, byte[] securityDescriptor, ulong allocationSize, out object fileNode, out object fileDesc, out FileInfo fileInfo, out string normalizedName) { fileNode = fileDesc = normalizedName = null; fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Overwrite(object fileNode, object fileDesc, uint fileAttributes, bool replaceFileAttributes, ulong allocationSize, out FileInfo fileInfo) { fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Read(object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length, out uint bytesTransferred) { bytesTransferred = 0; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Write(object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length, bool writeToEndOfFile, bool constrainedIo, out uint bytesTransferred, out FileInfo fileInfo) { bytesTransferred = 0; fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int Flush(object fileNode, object fileDesc, out FileInfo fileInfo) { fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo) { fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int SetBasicInfo(object fileNode, object fileDesc, uint fileAttributes, ulong creationTime, ulong lastAccessTime, ulong lastWriteTime, ulong changeTime, out FileInfo fileInfo) { fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int SetFileSize(object fileNode, object fileDesc, ulong newSize, bool setAllocationSize, out FileInfo fileInfo) { fileInfo = default; return STATUS_INVALID_DEVICE_REQUEST; }
        public virtual int CanDelete(object fileNode, object fileDesc, string fileName) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual int SetDelete(object fileNode, object fileDesc, string fileName, bool deleteFile) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual int Rename(object fileNode, object fileDesc, string fileName, string newFileName, bool replaceIfExists) => STATUS_INVALID_DEVICE_REQUEST;
        public virtual void Cleanup(object fileNode, object fileDesc, string fileName, uint flags) { }
        public virtual void Close(object fileNode, object fileDesc) { }
        public virtual bool ReadDirectoryEntry(object fileNode, object fileDesc, string pattern, string marker, ref object context, out string fileName, out FileInfo fileInfo) { fileName = null; fileInfo = default; return false; }
    }

    /// <summary>
    /// Holds the volume settings that the file system's Init gives; Mount refuses, since there is
    /// no WinFsp driver behind this stand-in.
    /// </summary>
    public class FileSystemHost(FileSystemBase fileSystem)
    {
        public ushort SectorSize { get; set; }
        public ushort SectorsPerAllocationUnit { get; set; }
        public ushort MaxComponentLength { get; set; }
        public uint FileInfoTimeout { get; set; }
        public bool CaseSensitiveSearch { get; set; }
        public bool CasePreservedNames { get; set; }
        public bool UnicodeOnDisk { get; set; }
        public bool PersistentAcls { get; set; }
        public bool PostCleanupWhenModifiedOnly { get; set; }
        public bool FlushAndPurgeOnCleanup { get; set; }
        public string FileSystemName { get; set; }

        public int Mount(string mountPoint)
        {
            int status = fileSystem.Init(this);
            if (status < 0) return status;
            throw new PlatformNotSupportedException("This build uses the WinFsp stand-in, which mounts nothing: install WinFsp and build again.");
        }

        /// <summary>
        /// This stub does nothing here, unlike WinFsp, whose Unmount stops the file system and
        /// removes it from its mount point.
        /// </summary>
        public void Unmount() { }
    }
}
