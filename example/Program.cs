/*
 * Serves a volume whose only file is hello.txt through CallbackFileSystem, then takes it down
 * again at once. Main passes the registration key from the command line, initializes the library,
 * configures one CallbackFileSystem and assigns its handlers. It then creates the storage, mounts
 * the media, adds Z: and deletes the storage, in that order. The read and enumeration handlers
 * answer from the static Content bytes, and no write handler is assigned. The exit code is 2 for
 * bad usage, 1 for an ECBFSError and 0 when every step succeeds.
 */
using System;
using System.Text;
using CallbackFS;

// How an application serves a one-file volume with CallbackFileSystem. The registration key comes
// from the command line; none is built in.
class Program
{
    /// <summary>
    /// Content holds 23 ASCII bytes; both the read handler and the enumeration handler take the
    /// file's size from it.
    /// </summary>
    static readonly byte[] Content = Encoding.ASCII.GetBytes("Hello from CallbackFS\r\n");

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- REGISTRATION-KEY");
            return 2;
        }
        // Declared outside the try so the finally can dispose it even when a later step throws; it
        // stays null if construction never happened.
        CallbackFileSystem cbfs = null;
        try
        {
            CallbackFileSystem.SetRegistrationKey(args[0]);
            CallbackFileSystem.Initialize("CallbackFS example");
            Console.WriteLine("Initialized");

            cbfs = new CallbackFileSystem();
            cbfs.SectorSize = 512;
            cbfs.FileSystemName = "EXAMPLEFS";
            cbfs.OnMount = sender => Console.WriteLine("OnMount");
            // Sizes are counted in sectors: 2048 sectors at the 512-byte SectorSize make 1 MiB,
            // with 2047 of them free.
            cbfs.OnGetVolumeSize = (CallbackFileSystem sender, ref long total, ref long free) =>
            {
                total = 2048;
                free = 2047;
            };
            cbfs.OnGetVolumeLabel = (CallbackFileSystem sender, ref string label) => label = "Example";
            // Any name other than \hello.txt fails the open with code 2, which Dispatch hands back
            // to the driver as the result.
            cbfs.OnOpenFile = (sender, fileName, access, attributes, share) =>
            {
                if (fileName != "\\hello.txt")
                    throw new ECBFSError(2u); // ERROR_FILE_NOT_FOUND
            };
            cbfs.OnReadFile = (CallbackFileSystem sender, string fileName, long position, byte[] buffer, int count, ref int read) =>
            {
                // read is the smaller of count and the bytes left after position, floored at zero.
                // Example: count 4096 at position 0 gives 23, all of Content; count 4 at position
                // 20 gives 3.
                read = (int)Math.Max(0, Math.Min(count, Content.Length - position));
                Array.Copy(Content, position, buffer, 0, read);
            };
            cbfs.OnEnumerateDirectory = (CallbackFileSystem sender, string directory, string mask, bool restart,
                ref bool found, ref string fileName, ref long size, ref uint attributes) =>
            {
                // A match is reported only on the restarting call, so the next call reports
                // nothing found and the listing ends after hello.txt.
                found = restart && CallbackFileSystem.IsMatchMask("hello.txt", mask, false);
                fileName = "hello.txt";
                size = Content.Length;
            };
            Console.WriteLine("Configured the storage and its handlers");

            cbfs.CreateStorage();
            Console.WriteLine("Created the storage");
            // The driver waits up to 30000 milliseconds, thirty seconds, for a handler; MountMedia
            // needs the storage that CreateStorage just made.
            cbfs.MountMedia(30000);
            Console.WriteLine("Mounted the media");
            cbfs.AddMountingPoint("Z:");
            Console.WriteLine("Added mounting point Z: (" + cbfs.MountingPointCount + " in all)");
            // The volume is taken down as soon as Z: has been added, so it is visible only
            // briefly.
            cbfs.DeleteStorage(true);
            Console.WriteLine("Deleted the storage");
            return 0;
        }
        catch (ECBFSError error)
        {
            // Only ECBFSError is caught here; any other exception leaves Main after the finally
            // has disposed cbfs.
            Console.Error.WriteLine("ECBFSError " + error.ErrorCode + ": " + error.Message);
            return 1;
        }
        finally
        {
            if (cbfs != null)
                cbfs.Dispose();
        }
    }
}
