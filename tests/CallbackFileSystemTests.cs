/*
 * Tests drive the CallbackFileSystem wrapper against NativeMethods. The tests read NativeMethods'
 * Storages dictionary, InstalledIcons list and ShutdownRequests list to see what the wrapper
 * handed over. Behind seeds a storage record and binds a component to it through reflection, so
 * mounting, serving and storage management can be tested without an accepted registration key.
 * Serving tests push requests through NativeMethods.SendRequest and call the function pointers
 * registered in the storage's callback table. They then check each result code and what the
 * assigned handlers saw. Static state such as the initialized flag and the id counter also lives
 * across test classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// The stand-in's table of storages is shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallbackFS.Tests
{
    /// <summary>
    /// The stand-in refuses every registration key, so tests that need a storage begin behind the
    /// licence check: they put a storage record into the stand-in's table and bind the component
    /// to it, as CreateStorage does once a key is accepted.
    /// </summary>
    internal static unsafe class Behind
    {
        /// <summary>
        /// Last storage id handed out. Bind pre-increments it, so the first id is 1 and each bound
        /// storage gets a new key.
        /// </summary>
        private static uint mLastId;

        /// <summary>
        /// Stores a fresh CbFsStorage under a new id, creates an event and gives it to that storage
        /// as its destroyed notification. It then writes the id and the boxed event pointer into
        /// the component's private fields. Afterwards the setters treat the storage as present and
        /// MountMedia can proceed. The returned id lets tests read the record back from
        /// NativeMethods.Storages.
        /// </summary>
        public static uint Bind(CallbackFileSystem Cbfs)
        {
            uint id = ++mLastId;
            NativeMethods.Storages[id] = new CbFsStorage();
            void* destroyedEvent = NativeMethods.CreateEvent(null, 1, 0, null);
            NativeMethods.CbFsSetStorageDestroyedNotification(id, destroyedEvent);
            // The field names must match private members of CallbackFileSystem exactly. Otherwise
            // GetField returns null and SetValue throws NullReferenceException.
            Field("mStorageID").SetValue(Cbfs, id);
            // The field is typed void*, so reflection can only store the raw pointer once
            // Pointer.Box has wrapped it.
            Field("mStorageDestroyedEvent").SetValue(Cbfs, Pointer.Box(destroyedEvent, typeof(void*)));
            return id;
        }

        /// <summary>
        /// Finds a non-public field of either kind. Static fields such as mInitialized are then set
        /// with a null target, instance fields with the component.
        /// </summary>
        public static FieldInfo Field(string Name)
        {
            return typeof(CallbackFileSystem).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        }

        /// <summary>
        /// Turns a pointer from the storage's callback table back into a delegate, so a test can
        /// call the wrapper's handler as the native side would. T must match the signature the
        /// pointer was made from.
        /// </summary>
        public static T Fn<T>(IntPtr Pointer)
        {
            return Marshal.GetDelegateForFunctionPointer<T>(Pointer);
        }

        /// <summary>
        /// Requires Call to throw exactly ECBFSError, since Assert.Throws fails on no throw or a
        /// derived type. Returns the carried error code.
        /// </summary>
        public static uint Code(Action Call)
        {
            return Assert.Throws<ECBFSError>(Call).ErrorCode;
        }
    }

    /// <summary>
    /// Static start-up calls, and the rule that configuration is frozen once a storage exists.
    /// </summary>
    public class SetupAndConfigurationTests
    {
        [Fact]
        public void InitializeTurnsANativeFailureIntoECBFSErrorWithItsCode()
        {
            // The empty-name failure must surface both as the exception's code and through
            // GetLastWin32Error afterwards.
            Assert.Equal(87u, Behind.Code(() => CallbackFileSystem.Initialize("")));
            Assert.Equal(87u, CallbackFileSystem.GetLastWin32Error());
            // Initializing with a valid name restores the shared initialized state for tests that
            // run later.
            CallbackFileSystem.Initialize("CallbackFS.Tests");
        }

        [Fact]
        public void CreateStorageNeedsInitializeAndIsRefusedByTheLicenceCheck()
        {
            // Clears the static flag, so the first CreateStorage fails with 21 before any key is
            // looked at.
            Behind.Field("mInitialized").SetValue(null, false);
            CallbackFileSystem cbfs = new CallbackFileSystem();
            Assert.Equal(21u, Behind.Code(() => cbfs.CreateStorage()));
            CallbackFileSystem.Initialize("CallbackFS.Tests");
            CallbackFileSystem.SetRegistrationKey("any key");
            // Once initialized and given a key, CreateStorage gets past that check, is refused
            // with ERROR_KEY_NOT_VERIFIED instead, and leaves no storage.
            Assert.Equal(NativeMethods.ERROR_KEY_NOT_VERIFIED, Behind.Code(() => cbfs.CreateStorage()));
            Assert.False(cbfs.StoragePresent);
        }

        [Fact]
        public void SettersKeepTheirRulesAndAllThrowOnceAStorageExists()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // ClusterSize reads as the sector size while unset: 512 on a new component, 4096 after
            // SectorSize becomes 4096.
            Assert.Equal(512u, cbfs.ClusterSize);
            // The setter checks the value: 1000 and 8192 raise ArgumentException, 4096 is
            // accepted, and a cluster size of 1000 is refused too.
            Assert.Throws<ArgumentException>(() => cbfs.SectorSize = 1000);
            Assert.Throws<ArgumentException>(() => cbfs.SectorSize = 8192);
            Assert.Throws<ArgumentException>(() => cbfs.ClusterSize = 1000);
            cbfs.SectorSize = 4096;
            Assert.Equal(4096u, cbfs.ClusterSize);
            // An eleven-character name is refused with ECBFSError code 87, not ArgumentException,
            // even with no storage present.
            Assert.Equal(87u, Behind.Code(() => cbfs.FileSystemName = "ELEVENCHARS"));
            Behind.Bind(cbfs);
            Action[] setters =
            {
                () => cbfs.SectorSize = 512, () => cbfs.ClusterSize = 0, () => cbfs.SerializeCallbacks = true,
                () => cbfs.MinWorkerThreadCount = 1, () => cbfs.MaxWorkerThreadCount = 1,
                () => cbfs.StorageType = CbFsStorageType.stCDROM, () => cbfs.StorageCharacteristics = 0,
                () => cbfs.StorageGuid = Guid.Empty, () => cbfs.CallAllOpenCloseCallbacks = true,
                () => cbfs.MaxFileNameLength = 255, () => cbfs.MaxFilePathLength = 1024,
                () => cbfs.ShortFileNameSupport = true, () => cbfs.UseFileCreationFlags = true,
                () => cbfs.ParallelProcessingAllowed = true, () => cbfs.CaseSensitiveFileNames = true,
                () => cbfs.ChangeTimeAttributeSupported = true, () => cbfs.AllowAccessToOtherCBFSDisks = true,
                () => cbfs.CallSetEndOfFileOnWrite = true, () => cbfs.CorrectAllocationSize = true,
                () => cbfs.HandleAllFsctls = true, () => cbfs.OnOpenFile = null, () => cbfs.OnMount = null,
            };
            // These failures are identified by the message constant errStorageIsActive, so the
            // message is compared, not a code.
            foreach (Action setter in setters)
                Assert.Equal(ECBFSError.errStorageIsActive, Assert.Throws<ECBFSError>(setter).Message);
            // OnStorageEjected stays assignable after binding; the test fails if this throws.
            cbfs.OnStorageEjected = null;
        }
    }

    /// <summary>
    /// Mounting, unmounting and serving requests, which SendRequest delivers to the callbacks that
    /// MountMedia registers.
    /// </summary>
    public unsafe class MountAndServeTests
    {
        [Fact]
        public void MountMediaHandsOverTheSettingsAndAssignedHandlersAndUnmountRaisesOnUnmount()
        {
            List<string> raised = new List<string>();
            CallbackFileSystem cbfs = new CallbackFileSystem();
            cbfs.SectorSize = 1024;
            cbfs.FileSystemName = "TESTFS";
            cbfs.MinWorkerThreadCount = 4;
            cbfs.SerializeCallbacks = true;
            cbfs.CaseSensitiveFileNames = true;
            cbfs.MaxReadBlockSize = 65536;
            cbfs.MetaDataCacheEnabled = true;
            cbfs.OnMount = s => raised.Add("mount");
            cbfs.OnUnmount = s => raised.Add("unmount");
            // MountMedia must copy these answers into the storage: 100 total and 40 free sectors,
            // label Virtual, id 0x1234.
            cbfs.OnGetVolumeSize = (CallbackFileSystem s, ref long total, ref long free) => { total = 100; free = 40; };
            cbfs.OnGetVolumeLabel = (CallbackFileSystem s, ref string label) => label = "Virtual";
            cbfs.OnGetVolumeId = (CallbackFileSystem s, ref uint id) => id = 0x1234u;
            // With both quota handlers assigned, HandleDiskQuotas reads true and
            // DiskQuotasSupported reaches the settings, as checked after mounting.
            cbfs.OnQueryQuotas = (CallbackFileSystem s, byte[] sid, ref bool found, ref long used, ref long threshold, ref long limit) => { };
            cbfs.OnSetQuotas = (s, sid, threshold, limit) => { };
            // Binding comes after configuration, because every setter above would throw once a
            // storage is present.
            uint id = Behind.Bind(cbfs);
            CbFsStorage storage = NativeMethods.Storages[id];

            cbfs.MountMedia(5000);
            Assert.True(cbfs.Active);
            Assert.True(cbfs.HandleDiskQuotas);
            Assert.Equal(("Virtual", 100L, 40L, 0x1234u), (storage.VolumeLabel, storage.TotalNumberOfSectors, storage.NumberOfFreeSectors, storage.VolumeId));
            CBFS_VOLUME_SETTINGS settings = storage.Settings;
            // Cluster size follows the 1024-byte sectors. With SerializeCallbacks on, both worker
            // counts arrive as 1 although the minimum was set to 4. The mount timeout of 5000
            // arrives as given.
            Assert.Equal((1024u, 1024u, "TESTFS", 1u, 1u, 1, 1, 5000u),
                (settings.SectorSize, settings.ClusterSize, storage.FileSystemName, settings.MinWorkerThreadCount,
                 settings.MaxWorkerThreadCount, settings.CaseSensitiveFileNames, settings.DiskQuotasSupported, storage.Timeout));
            Assert.Equal(65536u, storage.MaxReadBlockSize);
            // MetaDataCacheEnabled true is stored inverted, as MetaDataCacheDisabled false.
            Assert.False(storage.MetaDataCacheDisabled);
            // Only assigned handlers get a function pointer: QueryQuotas does, while OpenFile,
            // never assigned here, stays zero.
            Assert.NotEqual(IntPtr.Zero, storage.Callbacks.QueryQuotas);
            Assert.Equal(IntPtr.Zero, storage.Callbacks.OpenFile);
            // While mounted, renaming fails with code 5 rather than the errStorageIsActive
            // message.
            Assert.Equal(5u, Behind.Code(() => cbfs.FileSystemName = "OTHER"));

            cbfs.UnmountMedia();
            // OnMount was raised by MountMedia and OnUnmount by UnmountMedia, in that order.
            Assert.Equal(new[] { "mount", "unmount" }, raised);
            Assert.False(cbfs.Active);
        }

        [Fact]
        public void AFailingMountHandlerFailsMountMediaWithItsCode()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // The handler's ECBFSError code becomes MountMedia's failure code, and the component
            // is not left active.
            cbfs.OnMount = s => throw new ECBFSError(21u);
            Behind.Bind(cbfs);
            Assert.Equal(21u, Behind.Code(() => cbfs.MountMedia(0)));
            Assert.False(cbfs.Active);
        }

        [Fact]
        public void FileRequestsReachTheirHandlersAndTheirResultsComeBack()
        {
            // Files in memory, keyed by full path; a.txt starts as "hello".
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { ["\\a.txt"] = Encoding.ASCII.GetBytes("hello") };
            (string Name, long Handle, nint Token, bool Reset) opened = default;
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // Records what GetHandleInfo, GetOriginatorToken and ResetTimeout return during a
            // request; handle 7 and token 42 come from SendRequest.
            cbfs.OnOpenFile = (s, name, access, attributes, share) =>
                opened = (name, s.GetHandleInfo().Handle, s.GetOriginatorToken(), s.ResetTimeout(1000));
            cbfs.OnReadFile = (CallbackFileSystem s, string name, long position, byte[] buffer, int count, ref int read) =>
            {
                // Example: 16 bytes asked at position 1 of "hello" gives read = min(16, 5 - 1) =
                // 4, that is "ello".
                read = Math.Min(count, files[name].Length - (int)position);
                Array.Copy(files[name], position, buffer, 0, read);
            };
            cbfs.OnWriteFile = (CallbackFileSystem s, string name, long position, byte[] buffer, int count, ref int written) =>
            {
                // Replaces the content with the passed buffer. The later check for "bye" therefore
                // also shows the buffer holds exactly count bytes.
                files[name] = buffer;
                written = count;
            };
            cbfs.OnEnumerateDirectory = (CallbackFileSystem s, string directory, string mask, bool restart, ref bool found, ref string name, ref long size, ref uint attributes) =>
            {
                // Reports one entry, and only on the restarting call whose mask matches
                // case-insensitively, so "*.TXT" finds a.txt.
                found = restart && CallbackFileSystem.IsMatchMask("a.txt", mask, false);
                name = "a.txt";
                size = files["\\a.txt"].Length;
            };
            // Close, cleanup and flush fail in three ways, to show at the end how each exception
            // becomes a result code.
            cbfs.OnCloseFile = (s, name) => throw new ECBFSError(5u);
            cbfs.OnCleanupFile = (s, name) => throw new InvalidOperationException();
            cbfs.OnFlushFile = (s, name) => throw new ECBFSError(ECBFSError.errStorageNotActive);
            uint id = Behind.Bind(cbfs);
            cbfs.MountMedia(0);

            // SendRequest gives the lambda the volume context and callback table, using handle 7
            // and token 42; the lambda's return value is the request's result.
            Assert.Equal(0u, NativeMethods.SendRequest(id, 7, 42, (vcb, cb) =>
            {
                // Pins the path so its char pointer can be passed as the native file name.
                fixed (char* name = "\\a.txt")
                    return Behind.Fn<CBFS_OPEN_CALLBACK>(cb.OpenFile)(vcb, name, 1u, 0u, 0u);
            }));
            Assert.Equal(("\\a.txt", 7L, (nint)42, true), opened);
            // With no request in progress, GetHandleInfo fails with code 5023.
            Assert.Equal(5023u, Behind.Code(() => cbfs.GetHandleInfo()));

            string text = null;
            Assert.Equal(0u, NativeMethods.SendRequest(id, 7, 42, (vcb, cb) =>
            {
                // The buffer is larger than the file, so the returned read count, not 16, bounds
                // the decoded text.
                byte* buffer = stackalloc byte[16];
                int read;
                fixed (char* name = "\\a.txt")
                {
                    uint result = Behind.Fn<CBFS_READ_WRITE_CALLBACK>(cb.ReadFile)(vcb, name, 1, buffer, 16, &read);
                    text = Encoding.ASCII.GetString(buffer, read);
                    return result;
                }
            }));
            Assert.Equal("ello", text);

            int written = 0;
            Assert.Equal(0u, NativeMethods.SendRequest(id, 7, 42, (vcb, cb) =>
            {
                int done;
                fixed (char* name = "\\a.txt")
                fixed (byte* data = Encoding.ASCII.GetBytes("bye"))
                {
                    // Writes three bytes at position 0; the written count comes back through the
                    // done pointer.
                    uint result = Behind.Fn<CBFS_READ_WRITE_CALLBACK>(cb.WriteFile)(vcb, name, 0, data, 3, &done);
                    written = done;
                    return result;
                }
            }));
            Assert.Equal((3, "bye"), (written, Encoding.ASCII.GetString(files["\\a.txt"])));

            (string Name, long Size) listed = default;
            Assert.Equal(0u, NativeMethods.SendRequest(id, 8, 42, (vcb, cb) =>
            {
                // The 260-char buffer's length is passed alongside it as its capacity.
                char* found = stackalloc char[260];
                int fileFound;
                long size;
                uint attributes;
                fixed (char* directory = "\\")
                fixed (char* mask = "*.TXT")
                {
                    // restart is 1, which the handler needs before it reports a match; fileFound
                    // comes back nonzero when an entry was found.
                    uint result = Behind.Fn<CBFS_ENUMERATE_DIRECTORY_CALLBACK>(cb.EnumerateDirectory)(vcb, directory, mask, 1, &fileFound, found, 260, &size, &attributes);
                    // new string(char*) reads up to a null char, so this relies on the wrapper
                    // terminating the name it writes.
                    listed = (fileFound != 0 ? new string(found) : null, size);
                    return result;
                }
            }));
            // Size 3 is the length after "bye" replaced "hello".
            Assert.Equal(("a.txt", 3L), listed);

            CBFS_NAME_CALLBACK close = Behind.Fn<CBFS_NAME_CALLBACK>(NativeMethods.Storages[id].Callbacks.CloseFile);
            CBFS_NAME_CALLBACK cleanup = Behind.Fn<CBFS_NAME_CALLBACK>(NativeMethods.Storages[id].Callbacks.CleanupFile);
            // An ECBFSError with code 5 returns 5 to the caller.
            Assert.Equal(5u, NativeMethods.SendRequest(id, 7, 42, (vcb, cb) => close(vcb, null)));
            // An exception of another type does not cross to the native side; it returns 1359.
            Assert.Equal(1359u, NativeMethods.SendRequest(id, 7, 42, (vcb, cb) => cleanup(vcb, null)));
            CBFS_NAME_CALLBACK flush = Behind.Fn<CBFS_NAME_CALLBACK>(NativeMethods.Storages[id].Callbacks.FlushFile);
            // An ECBFSError built from a message string also returns 1359.
            Assert.Equal(1359u, NativeMethods.SendRequest(id, 7, 42, (vcb, cb) => flush(vcb, null)));
        }

        [Fact]
        public void AReadUsesTheNativeHandlerWhereOneIsAssigned()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // This handler would fail with code 1, so result 0 with byte 42 shows the
            // native-buffer handler served the read.
            cbfs.OnReadFile = (CallbackFileSystem s, string name, long position, byte[] buffer, int count, ref int read) => throw new ECBFSError(1u);
            cbfs.OnReadFileNative = (CallbackFileSystem s, string name, long position, IntPtr buffer, int count, ref int read) =>
            {
                Marshal.WriteByte(buffer, 0, 42);
                read = 1;
            };
            uint id = Behind.Bind(cbfs);
            cbfs.MountMedia(0);
            byte value = 0;
            Assert.Equal(0u, NativeMethods.SendRequest(id, 1, 0, (vcb, cb) =>
            {
                byte buffer;
                int read;
                // A null name and a one-byte stack buffer suffice, since the native handler
                // ignores the name.
                uint result = Behind.Fn<CBFS_READ_WRITE_CALLBACK>(cb.ReadFile)(vcb, null, 0, &buffer, 1, &read);
                value = buffer;
                return result;
            }));
            Assert.Equal(42, value);
        }
    }

    /// <summary>
    /// Mounting points, storage deletion, icons and process access lists, checked against the
    /// records in NativeMethods.Storages.
    /// </summary>
    public class StorageTests
    {
        [Fact]
        public void MountingPointsAreAddedCountedAndDeletedByIndexAndByName()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            uint id = Behind.Bind(cbfs);
            cbfs.MountMedia(0);
            foreach (string point in new[] { "X:", "Y:", "Z:" })
                cbfs.AddMountingPoint(point);
            Assert.Equal(3, cbfs.MountingPointCount);
            // A path under a registered mounting point counts as a CBFS volume; a drive with none
            // does not.
            Assert.True(CallbackFileSystem.IsCBFSVolume("Y:\\dir\\file.txt"));
            Assert.False(CallbackFileSystem.IsCBFSVolume("Q:\\"));

            // Deleting index 0 removes X: and shifts the rest down, so index 1 now holds Z:.
            cbfs.DeleteMountingPoint(0);
            // The name, flags and authentication id read here are passed back unchanged to delete
            // by name; a drive letter has CBFS_SYMLINK_SIMPLE.
            cbfs.GetMountingPoint(1, out string name, out uint flags, out LUID authenticationId);
            Assert.Equal(("Z:", NativeMethods.CBFS_SYMLINK_SIMPLE), (name, flags));
            cbfs.DeleteMountingPoint(name, flags, authenticationId);
            Assert.Equal(new[] { "Y:" }, NativeMethods.Storages[id].MountingPoints.Select(p => p.Name));
            // Deleting Z: a second time fails with ERROR_NOT_FOUND.
            Assert.Equal(NativeMethods.ERROR_NOT_FOUND, Behind.Code(() => cbfs.DeleteMountingPoint("Z:", flags, authenticationId)));
        }

        [Fact]
        public void DeleteStorageRefusesWithoutForceWhilePointsRemainAndForceRemovesThemAll()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            uint id = Behind.Bind(cbfs);
            cbfs.MountMedia(0);
            foreach (string point in new[] { "X:", "Y:", "Z:" })
                cbfs.AddMountingPoint(point);
            // Without force, code 5 comes back while mounting points remain, and the storage
            // stays.
            Assert.Equal(5u, Behind.Code(() => cbfs.DeleteStorage()));
            Assert.True(cbfs.StoragePresent);

            // With force, the points go and the record leaves NativeMethods.Storages.
            cbfs.DeleteStorage(true);
            Assert.False(cbfs.StoragePresent);
            Assert.False(NativeMethods.Storages.ContainsKey(id));
        }

        [Fact]
        public void AnEjectedStorageRaisesOnStorageEjectedAndIsLetGoByDeleteStorage()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            uint id = Behind.Bind(cbfs);
            cbfs.MountMedia(0);
            bool ejected = false;
            cbfs.OnStorageEjected = s => ejected = true;
            // Ends the mount from the native side. OnStorageEjected is raised and Active turns
            // false, but the storage remains until DeleteStorage.
            NativeMethods.EjectStorage(id);
            Assert.True(ejected);
            Assert.False(cbfs.Active);
            Assert.True(cbfs.StoragePresent);
            cbfs.DeleteStorage();
            Assert.False(cbfs.StoragePresent);
        }

        [Fact]
        public void DisposeDeletesTheStorage()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            uint id = Behind.Bind(cbfs);
            cbfs.MountMedia(0);
            cbfs.AddMountingPoint("X:");
            // Dispose removes the record even with a mounting point left, which DeleteStorage
            // without force refuses.
            cbfs.Dispose();
            Assert.False(NativeMethods.Storages.ContainsKey(id));
        }

        [Fact]
        public void TheIconIsSetFromInstalledIconsAndReset()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // Before Bind there is no storage, so SetIcon fails with the errStorageNotActive
            // message.
            Assert.Equal(ECBFSError.errStorageNotActive, Assert.Throws<ECBFSError>(() => cbfs.SetIcon("drive")).Message);
            CbFsStorage storage = NativeMethods.Storages[Behind.Bind(cbfs)];
            // IconInstalled and SetIcon consult the shared InstalledIcons list; "other" is never
            // added.
            NativeMethods.InstalledIcons.Add("drive");
            Assert.True(cbfs.IconInstalled("drive"));
            Assert.False(cbfs.IconInstalled("other"));
            cbfs.SetIcon("drive");
            Assert.Equal("drive", storage.Icon);
            Assert.Equal(NativeMethods.ERROR_FILE_NOT_FOUND, Behind.Code(() => cbfs.SetIcon("other")));
            cbfs.ResetIcon();
            Assert.Null(storage.Icon);
        }

        [Fact]
        public void ProcessesAreGrantedAndDeniedByNameOrByIdNeverBoth()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // Set before Bind; the storage only gets it at MountMedia.
            cbfs.ProcessRestrictionsEnabled = true;
            uint id = Behind.Bind(cbfs);
            CbFsStorage storage = NativeMethods.Storages[id];
            // An entry names a process by name with id 0 or by id with an empty name. The flag and
            // the access are stored with it.
            cbfs.AddGrantedProcess("explorer.exe", 0, true, CbFsDesiredAccess.daRead);
            cbfs.AddGrantedProcess("", 1234, false, CbFsDesiredAccess.daRead | CbFsDesiredAccess.daWrite);
            cbfs.AddDeniedProcess("", 99, false, CbFsDesiredAccess.daWrite);
            // A name together with an id is refused with 87, for adding and deleting alike.
            Assert.Equal(87u, Behind.Code(() => cbfs.AddDeniedProcess("other.exe", 5, false, CbFsDesiredAccess.daRead)));
            Assert.Equal(87u, Behind.Code(() => cbfs.DeleteGrantedProcess("explorer.exe", 1234)));
            // Access is stored numerically: daRead 1, daWrite 2, both 3.
            Assert.Equal(new[] { ("explorer.exe", 0u, true, 1u), ("", 1234u, false, 3u) }, storage.GrantedProcesses);
            Assert.Equal(new[] { ("", 99u, false, 2u) }, storage.DeniedProcesses);

            cbfs.DeleteGrantedProcess("explorer.exe", 0);
            cbfs.DeleteGrantedProcess("", 1234);
            cbfs.DeleteDeniedProcess("", 99);
            Assert.Empty(storage.GrantedProcesses);
            Assert.Empty(storage.DeniedProcesses);
            Assert.Equal(NativeMethods.ERROR_NOT_FOUND, Behind.Code(() => cbfs.DeleteDeniedProcess("", 99)));

            Assert.False(storage.ProcessRestriction);
            cbfs.MountMedia(0);
            Assert.True(storage.ProcessRestriction);
        }
    }

    /// <summary>
    /// Settings that, while mounted, are written to the storage at once.
    /// </summary>
    public class LiveStorageTests
    {
        [Fact]
        public void CacheSettingsReachTheMountedStorage()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            // Type, size and enabled flag are combined at mount: fctUser with caching on arrives
            // as type 2.
            cbfs.FileCacheType = CbFsFileCacheType.fctUser;
            cbfs.CacheSize = 1 << 20;
            cbfs.FileCacheEnabled = true;
            uint id = Behind.Bind(cbfs);
            CbFsStorage storage = NativeMethods.Storages[id];
            cbfs.MountMedia(0);
            Assert.Equal((2u, 1L << 20), (storage.CacheType, storage.CacheSize));
            // CacheSize cannot change while mounted; code 5.
            Assert.Equal(5u, Behind.Code(() => cbfs.CacheSize = 5));
            // The cache type can change while mounted: fctDefault arrives at once as 1.
            cbfs.FileCacheType = CbFsFileCacheType.fctDefault;
            Assert.Equal(1u, storage.CacheType);
            // Type 7 is refused with 87 and the property keeps fctDefault, so a refused value is
            // not kept.
            Assert.Equal(87u, Behind.Code(() => cbfs.FileCacheType = (CbFsFileCacheType)7));
            Assert.Equal(CbFsFileCacheType.fctDefault, cbfs.FileCacheType);
            // Disabling the cache writes type 0 whatever type is selected.
            cbfs.FileCacheEnabled = false;
            Assert.Equal(0u, storage.CacheType);

            cbfs.CachePolicyPurgeOnClose = true;
            cbfs.CachePolicyWriteThrough = true;
            cbfs.CachePolicyPurgeOnClose = false;
            // The policy is rebuilt from both properties: purge-on-close on then off leaves
            // write-through alone, which is 2.
            Assert.Equal(2u, storage.CachePolicy);
            cbfs.MetaDataCacheEnabled = false;
            cbfs.NonexistentFilesCacheEnabled = true;
            // Both cache flags are stored inverted.
            Assert.Equal((true, false), (storage.MetaDataCacheDisabled, storage.NonexistentFilesCacheDisabled));
            cbfs.DisableRouteCache(true);
            Assert.True(storage.RouteCacheDisabled);
            Assert.True(cbfs.ReleaseUnusedFiles());
        }

        [Fact]
        public void LimitsArePushedToTheMountedStorageAndARefusedLimitIsNotKept()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            uint id = Behind.Bind(cbfs);
            CbFsStorage storage = NativeMethods.Storages[id];
            // Sets both read and write limits; before mounting the storage still shows 0.
            cbfs.MaxReadWriteBlockSize = 4096;
            Assert.Equal(0u, storage.MaxReadBlockSize);
            cbfs.MountMedia(0);
            Assert.Equal((4096u, 4096u), (storage.MaxReadBlockSize, storage.MaxWriteBlockSize));
            // After mounting, each limit is pushed alone: only the write limit changes to 8192.
            cbfs.MaxWriteBlockSize = 8192;
            cbfs.MaxFileSize = 1L << 30;
            Assert.Equal((4096u, 8192u, 1L << 30), (storage.MaxReadBlockSize, storage.MaxWriteBlockSize, storage.MaxFileSize));
            // A negative size is refused with 87, and the earlier 1L << 30 (1073741824) stays.
            Assert.Equal(87u, Behind.Code(() => cbfs.MaxFileSize = -1));
            Assert.Equal(1L << 30, cbfs.MaxFileSize);
        }

        [Fact]
        public void NotifyDirectoryChangeReachesTheStorage()
        {
            CallbackFileSystem cbfs = new CallbackFileSystem();
            uint id = Behind.Bind(cbfs);
            // Works on a bound, unmounted storage; fnaAdded is recorded as action 1 beside the
            // path.
            Assert.True(cbfs.NotifyDirectoryChange("\\a.txt", CbFsNotifyFileAction.fnaAdded, true));
            Assert.Equal(new[] { ("\\a.txt", 1u) }, NativeMethods.Storages[id].Notifications);
        }
    }

    public class StaticHelperTests
    {
        /// <summary>
        /// * matches any run, dots included (a.b.c against *.c); ? matches exactly one char, so f?
        /// cannot cover "ile". A mask must cover the whole name (abcd against abc), and case folds
        /// only when CaseSensitive is false.
        /// </summary>
        [Theory]
        [InlineData("FILE.TXT", "*.txt", false, true)]
        [InlineData("FILE.TXT", "*.txt", true, false)]
        [InlineData("file.txt", "f?le.*", true, true)]
        [InlineData("file.txt", "f?.txt", true, false)]
        [InlineData("a.b.c", "*.c", true, true)]
        [InlineData("abc", "abc*", true, true)]
        [InlineData("abcd", "abc", true, false)]
        public void IsMatchMaskMatchesStarsAndQuestionMarks(string Name, string Mask, bool CaseSensitive, bool Expected)
        {
            Assert.Equal(Expected, CallbackFileSystem.IsMatchMask(Name, Mask, CaseSensitive));
        }

        [Fact]
        public void ShutdownSystemIsRecordedAndNotCarriedOut()
        {
            // Returns true, and the three arguments are appended to ShutdownRequests as one tuple.
            Assert.True(CallbackFileSystem.ShutdownSystem(10, true, false));
            Assert.Equal((10u, true, false), NativeMethods.ShutdownRequests.Last());
        }
    }
}
