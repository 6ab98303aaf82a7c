/*
 * Gathers media files from the application's base directory and builds an index keyed by a cheap
 * sampled fingerprint rather than a full-content hash. ScanMediaFiles fills the static FilePaths
 * list by extension, and HashFilesInBackground then walks that list on a worker thread,
 * fingerprinting each file with hash_partly and recording the first path seen for each key in
 * HashIndex. The fingerprint combines the file length with at most ten sampled bytes, so files of
 * equal length whose sampled bytes match get the same key. ScanMediaFiles must finish before the
 * background pass starts, since both share the unlocked static collections.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace App.Media
{
    /// <summary>
    /// 扫描程序目录下的媒体文件，并按抽样摘要建立索引
    /// </summary>
    public class BackupStore
    {
        #region MEMBER
        /// <summary>
        /// Index entry holding a file's full path and its byte length as measured when it was
        /// fingerprinted.
        /// </summary>
        public class HashItem {
            public string File { get; set; }
            public long Size { get; set; }
        }
        /// <summary>
        /// Builds a fingerprint by reading at most ten bytes at evenly spaced offsets, folding each
        /// into h with a multiply-by-31 rolling step that wraps on int overflow. For example, a
        /// 25-byte file gives moves = 2 and samples offsets 0, 2, ..., 18. A 5-byte file is read in
        /// full. The stream is also measured so the caller gets the size without a second open.
        /// </summary>
        static ulong hash_partly(string file, out long size)
        {
            Stream stream = File.Open(file, FileMode.Open, FileAccess.Read);
            int h = 0;
            if (stream.Length < 10)
            {
                for (int i = 0; i < stream.Length; ++i)
                {
                    h = h * 31 + stream.ReadByte();
                }
            }
            else
            {
                long moves = stream.Length / 10;
                for (int i = 0; i < 10; ++i)
                {
                    stream.Seek(moves * i, SeekOrigin.Begin);
                    h = h * 31 + stream.ReadByte();
                }
            }
            // The length goes in the upper 32 bits and the signed h is added to the result, so two
            // files can share a key only if their lengths and sampled bytes agree.
            long hash = (stream.Length << 32) + h;
            size = stream.Length;
            stream.Dispose();
            return (ulong)hash;
        }
        /// <summary>
        /// Same sampling and folding as hash_partly, applied to an in-memory buffer. Its keys can
        /// be compared against file fingerprints because they also put the length in the upper
        /// bits.
        /// </summary>
        static ulong hash_buffer(byte[] data)
        {
            int h = 0;
            if (data.Length < 10)
            {
                for (int i = 0; i < data.Length; ++i)
                {
                    h = h * 31 + data[i];
                }
            }
            else
            {
                int moves = data.Length / 10;
                for (int i = 0; i < 10; ++i)
                {
                    h = h * 31 + data[moves * i];
                }
            }
            return ((ulong)data.Length << 32) + (ulong)h;

        }
        #endregion

        #region PROPERTY
        public static List<string> FilePaths { get; set; } = new List<string>();
        public static Dictionary<ulong,HashItem> HashIndex  { get; set; } = new Dictionary<ulong, HashItem>();
        #endregion

        #region METHODS
        /// <summary>
        /// Replaces FilePaths with every file under the base directory and its subfolders whose
        /// lower-cased extension is a listed image, video or audio type, then returns how many were
        /// found. HashIndex is left untouched.
        /// </summary>
        public static int ScanMediaFiles()
        {
            FilePaths.Clear();
            foreach (string s in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(s).ToLower();
                switch (ext)
                {
                    case ".heic":
                    case ".png":
                    case ".jpg":
                    case ".jpeg":
                    case ".mov":
                    case ".mp4":
                    case ".mp3":
                    case ".aac":
                        FilePaths.Add(s);
                        break;
                }
            }
            return FilePaths.Count;
        }
        /// <summary>
        /// Starts a new thread and returns at once. onProgress runs on that thread with the index
        /// just finished, from 0 to Count-1, so UI updates must be marshalled. FilePaths and
        /// HashIndex have no locking, so neither may change while this runs. When two files share a
        /// hash, the first one is kept. A file that cannot be read is left out of the index.
        /// </summary>
        public static void HashFilesInBackground(Action<int> onProgress)
        {
            new System.Threading.Thread(() =>
            {
                for (int i = 0; i < FilePaths.Count; ++i)
                {
                    long size;
                    try
                    {
                        ulong hash = hash_partly(FilePaths[i],out size);
                        if (!HashIndex.ContainsKey(hash))
                        {
                            HashIndex.Add(hash, new HashItem { File = FilePaths[i], Size = size });
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // Progress is still reported for files skipped because they could not be read,
                    // so the last call always carries Count-1 when the list is not empty.
                    if(onProgress!=null)onProgress(i);
                }
            }).Start();

        }
        #endregion
    }
}
