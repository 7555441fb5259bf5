// STAND-IN, not the real thing. This file stands in for the native CallbackFS driver API and for the
// few Win32 calls (GetLastError, CreateEvent, WaitForSingleObject, CloseHandle) that CallbackFileSystem
// makes: no such driver exists on this machine. It keeps its storages, mounting points, process lists,
// cache settings and requests in memory, and never touches the machine's disks, processes or power.
// Members marked "OS side" do what the OS and the user would (send a request, eject a storage,
// install an icon); only tests and the example use them, nothing in src/.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CallbackFS
{
    public struct CBFS_VCB
    {
        public uint StorageId;
    }

    public struct CBFS_CCB
    {
        public long Handle;
    }

    public struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// What CbFsRegisterCallback is told about the volume. BOOL fields are 0 or 1.
    /// </summary>
    public unsafe struct CBFS_VOLUME_SETTINGS
    {
        public uint SectorSize;
        public uint ClusterSize;
        public char* FileSystemName;
        public uint MaxFileNameLength;
        public uint MaxFilePathLength;
        public uint MinWorkerThreadCount;
        public uint MaxWorkerThreadCount;
        public int SerializeCallbacks;
        public int CallAllOpenCloseCallbacks;
        public int ShortFileNameSupport;
        public int UseFileCreationFlags;
        public int ParallelProcessingAllowed;
        public int CaseSensitiveFileNames;
        public int ChangeTimeAttributeSupported;
        public int AllowAccessToOtherCBFSDisks;
        public int CallSetEndOfFileOnWrite;
        public int CorrectAllocationSize;
        public int HandleAllFsctls;
        public int DiskQuotasSupported;
    }

    // The callback forms. Each returns 0 or a Win32 error code; a string that the callback hands
    // back is written into the caller's buffer of the given length, in characters.
    public unsafe delegate uint CBFS_VOLUME_CALLBACK(CBFS_VCB* Vcb);
    public unsafe delegate uint CBFS_GET_LONGS_CALLBACK(CBFS_VCB* Vcb, long* First, long* Second);
    public unsafe delegate uint CBFS_SET_LONGS_CALLBACK(CBFS_VCB* Vcb, long First, long Second);
    public unsafe delegate uint CBFS_GET_STRING_CALLBACK(CBFS_VCB* Vcb, char* Buffer, int Length);
    public unsafe delegate uint CBFS_GET_UINT_CALLBACK(CBFS_VCB* Vcb, uint* Value);
    public unsafe delegate uint CBFS_NAME_CALLBACK(CBFS_VCB* Vcb, char* FileName);
    public unsafe delegate uint CBFS_TWO_NAMES_CALLBACK(CBFS_VCB* Vcb, char* FileName, char* NewFileName);
    public unsafe delegate uint CBFS_OPEN_CALLBACK(CBFS_VCB* Vcb, char* FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode);
    public unsafe delegate uint CBFS_GET_FILE_INFO_CALLBACK(CBFS_VCB* Vcb, char* FileName, int* FileExists, long* EndOfFile, long* AllocationSize, uint* FileAttributes);
    public unsafe delegate uint CBFS_ENUMERATE_DIRECTORY_CALLBACK(CBFS_VCB* Vcb, char* DirectoryName, char* Mask, int Restart, int* FileFound, char* FileName, int FileNameLength, long* Size, uint* FileAttributes);
    public unsafe delegate uint CBFS_ENUMERATE_NAMES_CALLBACK(CBFS_VCB* Vcb, char* FileName, int* Found, char* FoundName, int FoundNameLength, long* Value);
    public unsafe delegate uint CBFS_SET_LONG_CALLBACK(CBFS_VCB* Vcb, char* FileName, long Value);
    public unsafe delegate uint CBFS_SET_UINT_CALLBACK(CBFS_VCB* Vcb, char* FileName, uint Value);
    public unsafe delegate uint CBFS_GET_BOOL_CALLBACK(CBFS_VCB* Vcb, char* FileName, int* Value);
    public unsafe delegate uint CBFS_READ_WRITE_CALLBACK(CBFS_VCB* Vcb, char* FileName, long Position, void* Buffer, int Length, int* Done);
    public unsafe delegate uint CBFS_SECURITY_CALLBACK(CBFS_VCB* Vcb, char* FileName, uint SecurityInformation, void* SecurityDescriptor, int Length, int* LengthNeeded);
    public unsafe delegate uint CBFS_GET_FILE_NAME_BY_FILE_ID_CALLBACK(CBFS_VCB* Vcb, long FileId, char* FilePath, int Length);
    public unsafe delegate uint CBFS_FSCTL_CALLBACK(CBFS_VCB* Vcb, uint FsControlCode, void* InputBuffer, int InputLength, void* OutputBuffer, int OutputLength, int* BytesReturned);
    public unsafe delegate uint CBFS_QUERY_QUOTAS_CALLBACK(CBFS_VCB* Vcb, void* Sid, int SidLength, int* QuotaFound, long* QuotaUsed, long* QuotaThreshold, long* QuotaLimit);
    public unsafe delegate uint CBFS_SET_QUOTAS_CALLBACK(CBFS_VCB* Vcb, void* Sid, int SidLength, long QuotaThreshold, long QuotaLimit);

    /// <summary>
    /// The callback table handed to CbFsRegisterCallback: function pointers, zero for none.
    /// </summary>
    public struct CBFS_CALLBACKS
    {
        public IntPtr Mount, Unmount, GetVolumeSize, GetVolumeLabel, SetVolumeLabel, GetVolumeId;
        public IntPtr CreateFile, OpenFile, CleanupFile, CloseFile, GetFileInfo, EnumerateDirectory;
        public IntPtr SetAllocationSize, SetEndOfFile, SetFileAttributes, CanFileBeDeleted, DeleteFile;
        public IntPtr RenameOrMoveFile, ReadFile, WriteFile, CloseDirectoryEnumeration;
        public IntPtr CloseNamedStreamsEnumeration, IsDirectoryEmpty, EnumerateNamedStreams;
        public IntPtr SetFileSecurity, GetFileSecurity, GetFileNameByFileId, FlushFile, StorageEjected;
        public IntPtr SetValidDataLength, EnumerateHardLinks, CloseHardLinksEnumeration, CreateHardLink;
        public IntPtr Fsctl, QueryQuotas, SetQuotas, QueryQuotasControlInformation;
        public IntPtr SetQuotasControlInformation, CloseQuotasEnumeration;
    }

    /// <summary>
    /// One storage of the stand-in's table.
    /// </summary>
    public unsafe class CbFsStorage
    {
        public bool Mounted;
        public CBFS_VOLUME_SETTINGS Settings;
        public string FileSystemName;
        public uint Timeout;
        public CBFS_CALLBACKS Callbacks;
        public CBFS_VCB* Vcb;
        public long TotalNumberOfSectors;
        public long NumberOfFreeSectors;
        public string VolumeLabel;
        public uint VolumeId;
        public List<(string Name, uint Flags, LUID AuthenticationId)> MountingPoints = new List<(string, uint, LUID)>();
        public string Icon;
        public List<(string Name, uint Id, bool IncludeChildren, uint DesiredAccess)> GrantedProcesses = new List<(string, uint, bool, uint)>();
        public List<(string Name, uint Id, bool IncludeChildren, uint DesiredAccess)> DeniedProcesses = new List<(string, uint, bool, uint)>();
        public bool ProcessRestriction;
        public uint CacheType;
        public long CacheSize;
        public uint CachePolicy;
        public bool MetaDataCacheDisabled;
        public bool NonexistentFilesCacheDisabled;
        public bool RouteCacheDisabled;
        public uint MaxReadBlockSize;
        public uint MaxWriteBlockSize;
        public long MaxFileSize;
        public List<(string FileName, uint Action)> Notifications = new List<(string, uint)>();
        public IntPtr DestroyedEvent;
    }

    public unsafe static class NativeMethods
    {
        public const uint ERROR_FILE_NOT_FOUND = 2u;
        public const uint ERROR_INVALID_HANDLE = 6u;
        public const uint ERROR_NOT_READY = 21u;
        public const uint ERROR_INVALID_PARAMETER = 87u;
        public const uint ERROR_INSUFFICIENT_BUFFER = 122u;
        public const uint ERROR_BUSY = 170u;
        public const uint ERROR_NOT_FOUND = 1168u;
        public const uint ERROR_INVALID_STATE = 5023u;
        /// <summary>
        /// The stand-in's own code for a registration key that it cannot verify: every key.
        /// </summary>
        public const uint ERROR_KEY_NOT_VERIFIED = 0x20000001u;
        public const uint WAIT_OBJECT_0 = 0u;
        public const uint WAIT_TIMEOUT = 258u;
        public const uint WAIT_FAILED = 0xFFFFFFFFu;
        public const uint INFINITE = 0xFFFFFFFFu;
        public const uint CBFS_SYMLINK_SIMPLE = 65536u;
        private const int MAX_VOLUME_LABEL = 33;

        /// <summary>
        /// The storages by ID. OS side: tests put records here themselves.
        /// </summary>
        public static readonly Dictionary<uint, CbFsStorage> Storages = new Dictionary<uint, CbFsStorage>();
        /// <summary>
        /// Icons installed in the OS. OS side: only a test or the example fills it.
        /// </summary>
        public static readonly HashSet<string> InstalledIcons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every DsShutdownSystem request, recorded and never carried out.
        /// </summary>
        public static readonly List<(uint Timeout, bool ForceAppsClosed, bool Reboot)> ShutdownRequests = new List<(uint, bool, bool)>();

        private static readonly Dictionary<IntPtr, EventWaitHandle> mEvents = new Dictionary<IntPtr, EventWaitHandle>();
        private static long mLastHandle;
        [ThreadStatic] private static uint mLastError;
        [ThreadStatic] private static IntPtr mRequestVcb;
        [ThreadStatic] private static IntPtr mRequestCcb;
        [ThreadStatic] private static IntPtr mRequestToken;

        private static int Fail(uint Error)
        {
            mLastError = Error;
            return 0;
        }

        private static CbFsStorage Find(uint StorageId)
        {
            CbFsStorage storage;
            if (!Storages.TryGetValue(StorageId, out storage))
                Fail(ERROR_INVALID_HANDLE);
            return storage;
        }

        /// <summary>
        /// Runs Change on the storage; it returns 0 or the error that the call fails with.
        /// </summary>
        private static int With(uint StorageId, Func<CbFsStorage, uint> Change)
        {
            CbFsStorage storage = Find(StorageId);
            if (storage == null)
                return 0;
            uint error = Change(storage);
            return error == 0u ? 1 : Fail(error);
        }

        private static T Function<T>(IntPtr Pointer)
        {
            return Marshal.GetDelegateForFunctionPointer<T>(Pointer);
        }

        /// <summary>
        /// Only this class's own failures set the value read here, and successful calls never clear
        /// it. The Win32 GetLastError it imitates reports the last error set by any API call on the
        /// thread.
        /// </summary>
        public static uint GetLastError()
        {
            return mLastError;
        }

        public static int CbFsInitialize(sbyte* ProductName)
        {
            if (ProductName == null || *ProductName == 0)
                return Fail(ERROR_INVALID_PARAMETER);
            return 1;
        }

        /// <summary>
        /// The stand-in cannot verify a registration key, so it refuses every one and creates no
        /// storage: the licence check stays in force.
        /// </summary>
        public static int CbFsCreateStorage(sbyte* RegistrationKey, uint StorageType, uint StorageCharacteristics, Guid* StorageGuid, uint* StorageId)
        {
            return Fail(ERROR_KEY_NOT_VERIFIED);
        }

        public static int CbFsSetStorageDestroyedNotification(uint StorageId, void* Event)
        {
            return With(StorageId, s => { s.DestroyedEvent = (IntPtr)Event; return 0u; });
        }

        public static int CbFsUnsetStorageDestroyedNotification(uint StorageId)
        {
            return With(StorageId, s => { s.DestroyedEvent = IntPtr.Zero; return 0u; });
        }

        /// <summary>
        /// Removes the storage and signals its destroyed event, if one is set.
        /// </summary>
        public static int CbFsDestroyStorage(uint StorageId)
        {
            return With(StorageId, s =>
            {
                Storages.Remove(StorageId);
                if (s.DestroyedEvent != IntPtr.Zero)
                    mEvents[s.DestroyedEvent].Set();
                if (s.Mounted)
                    Unmounted(s);
                return 0u;
            });
        }

        /// <summary>
        /// Mounts the media: keeps the settings and the callbacks, then raises Mount, GetVolumeSize,
        /// GetVolumeLabel and GetVolumeId. The first of them that fails leaves the media unmounted.
        /// </summary>
        public static int CbFsRegisterCallback(uint StorageId, CBFS_VOLUME_SETTINGS* Settings, CBFS_CALLBACKS* Callbacks, uint Timeout)
        {
            CbFsStorage storage = Find(StorageId);
            if (storage == null)
                return 0;
            if (storage.Mounted)
                return Fail(ERROR_BUSY);
            CBFS_CALLBACKS callbacks = *Callbacks;
            CBFS_VCB* vcb = (CBFS_VCB*)Marshal.AllocHGlobal(sizeof(CBFS_VCB));
            vcb->StorageId = StorageId;
            long total = 0, free = 0;
            uint volumeId = 0;
            char* label = stackalloc char[MAX_VOLUME_LABEL];
            label[0] = '\0';
            uint error = 0;
            if (callbacks.Mount != IntPtr.Zero)
                error = Function<CBFS_VOLUME_CALLBACK>(callbacks.Mount)(vcb);
            if (error == 0 && callbacks.GetVolumeSize != IntPtr.Zero)
                error = Function<CBFS_GET_LONGS_CALLBACK>(callbacks.GetVolumeSize)(vcb, &total, &free);
            if (error == 0 && callbacks.GetVolumeLabel != IntPtr.Zero)
                error = Function<CBFS_GET_STRING_CALLBACK>(callbacks.GetVolumeLabel)(vcb, label, MAX_VOLUME_LABEL);
            if (error == 0 && callbacks.GetVolumeId != IntPtr.Zero)
                error = Function<CBFS_GET_UINT_CALLBACK>(callbacks.GetVolumeId)(vcb, &volumeId);
            if (error != 0)
            {
                Marshal.FreeHGlobal((IntPtr)vcb);
                return Fail(error);
            }
            storage.Settings = *Settings;
            storage.Settings.FileSystemName = null;
            storage.FileSystemName = new string(Settings->FileSystemName);
            storage.Timeout = Timeout;
            storage.Callbacks = callbacks;
            storage.Vcb = vcb;
            storage.TotalNumberOfSectors = total;
            storage.NumberOfFreeSectors = free;
            storage.VolumeLabel = new string(label);
            storage.VolumeId = volumeId;
            storage.Mounted = true;
            return 1;
        }

        /// <summary>
        /// Unmounts the media, raising Unmount; an error from it keeps the media mounted unless
        /// Force is set.
        /// </summary>
        public static int CbFsDeregisterCallback(uint StorageId, int Force)
        {
            return With(StorageId, s =>
            {
                if (!s.Mounted)
                    return ERROR_NOT_READY;
                uint error = 0;
                if (s.Callbacks.Unmount != IntPtr.Zero)
                    error = Function<CBFS_VOLUME_CALLBACK>(s.Callbacks.Unmount)(s.Vcb);
                if (error != 0 && Force == 0)
                    return error;
                Unmounted(s);
                return 0u;
            });
        }

        private static void Unmounted(CbFsStorage Storage)
        {
            Marshal.FreeHGlobal((IntPtr)Storage.Vcb);
            Storage.Vcb = null;
            Storage.Callbacks = new CBFS_CALLBACKS();
            Storage.Mounted = false;
        }

        public static int CbFsIsMediaMounted(uint StorageId)
        {
            CbFsStorage storage = Find(StorageId);
            return storage != null && storage.Mounted ? 1 : 0;
        }

        public static int CbFsCreateSimpleSymLink(uint StorageId, char* MountingPoint)
        {
            string name = new string(MountingPoint);
            return With(StorageId, s =>
            {
                s.MountingPoints.Add((name, CBFS_SYMLINK_SIMPLE, new LUID()));
                return 0u;
            });
        }

        public static int CbFsGetMountingPointCount(uint StorageId, int* Count)
        {
            int count = 0;
            int result = With(StorageId, s => { count = s.MountingPoints.Count; return 0u; });
            *Count = count;
            return result;
        }

        public static int CbFsGetMountingPoint(uint StorageId, int Index, char* MountingPoint, int Length, uint* Flags, LUID* AuthenticationId)
        {
            CbFsStorage storage = Find(StorageId);
            if (storage == null)
                return 0;
            if (Index < 0 || Index >= storage.MountingPoints.Count)
                return Fail(ERROR_INVALID_PARAMETER);
            (string name, uint flags, LUID authenticationId) = storage.MountingPoints[Index];
            if (name.Length >= Length)
                return Fail(ERROR_INSUFFICIENT_BUFFER);
            name.AsSpan().CopyTo(new Span<char>(MountingPoint, Length));
            MountingPoint[name.Length] = '\0';
            *Flags = flags;
            *AuthenticationId = authenticationId;
            return 1;
        }

        /// <summary>
        /// Deletes the point of that name and authentication ID; Flags only say how.
        /// </summary>
        public static int CbFsDeleteMountingPoint(uint StorageId, char* MountingPoint, uint Flags, LUID* AuthenticationId)
        {
            string name = new string(MountingPoint);
            LUID authenticationId = *AuthenticationId;
            return With(StorageId, s =>
            {
                int index = s.MountingPoints.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    && p.AuthenticationId.LowPart == authenticationId.LowPart && p.AuthenticationId.HighPart == authenticationId.HighPart);
                if (index < 0)
                    return ERROR_NOT_FOUND;
                s.MountingPoints.RemoveAt(index);
                return 0u;
            });
        }

        public static int CbFsSetIcon(uint StorageId, char* IconId)
        {
            string icon = new string(IconId);
            return With(StorageId, s =>
            {
                if (!InstalledIcons.Contains(icon))
                    return ERROR_FILE_NOT_FOUND;
                s.Icon = icon;
                return 0u;
            });
        }

        public static int CbFsResetIcon(uint StorageId)
        {
            return With(StorageId, s => { s.Icon = null; return 0u; });
        }

        public static int CbFsIconInstalled(char* IconId)
        {
            return InstalledIcons.Contains(new string(IconId)) ? 1 : 0;
        }

        /// <summary>
        /// True for a path on a mounting point of a mounted storage.
        /// </summary>
        public static int CbFsIsCallbackFsVolume(char* VolumePath)
        {
            string path = new string(VolumePath);
            foreach (CbFsStorage storage in Storages.Values)
                if (storage.Mounted && storage.MountingPoints.Exists(p => path.StartsWith(p.Name, StringComparison.OrdinalIgnoreCase)))
                    return 1;
            return 0;
        }

        public static int DsShutdownSystem(uint Timeout, int ForceAppsClosed, int RebootAfterShutdown)
        {
            ShutdownRequests.Add((Timeout, ForceAppsClosed != 0, RebootAfterShutdown != 0));
            return 1;
        }

        private static bool InRequest(CBFS_VCB* Vcb)
        {
            if (mRequestVcb != IntPtr.Zero && mRequestVcb == (IntPtr)Vcb)
                return true;
            Fail(ERROR_INVALID_STATE);
            return false;
        }

        public static void* CbFsGetOriginatorToken(CBFS_VCB* Vcb)
        {
            return InRequest(Vcb) ? (void*)mRequestToken : null;
        }

        public static int CbFsResetTimeout(CBFS_VCB* Vcb, uint Timeout)
        {
            return InRequest(Vcb) ? 1 : 0;
        }

        public static CBFS_CCB* CbFsGetCcb()
        {
            if (mRequestCcb == IntPtr.Zero)
                Fail(ERROR_INVALID_STATE);
            return (CBFS_CCB*)mRequestCcb;
        }

        public static int CbFsReleaseUnusedFiles(uint StorageId)
        {
            return With(StorageId, s => 0u);
        }

        public static int CbFsNotifyChangeFileOutside(uint StorageId, char* FileName, uint Action, int Wait)
        {
            string fileName = new string(FileName);
            return With(StorageId, s => { s.Notifications.Add((fileName, Action)); return 0u; });
        }

        private static uint AddProcess(List<(string Name, uint Id, bool IncludeChildren, uint DesiredAccess)> Processes, string Name, uint Id, int IncludeChildren, uint DesiredAccess)
        {
            Processes.Add((Name, Id, IncludeChildren != 0, DesiredAccess));
            return 0u;
        }

        private static uint RemoveProcess(List<(string Name, uint Id, bool IncludeChildren, uint DesiredAccess)> Processes, string Name, uint Id)
        {
            int index = Processes.FindIndex(p => p.Id == Id && string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return ERROR_NOT_FOUND;
            Processes.RemoveAt(index);
            return 0u;
        }

        public static int CbFsAddAccessGrantedProcessById(uint StorageId, uint ProcessId, int IncludeChildren, uint DesiredAccess)
        {
            return With(StorageId, s => AddProcess(s.GrantedProcesses, "", ProcessId, IncludeChildren, DesiredAccess));
        }

        public static int CbFsAddAccessGrantedProcessByName(uint StorageId, char* ProcessName, int IncludeChildren, uint DesiredAccess)
        {
            string name = new string(ProcessName);
            return With(StorageId, s => AddProcess(s.GrantedProcesses, name, 0u, IncludeChildren, DesiredAccess));
        }

        public static int CbFsAddAccessDeniedProcessById(uint StorageId, uint ProcessId, int IncludeChildren, uint DesiredAccess)
        {
            return With(StorageId, s => AddProcess(s.DeniedProcesses, "", ProcessId, IncludeChildren, DesiredAccess));
        }

        public static int CbFsAddAccessDeniedProcessByName(uint StorageId, char* ProcessName, int IncludeChildren, uint DesiredAccess)
        {
            string name = new string(ProcessName);
            return With(StorageId, s => AddProcess(s.DeniedProcesses, name, 0u, IncludeChildren, DesiredAccess));
        }

        public static int CbFsRemoveAccessGrantedProcessById(uint StorageId, uint ProcessId)
        {
            return With(StorageId, s => RemoveProcess(s.GrantedProcesses, "", ProcessId));
        }

        public static int CbFsRemoveAccessGrantedProcessByName(uint StorageId, char* ProcessName)
        {
            string name = new string(ProcessName);
            return With(StorageId, s => RemoveProcess(s.GrantedProcesses, name, 0u));
        }

        public static int CbFsRemoveAccessDeniedProcessById(uint StorageId, uint ProcessId)
        {
            return With(StorageId, s => RemoveProcess(s.DeniedProcesses, "", ProcessId));
        }

        public static int CbFsRemoveAccessDeniedProcessByName(uint StorageId, char* ProcessName)
        {
            string name = new string(ProcessName);
            return With(StorageId, s => RemoveProcess(s.DeniedProcesses, name, 0u));
        }

        public static int CbFsEnableProcessRestriction(uint StorageId, int Enable)
        {
            return With(StorageId, s => { s.ProcessRestriction = Enable != 0; return 0u; });
        }

        public static int CbFsDisableRouteCache(uint StorageId, int InvalidateRoutedFiles)
        {
            return With(StorageId, s => { s.RouteCacheDisabled = true; return 0u; });
        }

        public static int CbFsSetICacheType(uint StorageId, uint CacheType, long CacheSize)
        {
            return With(StorageId, s =>
            {
                if (CacheType > 2u)
                    return ERROR_INVALID_PARAMETER;
                s.CacheType = CacheType;
                s.CacheSize = CacheSize;
                return 0u;
            });
        }

        public static int CbFsSetICachePolicy(uint StorageId, uint Policy)
        {
            return With(StorageId, s => { s.CachePolicy |= Policy; return 0u; });
        }

        public static int CbFsClearICachePolicy(uint StorageId, uint Policy)
        {
            return With(StorageId, s => { s.CachePolicy &= ~Policy; return 0u; });
        }

        public static int CbFsDisableMetaDataCache(uint StorageId, int Disable)
        {
            return With(StorageId, s => { s.MetaDataCacheDisabled = Disable != 0; return 0u; });
        }

        public static int CbFsDisableNonexistentFilesCache(uint StorageId, int Disable)
        {
            return With(StorageId, s => { s.NonexistentFilesCacheDisabled = Disable != 0; return 0u; });
        }

        public static int CbFsSetMaxReadBlockSize(uint StorageId, uint Size)
        {
            return With(StorageId, s => { s.MaxReadBlockSize = Size; return 0u; });
        }

        public static int CbFsSetMaxWriteBlockSize(uint StorageId, uint Size)
        {
            return With(StorageId, s => { s.MaxWriteBlockSize = Size; return 0u; });
        }

        /// <summary>
        /// A negative limit is refused.
        /// </summary>
        public static int CbFsSetMaxFileSize(uint StorageId, long Size)
        {
            return With(StorageId, s =>
            {
                if (Size < 0)
                    return ERROR_INVALID_PARAMETER;
                s.MaxFileSize = Size;
                return 0u;
            });
        }

        /// <summary>
        /// Matches '*' (any run of characters) and '?' (any one character).
        /// </summary>
        public static int CbFsIsMatchMask(char* Name, char* Mask, int CaseSensitive)
        {
            string name = new string(Name);
            string mask = new string(Mask);
            if (CaseSensitive == 0)
            {
                name = name.ToUpperInvariant();
                mask = mask.ToUpperInvariant();
            }
            return Matches(name, 0, mask, 0) ? 1 : 0;
        }

        private static bool Matches(string Name, int NameIndex, string Mask, int MaskIndex)
        {
            for (; MaskIndex < Mask.Length; MaskIndex++, NameIndex++)
            {
                if (Mask[MaskIndex] == '*')
                {
                    for (int rest = NameIndex; rest <= Name.Length; rest++)
                        if (Matches(Name, rest, Mask, MaskIndex + 1))
                            return true;
                    return false;
                }
                if (NameIndex == Name.Length || (Mask[MaskIndex] != '?' && Mask[MaskIndex] != Name[NameIndex]))
                    return false;
            }
            return NameIndex == Name.Length;
        }

        /// <summary>
        /// EventAttributes and Name are ignored, so every call makes a new, unnamed, in-process
        /// event, and the handle is just a counter stepped by 4. Win32 CreateEvent instead opens
        /// the existing event when the name is already in use, and a named event can be shared with
        /// other processes.
        /// </summary>
        public static void* CreateEvent(void* EventAttributes, int ManualReset, int InitialState, char* Name)
        {
            IntPtr handle = (IntPtr)Interlocked.Add(ref mLastHandle, 4);
            mEvents[handle] = new EventWaitHandle(InitialState != 0, ManualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset);
            return (void*)handle;
        }

        /// <summary>
        /// Only handles that this class's CreateEvent returned can be waited on here; any other
        /// handle gives WAIT_FAILED with ERROR_INVALID_HANDLE. Win32 WaitForSingleObject waits on
        /// any waitable handle, such as a process, thread, mutex or semaphore.
        /// </summary>
        public static uint WaitForSingleObject(void* Handle, uint Milliseconds)
        {
            EventWaitHandle waitHandle;
            if (!mEvents.TryGetValue((IntPtr)Handle, out waitHandle))
            {
                Fail(ERROR_INVALID_HANDLE);
                return WAIT_FAILED;
            }
            return waitHandle.WaitOne(Milliseconds == INFINITE ? -1 : (int)Milliseconds) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
        }

        /// <summary>
        /// Only events made by this class's CreateEvent can be closed here; any other handle fails
        /// with ERROR_INVALID_HANDLE. Win32 CloseHandle closes any kernel object handle.
        /// </summary>
        public static int CloseHandle(void* Handle)
        {
            EventWaitHandle waitHandle;
            if (!mEvents.Remove((IntPtr)Handle, out waitHandle))
                return Fail(ERROR_INVALID_HANDLE);
            waitHandle.Dispose();
            return 1;
        }

        public unsafe delegate uint CBFS_REQUEST(CBFS_VCB* Vcb, CBFS_CALLBACKS Callbacks);

        /// <summary>
        /// OS side: sends one request to a mounted storage. Request calls the registered callback
        /// it wants; while it runs, the request's CCB (holding Handle) and originator token are in
        /// force on this thread. Returns what Request returns.
        /// </summary>
        public static uint SendRequest(uint StorageId, long Handle, IntPtr OriginatorToken, CBFS_REQUEST Request)
        {
            CbFsStorage storage = Storages[StorageId];
            if (!storage.Mounted)
                throw new InvalidOperationException("The storage's media is not mounted.");
            CBFS_CCB ccb;
            ccb.Handle = Handle;
            mRequestVcb = (IntPtr)storage.Vcb;
            mRequestCcb = (IntPtr)(&ccb);
            mRequestToken = OriginatorToken;
            try
            {
                return Request(storage.Vcb, storage.Callbacks);
            }
            finally
            {
                mRequestVcb = mRequestCcb = mRequestToken = IntPtr.Zero;
            }
        }

        /// <summary>
        /// OS side: the user ejects the storage. It is destroyed, its destroyed event signalled,
        /// and StorageEjected raised through its callbacks.
        /// </summary>
        public static void EjectStorage(uint StorageId)
        {
            CbFsStorage storage = Storages[StorageId];
            CBFS_CALLBACKS callbacks = storage.Callbacks;
            CBFS_VCB* vcb = storage.Vcb;
            storage.Vcb = null;
            storage.Mounted = false;
            CbFsDestroyStorage(StorageId);
            if (callbacks.StorageEjected != IntPtr.Zero)
                Function<CBFS_VOLUME_CALLBACK>(callbacks.StorageEjected)(vcb);
            Marshal.FreeHGlobal((IntPtr)vcb);
        }
    }
}
