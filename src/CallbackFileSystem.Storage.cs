/*
 * Manages one storage's life in the driver and carries each driver request to the matching managed
 * handler. After Initialize, CreateStorage obtains a storage ID from the native layer. MountMedia
 * then registers the volume settings and a table of function pointers, and the mounting-point
 * methods work on that same ID. Each native callback goes through Dispatch, which records the
 * request's VCB and turns the handler's outcome into a Win32 code, while CopyString and array
 * copies move data across the native boundary. mStorageID holds uint.MaxValue while no storage
 * exists, and mCallbackDelegates keeps every registered delegate reachable while the driver may
 * call it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CallbackFS
{
    public unsafe partial class CallbackFileSystem
    {
        /// <summary>
        /// Capacity, in characters including the terminating zero, of the stack buffer that
        /// GetMountingPoint hands to the driver.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// What a callback returns to the driver for a handler exception that carries no Win32 code.
        /// </summary>
        private const uint ERROR_INTERNAL_ERROR = 1359u;

        /// <summary>
        /// Sets the defaults for a new instance; uint.MaxValue marks that no storage exists, which
        /// GetActive tests before any native call.
        /// </summary>
        private void ObjectInit()
        {
            mStorageID = uint.MaxValue;
            mSectorSize = 512u;
            mCallbackDelegates = new List<Delegate>();
        }

        private void FreeResources()
        {
            DeleteStorage(true);
        }

        private bool GetActive()
        {
            // The && short-circuits, so the mounted check never receives the uint.MaxValue
            // placeholder; true needs both an existing storage and mounted media.
            return mStorageID != uint.MaxValue && NativeMethods.CbFsIsMediaMounted(mStorageID) != 0;
        }

        private int GetMountingPointCount()
        {
            int count;
            // The native call returns zero on failure and leaves the reason in the thread's last
            // error, which becomes the ECBFSError code; on success it writes the count through the
            // pointer.
            if (NativeMethods.CbFsGetMountingPointCount(mStorageID, &count) == 0)
                throw new ECBFSError(NativeMethods.GetLastError());
            // Keeps this instance reachable until the native call has returned, so the garbage
            // collector cannot reclaim it mid-call; the other native wrappers end the same way.
            GC.KeepAlive(this);
            return count;
        }

        public void GetMountingPoint(int Index, out string MountingPoint, out uint Flags, out LUID AuthenticationId)
        {
            // The driver writes a zero-terminated name of at most MAX_PATH characters into this
            // stack buffer, and new string(char*) reads it up to that zero.
            char* mountingPoint = stackalloc char[MAX_PATH];
            uint flags;
            LUID authenticationId;
            if (NativeMethods.CbFsGetMountingPoint(mStorageID, Index, mountingPoint, MAX_PATH, &flags, &authenticationId) == 0)
                throw new ECBFSError(NativeMethods.GetLastError());
            MountingPoint = new string(mountingPoint);
            Flags = flags;
            AuthenticationId = authenticationId;
            GC.KeepAlive(this);
        }

        public void DeleteMountingPoint(string MountingPoint, uint Flags, LUID AuthenticationId)
        {
            // The name is copied into unmanaged UTF-16 memory that this method owns and frees
            // below, whether the call succeeds or fails.
            IntPtr mountingPoint = Marshal.StringToHGlobalUni(MountingPoint);
            int result = NativeMethods.CbFsDeleteMountingPoint(mStorageID, (char*)mountingPoint.ToPointer(), Flags, &AuthenticationId);
            // Read before FreeHGlobal so that no later call can replace the native call's error
            // code; the memory is freed before the throw so a failure does not leak it.
            uint error = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(mountingPoint);
            if (result == 0)
                throw new ECBFSError(error);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Hands the driver the registration key and what defines the storage. Needs a successful
        /// Initialize first.
        /// </summary>
        public void CreateStorage()
        {
            CheckInactive();
            // Without a successful Initialize the call stops here with ERROR_NOT_READY, before any
            // unmanaged memory is allocated.
            if (!mInitialized)
                throw new ECBFSError("Initialize has not succeeded", NativeMethods.ERROR_NOT_READY);
            // The key goes to the driver as an ANSI string. Its copy is freed once the call
            // returns, with the error captured first.
            IntPtr licenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
            // Copied to a local because the address of a stack variable can be taken without
            // pinning, whereas mStorageGuid is a field of this movable object.
            Guid storageGuid = mStorageGuid;
            uint storageId;
            int result = NativeMethods.CbFsCreateStorage((sbyte*)licenseKey.ToPointer(), (uint)mStorageType, (uint)mStorageCharacteristics, &storageGuid, &storageId);
            uint error = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(licenseKey);
            if (result == 0)
                throw new ECBFSError(error);
            // Stored only after success, so after a failure GetActive still sees uint.MaxValue.
            mStorageID = storageId;
            // The driver signals this event when the storage is destroyed other than by
            // DeleteStorage, as when it is ejected.
            mStorageDestroyedEvent = NativeMethods.CreateEvent(null, 1, 0, null);
            NativeMethods.CbFsSetStorageDestroyedNotification(mStorageID, mStorageDestroyedEvent);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Hands the driver the volume settings and a callback for every assigned handler.
        /// Timeout is the time, in milliseconds, that the driver waits for a handler.
        /// </summary>
        public void MountMedia(int Timeout)
        {
            CheckActive();
            // Quotas count as supported only when both the query and set handlers are assigned;
            // either one alone still has its own callback registered below, but the flag stays
            // off.
            mDiskQuotasSupported = mOnQueryQuotas != null && mOnSetQuotas != null;
            // Every slot starts at zero, and a handler left null keeps its slot zero. The table is
            // built only here, so a handler assigned after MountMedia is not registered until
            // MountMedia runs again.
            CBFS_CALLBACKS callbacks = new CBFS_CALLBACKS();
            if (mOnMount != null)
                callbacks.Mount = Callback(new CBFS_VOLUME_CALLBACK(MountCallback));
            if (mOnUnmount != null)
                callbacks.Unmount = Callback(new CBFS_VOLUME_CALLBACK(UnmountCallback));
            if (mOnGetVolumeSize != null)
                callbacks.GetVolumeSize = Callback(new CBFS_GET_LONGS_CALLBACK(GetVolumeSizeCallback));
            if (mOnGetVolumeLabel != null)
                callbacks.GetVolumeLabel = Callback(new CBFS_GET_STRING_CALLBACK(GetVolumeLabelCallback));
            if (mOnSetVolumeLabel != null)
                callbacks.SetVolumeLabel = Callback(new CBFS_NAME_CALLBACK(SetVolumeLabelCallback));
            if (mOnGetVolumeId != null)
                callbacks.GetVolumeId = Callback(new CBFS_GET_UINT_CALLBACK(GetVolumeIdCallback));
            if (mOnCreateFile != null)
                callbacks.CreateFile = Callback(new CBFS_OPEN_CALLBACK(CreateFileCallback));
            if (mOnOpenFile != null)
                callbacks.OpenFile = Callback(new CBFS_OPEN_CALLBACK(OpenFileCallback));
            if (mOnCleanupFile != null)
                callbacks.CleanupFile = Callback(new CBFS_NAME_CALLBACK(CleanupFileCallback));
            if (mOnCloseFile != null)
                callbacks.CloseFile = Callback(new CBFS_NAME_CALLBACK(CloseFileCallback));
            if (mOnGetFileInfo != null)
                callbacks.GetFileInfo = Callback(new CBFS_GET_FILE_INFO_CALLBACK(GetFileInfoCallback));
            if (mOnEnumerateDirectory != null)
                callbacks.EnumerateDirectory = Callback(new CBFS_ENUMERATE_DIRECTORY_CALLBACK(EnumerateDirectoryCallback));
            if (mOnSetAllocationSize != null)
                callbacks.SetAllocationSize = Callback(new CBFS_SET_LONG_CALLBACK(SetAllocationSizeCallback));
            if (mOnSetEndOfFile != null)
                callbacks.SetEndOfFile = Callback(new CBFS_SET_LONG_CALLBACK(SetEndOfFileCallback));
            if (mOnSetFileAttributes != null)
                callbacks.SetFileAttributes = Callback(new CBFS_SET_UINT_CALLBACK(SetFileAttributesCallback));
            if (mOnCanFileBeDeleted != null)
                callbacks.CanFileBeDeleted = Callback(new CBFS_GET_BOOL_CALLBACK(CanFileBeDeletedCallback));
            if (mOnDeleteFile != null)
                callbacks.DeleteFile = Callback(new CBFS_NAME_CALLBACK(DeleteFileCallback));
            if (mOnRenameOrMoveFile != null)
                callbacks.RenameOrMoveFile = Callback(new CBFS_TWO_NAMES_CALLBACK(RenameOrMoveFileCallback));
            // One ReadFile entry serves both handler forms, and ReadFileCallback decides between
            // them on each request; WriteFile below works the same way.
            if (mOnReadFile != null || mOnReadFileNative != null)
                callbacks.ReadFile = Callback(new CBFS_READ_WRITE_CALLBACK(ReadFileCallback));
            if (mOnWriteFile != null || mOnWriteFileNative != null)
                callbacks.WriteFile = Callback(new CBFS_READ_WRITE_CALLBACK(WriteFileCallback));
            if (mOnCloseDirectoryEnumeration != null)
                callbacks.CloseDirectoryEnumeration = Callback(new CBFS_NAME_CALLBACK(CloseDirectoryEnumerationCallback));
            if (mOnCloseNamedStreamsEnumeration != null)
                callbacks.CloseNamedStreamsEnumeration = Callback(new CBFS_NAME_CALLBACK(CloseNamedStreamsEnumerationCallback));
            if (mOnIsDirectoryEmpty != null)
                callbacks.IsDirectoryEmpty = Callback(new CBFS_GET_BOOL_CALLBACK(IsDirectoryEmptyCallback));
            if (mOnEnumerateNamedStreams != null)
                callbacks.EnumerateNamedStreams = Callback(new CBFS_ENUMERATE_NAMES_CALLBACK(EnumerateNamedStreamsCallback));
            if (mOnSetFileSecurity != null)
                callbacks.SetFileSecurity = Callback(new CBFS_SECURITY_CALLBACK(SetFileSecurityCallback));
            if (mOnGetFileSecurity != null)
                callbacks.GetFileSecurity = Callback(new CBFS_SECURITY_CALLBACK(GetFileSecurityCallback));
            if (mOnGetFileNameByFileId != null)
                callbacks.GetFileNameByFileId = Callback(new CBFS_GET_FILE_NAME_BY_FILE_ID_CALLBACK(GetFileNameByFileIdCallback));
            if (mOnFlushFile != null)
                callbacks.FlushFile = Callback(new CBFS_NAME_CALLBACK(FlushFileCallback));
            // OnStorageEjected may be assigned while the storage is active, so its callback is
            // always there.
            callbacks.StorageEjected = Callback(new CBFS_VOLUME_CALLBACK(StorageEjectedCallback));
            if (mOnSetValidDataLength != null)
                callbacks.SetValidDataLength = Callback(new CBFS_SET_LONG_CALLBACK(SetValidDataLengthCallback));
            if (mOnEnumerateHardLinks != null)
                callbacks.EnumerateHardLinks = Callback(new CBFS_ENUMERATE_NAMES_CALLBACK(EnumerateHardLinksCallback));
            if (mOnCloseHardLinksEnumeration != null)
                callbacks.CloseHardLinksEnumeration = Callback(new CBFS_NAME_CALLBACK(CloseHardLinksEnumerationCallback));
            if (mOnCreateHardLink != null)
                callbacks.CreateHardLink = Callback(new CBFS_TWO_NAMES_CALLBACK(CreateHardLinkCallback));
            if (mOnFsctl != null)
                callbacks.Fsctl = Callback(new CBFS_FSCTL_CALLBACK(FsctlCallback));
            if (mOnQueryQuotas != null)
                callbacks.QueryQuotas = Callback(new CBFS_QUERY_QUOTAS_CALLBACK(QueryQuotasCallback));
            if (mOnSetQuotas != null)
                callbacks.SetQuotas = Callback(new CBFS_SET_QUOTAS_CALLBACK(SetQuotasCallback));
            if (mOnQueryQuotasControlInformation != null)
                callbacks.QueryQuotasControlInformation = Callback(new CBFS_GET_LONGS_CALLBACK(QueryQuotasControlInformationCallback));
            if (mOnSetQuotasControlInformation != null)
                callbacks.SetQuotasControlInformation = Callback(new CBFS_SET_LONGS_CALLBACK(SetQuotasControlInformationCallback));
            if (mOnCloseQuotas != null)
                callbacks.CloseQuotasEnumeration = Callback(new CBFS_VOLUME_CALLBACK(CloseQuotasEnumerationCallback));

            // FileSystemName goes to the driver as an unmanaged UTF-16 copy, which is freed right
            // after the registration call on both success and failure.
            IntPtr fileSystemName = Marshal.StringToHGlobalUni(mFileSystemName);
            CBFS_VOLUME_SETTINGS settings = new CBFS_VOLUME_SETTINGS();
            settings.SectorSize = mSectorSize;
            settings.ClusterSize = ClusterSize;
            settings.FileSystemName = (char*)fileSystemName.ToPointer();
            settings.MaxFileNameLength = mMaxFileNameLength;
            settings.MaxFilePathLength = mMaxFilePathLength;
            settings.MinWorkerThreadCount = mMinWorkerThreadCount;
            settings.MaxWorkerThreadCount = mMaxWorkerThreadCount;
            // The driver takes each of these switches as an integer, 1 for true and 0 for false.
            settings.SerializeCallbacks = mSerializeCallbacks ? 1 : 0;
            settings.CallAllOpenCloseCallbacks = mCallAllOpenCloseCallbacks ? 1 : 0;
            settings.ShortFileNameSupport = mShortFileNameSupport ? 1 : 0;
            settings.UseFileCreationFlags = mUseFileCreationFlags ? 1 : 0;
            settings.ParallelProcessingAllowed = mAllowParallelProcessing ? 1 : 0;
            settings.CaseSensitiveFileNames = mCaseSensitiveFileNames ? 1 : 0;
            settings.ChangeTimeAttributeSupported = mChangeTimeAttributeSupported ? 1 : 0;
            settings.AllowAccessToOtherCBFSDisks = mAllowAccessToOtherCBFSDisks ? 1 : 0;
            settings.CallSetEndOfFileOnWrite = mCallSetEndOfFileOnWrite ? 1 : 0;
            settings.CorrectAllocationSize = mCorrectAllocationSize ? 1 : 0;
            settings.HandleAllFsctls = mHandleAllFsctls ? 1 : 0;
            settings.DiskQuotasSupported = mDiskQuotasSupported ? 1 : 0;
            // Timeout is passed on as a uint in milliseconds. The call returns zero on failure,
            // and the last error is read before the name buffer is freed.
            int result = NativeMethods.CbFsRegisterCallback(mStorageID, &settings, &callbacks, (uint)Timeout);
            uint error = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(fileSystemName);
            if (result == 0)
                throw new ECBFSError(error);

            // These setters push their values to the driver only while Active, as it is now.
            MaxReadBlockSize = mMaxReadBlockSize;
            // Assigning each property its own stored value changes nothing locally; it only makes
            // the setter send the value now that the storage is active.
            MaxWriteBlockSize = mMaxWriteBlockSize;
            MaxFileSize = mMaxFileSize;
            ProcessRestrictionsEnabled = mProcessRestrictions;
            MetaDataCacheEnabled = mMetaDataCacheEnabled;
            NonexistentFilesCacheEnabled = mNonexistentFilesCacheEnabled;
            FileCacheEnabled = mFileCacheEnabled;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the callback in mCallbackDelegates and gives the pointer the driver calls.
        /// </summary>
        private IntPtr Callback(Delegate Callback)
        {
            // Each call appends one entry, so every MountMedia adds its callbacks to the list
            // again. Holding the reference stops the garbage collector from reclaiming a delegate
            // whose function pointer the driver may still call.
            mCallbackDelegates.Add(Callback);
            return Marshal.GetFunctionPointerForDelegate(Callback);
        }

        /// <summary>
        /// Runs a handler for a request of the driver with that request's VCB, and turns its outcome
        /// into the code the driver gets: no exception reaches the driver.
        /// </summary>
        private uint Dispatch(CBFS_VCB* Vcb, Action Handler)
        {
            // Stored in the shared VCB field before the handler runs, so the handler can read the
            // VCB of the request it serves; the field is not cleared afterwards and keeps the last
            // request's value.
            VCB = (nint)Vcb;
            try
            {
                Handler();
                // Zero tells the driver that the request succeeded.
                return 0u;
            }
            catch (ECBFSError error)
            {
                // An error without a native code still fails the request.
                return error.ErrorCode != 0u ? error.ErrorCode : ERROR_INTERNAL_ERROR;
            }
            catch (Exception)
            {
                // Any other exception, such as a NullReferenceException from a handler, becomes
                // ERROR_INTERNAL_ERROR. Example: ECBFSError(2u) returns 2, and an ECBFSError whose
                // code is 0 returns 1359.
                return ERROR_INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Writes a handler's string into the driver's buffer of Length characters.
        /// </summary>
        private static void CopyString(string Value, char* Buffer, int Length)
        {
            // A null string from a handler is written as an empty string, that is, a lone
            // terminating zero.
            if (Value == null)
                Value = string.Empty;
            // The string and its terminating zero must fit.
            if (Value.Length >= Length)
                throw new ECBFSError(NativeMethods.ERROR_INSUFFICIENT_BUFFER);
            // Length counts characters including the terminator. Example: with Length 10, the
            // nine-character hello.txt passes and gets its zero at index 9, while a ten-character
            // name throws ERROR_INSUFFICIENT_BUFFER, which Dispatch returns to the driver.
            Value.AsSpan().CopyTo(new Span<char>(Buffer, Length));
            Buffer[Value.Length] = '\0';
        }

        private uint MountCallback(CBFS_VCB* Vcb)
        {
            // Each wrapper is registered only when its handler is non-null, so the handler is not
            // checked again here; if it is set to null after mounting, the call throws and
            // Dispatch returns ERROR_INTERNAL_ERROR.
            return Dispatch(Vcb, () => mOnMount(this));
        }

        private uint UnmountCallback(CBFS_VCB* Vcb)
        {
            return Dispatch(Vcb, () => mOnUnmount(this));
        }

        private uint GetVolumeSizeCallback(CBFS_VCB* Vcb, long* TotalNumberOfSectors, long* NumberOfFreeSectors)
        {
            // The handler's ref arguments point straight at the driver's variables, so its
            // assignments are the reply itself, with no copy back.
            return Dispatch(Vcb, () => mOnGetVolumeSize(this, ref *TotalNumberOfSectors, ref *NumberOfFreeSectors));
        }

        private uint GetVolumeLabelCallback(CBFS_VCB* Vcb, char* VolumeLabel, int Length)
        {
            return Dispatch(Vcb, () =>
            {
                // The handler starts from whatever zero-terminated text the driver's buffer holds
                // and may replace it; the result goes back through CopyString within Length
                // characters.
                string volumeLabel = new string(VolumeLabel);
                mOnGetVolumeLabel(this, ref volumeLabel);
                CopyString(volumeLabel, VolumeLabel, Length);
            });
        }

        private uint SetVolumeLabelCallback(CBFS_VCB* Vcb, char* VolumeLabel)
        {
            return Dispatch(Vcb, () => mOnSetVolumeLabel(this, new string(VolumeLabel)));
        }

        private uint GetVolumeIdCallback(CBFS_VCB* Vcb, uint* VolumeID)
        {
            return Dispatch(Vcb, () => mOnGetVolumeId(this, ref *VolumeID));
        }

        private uint CreateFileCallback(CBFS_VCB* Vcb, char* FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode)
        {
            return Dispatch(Vcb, () => mOnCreateFile(this, new string(FileName), DesiredAccess, FileAttributes, ShareMode));
        }

        private uint OpenFileCallback(CBFS_VCB* Vcb, char* FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode)
        {
            return Dispatch(Vcb, () => mOnOpenFile(this, new string(FileName), DesiredAccess, FileAttributes, ShareMode));
        }

        private uint CleanupFileCallback(CBFS_VCB* Vcb, char* FileName)
        {
            return Dispatch(Vcb, () => mOnCleanupFile(this, new string(FileName)));
        }

        private uint CloseFileCallback(CBFS_VCB* Vcb, char* FileName)
        {
            return Dispatch(Vcb, () => mOnCloseFile(this, new string(FileName)));
        }

        private uint GetFileInfoCallback(CBFS_VCB* Vcb, char* FileName, int* FileExists, long* EndOfFile, long* AllocationSize, uint* FileAttributes)
        {
            return Dispatch(Vcb, () =>
            {
                // Starts false, so a handler that leaves it untouched reports the file as absent;
                // the size and attribute pointers are passed as refs and written in place.
                bool fileExists = false;
                mOnGetFileInfo(this, new string(FileName), ref fileExists, ref *EndOfFile, ref *AllocationSize, ref *FileAttributes);
                *FileExists = fileExists ? 1 : 0;
            });
        }

        private uint EnumerateDirectoryCallback(CBFS_VCB* Vcb, char* DirectoryName, char* Mask, int Restart, int* FileFound, char* FileName, int FileNameLength, long* Size, uint* FileAttributes)
        {
            return Dispatch(Vcb, () =>
            {
                bool fileFound = false;
                string fileName = null;
                // Restart is true for any nonzero value. The name is copied into FileName only
                // when the handler reports a find, so a name set on a not-found reply is ignored.
                mOnEnumerateDirectory(this, new string(DirectoryName), new string(Mask), Restart != 0, ref fileFound, ref fileName, ref *Size, ref *FileAttributes);
                *FileFound = fileFound ? 1 : 0;
                if (fileFound)
                    CopyString(fileName, FileName, FileNameLength);
            });
        }

        private uint SetAllocationSizeCallback(CBFS_VCB* Vcb, char* FileName, long AllocationSize)
        {
            return Dispatch(Vcb, () => mOnSetAllocationSize(this, new string(FileName), AllocationSize));
        }

        private uint SetEndOfFileCallback(CBFS_VCB* Vcb, char* FileName, long EndOfFile)
        {
            return Dispatch(Vcb, () => mOnSetEndOfFile(this, new string(FileName), EndOfFile));
        }

        private uint SetFileAttributesCallback(CBFS_VCB* Vcb, char* FileName, uint FileAttributes)
        {
            return Dispatch(Vcb, () => mOnSetFileAttributes(this, new string(FileName), FileAttributes));
        }

        private uint CanFileBeDeletedCallback(CBFS_VCB* Vcb, char* FileName, int* CanBeDeleted)
        {
            return Dispatch(Vcb, () =>
            {
                // Defaults to false, so deletion is refused unless the handler sets it to true.
                bool canBeDeleted = false;
                mOnCanFileBeDeleted(this, new string(FileName), ref canBeDeleted);
                *CanBeDeleted = canBeDeleted ? 1 : 0;
            });
        }

        private uint DeleteFileCallback(CBFS_VCB* Vcb, char* FileName)
        {
            return Dispatch(Vcb, () => mOnDeleteFile(this, new string(FileName)));
        }

        private uint RenameOrMoveFileCallback(CBFS_VCB* Vcb, char* FileName, char* NewFileName)
        {
            return Dispatch(Vcb, () => mOnRenameOrMoveFile(this, new string(FileName), new string(NewFileName)));
        }

        /// <summary>
        /// OnReadFileNative gets the driver's buffer itself; OnReadFile, where the native one is not
        /// assigned, gets a copy.
        /// </summary>
        private uint ReadFileCallback(CBFS_VCB* Vcb, char* FileName, long Position, void* Buffer, int BytesToRead, int* BytesRead)
        {
            return Dispatch(Vcb, () =>
            {
                // The native handler takes precedence when both are assigned; it writes into the
                // driver's buffer directly.
                if (mOnReadFileNative != null)
                {
                    mOnReadFileNative(this, new string(FileName), Position, (IntPtr)Buffer, BytesToRead, ref *BytesRead);
                    return;
                }
                // The managed path gives the handler a fresh array of BytesToRead bytes and copies
                // back only *BytesRead of them. Example: a 4096-byte request answered with 23
                // bytes copies 23 and leaves the rest of the driver's buffer as it was.
                byte[] buffer = new byte[BytesToRead];
                mOnReadFile(this, new string(FileName), Position, buffer, BytesToRead, ref *BytesRead);
                Marshal.Copy(buffer, 0, (IntPtr)Buffer, *BytesRead);
            });
        }

        private uint WriteFileCallback(CBFS_VCB* Vcb, char* FileName, long Position, void* Buffer, int BytesToWrite, int* BytesWritten)
        {
            return Dispatch(Vcb, () =>
            {
                // The managed handler receives a copy of the data, so any change it makes to that
                // array never reaches the driver's buffer.
                if (mOnWriteFileNative != null)
                    mOnWriteFileNative(this, new string(FileName), Position, (IntPtr)Buffer, BytesToWrite, ref *BytesWritten);
                else
                    mOnWriteFile(this, new string(FileName), Position, new Span<byte>(Buffer, BytesToWrite).ToArray(), BytesToWrite, ref *BytesWritten);
            });
        }

        private uint CloseDirectoryEnumerationCallback(CBFS_VCB* Vcb, char* DirectoryName)
        {
            return Dispatch(Vcb, () => mOnCloseDirectoryEnumeration(this, new string(DirectoryName)));
        }

        private uint CloseNamedStreamsEnumerationCallback(CBFS_VCB* Vcb, char* FileName)
        {
            return Dispatch(Vcb, () => mOnCloseNamedStreamsEnumeration(this, new string(FileName)));
        }

        private uint IsDirectoryEmptyCallback(CBFS_VCB* Vcb, char* DirectoryName, int* IsEmpty)
        {
            return Dispatch(Vcb, () =>
            {
                // Defaults to false, so a handler that sets nothing reports the directory as not
                // empty.
                bool isEmpty = false;
                mOnIsDirectoryEmpty(this, new string(DirectoryName), ref isEmpty);
                *IsEmpty = isEmpty ? 1 : 0;
            });
        }

        private uint EnumerateNamedStreamsCallback(CBFS_VCB* Vcb, char* FileName, int* StreamFound, char* StreamName, int StreamNameLength, long* StreamSize)
        {
            return Dispatch(Vcb, () =>
            {
                bool streamFound = false;
                string streamName = null;
                // The stream size is written in place; the name is copied only when a stream is
                // found, within StreamNameLength characters.
                mOnEnumerateNamedStreams(this, new string(FileName), ref streamFound, ref streamName, ref *StreamSize);
                *StreamFound = streamFound ? 1 : 0;
                if (streamFound)
                    CopyString(streamName, StreamName, StreamNameLength);
            });
        }

        private uint SetFileSecurityCallback(CBFS_VCB* Vcb, char* FileName, uint SecurityInformation, void* SecurityDescriptor, int Length, int* LengthNeeded)
        {
            // The handler receives a copy of exactly Length bytes of the descriptor.
            return Dispatch(Vcb, () => mOnSetFileSecurity(this, new string(FileName), SecurityInformation, new Span<byte>(SecurityDescriptor, Length).ToArray()));
        }

        private uint GetFileSecurityCallback(CBFS_VCB* Vcb, char* FileName, uint SecurityInformation, void* SecurityDescriptor, int Length, int* LengthNeeded)
        {
            return Dispatch(Vcb, () =>
            {
                // The handler fills an array of the driver's Length bytes and states the size it
                // needs through LengthNeeded; all Length bytes are copied back, including any it
                // left at zero.
                byte[] securityDescriptor = new byte[Length];
                mOnGetFileSecurity(this, new string(FileName), SecurityInformation, securityDescriptor, ref *LengthNeeded);
                securityDescriptor.CopyTo(new Span<byte>(SecurityDescriptor, Length));
            });
        }

        private uint GetFileNameByFileIdCallback(CBFS_VCB* Vcb, long FileId, char* FilePath, int Length)
        {
            return Dispatch(Vcb, () =>
            {
                string filePath = null;
                // Starts null, so a handler that sets nothing replies with an empty path, because
                // CopyString writes null as empty.
                mOnGetFileNameByFileId(this, FileId, ref filePath);
                CopyString(filePath, FilePath, Length);
            });
        }

        private uint FlushFileCallback(CBFS_VCB* Vcb, char* FileName)
        {
            return Dispatch(Vcb, () => mOnFlushFile(this, new string(FileName)));
        }

        private uint StorageEjectedCallback(CBFS_VCB* Vcb)
        {
            return Dispatch(Vcb, () =>
            {
                // This wrapper is registered in every case, so the handler is checked at call
                // time; when it is null, the request still succeeds.
                if (mOnStorageEjected != null)
                    mOnStorageEjected(this);
            });
        }

        private uint SetValidDataLengthCallback(CBFS_VCB* Vcb, char* FileName, long ValidDataLength)
        {
            return Dispatch(Vcb, () => mOnSetValidDataLength(this, new string(FileName), ValidDataLength));
        }

        private uint EnumerateHardLinksCallback(CBFS_VCB* Vcb, char* FileName, int* LinkFound, char* LinkName, int LinkNameLength, long* ParentId)
        {
            return Dispatch(Vcb, () =>
            {
                bool linkFound = false;
                string linkName = null;
                // ParentId is written in place; the link name is copied only when a link is found.
                mOnEnumerateHardLinks(this, new string(FileName), ref linkFound, ref linkName, ref *ParentId);
                *LinkFound = linkFound ? 1 : 0;
                if (linkFound)
                    CopyString(linkName, LinkName, LinkNameLength);
            });
        }

        private uint CloseHardLinksEnumerationCallback(CBFS_VCB* Vcb, char* FileName)
        {
            return Dispatch(Vcb, () => mOnCloseHardLinksEnumeration(this, new string(FileName)));
        }

        private uint CreateHardLinkCallback(CBFS_VCB* Vcb, char* FileName, char* LinkName)
        {
            return Dispatch(Vcb, () => mOnCreateHardLink(this, new string(FileName), new string(LinkName)));
        }

        private uint FsctlCallback(CBFS_VCB* Vcb, uint FsControlCode, void* InputBuffer, int InputLength, void* OutputBuffer, int OutputLength, int* BytesReturned)
        {
            return Dispatch(Vcb, () =>
            {
                // The output array has OutputLength bytes and is copied back in full;
                // BytesReturned reaches the driver exactly as the handler sets it.
                byte[] outputBuffer = new byte[OutputLength];
                mOnFsctl(this, FsControlCode, new Span<byte>(InputBuffer, InputLength).ToArray(), outputBuffer, ref *BytesReturned);
                outputBuffer.CopyTo(new Span<byte>(OutputBuffer, OutputLength));
            });
        }

        private uint QueryQuotasCallback(CBFS_VCB* Vcb, void* SID, int SIDLength, int* QuotaFound, long* QuotaUsed, long* QuotaThreshold, long* QuotaLimit)
        {
            return Dispatch(Vcb, () =>
            {
                // Starts false; usage, threshold and limit are written in place, and the SID
                // reaches the handler as a copy of SIDLength bytes.
                bool quotaFound = false;
                mOnQueryQuotas(this, new Span<byte>(SID, SIDLength).ToArray(), ref quotaFound, ref *QuotaUsed, ref *QuotaThreshold, ref *QuotaLimit);
                *QuotaFound = quotaFound ? 1 : 0;
            });
        }

        private uint SetQuotasCallback(CBFS_VCB* Vcb, void* SID, int SIDLength, long QuotaThreshold, long QuotaLimit)
        {
            return Dispatch(Vcb, () => mOnSetQuotas(this, new Span<byte>(SID, SIDLength).ToArray(), QuotaThreshold, QuotaLimit));
        }

        private uint QueryQuotasControlInformationCallback(CBFS_VCB* Vcb, long* DefaultQuotaThreshold, long* DefaultQuotaLimit)
        {
            // Both defaults go back through refs that point at the driver's own variables.
            return Dispatch(Vcb, () => mOnQueryQuotasControlInformation(this, ref *DefaultQuotaThreshold, ref *DefaultQuotaLimit));
        }

        private uint SetQuotasControlInformationCallback(CBFS_VCB* Vcb, long DefaultQuotaThreshold, long DefaultQuotaLimit)
        {
            return Dispatch(Vcb, () => mOnSetQuotasControlInformation(this, DefaultQuotaThreshold, DefaultQuotaLimit));
        }

        private uint CloseQuotasEnumerationCallback(CBFS_VCB* Vcb)
        {
            return Dispatch(Vcb, () => mOnCloseQuotas(this));
        }
    }
}
