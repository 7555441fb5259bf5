/*
 * Wraps a native callback file system library in a .NET Component, where one instance owns one
 * native storage identified by mStorageID. That field holds uint.MaxValue while no storage exists.
 * The configuration properties and the On... handler properties mostly just store values, and
 * CheckInactive refuses changes once a storage ID is held; a few cache, block size, file size and
 * restriction settings are also pushed to the native side when Active is true. The public
 * operations marshal .NET strings to unmanaged memory, call NativeMethods, read GetLastError
 * before freeing that memory, and turn a zero native result into ECBFSError. DeleteStorage tears
 * down in a fixed order: mounting points first, then media, then the native storage, and finally
 * it resets the ID.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CallbackFS
{
    public unsafe partial class CallbackFileSystem : Component
    {
        public const short MAX_SHORT_NAME_LENGTH = 12;
        /// <summary>
        /// Checked by the FileSystemName setter: a name of 10 characters is accepted and one of 11
        /// is rejected.
        /// </summary>
        public const short MAX_FILE_SYSTEM_NAME_LENGTH = 10;

        /// <summary>
        /// Storage characteristic flags. Each is a distinct power of two, so several can be
        /// combined with bitwise OR into one value; for example scRemovableMedia | scAllowEjection
        /// = 16 + 32768 = 32784.
        /// </summary>
        public const uint scFloppyDiskette = 1u;
        public const uint scReadOnlyDevice = 2u;
        public const uint scWriteOnceMedia = 8u;
        public const uint scRemovableMedia = 16u;
        public const uint scAutoCreateDriveLetter = 8192u;
        public const uint scShowInEjectionTray = 16384u;
        public const uint scAllowEjection = 32768u;

        /// <summary>
        /// CBFS_MODULE_NET_REDIRECTOR_DLL and CBFS_MODULE_MOUNT_NOTIFIER_DLL reuse the numeric
        /// values of CBFS_SYMLINK_SIMPLE and CBFS_SYMLINK_MOUNT_MANAGER. Each group is therefore a
        /// separate flag space, and values must not be mixed across groups.
        /// </summary>
        public const uint CBFS_MODULE_DRIVER = 2u;
        public const uint CBFS_MODULE_NET_REDIRECTOR_DLL = 65536u;
        public const uint CBFS_MODULE_MOUNT_NOTIFIER_DLL = 131072u;

        /// <summary>
        /// Mounting point flags. DeleteStorage ORs CBFS_SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC into the
        /// flags it reads back from each existing mounting point before deleting that point.
        /// </summary>
        public const uint CBFS_SYMLINK_SIMPLE = 65536u;
        public const uint CBFS_SYMLINK_MOUNT_MANAGER = 131072u;
        public const uint CBFS_SYMLINK_NETWORK = 262144u;
        public const uint CBFS_SYMLINK_LOCAL = 268435456u;
        public const uint CBFS_SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC = 536870912u;

        /// <summary>
        /// Extra options for network mounting points. They occupy the low four bits, apart from the
        /// CBFS_SYMLINK_* values above.
        /// </summary>
        public const uint CBFS_SYMLINK_NETWORK_ALLOW_MAP_AS_DRIVE = 1u;
        public const uint CBFS_SYMLINK_NETWORK_HIDDEN_SHARE = 2u;
        public const uint CBFS_SYMLINK_NETWORK_READ_NETWORK_ACCESS = 4u;
        public const uint CBFS_SYMLINK_NETWORK_WRITE_NETWORK_ACCESS = 8u;

        /// <summary>
        /// File route flags. Each value is a single bit, so the set can be ORed together into one
        /// mask.
        /// </summary>
        public const uint CBFS_ROUTE_FILE_READ_ONLY = 1u;
        public const uint CBFS_ROUTE_FILE_OPEN_CALLBACK = 32u;
        public const uint CBFS_ROUTE_FILE_CLEANUP_CALLBACK = 64u;
        public const uint CBFS_ROUTE_FILE_CLOSE_CALLBACK = 128u;
        public const uint CBFS_ROUTE_FILE_ENUMERATE_DIRECTORY_CALLBACK = 512u;
        public const uint CBFS_ROUTE_FILE_SET_SECURITY_CALLBACK = 1024u;
        public const uint CBFS_ROUTE_FILE_GET_SECURITY_CALLBACK = 2048u;
        public const uint CBFS_ROUTE_FILE_SET_FILE_ATTRIBUTES_CALLBACK = 8192u;
        public const uint CBFS_ROUTE_FILE_SET_FILE_SIZES_CALLBACK = 16384u;
        public const uint CBFS_ROUTE_FILE_SET_VALID_DATA_LENGTH_CALLBACK = 32768u;
        public const uint CBFS_ROUTE_FILE_CREATE_HARD_LINK_CALLBACK = 131072u;
        public const uint CBFS_ROUTE_FILE_QUERY_QUOTA_CALLBACK = 262144u;
        public const uint CBFS_ROUTE_FILE_SET_QUOTA_CALLBACK = 524288u;
        public const uint CBFS_ROUTE_FILE_CAN_FILE_BE_DELETED_CALLBACK = 2097152u;
        public const uint CBFS_ROUTE_FILE_IS_DIRECTORY_EMPTY_CALLBACK = 4194304u;
        public const uint CBFS_ROUTE_FILE_RENAME_CALLBACK = 8388608u;

        /// <summary>
        /// The cache route set repeats the file route values bit for bit, from 1 up to 8388608. A
        /// mask built from one set therefore has the same numeric value in the other.
        /// </summary>
        public const uint CBFS_ROUTE_CACHE_READ_ONLY = 1u;
        public const uint CBFS_ROUTE_CACHE_OPEN_CALLBACK = 32u;
        public const uint CBFS_ROUTE_CACHE_CLEANUP_CALLBACK = 64u;
        public const uint CBFS_ROUTE_CACHE_CLOSE_CALLBACK = 128u;
        public const uint CBFS_ROUTE_CACHE_ENUMERATE_DIRECTORY_CALLBACK = 512u;
        public const uint CBFS_ROUTE_CACHE_SET_SECURITY_CALLBACK = 1024u;
        public const uint CBFS_ROUTE_CACHE_GET_SECURITY_CALLBACK = 2048u;
        public const uint CBFS_ROUTE_CACHE_SET_FILE_ATTRIBUTES_CALLBACK = 8192u;
        public const uint CBFS_ROUTE_CACHE_SET_FILE_SIZES_CALLBACK = 16384u;
        public const uint CBFS_ROUTE_CACHE_SET_VALID_DATA_LENGTH_CALLBACK = 32768u;
        public const uint CBFS_ROUTE_CACHE_CREATE_HARD_LINK_CALLBACK = 131072u;
        public const uint CBFS_ROUTE_CACHE_QUERY_QUOTA_CALLBACK = 262144u;
        public const uint CBFS_ROUTE_CACHE_SET_QUOTA_CALLBACK = 524288u;
        public const uint CBFS_ROUTE_CACHE_CAN_FILE_BE_DELETED_CALLBACK = 2097152u;
        public const uint CBFS_ROUTE_CACHE_IS_DIRECTORY_EMPTY_CALLBACK = 4194304u;
        public const uint CBFS_ROUTE_CACHE_RENAME_CALLBACK = 8388608u;

        /// <summary>
        /// Process-wide flag shared by every instance. Initialize sets it to true only after
        /// CbFsInitialize succeeds.
        /// </summary>
        static bool mInitialized = false;
        /// <summary>
        /// Static, so the key given to SetRegistrationKey applies to all instances in the process,
        /// and the last call wins.
        /// </summary>
        static String mLicenseKey = "";

        private Guid mStorageGuid;
        /// <summary>
        /// The sentinel uint.MaxValue means no native storage is held. CheckActive, CheckInactive,
        /// StoragePresent and DeleteStorage all test against it, and DeleteStorage sets it back to
        /// the sentinel when teardown finishes.
        /// </summary>
        private uint mStorageID;
        private CbFsStorageType mStorageType;
        private int mStorageCharacteristics;
        private bool mSerializeCallbacks;
        /// <summary>
        /// Native volume control block pointer, assigned through the VCB setter and read by
        /// GetOriginatorToken and ResetTimeout.
        /// </summary>
        private nint mVCB;
        /// <summary>
        /// The SerializeCallbacks setter overwrites both worker counts together, setting them to 1
        /// and 1 or to 0 and 0.
        /// </summary>
        private uint mMinWorkerThreadCount;
        private uint mMaxWorkerThreadCount;
        private bool mCallAllOpenCloseCallbacks;
        private bool mProcessRestrictions;
        private bool mShortFileNameSupport;
        private uint mMaxFileNameLength;
        private uint mMaxFilePathLength;
        private uint mSectorSize;
        private uint mClusterSize;
        private uint mMaxReadBlockSize;
        private uint mMaxWriteBlockSize;
        private object mTag;
        /// <summary>
        /// Native event handle. DeleteStorage polls it without waiting, closes it and then sets it
        /// to null, so the same handle is not closed twice.
        /// </summary>
        private void* mStorageDestroyedEvent;
        private bool mFileCacheEnabled;
        private CbFsFileCacheType mFileCacheType;
        /// <summary>
        /// Passed as the size argument of each CbFsSetICacheType call made by FileCacheEnabled and
        /// FileCacheType.
        /// </summary>
        private long mFileCacheSize;
        private bool mMetaDataCacheEnabled;
        private bool mNonexistentFilesCacheEnabled;
        private bool mCorrectAllocationSize;
        private bool mHandleAllFsctls;
        private bool mDiskQuotasSupported;
        private bool mUseFileCreationFlags;
        private bool mAllowParallelProcessing;
        private bool mCaseSensitiveFileNames;
        private bool mChangeTimeAttributeSupported;
        private bool mAllowAccessToOtherCBFSDisks;
        private bool mCallSetEndOfFileOnWrite;
        private string mFileSystemName;
        private long mMaxFileSize;

        /// <summary>
        /// Handler fields. Each is exposed through an On... property whose setter goes through a
        /// Set... method below.
        /// </summary>
        private CbFsMountEvent mOnMount;
        private CbFsUnmountEvent mOnUnmount;
        private CbFsGetVolumeSizeEvent mOnGetVolumeSize;
        private CbFsGetVolumeLabelEvent mOnGetVolumeLabel;
        private CbFsSetVolumeLabelEvent mOnSetVolumeLabel;
        private CbFsGetVolumeIdEvent mOnGetVolumeId;
        private CbFsCreateFileEvent mOnCreateFile;
        private CbFsOpenFileEvent mOnOpenFile;
        private CbFsCleanupFileEvent mOnCleanupFile;
        private CbFsCloseFileEvent mOnCloseFile;
        private CbFsGetFileInfoEvent mOnGetFileInfo;
        private CbFsEnumerateDirectoryEvent mOnEnumerateDirectory;
        private CbFsSetAllocationSizeEvent mOnSetAllocationSize;
        private CbFsSetEndOfFileEvent mOnSetEndOfFile;
        private CbFsSetFileAttributesEvent mOnSetFileAttributes;
        private CbFsCanFileBeDeletedEvent mOnCanFileBeDeleted;
        private CbFsDeleteFileEvent mOnDeleteFile;
        private CbFsRenameOrMoveFileEvent mOnRenameOrMoveFile;
        private CbFsReadFileEvent mOnReadFile;
        private CbFsWriteFileEvent mOnWriteFile;
        private CbFsReadFileNativeEvent mOnReadFileNative;
        private CbFsWriteFileNativeEvent mOnWriteFileNative;
        private CbFsCloseDirectoryEnumerationEvent mOnCloseDirectoryEnumeration;
        private CbFsCloseNamedStreamsEnumerationEvent mOnCloseNamedStreamsEnumeration;
        private CbFsIsDirectoryEmptyEvent mOnIsDirectoryEmpty;
        private CbFsEnumerateNamedStreamsEvent mOnEnumerateNamedStreams;
        private CbFsSetFileSecurityEvent mOnSetFileSecurity;
        private CbFsGetFileSecurityEvent mOnGetFileSecurity;
        private CbFsGetFileNameByFileIdEvent mOnGetFileNameByFileId;
        private CbFsFlushFileEvent mOnFlushFile;
        private CbFsStorageEjectedEvent mOnStorageEjected;
        private CbFsSetValidDataLengthEvent mOnSetValidDataLength;
        private CbFsEnumerateHardLinksEvent mOnEnumerateHardLinks;
        private CbFsCloseHardLinksEnumerationEvent mOnCloseHardLinksEnumeration;
        private CbFsCreateHardLinkEvent mOnCreateHardLink;
        private CbFsFsctlEvent mOnFsctl;
        private CbFsQueryQuotasEvent mOnQueryQuotas;
        private CbFsSetQuotasEvent mOnSetQuotas;
        private CbFsQueryQuotasControlInformationEvent mOnQueryQuotasControlInformation;
        private CbFsSetQuotasControlInformationEvent mOnSetQuotasControlInformation;
        private CbFsCloseQuotasEnumerationEvent mOnCloseQuotas;
        /// <summary>
        /// UnmountMedia clears this list after a successful CbFsDeregisterCallback, and
        /// DeleteStorage clears it at the end. A failing native call throws before the clear, so
        /// the list keeps its contents in that case.
        /// </summary>
        private List<Delegate> mCallbackDelegates;
        private void* mCbFsUserContext;

        /// <summary>
        /// Each Set... handler method below calls CheckInactive first, so a handler can be swapped
        /// only while mStorageID is uint.MaxValue. Once a storage ID is held, assigning throws
        /// errStorageIsActive and the old handler stays in place.
        /// </summary>
        private void SetOnIsDirectoryEmpty(CbFsIsDirectoryEmptyEvent Value)
        {
            CheckInactive();
            mOnIsDirectoryEmpty = Value;
        }

        private void SetOnEnumerateNamedStreams(CbFsEnumerateNamedStreamsEvent Value)
        {
            CheckInactive();
            mOnEnumerateNamedStreams = Value;
        }

        private void SetOnSetSecurity(CbFsSetFileSecurityEvent Value)
        {
            CheckInactive();
            mOnSetFileSecurity = Value;
        }

        private void SetOnGetSecurity(CbFsGetFileSecurityEvent Value)
        {
            CheckInactive();
            mOnGetFileSecurity = Value;
        }

        private void SetOnCanFileBeDeleted(CbFsCanFileBeDeletedEvent Value)
        {
            CheckInactive();
            mOnCanFileBeDeleted = Value;
        }

        private void SetOnCloseDirectoryEnumeration(CbFsCloseDirectoryEnumerationEvent Value)
        {
            CheckInactive();
            mOnCloseDirectoryEnumeration = Value;
        }

        private void SetOnCloseNamedStreamsEnumeration(CbFsCloseNamedStreamsEnumerationEvent Value)
        {
            CheckInactive();
            mOnCloseNamedStreamsEnumeration = Value;
        }

        private void SetOnCleanupFile(CbFsCleanupFileEvent Value)
        {
            CheckInactive();
            mOnCleanupFile = Value;
        }

        private void SetOnCloseFile(CbFsCloseFileEvent Value)
        {
            CheckInactive();
            mOnCloseFile = Value;
        }

        private void SetOnCreateFile(CbFsCreateFileEvent Value)
        {
            CheckInactive();
            mOnCreateFile = Value;
        }

        private void SetOnDeleteFile(CbFsDeleteFileEvent Value)
        {
            CheckInactive();
            mOnDeleteFile = Value;
        }

        private void SetOnEnumerateDirectory(CbFsEnumerateDirectoryEvent Value)
        {
            CheckInactive();
            mOnEnumerateDirectory = Value;
        }

        private void SetOnRead(CbFsReadFileEvent Value)
        {
            CheckInactive();
            mOnReadFile = Value;
        }

        private void SetOnWrite(CbFsWriteFileEvent Value)
        {
            CheckInactive();
            mOnWriteFile = Value;
        }

        private void SetOnReadNative(CbFsReadFileNativeEvent Value)
        {
            CheckInactive();
            mOnReadFileNative = Value;
        }

        private void SetOnWriteNative(CbFsWriteFileNativeEvent Value)
        {
            CheckInactive();
            mOnWriteFileNative = Value;
        }

        private void SetOnGetFileInfo(CbFsGetFileInfoEvent Value)
        {
            CheckInactive();
            mOnGetFileInfo = Value;
        }

        private void SetOnGetVolumeId(CbFsGetVolumeIdEvent Value)
        {
            CheckInactive();
            mOnGetVolumeId = Value;
        }

        private void SetOnGetVolumeLabel(CbFsGetVolumeLabelEvent Value)
        {
            CheckInactive();
            mOnGetVolumeLabel = Value;
        }

        private void SetOnGetVolumeSize(CbFsGetVolumeSizeEvent Value)
        {
            CheckInactive();
            mOnGetVolumeSize = Value;
        }

        private void SetOnMount(CbFsMountEvent Value)
        {
            CheckInactive();
            mOnMount = Value;
        }

        private void SetOnOpenFile(CbFsOpenFileEvent Value)
        {
            CheckInactive();
            mOnOpenFile = Value;
        }

        private void SetOnRenameOrMoveFile(CbFsRenameOrMoveFileEvent Value)
        {
            CheckInactive();
            mOnRenameOrMoveFile = Value;
        }

        private void SetOnSetFileAttributes(CbFsSetFileAttributesEvent Value)
        {
            CheckInactive();
            mOnSetFileAttributes = Value;
        }

        private void SetOnSetAllocationSize(CbFsSetAllocationSizeEvent Value)
        {
            CheckInactive();
            mOnSetAllocationSize = Value;
        }

        private void SetOnSetEndOfFile(CbFsSetEndOfFileEvent Value)
        {
            CheckInactive();
            mOnSetEndOfFile = Value;
        }

        private void SetOnSetVolumeLabel(CbFsSetVolumeLabelEvent Value)
        {
            CheckInactive();
            mOnSetVolumeLabel = Value;
        }

        private void SetOnUnmount(CbFsUnmountEvent Value)
        {
            CheckInactive();
            mOnUnmount = Value;
        }

        private void SetOnGetFileNameByFileId(CbFsGetFileNameByFileIdEvent Value)
        {
            CheckInactive();
            mOnGetFileNameByFileId = Value;
        }

        private void SetOnFlushFile(CbFsFlushFileEvent Value)
        {
            CheckInactive();
            mOnFlushFile = Value;
        }

        /// <summary>
        /// Unlike the other handler setters, this one makes no CheckInactive call, so
        /// OnStorageEjected can be replaced while a storage ID is held.
        /// </summary>
        private void SetOnStorageEjected(CbFsStorageEjectedEvent Value)
        {
            mOnStorageEjected = Value;
        }

        private void SetOnSetValidDataLength(CbFsSetValidDataLengthEvent Value)
        {
            CheckInactive();
            mOnSetValidDataLength = Value;
        }

        private void SetOnEnumerateHardLinks(CbFsEnumerateHardLinksEvent Value)
        {
            CheckInactive();
            mOnEnumerateHardLinks = Value;
        }

        private void SetOnCloseHardLinksEnumeration(CbFsCloseHardLinksEnumerationEvent Value)
        {
            CheckInactive();
            mOnCloseHardLinksEnumeration = Value;
        }

        private void SetOnCreateHardLink(CbFsCreateHardLinkEvent Value)
        {
            CheckInactive();
            mOnCreateHardLink = Value;
        }

        private void SetOnFsctl(CbFsFsctlEvent Value)
        {
            CheckInactive();
            mOnFsctl = Value;
        }

        private void SetOnQueryQuotas(CbFsQueryQuotasEvent Value)
        {
            CheckInactive();
            mOnQueryQuotas = Value;
        }

        private void SetOnSetQuotas(CbFsSetQuotasEvent Value)
        {
            CheckInactive();
            mOnSetQuotas = Value;
        }

        private void SetOnSetQuotasControlInformation(CbFsSetQuotasControlInformationEvent Value)
        {
            CheckInactive();
            mOnSetQuotasControlInformation = Value;
        }

        private void SetOnQueryQuotasControlInformation(CbFsQueryQuotasControlInformationEvent Value)
        {
            CheckInactive();
            mOnQueryQuotasControlInformation = Value;
        }

        /// <summary>
        /// The field behind OnCloseQuotasEnumeration is named mOnCloseQuotas, so search for that
        /// name when tracing this handler.
        /// </summary>
        private void SetOnCloseQuotasEnumeration(CbFsCloseQuotasEnumerationEvent Value)
        {
            CheckInactive();
            mOnCloseQuotas = Value;
        }

        /// <summary>
        /// The value is only stored after CheckInactive; no range or flag check is made, so any int
        /// is accepted.
        /// </summary>
        private void SetStorageCharacteristics(int Value)
        {
            CheckInactive();
            mStorageCharacteristics = Value;
        }

        private void SetStorageType(CbFsStorageType Value)
        {
            CheckInactive();
            mStorageType = Value;
        }

        /// <summary>
        /// Tests only whether a storage ID is held. This is separate from Active, which GetActive
        /// computes.
        /// </summary>
        private bool GetStoragePresent()
        {
            return mStorageID != uint.MaxValue;
        }

        /// <summary>
        /// Despite the name, this tests storage presence rather than Active: it throws
        /// errStorageNotActive when mStorageID is uint.MaxValue.
        /// </summary>
        protected void CheckActive()
        {
            if (mStorageID == uint.MaxValue)
                throw new ECBFSError(ECBFSError.errStorageNotActive);
        }

        /// <summary>
        /// Mirror of CheckActive. It throws errStorageIsActive whenever any storage ID is held, so
        /// guarded settings can only change while none is held, for example after DeleteStorage
        /// resets the ID.
        /// </summary>
        protected void CheckInactive()
        {
            if (mStorageID != uint.MaxValue)
                throw new ECBFSError(ECBFSError.errStorageIsActive);
        }

        public CallbackFileSystem()
        {
            // If ObjectInit throws, initialized stays false and the finally block calls
            // base.Dispose(true) before the exception propagates. That releases the Component's
            // own resources for the half-built object; the override's FreeResources is not
            // reached, because base.Dispose is called directly.
            bool initialized = false;
            try
            {
                ObjectInit();
                initialized = true;
            }
            finally
            {
                if (!initialized)
                    base.Dispose(true);
            }
        }

        public static void SetRegistrationKey(string key)
        {
            mLicenseKey = key;
        }

        public static void Initialize(string ProductName)
        {
            // The product name is marshaled as ANSI, unlike the other strings in this class, which
            // go through StringToHGlobalUni.
            IntPtr productName = Marshal.StringToHGlobalAnsi(ProductName);
            int result = NativeMethods.CbFsInitialize((sbyte*)productName.ToPointer());
            // The error code is read before FreeHGlobal, whose own Win32 call could replace the
            // thread's last error value. The other methods that free a string before throwing
            // follow the same order.
            uint error = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(productName);
            if (result == 0)
                throw new ECBFSError(error);
            // Reached only when CbFsInitialize returned nonzero; on failure the exception skips
            // this line and the flag keeps its previous value.
            mInitialized = true;
        }

        public void SetIcon(string IconId)
        {
            // Requires a storage ID. The icon id string lives in unmanaged memory only for the
            // duration of the native call.
            CheckActive();
            IntPtr iconId = Marshal.StringToHGlobalUni(IconId);
            int result = NativeMethods.CbFsSetIcon(mStorageID, (char*)iconId.ToPointer());
            uint error = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(iconId);
            if (result == 0)
                throw new ECBFSError(error);
            // Keeps this Component reachable until the native call has returned, so its finalizer
            // cannot run mid-call. Most instance methods here end with the same pattern.
            GC.KeepAlive(this);
        }

        public void ResetIcon()
        {
            CheckActive();
            int result = NativeMethods.CbFsResetIcon(mStorageID);
            uint error = NativeMethods.GetLastError();
            if (result == 0)
                throw new ECBFSError(error);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Makes no CheckActive call and throws no error: a zero native result simply yields false.
        /// </summary>
        public bool IconInstalled(string IconId)
        {
            IntPtr iconId = Marshal.StringToHGlobalUni(IconId);
            int result = NativeMethods.CbFsIconInstalled((char*)iconId.ToPointer());
            Marshal.FreeHGlobal(iconId);
            GC.KeepAlive(this);
            return result != 0;
        }

        /// <summary>
        /// Calling this while no storage ID is held does nothing and returns at once.
        /// </summary>
        public void DeleteStorage(bool ForceUnmount)
        {
            if (mStorageID == uint.MaxValue)
                return;

            // A zero-timeout wait polls the event without blocking. If the event is already
            // signaled, only the handle is closed and none of the unmount or destroy calls run. On
            // either branch, the delegate list is cleared and the ID is reset afterwards.
            if (mStorageDestroyedEvent != null && NativeMethods.WaitForSingleObject(mStorageDestroyedEvent, 0u) == NativeMethods.WAIT_OBJECT_0)
            {
                NativeMethods.CloseHandle(mStorageDestroyedEvent);
                mStorageDestroyedEvent = null;
            }
            else
            {
                // The notification is unset before the mounting point count is taken. With
                // ForceUnmount false, any remaining mounting point aborts with an exception before
                // anything is deleted, and mStorageID is left unchanged.
                NativeMethods.CbFsUnsetStorageDestroyedNotification(mStorageID);
                int count = GetMountingPointCount();
                if (!ForceUnmount && count != 0)
                    throw new ECBFSError(5u);

                // Deletes from the highest index down, so removing an entry does not shift the
                // indices still to be visited. With three mounting points, the loop visits 2, 1
                // and then 0.
                for (int index = count - 1; index >= 0; index--)
                {
                    string mountingPoint;
                    uint flags;
                    LUID authenticationId;
                    GetMountingPoint(index, out mountingPoint, out flags, out authenticationId);
                    // Adds the asynchronous drive letter notification flag to whatever flags were
                    // recorded for this mounting point.
                    flags |= CBFS_SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC;
                    DeleteMountingPoint(mountingPoint, flags, authenticationId);
                }

                // Media are unmounted only if Active, and the same ForceUnmount value is passed on
                // to CbFsDeregisterCallback.
                if (Active)
                    UnmountMedia(ForceUnmount);

                // If destruction fails, the exception leaves mStorageID set, so StoragePresent
                // still reports true and the call can be made again.
                if (NativeMethods.CbFsDestroyStorage(mStorageID) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());

                if (mStorageDestroyedEvent != null)
                {
                    NativeMethods.CloseHandle(mStorageDestroyedEvent);
                    mStorageDestroyedEvent = null;
                }
            }
            // Reached on both branches. After the ID reset, CheckInactive passes again and guarded
            // settings can be changed.
            mCallbackDelegates.Clear();
            mStorageID = uint.MaxValue;
        }

        public void DeleteStorage()
        {
            DeleteStorage(false);
        }

        /// <summary>
        /// Makes no CheckActive call. A zero result from CbFsDeregisterCallback throws with the
        /// native error, and the delegate list is cleared only after a successful call.
        /// </summary>
        public void UnmountMedia(bool ForceUnmount)
        {
            if (NativeMethods.CbFsDeregisterCallback(mStorageID, ForceUnmount ? 1 : 0) == 0)
                throw new ECBFSError(NativeMethods.GetLastError());
            mCallbackDelegates.Clear();
            GC.KeepAlive(this);
        }

        public void UnmountMedia()
        {
            UnmountMedia(false);
        }

        /// <summary>
        /// Creates only the simple link form: the name is the only input, so no flags or
        /// authentication id are passed.
        /// </summary>
        public void AddMountingPoint(string MountingPoint)
        {
            CheckActive();
            IntPtr mountingPoint = Marshal.StringToHGlobalUni(MountingPoint);
            int result = NativeMethods.CbFsCreateSimpleSymLink(mStorageID, (char*)mountingPoint.ToPointer());
            uint error = NativeMethods.GetLastError();
            Marshal.FreeHGlobal(mountingPoint);
            if (result == 0)
                throw new ECBFSError(error);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks up the name, flags and authentication id stored for the mounting point at Index,
        /// then deletes it using those same values, so the caller does not have to supply them.
        /// </summary>
        public void DeleteMountingPoint(int Index)
        {
            string mountingPoint;
            uint flags;
            LUID authenticationId;
            GetMountingPoint(Index, out mountingPoint, out flags, out authenticationId);
            DeleteMountingPoint(mountingPoint, flags, authenticationId);
        }

        /// <summary>
        /// Static check that needs no storage. The path is marshaled, tested and freed, and any
        /// nonzero native result means true.
        /// </summary>
        public static bool IsCBFSVolume(string VolumePath)
        {
            IntPtr volumePath = Marshal.StringToHGlobalUni(VolumePath);
            bool result = NativeMethods.CbFsIsCallbackFsVolume((char*)volumePath.ToPointer()) != 0;
            Marshal.FreeHGlobal(volumePath);
            return result;
        }

        /// <summary>
        /// The int timeout is cast to uint, so -1 becomes 4294967295. The two bool arguments are
        /// passed as 1 or 0.
        /// </summary>
        public static bool ShutdownSystem(int dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown)
        {
            return NativeMethods.DsShutdownSystem((uint)dwTimeout, bForceAppsClosed ? 1 : 0, bRebootAfterShutdown ? 1 : 0) != 0;
        }

        /// <summary>
        /// Uses the pointer stored through the VCB setter and makes no CheckActive call. The native
        /// token is returned as an nint without further conversion.
        /// </summary>
        public nint GetOriginatorToken()
        {
            nint token = (nint)NativeMethods.CbFsGetOriginatorToken((CBFS_VCB*)mVCB.ToPointer());
            GC.KeepAlive(this);
            return token;
        }

        /// <summary>
        /// Returns true only when the native call returns exactly 1; any other value, including 2,
        /// gives false.
        /// </summary>
        public bool ReleaseUnusedFiles()
        {
            CheckActive();
            bool result = NativeMethods.CbFsReleaseUnusedFiles(mStorageID) == 1;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Needs a storage ID, checked by CheckActive, as well as the VCB pointer. Timeout is cast
        /// from int to uint, and a zero native result yields false rather than an exception.
        /// </summary>
        public bool ResetTimeout(int Timeout)
        {
            CheckActive();
            int result = NativeMethods.CbFsResetTimeout((CBFS_VCB*)mVCB.ToPointer(), (uint)Timeout);
            GC.KeepAlive(this);
            return result != 0;
        }

        public CbFsHandleInfo GetHandleInfo()
        {
            // A null CCB with last error ERROR_INVALID_STATE becomes an exception. Any other null
            // result returns null and does not throw.
            CBFS_CCB* ccb = NativeMethods.CbFsGetCcb();
            if (ccb != null)
            {
                // Reads a 64-bit value from the start of the native CCB and hands it to
                // CbFsHandleInfoImpl.FromPointer to build the returned object.
                CbFsHandleInfoImpl handleInfo = CbFsHandleInfoImpl.FromPointer(*(long*)ccb);
                GC.KeepAlive(this);
                return handleInfo;
            }
            if (NativeMethods.GetLastError() == NativeMethods.ERROR_INVALID_STATE)
                throw new ECBFSError(NativeMethods.ERROR_INVALID_STATE);
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// The Action enum value is passed to the native call as a uint and Wait as 1 or 0.
        /// Failures are reported only through the false return.
        /// </summary>
        public bool NotifyDirectoryChange(string FileName, CbFsNotifyFileAction Action, bool Wait)
        {
            CheckActive();
            IntPtr fileName = Marshal.StringToHGlobalUni(FileName);
            int result = NativeMethods.CbFsNotifyChangeFileOutside(mStorageID, (char*)fileName.ToPointer(), (uint)Action, Wait ? 1 : 0);
            Marshal.FreeHGlobal(fileName);
            GC.KeepAlive(this);
            return result != 0;
        }

        /// <summary>
        /// Returns the calling thread's last Win32 error. The value is meaningful only right after
        /// a native call on that thread, before another call overwrites it.
        /// </summary>
        public static uint GetLastWin32Error()
        {
            return NativeMethods.GetLastError();
        }

        /// <summary>
        /// Name and id are alternatives: a non-empty name together with a nonzero id throws
        /// ERROR_INVALID_PARAMETER. A nonzero id selects the by-id native call; otherwise the name
        /// is used, even when it is empty. For example, "" with 1234 goes by id, app.exe with 0
        /// goes by name, and app.exe with 1234 throws.
        /// </summary>
        public void AddGrantedProcess(string ProcessName, int ProcessId, bool IncludeChildren, CbFsDesiredAccess DesiredAccess)
        {
            if (string.Compare(ProcessName, string.Empty) != 0 && ProcessId != 0)
                throw new ECBFSError(NativeMethods.ERROR_INVALID_PARAMETER);

            // In the by-id branch no memory needs freeing, so GetLastError is read directly inside
            // the throw.
            if (ProcessId != 0)
            {
                if (NativeMethods.CbFsAddAccessGrantedProcessById(mStorageID, (uint)ProcessId, IncludeChildren ? 1 : 0, (uint)DesiredAccess) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
            }
            else
            {
                IntPtr processName = Marshal.StringToHGlobalUni(ProcessName);
                int result = NativeMethods.CbFsAddAccessGrantedProcessByName(mStorageID, (char*)processName.ToPointer(), IncludeChildren ? 1 : 0, (uint)DesiredAccess);
                uint error = NativeMethods.GetLastError();
                Marshal.FreeHGlobal(processName);
                if (result == 0)
                    throw new ECBFSError(error);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses the same name and id rules and the same branch order as AddGrantedProcess, but adds
        /// the process to the denied list instead.
        /// </summary>
        public void AddDeniedProcess(string ProcessName, int ProcessId, bool IncludeChildren, CbFsDesiredAccess DesiredAccess)
        {
            if (string.Compare(ProcessName, string.Empty) != 0 && ProcessId != 0)
                throw new ECBFSError(NativeMethods.ERROR_INVALID_PARAMETER);

            if (ProcessId != 0)
            {
                if (NativeMethods.CbFsAddAccessDeniedProcessById(mStorageID, (uint)ProcessId, IncludeChildren ? 1 : 0, (uint)DesiredAccess) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
            }
            else
            {
                IntPtr processName = Marshal.StringToHGlobalUni(ProcessName);
                int result = NativeMethods.CbFsAddAccessDeniedProcessByName(mStorageID, (char*)processName.ToPointer(), IncludeChildren ? 1 : 0, (uint)DesiredAccess);
                uint error = NativeMethods.GetLastError();
                Marshal.FreeHGlobal(processName);
                if (result == 0)
                    throw new ECBFSError(error);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses the same exclusivity check as AddGrantedProcess. A nonzero ProcessId removes by id;
        /// otherwise the name is marshaled and removed by name. Removal takes no access mask and no
        /// IncludeChildren flag.
        /// </summary>
        public void DeleteGrantedProcess(string ProcessName, int ProcessId)
        {
            if (string.Compare(ProcessName, string.Empty) != 0 && ProcessId != 0)
                throw new ECBFSError(NativeMethods.ERROR_INVALID_PARAMETER);

            if (ProcessId != 0)
            {
                if (NativeMethods.CbFsRemoveAccessGrantedProcessById(mStorageID, (uint)ProcessId) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
            }
            else
            {
                IntPtr processName = Marshal.StringToHGlobalUni(ProcessName);
                int result = NativeMethods.CbFsRemoveAccessGrantedProcessByName(mStorageID, (char*)processName.ToPointer());
                uint error = NativeMethods.GetLastError();
                Marshal.FreeHGlobal(processName);
                if (result == 0)
                    throw new ECBFSError(error);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Denied-list counterpart of DeleteGrantedProcess, with the same checks and branches.
        /// </summary>
        public void DeleteDeniedProcess(string ProcessName, int ProcessId)
        {
            if (string.Compare(ProcessName, string.Empty) != 0 && ProcessId != 0)
                throw new ECBFSError(NativeMethods.ERROR_INVALID_PARAMETER);

            if (ProcessId != 0)
            {
                if (NativeMethods.CbFsRemoveAccessDeniedProcessById(mStorageID, (uint)ProcessId) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
            }
            else
            {
                IntPtr processName = Marshal.StringToHGlobalUni(ProcessName);
                int result = NativeMethods.CbFsRemoveAccessDeniedProcessByName(mStorageID, (char*)processName.ToPointer());
                uint error = NativeMethods.GetLastError();
                Marshal.FreeHGlobal(processName);
                if (result == 0)
                    throw new ECBFSError(error);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// InvalidateRoutedFiles is passed to the native call as 1 or 0, and a zero result throws
        /// with the native error.
        /// </summary>
        public void DisableRouteCache(bool InvalidateRoutedFiles)
        {
            CheckActive();
            if (NativeMethods.CbFsDisableRouteCache(mStorageID, InvalidateRoutedFiles ? 1 : 0) == 0)
                throw new ECBFSError(NativeMethods.GetLastError());
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Static helper that needs no storage. Both strings are freed after the call, and any
        /// nonzero result means the name matches the mask.
        /// </summary>
        public static bool IsMatchMask(string Name, string Mask, bool CaseSensitive)
        {
            IntPtr name = Marshal.StringToHGlobalUni(Name);
            IntPtr mask = Marshal.StringToHGlobalUni(Mask);
            int result = NativeMethods.CbFsIsMatchMask((char*)name.ToPointer(), (char*)mask.ToPointer(), CaseSensitive ? 1 : 0);
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(mask);
            return result != 0;
        }

        /// <summary>
        /// Write-only. The size is refused only when the storage is Active with the file cache
        /// enabled. Otherwise it is stored and used by the next CbFsSetICacheType call from
        /// FileCacheEnabled or FileCacheType.
        /// </summary>
        public long CacheSize
        {
            set
            {
                if (Active && FileCacheEnabled)
                    throw new ECBFSError("File cache is active!", 5u);
                mFileCacheSize = value;
            }
        }

        /// <summary>
        /// Write-only and applied at once: true sets bit 1 of the native cache policy and false
        /// clears it. Nothing is kept on the managed side.
        /// </summary>
        public bool CachePolicyPurgeOnClose
        {
            set
            {
                CheckActive();
                int result;
                if (value)
                    result = NativeMethods.CbFsSetICachePolicy(mStorageID, 1u);
                else
                    result = NativeMethods.CbFsClearICachePolicy(mStorageID, 1u);
                uint error = NativeMethods.GetLastError();
                if (result == 0)
                    throw new ECBFSError(error);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Follows the same pattern as CachePolicyPurgeOnClose but uses bit 2 of the policy instead
        /// of bit 1, so the two settings are independent.
        /// </summary>
        public bool CachePolicyWriteThrough
        {
            set
            {
                CheckActive();
                int result;
                if (value)
                    result = NativeMethods.CbFsSetICachePolicy(mStorageID, 2u);
                else
                    result = NativeMethods.CbFsClearICachePolicy(mStorageID, 2u);
                uint error = NativeMethods.GetLastError();
                if (result == 0)
                    throw new ECBFSError(error);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Computed by GetActive. This differs from StoragePresent and from what CheckActive tests,
        /// since those look only at the storage ID.
        /// </summary>
        [Browsable(false)]
        public bool Active
        {
            get { return GetActive(); }
        }

        /// <summary>
        /// Queried through GetMountingPointCount on every read rather than cached.
        /// </summary>
        [Browsable(false)]
        public int MountingPointCount
        {
            get { return GetMountingPointCount(); }
        }

        /// <summary>
        /// Stored only, behind CheckInactive, through SetStorageType.
        /// </summary>
        public CbFsStorageType StorageType
        {
            get { return mStorageType; }
            set { SetStorageType(value); }
        }

        [Browsable(false)]
        public bool StoragePresent
        {
            get { return GetStoragePresent(); }
        }

        public int StorageCharacteristics
        {
            get { return mStorageCharacteristics; }
            set { SetStorageCharacteristics(value); }
        }

        /// <summary>
        /// Also rewrites both worker thread counts: true sets min and max to 1, and false sets both
        /// to 0. Setting this after MinWorkerThreadCount or MaxWorkerThreadCount overwrites their
        /// values, and setting those afterwards changes the counts without changing this flag.
        /// </summary>
        public bool SerializeCallbacks
        {
            get { return mSerializeCallbacks; }
            set
            {
                CheckInactive();
                if (value)
                {
                    mMaxWorkerThreadCount = 1u;
                    mMinWorkerThreadCount = 1u;
                }
                else
                {
                    mMaxWorkerThreadCount = 0u;
                    mMinWorkerThreadCount = 0u;
                }
                mSerializeCallbacks = value;
            }
        }

        /// <summary>
        /// Write-only and unguarded: there is no CheckActive or CheckInactive call, so the pointer
        /// can be replaced at any time.
        /// </summary>
        public nint VCB
        {
            set { mVCB = value; }
        }

        /// <summary>
        /// Write-only and guarded by CheckInactive. SerializeCallbacks also writes this field, so
        /// whichever setter runs last wins.
        /// </summary>
        public uint MinWorkerThreadCount
        {
            set
            {
                CheckInactive();
                mMinWorkerThreadCount = value;
            }
        }

        public uint MaxWorkerThreadCount
        {
            set
            {
                CheckInactive();
                mMaxWorkerThreadCount = value;
            }
        }

        /// <summary>
        /// Stores the value first, then pushes it to the native side only when Active. When not
        /// Active, the value is just kept.
        /// </summary>
        public bool ProcessRestrictionsEnabled
        {
            set
            {
                mProcessRestrictions = value;
                if (Active && NativeMethods.CbFsEnableProcessRestriction(mStorageID, value ? 1 : 0) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
                GC.KeepAlive(this);
            }
        }

        public bool CallAllOpenCloseCallbacks
        {
            get { return mCallAllOpenCloseCallbacks; }
            set
            {
                CheckInactive();
                mCallAllOpenCloseCallbacks = value;
            }
        }

        /// <summary>
        /// MaxFileNameLength and MaxFilePathLength are stored without any range check;
        /// CheckInactive is their only guard.
        /// </summary>
        public uint MaxFileNameLength
        {
            get { return mMaxFileNameLength; }
            set
            {
                CheckInactive();
                mMaxFileNameLength = value;
            }
        }

        public uint MaxFilePathLength
        {
            get { return mMaxFilePathLength; }
            set
            {
                CheckInactive();
                mMaxFilePathLength = value;
            }
        }

        /// <summary>
        /// Accepts only multiples of 512 from 512 to 4096, which gives eight valid values. For
        /// example, 1536 passes, 1000 fails the mask test (1000 &amp; 511 = 488), and 8192 is above
        /// the range; any rejected value raises ArgumentException.
        /// </summary>
        public uint SectorSize
        {
            get { return mSectorSize; }
            set
            {
                CheckInactive();
                if (value >= 512u && value <= 4096u && (value & 511u) == 0u)
                    mSectorSize = value;
                else
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// A stored 0 means no separate cluster size, and the getter then reports SectorSize. A
        /// non-zero value must be a multiple of the sector size current at the time of the call:
        /// with SectorSize 4096, 8192 passes and 2048 throws. The check is not repeated if
        /// SectorSize changes later, so set SectorSize first.
        /// </summary>
        public uint ClusterSize
        {
            get { return mClusterSize == 0u ? mSectorSize : mClusterSize; }
            set
            {
                CheckInactive();
                if (value != 0u && value % mSectorSize != 0u)
                    throw new ArgumentException();
                mClusterSize = value;
            }
        }

        /// <summary>
        /// Sets both the read and write limits to one value. When Active, both are also pushed to
        /// the native side, and the native results are not checked.
        /// </summary>
        public uint MaxReadWriteBlockSize
        {
            set
            {
                mMaxReadBlockSize = value;
                mMaxWriteBlockSize = value;
                if (GetActive())
                {
                    NativeMethods.CbFsSetMaxReadBlockSize(mStorageID, value);
                    NativeMethods.CbFsSetMaxWriteBlockSize(mStorageID, value);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The value is stored first and applied natively only when Active; the getter returns the
        /// stored value.
        /// </summary>
        public uint MaxReadBlockSize
        {
            get { return mMaxReadBlockSize; }
            set
            {
                mMaxReadBlockSize = value;
                if (GetActive())
                    NativeMethods.CbFsSetMaxReadBlockSize(mStorageID, value);
                GC.KeepAlive(this);
            }
        }

        public uint MaxWriteBlockSize
        {
            get { return mMaxWriteBlockSize; }
            set
            {
                mMaxWriteBlockSize = value;
                if (GetActive())
                    NativeMethods.CbFsSetMaxWriteBlockSize(mStorageID, value);
                GC.KeepAlive(this);
            }
        }

        public bool ShortFileNameSupport
        {
            get { return mShortFileNameSupport; }
            set
            {
                CheckInactive();
                mShortFileNameSupport = value;
            }
        }

        public bool UseFileCreationFlags
        {
            get { return mUseFileCreationFlags; }
            set
            {
                CheckInactive();
                mUseFileCreationFlags = value;
            }
        }

        public bool ParallelProcessingAllowed
        {
            get { return mAllowParallelProcessing; }
            set
            {
                CheckInactive();
                mAllowParallelProcessing = value;
            }
        }

        public bool CaseSensitiveFileNames
        {
            get { return mCaseSensitiveFileNames; }
            set
            {
                CheckInactive();
                mCaseSensitiveFileNames = value;
            }
        }

        public bool ChangeTimeAttributeSupported
        {
            get { return mChangeTimeAttributeSupported; }
            set
            {
                CheckInactive();
                mChangeTimeAttributeSupported = value;
            }
        }

        public bool AllowAccessToOtherCBFSDisks
        {
            get { return mAllowAccessToOtherCBFSDisks; }
            set
            {
                CheckInactive();
                mAllowAccessToOtherCBFSDisks = value;
            }
        }

        public bool CallSetEndOfFileOnWrite
        {
            get { return mCallSetEndOfFileOnWrite; }
            set
            {
                CheckInactive();
                mCallSetEndOfFileOnWrite = value;
            }
        }

        /// <summary>
        /// The native call takes a disable flag, so the value is inverted: true sends 0 and false
        /// sends 1. The field changes only if the storage is not Active or the native call
        /// succeeds.
        /// </summary>
        public bool MetaDataCacheEnabled
        {
            get { return mMetaDataCacheEnabled; }
            set
            {
                if (Active && NativeMethods.CbFsDisableMetaDataCache(mStorageID, value ? 0 : 1) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
                mMetaDataCacheEnabled = value;
            }
        }

        /// <summary>
        /// When not Active, only the flag is stored. When Active, the value is mapped to a native
        /// cache type (0 for disabled, 1 for fctDefault, 2 for fctUser) and sent together with the
        /// stored cache size. Any other FileCacheType throws ERROR_INVALID_PARAMETER.
        /// </summary>
        public bool FileCacheEnabled
        {
            get { return mFileCacheEnabled; }
            set
            {
                if (Active)
                {
                    uint cacheType;
                    if (!value)
                        cacheType = 0u;
                    else if (mFileCacheType == CbFsFileCacheType.fctDefault)
                        cacheType = 1u;
                    else if (mFileCacheType == CbFsFileCacheType.fctUser)
                        cacheType = 2u;
                    else
                        throw new ECBFSError(NativeMethods.ERROR_INVALID_PARAMETER);

                    // A zero native result throws and skips the assignment below, so
                    // FileCacheEnabled keeps reporting the old value.
                    if (NativeMethods.CbFsSetICacheType(mStorageID, cacheType, mFileCacheSize) == 0)
                        throw new ECBFSError(NativeMethods.GetLastError());
                }
                mFileCacheEnabled = value;
            }
        }

        /// <summary>
        /// Pushed to the native side only when the storage is Active and the file cache is enabled,
        /// using the same 1 and 2 mapping as FileCacheEnabled. In every other case the type is just
        /// stored and used when FileCacheEnabled is next set while Active.
        /// </summary>
        public CbFsFileCacheType FileCacheType
        {
            get { return mFileCacheType; }
            set
            {
                if (Active && FileCacheEnabled)
                {
                    uint cacheType;
                    if (value == CbFsFileCacheType.fctDefault)
                        cacheType = 1u;
                    else if (value == CbFsFileCacheType.fctUser)
                        cacheType = 2u;
                    else
                        throw new ECBFSError(NativeMethods.ERROR_INVALID_PARAMETER);

                    if (NativeMethods.CbFsSetICacheType(mStorageID, cacheType, mFileCacheSize) == 0)
                        throw new ECBFSError(NativeMethods.GetLastError());
                }
                mFileCacheType = value;
            }
        }

        /// <summary>
        /// Uses the same inverted disable-flag pattern as MetaDataCacheEnabled, and the field
        /// changes only after a successful native call or while not Active.
        /// </summary>
        public bool NonexistentFilesCacheEnabled
        {
            get { return mNonexistentFilesCacheEnabled; }
            set
            {
                if (Active && NativeMethods.CbFsDisableNonexistentFilesCache(mStorageID, value ? 0 : 1) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
                mNonexistentFilesCacheEnabled = value;
            }
        }

        public bool CorrectAllocationSize
        {
            get { return mCorrectAllocationSize; }
            set
            {
                CheckInactive();
                mCorrectAllocationSize = value;
            }
        }

        public bool HandleAllFsctls
        {
            get { return mHandleAllFsctls; }
            set
            {
                CheckInactive();
                mHandleAllFsctls = value;
            }
        }

        /// <summary>
        /// Read-only. MountMedia sets it when both OnQueryQuotas and OnSetQuotas are assigned.
        /// </summary>
        public bool HandleDiskQuotas
        {
            get { return mDiskQuotasSupported; }
        }

        /// <summary>
        /// Write-only, and allowed only while no storage ID is held.
        /// </summary>
        public Guid StorageGuid
        {
            set
            {
                CheckInactive();
                mStorageGuid = value;
            }
        }

        [Browsable(false)]
        public object Tag
        {
            get { return mTag; }
            set { mTag = value; }
        }

        /// <summary>
        /// Checks Active rather than calling CheckInactive, so it tests GetActive instead of
        /// storage presence. Names longer than MAX_FILE_SYSTEM_NAME_LENGTH are rejected with
        /// ERROR_INVALID_PARAMETER.
        /// </summary>
        public string FileSystemName
        {
            set
            {
                if (Active)
                    throw new ECBFSError(ECBFSError.errStorageIsActive, 5u);
                if (value.Length > MAX_FILE_SYSTEM_NAME_LENGTH)
                    throw new ECBFSError("String length exceeds max file system name", NativeMethods.ERROR_INVALID_PARAMETER);
                mFileSystemName = value;
            }
        }

        /// <summary>
        /// When Active, the limit is sent to the native side first, and the field is updated only
        /// if that call succeeds. When not Active, the limit is only stored.
        /// </summary>
        public long MaxFileSize
        {
            get { return mMaxFileSize; }
            set
            {
                if (Active && NativeMethods.CbFsSetMaxFileSize(mStorageID, value) == 0)
                    throw new ECBFSError(NativeMethods.GetLastError());
                mMaxFileSize = value;
            }
        }

        /// <summary>
        /// Handler properties. Each getter returns the stored delegate, and each setter goes
        /// through the matching Set... method, which applies CheckInactive except for
        /// OnStorageEjected.
        /// </summary>
        public CbFsIsDirectoryEmptyEvent OnIsDirectoryEmpty
        {
            get { return mOnIsDirectoryEmpty; }
            set { SetOnIsDirectoryEmpty(value); }
        }

        public CbFsEnumerateNamedStreamsEvent OnEnumerateNamedStreams
        {
            get { return mOnEnumerateNamedStreams; }
            set { SetOnEnumerateNamedStreams(value); }
        }

        public CbFsSetFileSecurityEvent OnSetFileSecurity
        {
            get { return mOnSetFileSecurity; }
            set { SetOnSetSecurity(value); }
        }

        public CbFsGetFileSecurityEvent OnGetFileSecurity
        {
            get { return mOnGetFileSecurity; }
            set { SetOnGetSecurity(value); }
        }

        public CbFsMountEvent OnMount
        {
            get { return mOnMount; }
            set { SetOnMount(value); }
        }

        public CbFsUnmountEvent OnUnmount
        {
            get { return mOnUnmount; }
            set { SetOnUnmount(value); }
        }

        public CbFsGetVolumeSizeEvent OnGetVolumeSize
        {
            get { return mOnGetVolumeSize; }
            set { SetOnGetVolumeSize(value); }
        }

        public CbFsGetVolumeLabelEvent OnGetVolumeLabel
        {
            get { return mOnGetVolumeLabel; }
            set { SetOnGetVolumeLabel(value); }
        }

        public CbFsSetVolumeLabelEvent OnSetVolumeLabel
        {
            get { return mOnSetVolumeLabel; }
            set { SetOnSetVolumeLabel(value); }
        }

        public CbFsGetVolumeIdEvent OnGetVolumeId
        {
            get { return mOnGetVolumeId; }
            set { SetOnGetVolumeId(value); }
        }

        public CbFsCreateFileEvent OnCreateFile
        {
            get { return mOnCreateFile; }
            set { SetOnCreateFile(value); }
        }

        public CbFsOpenFileEvent OnOpenFile
        {
            get { return mOnOpenFile; }
            set { SetOnOpenFile(value); }
        }

        public CbFsCleanupFileEvent OnCleanupFile
        {
            get { return mOnCleanupFile; }
            set { SetOnCleanupFile(value); }
        }

        public CbFsCloseFileEvent OnCloseFile
        {
            get { return mOnCloseFile; }
            set { SetOnCloseFile(value); }
        }

        public CbFsGetFileInfoEvent OnGetFileInfo
        {
            get { return mOnGetFileInfo; }
            set { SetOnGetFileInfo(value); }
        }

        public CbFsEnumerateDirectoryEvent OnEnumerateDirectory
        {
            get { return mOnEnumerateDirectory; }
            set { SetOnEnumerateDirectory(value); }
        }

        public CbFsCloseDirectoryEnumerationEvent OnCloseDirectoryEnumeration
        {
            get { return mOnCloseDirectoryEnumeration; }
            set { SetOnCloseDirectoryEnumeration(value); }
        }

        public CbFsCloseNamedStreamsEnumerationEvent OnCloseNamedStreamsEnumeration
        {
            get { return mOnCloseNamedStreamsEnumeration; }
            set { SetOnCloseNamedStreamsEnumeration(value); }
        }

        public CbFsSetAllocationSizeEvent OnSetAllocationSize
        {
            get { return mOnSetAllocationSize; }
            set { SetOnSetAllocationSize(value); }
        }

        public CbFsSetEndOfFileEvent OnSetEndOfFile
        {
            get { return mOnSetEndOfFile; }
            set { SetOnSetEndOfFile(value); }
        }

        public CbFsSetFileAttributesEvent OnSetFileAttributes
        {
            get { return mOnSetFileAttributes; }
            set { SetOnSetFileAttributes(value); }
        }

        public CbFsCanFileBeDeletedEvent OnCanFileBeDeleted
        {
            get { return mOnCanFileBeDeleted; }
            set { SetOnCanFileBeDeleted(value); }
        }

        public CbFsDeleteFileEvent OnDeleteFile
        {
            get { return mOnDeleteFile; }
            set { SetOnDeleteFile(value); }
        }

        public CbFsRenameOrMoveFileEvent OnRenameOrMoveFile
        {
            get { return mOnRenameOrMoveFile; }
            set { SetOnRenameOrMoveFile(value); }
        }

        public CbFsReadFileEvent OnReadFile
        {
            get { return mOnReadFile; }
            set { SetOnRead(value); }
        }

        public CbFsWriteFileEvent OnWriteFile
        {
            get { return mOnWriteFile; }
            set { SetOnWrite(value); }
        }

        public CbFsReadFileNativeEvent OnReadFileNative
        {
            get { return mOnReadFileNative; }
            set { SetOnReadNative(value); }
        }

        public CbFsWriteFileNativeEvent OnWriteFileNative
        {
            get { return mOnWriteFileNative; }
            set { SetOnWriteNative(value); }
        }

        public CbFsGetFileNameByFileIdEvent OnGetFileNameByFileId
        {
            get { return mOnGetFileNameByFileId; }
            set { SetOnGetFileNameByFileId(value); }
        }

        public CbFsFlushFileEvent OnFlushFile
        {
            get { return mOnFlushFile; }
            set { SetOnFlushFile(value); }
        }

        public CbFsStorageEjectedEvent OnStorageEjected
        {
            get { return mOnStorageEjected; }
            set { SetOnStorageEjected(value); }
        }

        public CbFsSetValidDataLengthEvent OnSetValidDataLength
        {
            get { return mOnSetValidDataLength; }
            set { SetOnSetValidDataLength(value); }
        }

        public CbFsEnumerateHardLinksEvent OnEnumerateHardLinks
        {
            get { return mOnEnumerateHardLinks; }
            set { SetOnEnumerateHardLinks(value); }
        }

        public CbFsCloseHardLinksEnumerationEvent OnCloseHardLinksEnumeration
        {
            get { return mOnCloseHardLinksEnumeration; }
            set { SetOnCloseHardLinksEnumeration(value); }
        }

        public CbFsCreateHardLinkEvent OnCreateHardLink
        {
            get { return mOnCreateHardLink; }
            set { SetOnCreateHardLink(value); }
        }

        public CbFsFsctlEvent OnFsctl
        {
            get { return mOnFsctl; }
            set { SetOnFsctl(value); }
        }

        public CbFsQueryQuotasEvent OnQueryQuotas
        {
            get { return mOnQueryQuotas; }
            set { SetOnQueryQuotas(value); }
        }

        public CbFsSetQuotasEvent OnSetQuotas
        {
            get { return mOnSetQuotas; }
            set { SetOnSetQuotas(value); }
        }

        public CbFsSetQuotasControlInformationEvent OnSetQuotasControlInformation
        {
            get { return mOnSetQuotasControlInformation; }
            set { SetOnSetQuotasControlInformation(value); }
        }

        public CbFsQueryQuotasControlInformationEvent OnQueryQuotasControlInformation
        {
            get { return mOnQueryQuotasControlInformation; }
            set { SetOnQueryQuotasControlInformation(value); }
        }

        public CbFsCloseQuotasEnumerationEvent OnCloseQuotasEnumeration
        {
            get { return mOnCloseQuotas; }
            set { SetOnCloseQuotasEnumeration(value); }
        }

        /// <summary>
        /// On explicit disposal, FreeResources runs first and base.Dispose(true) follows in a
        /// finally block, even if FreeResources throws. On the finalizer path only
        /// base.Dispose(false) runs, so FreeResources is not called from there.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    FreeResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
