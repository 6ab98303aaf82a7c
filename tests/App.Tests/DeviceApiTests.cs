using System;
using System.IO;
using System.Linq;
using App.Media;
using Phone;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// DeviceApi against the phone stand-in, which serves a folder made here.
    /// </summary>
    public class DeviceApiTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test has its own folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// (byte)(i * 7) repeats every 256 bytes. Since 1,000-byte slices are not a multiple of
        /// that, slices joined out of order would not match.
        /// </summary>
        readonly byte[] _clip = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();

        public DeviceApiTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            File.WriteAllBytes(Path.Combine(_folder, "IMG_1.jpg"), new byte[] { 1, 2, 3, 4 });
            File.WriteAllBytes(Path.Combine(_folder, "sub", "IMG_2.HEIC"), new byte[] { (byte)'a', (byte)'b', (byte)'c' });
            // CreatedAt is compared to this time, because PhoneService builds the item's date from
            // the last write time.
            File.SetLastWriteTime(Path.Combine(_folder, "sub", "IMG_2.HEIC"), new DateTime(2024, 2, 10, 8, 0, 0));
            File.WriteAllBytes(Path.Combine(_folder, "clip.mp4"), _clip);
            File.WriteAllBytes(Path.Combine(_folder, "song.mp3"), new byte[] { 9 });
            // The text file must not be counted, which leaves two photos and two videos.
            File.WriteAllText(Path.Combine(_folder, "notes.txt"), "not media");
            DeviceApi.SetServerHost("127.0.0.1");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Photos_AreListedWithMetadataHashAndBytes()
        {
            using (new PhoneService(_folder))
            {
                Assert.Equal("ok", DeviceApi.GetPhotoState());
                Assert.Equal(2, DeviceApi.GetPhotoCount());
                // Index 1 is IMG_2 because the paths sort by ordinal: "IMG_1.jpg" starts with 'I'
                // (0x49), ahead of the "sub" folder's 's' (0x73).
                App.Media.FileInfo photo = DeviceApi.GetPhoto(1);
                Assert.Equal(FileType.Photo, photo.MediaType);
                Assert.Equal("IMG_2.HEIC", photo.FileName);
                Assert.Equal(Path.Combine("sub", "IMG_2.HEIC"), photo.Location);
                Assert.Equal(new DateTime(2024, 2, 10, 8, 0, 0), photo.CreatedAt);
                // For "abc", the step is 1 and h = (97 * 31 + 98) * 31 + 99 = 96354; the length 3
                // goes above it, shifted 32 bits.
                Assert.Equal(((3UL << 32) + 96354).ToString(), DeviceApi.GetPhotoHash(1));
                Assert.Equal(new byte[] { (byte)'a', (byte)'b', (byte)'c' }, DeviceApi.GetPhotoData(1));
            }
        }

        [Fact]
        public void Videos_AreFetchedInSlicesUpToTheirSize()
        {
            using (new PhoneService(_folder))
            {
                Assert.Equal("ok", DeviceApi.GetVideoState());
                Assert.Equal(2, DeviceApi.GetVideoCount());
                Assert.Equal(FileType.Video, DeviceApi.GetVideo(0).MediaType);
                // "clip.mp4" sorts before "song.mp3", and the .mp3 extension is reported as Audio.
                Assert.Equal(FileType.Audio, DeviceApi.GetVideo(1).MediaType);
                long size = DeviceApi.GetVideoSize(0);
                Assert.Equal(_clip.Length, size);
                var joined = new MemoryStream();
                // This takes three requests, at offsets 0, 1000 and 2000; the last returns only
                // the remaining 500 bytes.
                for (int first = 0; first < size; first += 1000)
                {
                    byte[] slice = DeviceApi.GetVideoData(0, first, 1000);
                    joined.Write(slice, 0, slice.Length);
                }
                Assert.Equal(_clip, joined.ToArray());
            }
        }

        [Fact]
        public void Failures_ReturnTheirValuesInsteadOfThrowing()
        {
            using (new PhoneService(_folder))
            {
                // Index 2 is past both lists, so the phone answers 404 and each call must return
                // its failure value.
                Assert.Null(DeviceApi.GetPhoto(2));
                Assert.Equal("", DeviceApi.GetPhotoHash(2));
                Assert.Null(DeviceApi.GetPhotoData(2));
                Assert.Equal(-2, DeviceApi.GetVideoSize(2));
                Assert.Null(DeviceApi.GetVideoData(2, 0, 1));
            }
            // The service is disposed by now, so these calls find no phone at all.
            Assert.Equal(-1, DeviceApi.GetPhotoCount());
            Assert.Equal("", DeviceApi.GetVideoState());
            Assert.Null(DeviceApi.GetVideo(0));
            Assert.Equal(-2, DeviceApi.GetVideoSize(0));
        }
    }
}
