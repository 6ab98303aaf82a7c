using System;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace App.Networking
{
    /// <summary>
    /// Process-wide singleton around the peer server. It answers discovery requests, raises events
    /// for peers and text messages, and sends text to connected peers.
    /// </summary>
    public class PeerClient : INetEventListener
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
        static PeerClient _instance = null;
        PeerClient() { }
        public static PeerClient Instance {
            get {
                if (_instance == null) {
                    _instance = new PeerClient();
                }
                return _instance;
            }
        }
        /// <summary>
        /// One writer is reused for every outgoing message and reset before each write, so each
        /// write and send holds its lock: replies on the polling thread and SendText on others.
        /// </summary>
        private NetDataWriter _data = new NetDataWriter();
        private NetManager _nethost;
        public NetManager Server
        {
            get { return _nethost; }
            private set { _nethost = value; }
        }
        string _appName;
        int _maxConnections;
        public string AppName
        {
            get { return _appName; }
            private set { _appName = value; }
        }
        public event EventHandler<NetPeer> PeerConnected;
        public event EventHandler<NetPeer> PeerDisconnected;
        public event EventHandler<String> TextReceived;
        /// <summary>
        /// Only the first call takes effect. Later calls are ignored, even with a different name or
        /// port. Throws if Start returns false for the port.
        /// </summary>
        public void Start(string appName, int maxConnections,int port=9050)
        {
            if (_appName == null)
            {
                _appName = appName;
                _maxConnections = maxConnections;
                _nethost = new NetManager(this);
                _nethost.BroadcastReceiveEnabled = _nethost.UnconnectedMessagesEnabled = true;
                if (!_nethost.Start(port))
                {
                    throw new Exception("Server start failed");
                }
                // Elapsed fires on thread-pool threads 10 ms after the last pass ends and calls
                // PollEvents there, not on the UI thread, one pass at a time.
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Interval = 10;
                timer.AutoReset = false;
                timer.Elapsed += _timer_Elapsed;
                timer.Start();
                System.Console.WriteLine("[Server] Started.");
            }
        }

        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _nethost.PollEvents();
            }
            finally
            {
                ((System.Timers.Timer)sender).Start();
            }
        }

        /// <summary>
        /// 响应局域网发现请求
        /// </summary>
        /// <param name="remoteEndPoint"></param>
        /// <param name="reader"></param>
        /// <param name="messageType"></param>
        public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
            // Discovery requests carry an app name read with GetString(100). A reply goes out only
            // when that name equals ours or "melnerio", and the reply carries our own app name.
            string appName = reader.GetString(100);
            System.Console.WriteLine("[Server] ReceiveUnconnected {0}. From: {1}. AppName: {2}", messageType, remoteEndPoint, appName);
            if(appName == _appName || appName == "melnerio")
            {
                System.Console.WriteLine("[Server] SendDiscoveryResponse");
                lock (_data)
                {
                    _data.Reset();
                    _data.Put(_appName);
                    _nethost.SendUnconnectedMessage(_data, remoteEndPoint);
                }
            }
        }

        /// <summary>
        /// Accepts a peer whose key is our app name while fewer than maxConnections are connected.
        /// </summary>
        public void OnConnectionRequest(ConnectionRequest request)
        {
            if (_nethost.ConnectedPeersCount < _maxConnections)
            {
                request.AcceptIfKey(_appName);
            }
            else
            {
                request.Reject();
            }
        }

        public void OnPeerConnected(NetPeer peer)
        {
            System.Console.WriteLine("[Server] Peer connected: " + peer?.ToString());
            if (PeerConnected != null)
            {
                PeerConnected(this, peer);
            }
            foreach (NetPeer p in _nethost)
            {
                System.Console.WriteLine("ConnectedPeersList: id={0}, ep={1}", p.Id, p);
            }
        }

        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
            System.Console.Write(".");
        }

        public void OnPeerDisconnected(NetPeer disconnectedPeer, DisconnectInfo disconnectInfo)
        {
            System.Console.WriteLine("[Server] Peer disconnected: " + disconnectedPeer?.ToString() + ", reason: " + disconnectInfo.Reason.ToString());
            if (PeerDisconnected!= null)
            {
                PeerDisconnected(this, disconnectedPeer);
            }
            foreach (NetPeer p in _nethost)
            {
                System.Console.WriteLine("ConnectedPeersList: id={0}, ep={1}", p.Id, p);
            }
        }

        public void OnNetworkError(IPEndPoint endPoint, SocketError socketErrorCode)
        {
            System.Console.WriteLine("[Server] error: " + socketErrorCode);
            foreach (NetPeer p in _nethost)
            {
                System.Console.WriteLine("ConnectedPeersList: id={0}, ep={1}", p.Id, p);
            }
        }
        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            // Every message must start with PROTOCOL_VERSION. Anything else is dropped silently.
            if (PROTOCOL_VERSION != reader.GetUInt())
            {
                return;
            }
            // Only TEXT is handled, and IMAGE or unknown commands are ignored. The text is read
            // only when TextReceived has a subscriber.
            if (reader.GetUShort() == (ushort)Command.TEXT)
            {
                if (TextReceived != null)
                {
                    string replyText = reader.GetString();
                    TextReceived(this, replyText);
                }
            }
        }

        public void OnMessageDelivered(NetPeer peer, object userData) { }
        public void OnNtpResponse(NtpPacket packet) { }
        public void OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress) { }

        /// <summary>
        /// Writes PROTOCOL_VERSION, then the command as a ushort, then the text, and sends it
        /// through SendToAll. The default delivery method is ReliableOrdered.
        /// </summary>
        public void SendText(string text, DeliveryMethod deliveryMethod = DeliveryMethod.ReliableOrdered)
        {
            lock (_data)
            {
                _data.Reset();
                _data.Put(PROTOCOL_VERSION);
                _data.Put((ushort)Command.TEXT);
                _data.Put(text);
                _nethost.SendToAll(_data.Data, deliveryMethod);
            }
        }
    }
}
