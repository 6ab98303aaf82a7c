using System;
using System.Net;
using System.Net.Sockets;

namespace App.Networking
{
    /// <summary>
    /// Process-wide singleton around the peer server. It answers discovery requests, raises events
    /// for peers and text messages, and sends text to connected peers.
    /// </summary>
    public class PeerClient : PeerNetworking.NetworkEventListener
    {
        const uint PROTOCOL_VERSION = 0x4C495751;
        public enum Command : ushort
        {
            TEXT,
            IMAGE,
        }
        /// <summary>
        /// Created the first time Instance is read.
        /// </summary>
        static PeerClient _ = null;
        PeerClient() { }
        public static PeerClient Instance {
            get {
                if (_ == null) {
                    _ = new PeerClient();
                }
                return _;
            }
        }
        /// <summary>
        /// One writer is reused for every outgoing message and reset before each write, so sends
        /// from different threads must not interleave.
        /// </summary>
        private PeerNetworking.DataWriter _data = new PeerNetworking.DataWriter();
        private PeerNetworking.NetworkServer _nethost;
        public PeerNetworking.NetworkServer Server
        {
            get { return _nethost; }
            private set { _nethost = value; }
        }
        string _appName;
        public string AppName
        {
            get { return _appName; }
            private set { _appName = value; }
        }
        public event EventHandler<PeerNetworking.PeerEventArgs> PeerConnected;
        public event EventHandler<PeerNetworking.PeerEventArgs> PeerDisconnected;
        public event EventHandler<String> TextReceived;
        /// <summary>
        /// Only the first call takes effect. Later calls are ignored, even with a different name or
        /// port. Throws if z7e1e returns false for the port.
        /// </summary>
        public void Start(string appName, int maxConnections,int port=9050)
        {
            if (_appName == null)
            {
                _appName = appName;
                _nethost = new PeerNetworking.NetworkServer(this, maxConnections, appName);
                _nethost.fl = true;
                if (!_nethost.z7e1e(port))
                {
                    throw new Exception("Server start failed");
                }
                // Elapsed fires on thread-pool threads every 10 ms and calls z7ba4 there, not on
                // the UI thread.
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Interval = 10;
                timer.Elapsed += _timer_Elapsed;
                timer.Start();
                System.Console.WriteLine("[Server] Started.");
            }
        }

        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _nethost.z7ba4();
        }

        /// <summary>
        /// 响应局域网发现请求
        /// </summary>
        /// <param name="remoteEndPoint"></param>
        /// <param name="reader"></param>
        /// <param name="messageType"></param>
        public void OnNetworkReceiveUnconnected(PeerNetworking.EndPoint remoteEndPoint, PeerNetworking.DataReader reader, PeerNetworking.UnconnectedMessageType messageType)
        {
            // Discovery requests carry an app name read with z56d7(100). A reply goes out only
            // when that name equals ours or "melnerio", and the reply carries our own app name.
            string appName = reader.z56d7(100);
            System.Console.WriteLine("[Server] ReceiveUnconnected {0}. From: {1}. AppName: {2}", messageType, remoteEndPoint, appName);
            if(appName == _appName || appName == "melnerio")
            {
                System.Console.WriteLine("[Server] SendDiscoveryResponse");
                _data.z6422();
                _data.z5f0a(_appName);
                _nethost.z91ab(_data, remoteEndPoint);
            }
        }

        public void OnPeerConnected(PeerNetworking.PeerEventArgs peer)
        {
            System.Console.WriteLine("[Server] Peer connected: " + peer.z53d1?.ToString());
            if (PeerConnected != null)
            {
                PeerConnected(this, peer);
            }
            foreach (PeerNetworking.PeerEventArgs p in _nethost.z6512())
            {
                System.Console.WriteLine("ConnectedPeersList: id={0}, ep={1}", p.z5363, p.z53d1);
            }
        }

        public void OnNetworkLatencyUpdate(PeerNetworking.PeerEventArgs peer, int latency)
        {
            System.Console.Write(".");
        }

        public void OnPeerDisconnected(PeerNetworking.PeerEventArgs disconnectedPeer, PeerNetworking.DisconnectReason disconnectInfo)
        {
            System.Console.WriteLine("[Server] Peer disconnected: " + disconnectedPeer.z53d1?.ToString() + ", reason: " + disconnectInfo.ch.ToString());
            if (PeerDisconnected!= null)
            {
                PeerDisconnected(this, disconnectedPeer);
            }
            foreach (PeerNetworking.PeerEventArgs p in _nethost.z6512())
            {
                System.Console.WriteLine("ConnectedPeersList: id={0}, ep={1}", p.z5363, p.z53d1);
            }
        }

        public void OnNetworkError(PeerNetworking.EndPoint endPoint, int socketErrorCode)
        {
            System.Console.WriteLine("[Server] error: " + socketErrorCode);
            foreach (PeerNetworking.PeerEventArgs p in _nethost.z6512())
            {
                System.Console.WriteLine("ConnectedPeersList: id={0}, ep={1}", p.z5363, p.z53d1);
            }
        }
        public void OnNetworkReceive(PeerNetworking.PeerEventArgs peer, PeerNetworking.DataReader reader)
        {
            // Every message must start with PROTOCOL_VERSION. Anything else is dropped silently.
            if (PROTOCOL_VERSION != reader.z8621())
            {
                return;
            }
            reader.z934d();
            // Only TEXT is handled, and IMAGE or unknown commands are ignored. The text is read
            // only when TextReceived has a subscriber.
            if (reader.z56af() == (ushort)Command.TEXT)
            {
                if (TextReceived != null)
                {
                    string replyText = reader.z56d7();
                    TextReceived(this, replyText);
                }
            }
        }

        /// <summary>
        /// Writes PROTOCOL_VERSION, then the command as a ushort, then the text, and sends it
        /// through z66e3. The default delivery method is ReliableOrdered.
        /// </summary>
        public void SendText(string text, PeerNetworking.DeliveryMethod deliveryMethod = PeerNetworking.DeliveryMethod.ReliableOrdered)
        {
            _data.z6422();
            _data.z5f0a(PROTOCOL_VERSION);
            _data.z5f0a((ushort)Command.TEXT);
            _data.z5f0a(text);
            _nethost.z66e3(_data.z9e3d, deliveryMethod);
        }
    }
}
