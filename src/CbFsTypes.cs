/*
 * Declares the public enums, the handle-information types and the handler delegate types used
 * around CallbackFileSystem. The Storage part of CallbackFileSystem invokes these delegates from
 * its native callbacks, passing the instance as Sender, and it reads a handler's ref parameters
 * back as the reply. CbFsHandleInfoImpl is the internal concrete form behind the abstract
 * CbFsHandleInfo.
 */
using System;

namespace CallbackFS
{
    public enum CbFsStorageType
    {
        stDisk = 0,
        stCDROM = 1
    }

    public enum CbFsFileCacheType
    {
        fctDefault = 0,
        fctUser = 1
    }

    /// <summary>
    /// What happened to a file, for NotifyDirectoryChange.
    /// </summary>
    public enum CbFsNotifyFileAction
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is not a named member.
        /// </summary>
        fnaAdded = 1,
        fnaRemoved = 2,
        fnaModified = 3
    }

    /// <summary>
    /// The access a granted or denied process entry covers; the bits can be combined.
    /// </summary>
    [Flags]
    public enum CbFsDesiredAccess
    {
        /// <summary>
        /// Each member is a separate bit, so daRead | daWrite has the value 3.
        /// </summary>
        daRead = 1,
        daWrite = 2
    }

    /// <summary>
    /// The handle of the request in progress: Handle is the 64-bit value at the start of its CCB.
    /// </summary>
    public abstract class CbFsHandleInfo
    {
        public abstract long Handle { get; }
    }

    /// <summary>
    /// Internal, so code outside the assembly sees handle information only through the abstract
    /// CbFsHandleInfo.
    /// </summary>
    internal class CbFsHandleInfoImpl : CbFsHandleInfo
    {
        private long mHandle;

        /// <summary>
        /// Stores Pointer as given and reads no memory, so the caller supplies the handle value
        /// itself.
        /// </summary>
        public static CbFsHandleInfoImpl FromPointer(long Pointer)
        {
            CbFsHandleInfoImpl handleInfo = new CbFsHandleInfoImpl();
            handleInfo.mHandle = Pointer;
            return handleInfo;
        }

        /// <summary>
        /// Fixed when FromPointer creates the instance; there is no setter.
        /// </summary>
        public override long Handle
        {
            get { return mHandle; }
        }
    }

    // The handlers. A handler fails a request by throwing ECBFSError with a Win32 error code.
    public delegate void CbFsMountEvent(CallbackFileSystem Sender);
    public delegate void CbFsUnmountEvent(CallbackFileSystem Sender);
    /// <summary>
    /// Both counts are in sectors; the Storage wrapper binds the refs to the driver's own
    /// variables.
    /// </summary>
    public delegate void CbFsGetVolumeSizeEvent(CallbackFileSystem Sender, ref long TotalNumberOfSectors, ref long NumberOfFreeSectors);
    /// <summary>
    /// VolumeLabel arrives holding the text already in the driver's buffer; the reply, with its
    /// terminator, must fit the driver's length, or the request fails with
    /// ERROR_INSUFFICIENT_BUFFER.
    /// </summary>
    public delegate void CbFsGetVolumeLabelEvent(CallbackFileSystem Sender, ref string VolumeLabel);
    public delegate void CbFsSetVolumeLabelEvent(CallbackFileSystem Sender, string VolumeLabel);
    public delegate void CbFsGetVolumeIdEvent(CallbackFileSystem Sender, ref uint VolumeID);
    public delegate void CbFsCreateFileEvent(CallbackFileSystem Sender, string FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode);
    public delegate void CbFsOpenFileEvent(CallbackFileSystem Sender, string FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode);
    public delegate void CbFsCleanupFileEvent(CallbackFileSystem Sender, string FileName);
    public delegate void CbFsCloseFileEvent(CallbackFileSystem Sender, string FileName);
    /// <summary>
    /// The Storage wrapper passes FileExists in as false, so the handler must set it to report an
    /// existing file.
    /// </summary>
    public delegate void CbFsGetFileInfoEvent(CallbackFileSystem Sender, string FileName, ref bool FileExists, ref long EndOfFile, ref long AllocationSize, ref uint FileAttributes);
    /// <summary>
    /// Called once per entry; FileName is used only on calls where FileFound is set, and Restart
    /// marks the first call of a listing.
    /// </summary>
    public delegate void CbFsEnumerateDirectoryEvent(CallbackFileSystem Sender, string DirectoryName, string Mask, bool Restart, ref bool FileFound, ref string FileName, ref long Size, ref uint FileAttributes);
    public delegate void CbFsSetAllocationSizeEvent(CallbackFileSystem Sender, string FileName, long AllocationSize);
    public delegate void CbFsSetEndOfFileEvent(CallbackFileSystem Sender, string FileName, long EndOfFile);
    public delegate void CbFsSetFileAttributesEvent(CallbackFileSystem Sender, string FileName, uint FileAttributes);
    public delegate void CbFsCanFileBeDeletedEvent(CallbackFileSystem Sender, string FileName, ref bool CanBeDeleted);
    public delegate void CbFsDeleteFileEvent(CallbackFileSystem Sender, string FileName);
    public delegate void CbFsRenameOrMoveFileEvent(CallbackFileSystem Sender, string FileName, string NewFileName);
    /// <summary>
    /// Buffer holds BytesToRead bytes, and only the first BytesRead of them are copied to the
    /// driver.
    /// </summary>
    public delegate void CbFsReadFileEvent(CallbackFileSystem Sender, string FileName, long Position, byte[] Buffer, int BytesToRead, ref int BytesRead);
    /// <summary>
    /// Buffer is a copy of the data to write, so changing it does not affect the driver.
    /// </summary>
    public delegate void CbFsWriteFileEvent(CallbackFileSystem Sender, string FileName, long Position, byte[] Buffer, int BytesToWrite, ref int BytesWritten);
    /// <summary>
    /// Buffer is the driver's own memory; this form is used instead of CbFsReadFileEvent when both
    /// are assigned.
    /// </summary>
    public delegate void CbFsReadFileNativeEvent(CallbackFileSystem Sender, string FileName, long Position, IntPtr Buffer, int BytesToRead, ref int BytesRead);
    public delegate void CbFsWriteFileNativeEvent(CallbackFileSystem Sender, string FileName, long Position, IntPtr Buffer, int BytesToWrite, ref int BytesWritten);
    public delegate void CbFsCloseDirectoryEnumerationEvent(CallbackFileSystem Sender, string DirectoryName);
    public delegate void CbFsCloseNamedStreamsEnumerationEvent(CallbackFileSystem Sender, string FileName);
    public delegate void CbFsIsDirectoryEmptyEvent(CallbackFileSystem Sender, string DirectoryName, ref bool IsEmpty);
    public delegate void CbFsEnumerateNamedStreamsEvent(CallbackFileSystem Sender, string FileName, ref bool StreamFound, ref string StreamName, ref long StreamSize);
    public delegate void CbFsSetFileSecurityEvent(CallbackFileSystem Sender, string FileName, uint SecurityInformation, byte[] SecurityDescriptor);
    /// <summary>
    /// SecurityDescriptor has the length the driver offered and is copied back whole; LengthNeeded
    /// carries the size the handler states.
    /// </summary>
    public delegate void CbFsGetFileSecurityEvent(CallbackFileSystem Sender, string FileName, uint SecurityInformation, byte[] SecurityDescriptor, ref int LengthNeeded);
    public delegate void CbFsGetFileNameByFileIdEvent(CallbackFileSystem Sender, long FileId, ref string FilePath);
    public delegate void CbFsFlushFileEvent(CallbackFileSystem Sender, string FileName);
    /// <summary>
    /// The only handler whose callback is registered whether or not it is assigned, so it may be
    /// set while the storage is active.
    /// </summary>
    public delegate void CbFsStorageEjectedEvent(CallbackFileSystem Sender);
    public delegate void CbFsSetValidDataLengthEvent(CallbackFileSystem Sender, string FileName, long ValidDataLength);
    public delegate void CbFsEnumerateHardLinksEvent(CallbackFileSystem Sender, string FileName, ref bool LinkFound, ref string LinkName, ref long ParentId);
    public delegate void CbFsCloseHardLinksEnumerationEvent(CallbackFileSystem Sender, string FileName);
    public delegate void CbFsCreateHardLinkEvent(CallbackFileSystem Sender, string FileName, string LinkName);
    /// <summary>
    /// InputBuffer is a copy; OutputBuffer is copied back in full after the handler returns, with
    /// BytesReturned passed on as set.
    /// </summary>
    public delegate void CbFsFsctlEvent(CallbackFileSystem Sender, uint FsControlCode, byte[] InputBuffer, byte[] OutputBuffer, ref int BytesReturned);
    /// <summary>
    /// SID is a copy of the driver's bytes; the three quota values are written in place.
    /// </summary>
    public delegate void CbFsQueryQuotasEvent(CallbackFileSystem Sender, byte[] SID, ref bool QuotaFound, ref long QuotaUsed, ref long QuotaThreshold, ref long QuotaLimit);
    public delegate void CbFsSetQuotasEvent(CallbackFileSystem Sender, byte[] SID, long QuotaThreshold, long QuotaLimit);
    public delegate void CbFsQueryQuotasControlInformationEvent(CallbackFileSystem Sender, ref long DefaultQuotaThreshold, ref long DefaultQuotaLimit);
    public delegate void CbFsSetQuotasControlInformationEvent(CallbackFileSystem Sender, long DefaultQuotaThreshold, long DefaultQuotaLimit);
    public delegate void CbFsCloseQuotasEnumerationEvent(CallbackFileSystem Sender);
}
