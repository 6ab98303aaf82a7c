/*
 * SaveFile writes month folders under the test binary's base directory, and ScanMediaFiles finds
 * files under that same directory, so both tests create and delete their files there. The first
 * test checks folder naming, numbered names for taken file names, and rejection of a name that
 * leads outside. The second test builds files of chosen lengths and bytes so that the expected
 * sampled hashes are known in advance. It then checks which extensions are found, that progress
 * reaches every index despite a locked file, and which path wins a shared hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Media;
using Xunit;

// The tests share the base directory, BackupStore's static lists, DeviceApi's client and the
// PeerClient singleton, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    public class StoreTests
    {
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void SaveFile_WritesIntoTheMonthFolder_NeverOverAnotherFile_NeverOutside()
        {
            // The month folder is named by year and month, so 14 March 1999 gives "199903".
            string month = Path.Combine(Base, "199903");
            try
            {
                var item = new App.Media.FileInfo { CreatedAt = new DateTime(1999, 3, 14, 9, 0, 0), FileName = "IMG_1.jpg" };
                string first = item.SaveFile(new byte[] { 1, 2, 3 });
                Assert.Equal(Path.Combine(month, "IMG_1.jpg"), first);
                // The taken name gets "#1" before the extension, and the first file keeps its
                // bytes 1, 2, 3.
                string second = item.SaveFile(new byte[] { 4 });
                Assert.Equal(Path.Combine(month, "IMG_1#1.jpg"), second);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first));
                Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(second));

                // "..\escaped.jpg" would land in the base directory itself, so it must throw and
                // leave no file.
                item.FileName = Path.Combine("..", "escaped.jpg");
                Assert.Throws<ArgumentException>(() => item.SaveFile(new byte[] { 5 }));
                Assert.False(File.Exists(Path.Combine(Base, "escaped.jpg")));
            }
            finally { Directory.Delete(month, true); }
        }

        [Fact]
        public void ScanAndHash_IndexTheEightMediaTypesBySampledHash_KeepingTheFirst()
        {
            string root = Path.Combine(Base, "scan-test");
            string sub = Path.Combine(root, "sub");
            Directory.CreateDirectory(sub);
            // The extensions are in mixed case to test that case is ignored; "k.jpg.bak" must be
            // skipped, since its extension is .bak.
            string[] media = { "a.HEIC", "b.png", "c.JPG", "d.jpeg", "e.mov", "f.Mp4", "g.mp3", "h.aac" };
            byte[] sampled = Enumerable.Repeat((byte)0xFF, 20).ToArray();
            // Only the even offsets of a 20-byte file are sampled, so "other" hashes like "sampled".
            byte[] other = sampled.Select((x, i) => i % 2 == 0 ? x : (byte)0).ToArray();
            try
            {
                foreach (string name in media.Concat(new[] { "i.txt", "j.gif", "k.jpg.bak" }))
                {
                    // Only "a.HEIC" sits in the root, so the other seven are found only if the
                    // scan goes into subfolders.
                    File.WriteAllBytes(Path.Combine(name.StartsWith("a") ? root : sub, name), new byte[] { 0 });
                }
                File.WriteAllBytes(Path.Combine(sub, "c.JPG"), new byte[] { (byte)'a', (byte)'b', (byte)'c' });
                File.WriteAllBytes(Path.Combine(sub, "d.jpeg"), sampled);
                File.WriteAllBytes(Path.Combine(sub, "e.mov"), other);
                using (FileStream big = File.Create(Path.Combine(sub, "f.Mp4")))
                {
                    // The file length is 3,221,225,472 bytes, so the step is 322,122,547 and the
                    // last sample, at offset 9 * step, lies beyond int.MaxValue. Every sample is
                    // zero, so the key is just the length shifted: 3UL << 62.
                    big.SetLength(3L << 30); // sampled past 2 GiB
                }
                // HashIndex is static, so it is cleared to leave only the entries from this scan.
                BackupStore.HashIndex.Clear();
                int count = BackupStore.ScanMediaFiles();
                var found = BackupStore.FilePaths.Where(p => p.StartsWith(root)).Select(Path.GetFileName);
                Assert.Equal(media, found.OrderBy(n => n, StringComparer.Ordinal));

                var progress = new List<int>();
                var done = new ManualResetEventSlim();
                // Another program holds "b.png" locked: hashing goes on past it to the last file.
                using (File.Open(Path.Combine(sub, "b.png"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    BackupStore.HashFilesInBackground(i => { progress.Add(i); if (i == count - 1) done.Set(); });
                    Assert.True(done.Wait(10000));
                }
                // Every index from 0 to count - 1 must be reported in order, including the index
                // of the locked "b.png".
                Assert.Equal(Enumerable.Range(0, count), progress);
                Assert.Equal(Path.Combine(sub, "c.JPG"), BackupStore.HashIndex[(3UL << 32) + 96354].File);
                // 255 folded ten times wraps to a negative int: -241701024.
                var pair = BackupStore.HashIndex[85657644896];
                // "d.jpeg" and "e.mov" share the key, and whichever comes first in FilePaths keeps
                // the entry.
                Assert.Equal(BackupStore.FilePaths.First(p => p.EndsWith("d.jpeg") || p.EndsWith("e.mov")), pair.File);
                Assert.Equal(20, pair.Size);
                Assert.Equal(3L << 30, BackupStore.HashIndex[3UL << 62].Size);
                // The four one-byte zero files share the key 1UL << 32, which leaves four entries:
                // that shared one, "c.JPG", the shared 20-byte key and "f.Mp4".
                Assert.Equal(4, BackupStore.HashIndex.Values.Count(v => v.File.StartsWith(root)));
            }
            finally
            {
                Directory.Delete(root, true);
                // The index is cleared again so that later runs see no entries for the deleted
                // files.
                BackupStore.HashIndex.Clear();
            }
        }
    }
}
