/*
 * Exposes a remote file store as a WinFsp volume by translating each file-system callback into a
 * blocking call on MountStore. Open or Create wraps the store's OpenFile in a Handle, which then
 * comes back as fileDesc in every later callback. Close releases the handle and decrements the
 * open-handle count. Every entry gets the same fixed security descriptor and a FileInfo built from
 * remote metadata. Exceptions become NTSTATUS codes in ExceptionHandler, except in Cleanup, which
 * reports failures through the report callback.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Fsp;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;


namespace DemeterMount.Windows
{
    internal sealed class DemeterFileSystem : FileSystemBase
    {
        /// <summary>
        /// Per-open state passed back by WinFsp as fileDesc. Bit 0x2 of the create options turns on
        /// WriteThrough, which makes Write flush after each call. DirectoryEntries holds the sorted
        /// listing between ReadDirectoryEntry calls.
        /// </summary>
        private sealed class Handle(OpenFile file, uint options)
        {
            public OpenFile File { get; } = file;
            public bool WriteThrough { get; } = (options & 0x2U) != 0;
            public bool DeletePending { get; set; }
            public RemoteEntry[]? DirectoryEntries { get; set; }
        }

        /// <summary>
        /// Delete-on-close opens are marked pending in the store right away, so a later
        /// SetDelete(false) or Close has a state to clear. Each handle bumps openHandles, which
        /// Close decrements.
        /// </summary>
        private Handle NewHandle(OpenFile file, uint createOptions)
        {
            Handle result = new(file, createOptions);

            if ((createOptions & FileSystemBase.FILE_DELETE_ON_CLOSE) != 0)
            {
                result.DeletePending = true;
                store.SetDeletePending(file, true);
            }

            Interlocked.Increment(ref openHandles);
            return result;
        }

        /// <summary>
        /// Volatile read so a thread other than the one running callbacks sees the current count.
        /// </summary>
        internal bool HasOpenHandles { get => Volatile.Read(in openHandles) != 0; }

        /// <summary>
        /// 1 MiB cap on the managed buffer used by Read and Write; larger requests are split into
        /// chunks of this size.
        /// </summary>
        private const int TransferBufferSize = 1048576;

        private readonly byte[] securityDescriptor;

        private readonly MountStore store;
        private readonly string label;
        private readonly Action<string> report;

        private int openHandles;


        public DemeterFileSystem(MountStore store, string? label = null, Action<string>? report = null)
        {
            this.store = store;
            // The label falls back to the client's service name and must hold 1 to 32 non-control
            // characters.
            this.label = label ?? store.Client.ServiceName;
            this.report = report ?? Console.Error.WriteLine;
            if (string.IsNullOrWhiteSpace(this.label) || this.label.Length > 32 || this.label.Any(char.IsControl))
            {
                throw new ArgumentException(
                    "The drive label must contain 1 to 32 characters without control characters.");
            }

            // Builds one binary descriptor shared by every file: owner and group are the current
            // user, and a protected DACL grants full access to that user and to SYSTEM only.
            string userSid = WindowsIdentity.GetCurrent().User!.Value;
            RawSecurityDescriptor descriptor = new(
                $"O:{userSid}G:{userSid}D:P(A;;FA;;;{userSid})(A;;FA;;;SY)");
            securityDescriptor = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(securityDescriptor, 0);
        }

        public override int Init(object hostObject)
        {
            FileSystemHost host = (FileSystemHost)hostObject!;
            // 4096-byte sectors with one sector per unit match the 4096 rounding of AllocationSize
            // in Info. FileInfoTimeout lets WinFsp cache metadata for 500 ms.
            host.SectorSize = 4096;
            host.SectorsPerAllocationUnit = 1;
            host.MaxComponentLength = 255;
            host.FileInfoTimeout = 500;
            host.CaseSensitiveSearch = true;
            host.CasePreservedNames = true;
            host.UnicodeOnDisk = true;
            // Security is not stored per file; GetSecurity always returns the shared descriptor.
            host.PersistentAcls = false;
            host.PostCleanupWhenModifiedOnly = false;
            host.FlushAndPurgeOnCleanup = true;
            host.FileSystemName = "RenvoTo";
            return STATUS_SUCCESS;
        }

        public override int ExceptionHandler(Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            switch (ex)
            {
                // HTTP status codes from the remote service map to the closest NTSTATUS, and
                // unlisted codes count as network errors. For example, 412 becomes a lock
                // conflict.
                case RemoteException remote:
                    return remote.Status switch
                    {
                        401 or 403 => STATUS_ACCESS_DENIED,
                        404 => STATUS_OBJECT_NAME_NOT_FOUND,
                        409 or 412 => STATUS_FILE_LOCK_CONFLICT,
                        423 => STATUS_SHARING_VIOLATION,
                        507 => STATUS_DISK_FULL,
                        405 => STATUS_INVALID_DEVICE_REQUEST,
                        _ => STATUS_UNEXPECTED_NETWORK_ERROR,
                    };
                case UnauthorizedAccessException:
                    return STATUS_ACCESS_DENIED;
                // Overflow comes from the checked casts of sizes and offsets, so an allocation
                // size above long.MaxValue surfaces as an invalid name.
                case ArgumentException or OverflowException:
                    return STATUS_OBJECT_NAME_INVALID;
                case OperationCanceledException:
                    return STATUS_IO_TIMEOUT;
                case HttpRequestException:
                    return STATUS_UNEXPECTED_NETWORK_ERROR;
            }

            // An HRESULT in the 0x8007xxxx range wraps a Win32 error. For example, 0x80070020
            // keeps its low 16 bits, 0x20, which are converted. Any other exception is a generic
            // I/O error.
            if ((ex.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000))
                return NtStatusFromWin32((uint)(ex.HResult & 0xffff));
            return STATUS_UNEXPECTED_IO_ERROR;
        }

        private FileInfo Info(RemoteEntry entry, long? length = null)
        {
            // Hidden is set for dot-names other than the root, and read-only is set on every entry
            // of a read-only mount. Allocation is rounded up to 4096: 5000 bytes gives
            // 8192.
            ulong time = (ulong)entry.Modified.UtcDateTime.ToFileTimeUtc();
            // Open files pass their local length, which can differ from the remote entry while
            // writes are pending. All four timestamps come from the single Modified value.
            ulong size = (ulong)(length ?? entry.Length);
            return new FileInfo
            {
                FileAttributes = (uint)(entry.Directory ? FileAttributes.Directory : FileAttributes.Archive)
                    | (entry.Path != store.Root && DemeterClient.Name(entry.Path).StartsWith('.') ? (uint)FileAttributes.Hidden : 0)
                    | (store.ReadOnly ? (uint)FileAttributes.ReadOnly : 0),
                FileSize = entry.Directory ? 0 : size,
                AllocationSize = entry.Directory ? 0 :
                    (size + 4095) / 4096 * 4096,
                CreationTime = time,
                LastAccessTime = time,
                LastWriteTime = time,
                ChangeTime = time,
                HardLinks = 1
            };
        }

        public override int GetVolumeInfo(out VolumeInfo volumeInfo)
        {
            // The false argument is passed straight to the store. A null result reports total and
            // free size as 0 rather than failing.
            RemoteVolume? volume = store.Volume(default, false).GetAwaiter().GetResult();
            volumeInfo = new VolumeInfo
            {
                TotalSize = volume?.Total ?? 0,
                FreeSize = volume?.Available ?? 0
            };
            volumeInfo.SetVolumeLabel(label);
            return STATUS_SUCCESS;
        }

        public override int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor)
        {
            // Stat failures propagate to ExceptionHandler, so a missing path becomes
            // STATUS_OBJECT_NAME_NOT_FOUND from a 404.
            RemoteEntry entry = store.Stat(fileName).GetAwaiter().GetResult();
            fileAttributes = Info(entry).FileAttributes;
            // The out descriptor is replaced only when the caller supplied an array.
            if (securityDescriptor is not null)
                securityDescriptor = this.securityDescriptor;
            return STATUS_SUCCESS;
        }

        public override int GetSecurity(object fileNode, object fileDesc, ref byte[] securityDescriptor)
        {
            securityDescriptor = this.securityDescriptor;
            return STATUS_SUCCESS;
        }

        public override int Open(string fileName, uint createOptions, uint grantedAccess,
            out object fileNode, out object fileDesc, out FileInfo fileInfo, out string normalizedName)
        {            
            // The file is opened for writing when any of the write-data, append, attribute-write
            // or delete rights were granted. Read-only access opens it without write intent.
            OpenFile file = store.Open(fileName, (grantedAccess & (uint)(FileSystemRights.WriteData | FileSystemRights.AppendData
                | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.Delete)) != 0).GetAwaiter().GetResult();
            // Nodes and normalized names are not used; the Handle carries everything.
            fileNode = null!;
            fileDesc = NewHandle(file, createOptions);
            fileInfo = Info(file.Entry, file.Length);
            normalizedName = null!;
            return STATUS_SUCCESS;
        }

        public override int Create(string fileName, uint createOptions, uint grantedAccess, uint attributes,
            byte[] securityDescriptor, ulong allocationSize, out object fileNode, out object fileDesc,
            out FileInfo fileInfo, out string normalizedName)
        {
            // FILE_DIRECTORY_FILE in the create options selects a directory. The requested
            // attributes and the caller's security descriptor are ignored.
            OpenFile file = store.Create(fileName, (createOptions & FileSystemBase.FILE_DIRECTORY_FILE) != 0,
                default, checked((long)allocationSize)).GetAwaiter().GetResult();
            fileNode = null!;
            fileDesc = NewHandle(file, createOptions);
            fileInfo = Info(file.Entry, file.Length);
            normalizedName = null!;
            return STATUS_SUCCESS;
        }

        public override int Overwrite(object fileNode, object fileDesc, uint attributes, bool replaceAttributes,
            ulong allocationSize, out FileInfo fileInfo)
        {
            OpenFile file = ((Handle)fileDesc).File;
            // Truncates to zero and passes the requested allocation size along. The checked cast
            // throws for sizes above long.MaxValue.
            store.SetLength(file, 0, default, checked((long)allocationSize)).GetAwaiter().GetResult();
            fileInfo = Info(file.Entry, file.Length);
            return STATUS_SUCCESS;
        }

        public override int Read(object fileNode, object fileDesc, IntPtr buffer, ulong offset,
            uint length, out uint bytesTransferred)
        {
            OpenFile file = ((Handle)fileDesc).File;
            bytesTransferred = 0;
            // Reads at or past the current length return STATUS_END_OF_FILE with zero bytes
            // transferred.
            if (offset >= (ulong)file.Length)
                return STATUS_END_OF_FILE;

            // Example: a 3 MiB request uses a 1 MiB chunk and three store reads, each copied into
            // the native buffer at the running offset. A store read of 0 ends the loop early, and
            // the shorter count is still a success.
            byte[] chunk = new byte[Math.Min(length, TransferBufferSize)];
            while (bytesTransferred < length)
            {
                int read = store.Read(file,
                    checked((long)(offset + bytesTransferred)),
                    chunk.AsMemory(0, (int)Math.Min(chunk.Length, length - bytesTransferred))).GetAwaiter().GetResult();
                if (read == 0)
                    break;
                Marshal.Copy(chunk, 0, buffer + checked((int)bytesTransferred), read);
                bytesTransferred += (uint)read;
            }
            return STATUS_SUCCESS;
        }

        public override int Write(object fileNode, object fileDesc, IntPtr buffer, ulong offset,
            uint length, bool writeToEndOfFile, bool constrainedIo,
            out uint bytesTransferred, out FileInfo fileInfo)
        {
            Handle handle = (Handle)fileDesc;
            OpenFile file = handle.File;
            bytesTransferred = 0;
            // Constrained I/O may not extend the file. With length 100, offset 90 and a 50-byte
            // request, only 10 bytes are written. An offset at or past the end writes nothing.
            if (constrainedIo)
                length = offset >= (ulong)file.Length ? 0 : (uint)Math.Min(length, (ulong)file.Length - offset);

            byte[] chunk = new byte[Math.Min(length, TransferBufferSize)];
            while (bytesTransferred < length)
            {
                int count = (int)Math.Min(chunk.Length, length - bytesTransferred);
                Marshal.Copy(buffer + checked((int)bytesTransferred), chunk, 0, count);
                // In append mode the offset is ignored (0) and the store is told to write at the
                // end, chunk by chunk.
                long writeOffset = writeToEndOfFile ? 0 : checked((long)(offset + bytesTransferred));
                store.Write(file, writeOffset, chunk.AsMemory(0, count), writeToEndOfFile).GetAwaiter().GetResult();
                bytesTransferred += (uint)count;
            }
            // Write-through flushes once after all chunks, not per chunk.
            if (handle.WriteThrough)
                store.Flush(file).GetAwaiter().GetResult();

            fileInfo = Info(file.Entry, file.Length);
            return STATUS_SUCCESS;
        }

        public override int Flush(object fileNode, object fileDesc, out FileInfo fileInfo)
        {
            // A null fileDesc asks for the whole volume to be flushed, so every open file is
            // flushed and no file info is returned.
            if (fileDesc is null)
            {
                store.FlushAll().GetAwaiter().GetResult();
                fileInfo = default;
            }
            else
            {
                OpenFile file = ((Handle)fileDesc).File;
                store.Flush(file).GetAwaiter().GetResult();
                fileInfo = Info(file.Entry, file.Length);
            }
            return STATUS_SUCCESS;
        }

        public override int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo)
        {
            OpenFile file = ((Handle)fileDesc).File;
            fileInfo = Info(file.Entry, file.Length);
            return STATUS_SUCCESS;
        }

        public override int SetBasicInfo(object fileNode, object fileDesc, uint attributes,
            ulong creationTime, ulong lastAccessTime, ulong lastWriteTime, ulong changeTime,
            out FileInfo fileInfo)
        {
            OpenFile file = ((Handle)fileDesc).File;
            // fileInfo is filled first so that every return path assigns it. Nothing is stored
            // here: the call only rejects changes the mount cannot keep.
            fileInfo = Info(file.Entry, file.Length);
            if (store.ReadOnly)
                return STATUS_ACCESS_DENIED;
            // Zero means "leave unchanged", so any real timestamp change is refused.
            if (creationTime != 0 || lastAccessTime != 0 || lastWriteTime != 0 || changeTime != 0)
                return STATUS_INVALID_DEVICE_REQUEST;
            // uint.MaxValue means the attributes are left alone. Otherwise only Hidden, Directory,
            // Archive and Normal bits pass, and the call succeeds without changing them.
            if (attributes != uint.MaxValue && (attributes & ~(uint)(FileAttributes.Hidden | FileAttributes.Directory | FileAttributes.Archive | FileAttributes.Normal)) != 0)
                return STATUS_INVALID_DEVICE_REQUEST;
            return STATUS_SUCCESS;
        }

        public override int SetFileSize(object fileNode, object fileDesc, ulong newSize,
            bool setAllocationSize, out FileInfo fileInfo)
        {
            OpenFile file = ((Handle)fileDesc).File;
            // Shrinking or a plain size change goes to SetLength. Growing the allocation only
            // reserves space. For a 100-byte file, an allocation request of 50 truncates to 50,
            // while one of 4096 is a reservation.
            if (!setAllocationSize || (ulong)file.Length > newSize)
            {
                store.SetLength(file, checked((long)newSize), default, 0L).GetAwaiter().GetResult();
            }
            else
            {
                store.ReserveAllocation(file, checked((long)newSize)).GetAwaiter().GetResult();
            }
            fileInfo = Info(file.Entry, file.Length);
            return STATUS_SUCCESS;
        }

        public override int CanDelete(object fileNode, object fileDesc, string fileName)
        {
            OpenFile file = ((Handle)fileDesc).File;
            // The store throws if the entry cannot be deleted; otherwise the check succeeds
            // without changing state.
            store.ValidateDelete(file).GetAwaiter().GetResult();
            return STATUS_SUCCESS;
        }

        public override int SetDelete(object fileNode, object fileDesc, string fileName, bool deleteFile)
        {
            Handle handle = (Handle)fileDesc;
            // Validation applies only when marking for deletion; clearing the mark is always
            // allowed.
            if (deleteFile)
                store.ValidateDelete(handle.File).GetAwaiter().GetResult();
            // The store is updated only on a real change, so repeated calls with the same flag do
            // nothing.
            if (handle.DeletePending != deleteFile)
            {
                store.SetDeletePending(handle.File, deleteFile);
                handle.DeletePending = deleteFile;
            }
            return STATUS_SUCCESS;
        }

        public override int Rename(object fileNode, object fileDesc, string fileName,
            string newFileName, bool replaceIfExists)
        {
            store.Rename(((Handle)fileDesc).File, newFileName, replaceIfExists).GetAwaiter().GetResult();
            return STATUS_SUCCESS;
        }

        public override void Cleanup(object fileNode, object fileDesc, string fileName, uint flags)
        {
            OpenFile file = ((Handle)fileDesc).File;
            try
            {
                // The actual deletion happens at cleanup when WinFsp signals delete; otherwise
                // cleanup flushes pending writes.
                if ((flags & FileSystemBase.CleanupDelete) != 0)
                    store.Delete(file).GetAwaiter().GetResult();
                else
                    store.Flush(file).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Cleanup cannot return a status, so the failure is reported with the local cache
                // directory where data may still be found.
                report($"CLEANUP FAILED: {file.Entry.Path}: {ex.Message} Recovery directory: {store.Cache}");
            }
            
        }

        public override void Close(object fileNode, object fileDesc)
        {
            Handle handle = (Handle)fileDesc;
            // The finally block clears any pending delete and decrements the handle count even if
            // the store's close throws.
            try
            {
                store.Close(handle.File, true).GetAwaiter().GetResult();
            }
            finally
            {
                if (handle.DeletePending)
                {
                    store.SetDeletePending(handle.File, false);
                    handle.DeletePending = false;
                }
                Interlocked.Decrement(ref openHandles);
            }
        }

        public override bool ReadDirectoryEntry(object fileNode, object fileDesc, string? pattern,
            string marker, ref object context, out string fileName, out FileInfo fileInfo)
        {
            Handle handle = (Handle)fileDesc;
            if (context is null)
            {
                // Turns the handle's absolute path into a path under the mount root. With root
                // "/data/" and entry "/data/docs", trimming gives "/data", and the slice yields
                // "/docs". The root itself lists as "/".
                string relative = handle.File.Entry.Path == store.Root
                    ? "/" : handle.File.Entry.Path[store.Root.TrimEnd('/').Length..];
                // The listing is fetched and sorted by ordinal name only on the first call (null
                // context) and is reused for later calls.
                handle.DirectoryEntries = store.List(relative).GetAwaiter().GetResult()
                    .OrderBy(entry => DemeterClient.Name(entry.Path), StringComparer.Ordinal)
                    .ToArray();

                // Resuming after a marker starts at the first name ordinally greater than it. If
                // no name is greater, the index is the array length, so enumeration ends at once.
                context = marker is null
                    ? 0
                    : Array.FindIndex(handle.DirectoryEntries, entry =>
                        string.CompareOrdinal(DemeterClient.Name(entry.Path), marker) > 0);
                if ((int)context < 0)
                    context = handle.DirectoryEntries.Length;
            }

            // The context holds the next index into DirectoryEntries. Past the end, false signals
            // that no entries remain.
            int index = (int)context;
            if (index >= handle.DirectoryEntries!.Length)
            {
                fileName = null!;
                fileInfo = default;
                return false;
            }

            RemoteEntry entry = handle.DirectoryEntries[index];
            context = index + 1;
            fileName = DemeterClient.Name(entry.Path);
            fileInfo = Info(entry);
            return true;
        }
    }
}
