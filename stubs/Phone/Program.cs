// Stand-in for the phone app, which cannot be had here. It serves a folder's media through the
// phone's HTTP service on 127.0.0.1:8080 and, given the PC's address and an app name, plays the
// phone's half of the peer link on LiteNetLib.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Phone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Phone <folder> [<pc address> <app name>]");
                return;
            }
            using (var service = new PhoneService(args[0]))
            {
                Console.WriteLine("[Phone] Serving {0} on http://127.0.0.1:8080/", args[0]);
                if (args.Length < 3)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                var peer = new PhonePeer(args[1], args[2]);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    peer.SendText(line);
                }
                peer.Stop();
            }
        }
    }

    /// <summary>
    /// Answers the paths that DeviceApi calls, from the media files under the folder, sorted by
    /// their path so that an index stays put. Any other path or index gets 404.
    /// </summary>
    public class PhoneService : IDisposable
    {
        static readonly string[] PhotoTypes = { ".heic", ".png", ".jpg", ".jpeg" };
        static readonly string[] VideoTypes = { ".mov", ".mp4", ".mp3", ".aac" };
        readonly string _folder;
        readonly HttpListener _listener = new HttpListener();

        public PhoneService(string folder)
        {
            _folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add("http://127.0.0.1:8080/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    byte[] body = Answer(context.Request.Url.AbsolutePath);
                    if (body == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        byte[] Answer(string path)
        {
            if (path == "/ping")
            {
                return Text("100");
            }
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length < 2 || (parts[0] != "p" && parts[0] != "v"))
            {
                return null;
            }
            bool photo = parts[0] == "p";
            List<string> items = Directory.GetFiles(_folder, "*", SearchOption.AllDirectories)
                .Where(f => (photo ? PhotoTypes : VideoTypes).Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            if (parts.Length == 2)
            {
                return parts[1] == "state" ? Text("ok") : parts[1] == "count" ? Text(items.Count.ToString()) : null;
            }
            string[] numbers = parts.Length == 3 ? parts[2].Split(',') : new string[0];
            int index;
            if (numbers.Length != (parts[1] == "d" && !photo ? 3 : 1) || !int.TryParse(numbers[0], out index)
                || index < 0 || index >= items.Count)
            {
                return null;
            }
            string file = items[index];
            switch (parts[1])
            {
                case "m":
                    return Text(Meta(file, photo));
                case "h":
                    return Text(Hash(File.ReadAllBytes(file)).ToString());
                case "d" when photo:
                    return File.ReadAllBytes(file);
                case "c" when !photo:
                    return Text(new System.IO.FileInfo(file).Length.ToString());
                case "d":
                    return Slice(file, numbers[1], numbers[2]);
            }
            return null;
        }

        static byte[] Text(string text)
        {
            return System.Text.Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// XML inside double quotes; w and h are left out.
        /// </summary>
        string Meta(string file, bool photo)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string type = photo ? "Photo" : ext == ".mp3" || ext == ".aac" ? "Audio" : "Video";
            string date = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var meta = new XElement("m", new XElement("t", type), new XElement("cd", date), new XElement("md", date),
                new XElement("lc", Path.GetRelativePath(_folder, file)), new XElement("f", Path.GetFileName(file)));
            return "\"" + meta.ToString(SaveOptions.DisableFormatting) + "\"";
        }

        /// <summary>
        /// The PC's sampled hash: the length shifted left 32 bits plus at most ten bytes, evenly
        /// spaced, folded as h*31+b in wrapping int arithmetic.
        /// </summary>
        static ulong Hash(byte[] data)
        {
            int step = Math.Max(1, data.Length / 10);
            int h = 0;
            for (int i = 0; i < Math.Min(10, data.Length); ++i)
            {
                h = h * 31 + data[step * i];
            }
            return ((ulong)data.Length << 32) + (ulong)h;
        }

        static byte[] Slice(string file, string firstText, string sizeText)
        {
            int first, size;
            long length = new System.IO.FileInfo(file).Length;
            if (!int.TryParse(firstText, out first) || !int.TryParse(sizeText, out size) || first < 0 || size < 0 || first > length)
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(file))
            {
                byte[] data = new byte[Math.Min(size, length - first)];
                stream.Seek(first, SeekOrigin.Begin);
                stream.ReadExactly(data);
                return data;
            }
        }
    }

    /// <summary>
    /// The phone's half of the peer link: asks the PC once a second, straight to its address, for
    /// its app name, connects with that name as key, prints the text it gets and sends text.
    /// </summary>
    public class PhonePeer
    {
        const uint PROTOCOL_VERSION = 0x4C495751;
        readonly NetManager _net;
        volatile bool _answered;

        public PhonePeer(string pcAddress, string appName, int port = 9050)
        {
            var listener = new EventBasedNetListener();
            _net = new NetManager(listener) { UnconnectedMessagesEnabled = true, UnsyncedEvents = true };
            listener.NetworkReceiveUnconnectedEvent += (from, reader, type) =>
            {
                string name = reader.GetString(100);
                if (!_answered)
                {
                    _answered = true;
                    Console.WriteLine("[Phone] Found {0} at {1}", name, from);
                    _net.Connect(from, name);
                }
            };
            listener.PeerConnectedEvent += peer => Console.WriteLine("[Phone] Connected to " + peer);
            listener.PeerDisconnectedEvent += (peer, info) => Console.WriteLine("[Phone] Disconnected: " + info.Reason);
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                if (reader.GetUInt() == PROTOCOL_VERSION && reader.GetUShort() == 0)
                {
                    Console.WriteLine("[PC] " + reader.GetString());
                }
            };
            _net.Start();
            var request = new NetDataWriter();
            request.Put(appName);
            var pc = new IPEndPoint(IPAddress.Parse(pcAddress), port);
            new Thread(() =>
            {
                while (!_answered)
                {
                    _net.SendUnconnectedMessage(request, pc);
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
        }

        public void SendText(string text)
        {
            var message = new NetDataWriter();
            message.Put(PROTOCOL_VERSION);
            message.Put((ushort)0);
            message.Put(text);
            _net.SendToAll(message, DeliveryMethod.ReliableOrdered);
        }

        public void Stop()
        {
            _net.Stop();
        }
    }
}
