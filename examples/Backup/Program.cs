/*
 * Main must finish hashing the PC's files before it touches the phone, because IsNew checks each
 * phone item's hash against the shared BackupStore.HashIndex, which is only complete once the
 * background hashing has reported its last index. Photos are then fetched whole, one request per
 * item, and videos in slices that are joined in memory. Both go through IsNew and Save, so every
 * skip or save is reported on the console the same way. The peer server runs last and only keeps
 * the process alive while console input lasts.
 */
using System;
using System.IO;
using System.Threading;
using App.Media;
using App.Networking;

namespace Backup
{
    /// <summary>
    /// Does what the WPF window would: backs up the phone at the first argument into month folders
    /// under this program's folder, skipping what is already there, then, given an app name as the
    /// second argument, runs the peer server until the input ends. The version check is left out:
    /// its warning is a WPF MessageBox.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// One slice is 1 &lt;&lt; 20 = 1,048,576 bytes. A 2,621,440-byte video takes three
        /// requests: offsets 0 and 1,048,576 take full slices, and offset 2,097,152 asks for the
        /// remaining 524,288 bytes.
        /// </summary>
        const int SliceSize = 1 << 20;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Backup <phone address> [<app name>]");
                return;
            }
            DeviceApi.SetServerHost(args[0]);
            // The wait is skipped when nothing was found, since then no callback can carry the
            // last index, found - 1, that sets the event.
            int found = BackupStore.ScanMediaFiles();
            if (found > 0)
            {
                var done = new ManualResetEventSlim();
                // Blocking here matters: without it, IsNew could miss hashes not yet indexed and
                // download files the PC already has.
                BackupStore.HashFilesInBackground(i => { if (i == found - 1) done.Set(); });
                done.Wait();
            }
            // The distinct count can be lower than found, because files with the same sampled hash
            // share one HashIndex key.
            Console.WriteLine("{0} media files on the PC, {1} distinct", found, BackupStore.HashIndex.Count);

            int photos = DeviceApi.GetPhotoCount();
            Console.WriteLine("photos: state \"{0}\", count {1}", DeviceApi.GetPhotoState(), photos);
            for (int i = 0; i < photos; ++i)
            {
                // App.Media.FileInfo is written out in full because System.IO, also imported, has
                // its own FileInfo.
                App.Media.FileInfo item = DeviceApi.GetPhoto(i);
                if (IsNew("photo", i, item, DeviceApi.GetPhotoHash(i)))
                {
                    Save("photo", i, item, DeviceApi.GetPhotoData(i));
                }
            }

            int videos = DeviceApi.GetVideoCount();
            Console.WriteLine("videos: state \"{0}\", count {1}", DeviceApi.GetVideoState(), videos);
            for (int i = 0; i < videos; ++i)
            {
                App.Media.FileInfo item = DeviceApi.GetVideo(i);
                if (!IsNew("video", i, item, DeviceApi.GetVideoHash(i)))
                {
                    continue;
                }
                // A negative size is DeviceApi's failure value (the tests see -2 for a missing
                // index or an unreachable phone).
                long size = DeviceApi.GetVideoSize(i);
                if (size < 0)
                {
                    Console.WriteLine("video {0}: size not read ({1}), skipped", i, size);
                    continue;
                }
                var data = new MemoryStream();
                // The loop also stops once data is null, so no further slices are requested after
                // one fails.
                for (long first = 0; first < size && data != null; first += SliceSize)
                {
                    byte[] slice = DeviceApi.GetVideoData(i, (int)first, (int)Math.Min(SliceSize, size - first));
                    if (slice == null)
                    {
                        // Dropping the buffer makes Save report the video as not read, instead of
                        // saving a truncated file.
                        data = null;
                    }
                    else
                    {
                        data.Write(slice, 0, slice.Length);
                    }
                }
                Save("video", i, item, data?.ToArray());
            }

            if (args.Length > 1)
            {
                RunPeerServer(args[1]);
            }
        }

        /// <summary>
        /// An item counts as new unless its metadata or hash could not be read, or its hash parses
        /// as a ulong already in HashIndex; for example, a hash of "12884998242" (3 &lt;&lt; 32
        /// plus 96354) for a 3-byte file is skipped if the PC holds a match.
        /// </summary>
        static bool IsNew(string kind, int index, App.Media.FileInfo item, string hash)
        {
            ulong known;
            if (item == null || hash == "")
            {
                Console.WriteLine("{0} {1}: not read, skipped", kind, index);
                return false;
            }
            // Hash text that does not parse as a ulong falls through, and the item is treated as
            // new and downloaded.
            if (ulong.TryParse(hash, out known) && BackupStore.HashIndex.ContainsKey(known))
            {
                Console.WriteLine("{0} {1}: {2} is already on the PC as {3}, skipped", kind, index, item.FileName, BackupStore.HashIndex[known].File);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only ArgumentException from SaveFile is caught and reported (the tests see it for a file
        /// name that leads out of the month folder); any other exception ends the run.
        /// </summary>
        static void Save(string kind, int index, App.Media.FileInfo item, byte[] data)
        {
            if (data == null)
            {
                Console.WriteLine("{0} {1}: data not read, skipped", kind, index);
                return;
            }
            try
            {
                // SaveFile returns the path it wrote, such as 199903\IMG_1.jpg, or IMG_1#1.jpg
                // when that name is already taken.
                Console.WriteLine("{0} {1}: saved {2}", kind, index, item.SaveFile(data));
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine("{0} {1}: not saved, {2}", kind, index, ex.Message);
            }
        }

        static void RunPeerServer(string appName)
        {
            // The handlers are attached before Start so that no early connection or text goes
            // unreported.
            PeerClient server = PeerClient.Instance;
            server.PeerConnected += (sender, peer) => Console.WriteLine("phone connected: " + peer);
            server.PeerDisconnected += (sender, peer) => Console.WriteLine("phone disconnected: " + peer);
            server.TextReceived += (sender, text) => Console.WriteLine("phone says: " + text);
            // The second argument caps connections; the tests start with a cap of 1 and see a
            // second phone rejected.
            server.Start(appName, 4);
            string line;
            // ReadLine gives null at end of input, which ends the loop and then Main; each line
            // before that goes to the connected phones as text.
            while ((line = Console.ReadLine()) != null)
            {
                server.SendText(line);
            }
        }
    }
}
