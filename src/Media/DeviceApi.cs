/*
 * Wraps an HTTP API served on port 8080 of a device host, with photo endpoints under /p and video
 * endpoints under /v for state, count, metadata, hash and raw data. Every call goes through one
 * static client with a short timeout and uses the host set by SetServerHost. CheckServerVersion
 * compares the device's protocol number with 100 and should be called before the other requests.
 * No method here throws. Each one catches request or parse errors and returns a sentinel instead:
 * an empty string, -1 or -2, or null. Metadata responses are parsed as XML and mapped into
 * FileInfo objects by small element-reading helpers.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Windows;

namespace App.Media
{
    public class DeviceApi
    {

        /// <summary>
        /// Sets each request's timeout, in milliseconds, from TimeOut, defaulting to one second,
        /// and decodes downloaded strings as UTF-8.
        /// </summary>
        public class TimeOutWebClient : WebClient
        {
            public int TimeOut { get; set; } = 1000;
            protected override WebRequest GetWebRequest(Uri uri)
            {
                this.Encoding = Encoding.UTF8;
                var ret = base.GetWebRequest(uri);
                ret.Timeout = TimeOut;
                return ret;
            }
        }
        /// <summary>
        /// A single client shared by every request, so its timeout and encoding apply to all
        /// endpoints. Until SetServerHost runs, _host is null and every URL lacks a host, so calls
        /// fall through to their fallback values.
        /// </summary>
        static TimeOutWebClient _webclient = new TimeOutWebClient();
        static string _host;
        public static string ServerHost {
            get {
                return _host;
            }
            private set {
                _host = value;
            }
        }
        

        public static void SetServerHost(string host) {
            ServerHost = host;
        }
        
        /// <summary>
        /// The /ping body must parse as an integer. Exactly 100 means compatible. Below 100 shows a
        /// warning that the phone side is too old, and above 100 warns that the PC side is too old.
        /// A non-numeric reply or any request error returns false with no dialog.
        /// </summary>
        public static bool CheckServerVersion()
        {
            try
            {
                string pingret = _webclient.DownloadString("http://" + _host + ":8080/ping");
                int d;
                if(int.TryParse(pingret,out d)){
                    if(d == 100)return true;
                    else if(d<100){
                        MessageBox.Show("手机端版本太旧，请先更新!","警告",MessageBoxButton.OK,MessageBoxImage.Warning);
                        return false;
                    }else if(d>100){
                        MessageBox.Show("PC端版本太旧，请先更新!","警告",MessageBoxButton.OK,MessageBoxImage.Warning);
                        return false;
                    }
                }
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Reads a child element as an int and returns -1 when the element is missing or not
        /// numeric. The helpers below follow the same pattern, falling back to false, null or
        /// DateTime.MinValue.
        /// </summary>
        static int intfromelement(XElement meta, string name)
        {
            XElement e2 = meta.Element(name);
            int ret;
            if (e2 != null)
            {
                if (Int32.TryParse(e2.Value, out ret))
                {
                    return ret;
                }
            }
            return -1;
        }
        static bool boolfromelement(XElement meta, string name)
        {
            XElement e2 = meta.Element(name);
            bool ret;
            if (e2 != null)
            {
                if (bool.TryParse(e2.Value, out ret))
                {
                    return ret;
                }
            }
            return false;
        }
        static string element(XElement meta, string name)
        {
            XElement e2 = meta.Element(name);
            if (e2 != null)
            {
                return e2.Value;
            }
            return null;
        }
        static DateTime datefromelement(XElement meta, string name)
        {
            XElement e2 = meta.Element(name);
            DateTime dt;
            if (e2 != null)
            {
                if (DateTime.TryParse(e2.Value, out dt))
                {
                    return dt;
                }
            }
            return DateTime.MinValue;
        }

        
        #region photo
        /// <summary>
        /// Returns the raw /p/state body, or an empty string if the request fails.
        /// </summary>
        public static string GetPhotoState()
        {
            try
            {
                return _webclient.DownloadString("http://" + _host + ":8080/p/state");
            }catch{
                return "";
            }
        }
        /// <summary>
        /// Parses the /p/count body as an int. A failed request or a non-numeric body both return
        /// -1.
        /// </summary>
        public static int GetPhotoCount()
        {
            try
            {
                return Int32.Parse(_webclient.DownloadString("http://" + _host + ":8080/p/count"));
            }catch{
                return -1;
            }
        }
        /// <summary>
        /// Fetches the metadata for one item and maps its fields: t becomes the media type, w and h
        /// the size, cd and md the created and modified times, lc the location and f the file name.
        /// Missing numeric fields become -1 and missing dates MinValue. Any failure, including
        /// malformed XML, returns null.
        /// </summary>
        public static FileInfo GetPhoto(int index)
        {
            try
            {
                string metajson = _webclient.DownloadString(string.Format("http://{0}:8080/p/m/{1}", _host, index));
                FileInfo ret = new FileInfo();
                // The body can arrive wrapped in double quotes, so those are trimmed before XML
                // parsing.
                XElement meta = XElement.Parse(metajson.Trim('\"'));
                string type = element(meta, "t");
                // Any value of t other than Photo, Video or Audio, including a missing element,
                // maps to FileType.None.
                if (type == "Photo")
                {
                    ret.MediaType = FileType.Photo;
                }else if(type == "Video"){
                    ret.MediaType = FileType.Video;
                }else if (type == "Audio")
                {
                    ret.MediaType = FileType.Audio;
                }
                else
                {
                    ret.MediaType = FileType.None;
                }
                ret.Width = intfromelement(meta, "w");
                ret.Height = intfromelement(meta, "h");
                ret.CreatedAt = datefromelement(meta, "cd");
                ret.ModifiedAt = datefromelement(meta, "md");
                ret.Location = element(meta, "lc");
                ret.FileName = element(meta, "f");
                return ret;
            }catch(Exception){
                return null;
            }
        }
        /// <summary>
        /// Returns the device's hash string for the item, or an empty string on failure.
        /// </summary>
        public static string GetPhotoHash(int index)
        {
            try
            {
                return _webclient.DownloadString(string.Format("http://{0}:8080/p/h/{1}", _host, index)); 
            }catch{
                return "";
            }
        }
        /// <summary>
        /// Downloads the item's full bytes in one request and returns null on failure.
        /// </summary>
        public static byte[] GetPhotoData(int index)
        {
            try
            {
                return _webclient.DownloadData(string.Format("http://{0}:8080/p/d/{1}", _host, index));
            }catch{
                return null;
            }
        }
        #endregion
        #region video
        public static string GetVideoState()
        {
            try
            {
                return _webclient.DownloadString("http://" + _host + ":8080/v/state");
            }
            catch
            {
                return "";
            }
        }
        public static int GetVideoCount()
        {
            try
            {
                return Int32.Parse(_webclient.DownloadString("http://" + _host + ":8080/v/count"));
            }
            catch {return -1;}
        }
        public static FileInfo GetVideo(int index)
        {
            try
            {
                // Identical mapping to GetPhoto, read from the /v/m endpoint instead.
                string metajson = _webclient.DownloadString(string.Format("http://{0}:8080/v/m/{1}", _host, index));
                FileInfo ret = new FileInfo();
                XElement meta = XElement.Parse(metajson.Trim('\"'));
                string type = element(meta, "t");
                if (type == "Photo")
                {
                    ret.MediaType = FileType.Photo;
                }
                else if (type == "Video")
                {
                    ret.MediaType = FileType.Video;
                }
                else if (type == "Audio")
                {
                    ret.MediaType = FileType.Audio;
                }
                else
                {
                    ret.MediaType = FileType.None;
                }
                ret.Width = intfromelement(meta, "w");
                ret.Height = intfromelement(meta, "h");
                ret.CreatedAt = datefromelement(meta, "cd");
                ret.ModifiedAt = datefromelement(meta, "md");
                ret.Location = element(meta, "lc");
                ret.FileName= element(meta, "f");
                return ret;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Distinguishes two failures: -1 when the body is not a valid long, and -2 when the
        /// request itself throws.
        /// </summary>
        public static long GetVideoSize(int index)
        {
            try
            {
                long count;
                if (Int64.TryParse(_webclient.DownloadString(string.Format("http://{0}:8080/v/c/{1}", _host, index)),out count))
                {
                    return count;
                }
                return -1;
            }
            catch { return -2; }
        }
        public static string GetVideoHash(int index)
        {
            try
            {
                return _webclient.DownloadString(string.Format("http://{0}:8080/v/h/{1}", _host, index));
            }
            catch { return ""; }
        }
        /// <summary>
        /// The three arguments go into one comma-separated path segment. For example, index 3,
        /// first 0 and size 1024 request /v/d/3,0,1024. Returns null on any failure.
        /// </summary>
        public static byte[] GetVideoData(int index, int first, int size)
        {
            try
            {
                return _webclient.DownloadData(string.Format("http://{0}:8080/v/d/{1},{2},{3}",_host, index, first, size));
            }
            catch { return null; }
        }
        #endregion
        
    }
}
