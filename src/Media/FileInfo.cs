/*
 * Holds the metadata received for one device media item and writes its bytes to disk. SaveFile
 * places the data in a year-month folder under the application directory chosen from CreatedAt,
 * rejects names that resolve outside that folder, renames the file to avoid a collision, and
 * writes through a temporary file.
 */
using System;
using System.IO;

namespace App.Media
{
    public class FileInfo
    {
        private FileType _mediaType;
        private DateTime _create;
        private DateTime _lastModified;
        private string _localIdentifier;
        private string _filename;

        /// <summary>
        /// Cached on the first SaveFile call and shared by every instance.
        /// </summary>
        static string appPath;
        /// <summary>
        /// 保存信息到PC
        /// </summary>
        public string SaveFile(byte[] data)
        {
            if (appPath == null)
            {
                appPath = AppDomain.CurrentDomain.BaseDirectory;
            }
            // The folder name is the six-digit year and month of CreatedAt, so an item with no
            // parsed creation date goes to the folder for DateTime.MinValue.
            string sub = CreatedAt.ToString("yyyyMM");
            string monthPath =Path.Combine(appPath, sub);
            if(!Directory.Exists(monthPath))
            {
                Directory.CreateDirectory(monthPath);
            }
            string monthFull = Path.GetFullPath(monthPath);
            // The trailing separator makes the prefix check below match only paths inside the
            // folder, not a sibling folder whose name begins with the same characters. A FileName
            // such as ../x.jpg resolves outside the folder and throws.
            if (!monthFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                monthFull += Path.DirectorySeparatorChar;
            }
            string ret = Path.GetFullPath(Path.Combine(monthPath,FileName));
            if (!ret.StartsWith(monthFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid file name: " + FileName);
            }
            // If a.jpg exists, the loop tries a#1.jpg, a#2.jpg and so on, and stops at the first
            // free name. If every candidate exists, ret keeps the last one tried.
            if (File.Exists(ret))
            {
                string name;
                string ext;
                name = Path.GetFileNameWithoutExtension(ret);
                ext = Path.GetExtension(ret);
                for(int i=1;i<1000000;++i)
                {
                    ret = Path.Combine(monthPath,name + "#" + i.ToString() + ext);
                    if (!File.Exists(ret)) break;
                }
            }
            // The bytes go to a .tmp file with the same base name and are then moved into place,
            // so the final name appears only once the write has finished. Any stale temp file is
            // deleted first.
            string tmp = Path.ChangeExtension(ret, ".tmp");
            if (File.Exists(tmp)) File.Delete(tmp);
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, ret);
            return ret;
        }
        public FileType MediaType
        {
            get { return _mediaType; }
            set { _mediaType = value; }
        }
        public int Width
        {
            get;
            set;
        }
        public int Height
        {
            get;
            set;
        }
        public DateTime CreatedAt
        {
            get { return _create; }
            set { _create = value; }
        }
        public DateTime ModifiedAt
        {
            get { return _lastModified; }
            set { _lastModified = value; }
        }
        public string Location
        {
            get { return _localIdentifier; }
            set { _localIdentifier = value; }
        }
        public string FileName
        {
            get { return _filename; }
            set { _filename = value; }
        }

    }
}
