/*
 * Every test shares the one PeerClient started in the static constructor, so each test removes the
 * handlers it added in a finally block. Each test also waits, in TestPhone.Dispose, for the server
 * to drop the phone, so the single allowed connection is free for the next test. A TestPhone is a
 * LiteNetLib NetManager on loopback that queues what reaches it, so the test thread can wait on
 * each reply, event or message with a timeout. The tests cover which discovery names get an
 * answer, the connection key and cap, which incoming texts raise TextReceived and in what order,
 * and the byte layout of sent text.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using App.Networking;
using LiteNetLib;
using LiteNetLib.Utils;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// PeerClient on 127.0.0.1, the test playing the phone. Its first Start holds for the whole
    /// process, so one Start, with at most one connection, serves every test.
    /// </summary>
    public class PeerClientTests
    {
        const string AppName = "AppTests";
        const int Port = 9051;
        /// <summary>
        /// Every message starts with this uint, then a ushort command, then the string; PhonePeer
        /// uses the same value.
        /// </summary>
        const uint Version = 0x4C495751;
        /// <summary>
        /// Every wait is bounded, so a lost message fails the test instead of hanging it.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        static PeerClientTests()
        {
            PeerClient.Instance.Start(AppName, 1, Port);
        }

        /// <summary>
        /// The phone's side: a NetManager on 127.0.0.1 that records what reaches it.
        /// </summary>
        sealed class TestPhone : IDisposable
        {
            public readonly NetManager Net;
            public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            /// <summary>
            /// Received bytes are copied into a new reader, so the test thread can read them later,
            /// outside the network event.
            /// </summary>
            public readonly BlockingCollection<NetDataReader> Messages = new BlockingCollection<NetDataReader>();

            public TestPhone()
            {
                var listener = new EventBasedNetListener();
                // With UnsyncedEvents, the handlers run on LiteNetLib's own thread without
                // PollEvents, and the blocking collections hand results to the test thread.
                Net = new NetManager(listener) { UnconnectedMessagesEnabled = true, UnsyncedEvents = true };
                listener.NetworkReceiveUnconnectedEvent += (from, reader, type) => Replies.Add(reader.GetString());
                listener.PeerConnectedEvent += peer => Events.Add("connected");
                listener.PeerDisconnectedEvent += (peer, info) => Events.Add(info.Reason.ToString());
                listener.NetworkReceiveEvent += (peer, reader, channel, method) => Messages.Add(new NetDataReader(reader.GetRemainingBytes()));
                // Port 0 lets the system pick a free port, so two TestPhones can coexist; tests
                // match the server's peer to a phone by this LocalPort.
                Net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
            }

            /// <summary>
            /// The result is the first event after connecting: "connected" or a disconnect reason
            /// such as "ConnectionRejected".
            /// </summary>
            public string Connect(string key)
            {
                Net.Connect("127.0.0.1", Port, key);
                string result;
                Assert.True(Events.TryTake(out result, Wait));
                return result;
            }

            public void Send(uint version, PeerClient.Command command, string text)
            {
                var message = new NetDataWriter();
                message.Put(version);
                message.Put((ushort)command);
                message.Put(text);
                Net.SendToAll(message, DeliveryMethod.ReliableOrdered);
            }

            public void Dispose()
            {
                Net.Stop();
                // The result of SpinUntil is ignored, so a server that keeps the peer longer than
                // Wait only delays the next test's connection.
                SpinWait.SpinUntil(() => PeerClient.Instance.Server.ConnectedPeersCount == 0, Wait);
            }
        }

        [Fact]
        public void Discovery_IsAnsweredWithOurNameOnlyForOurNameOrMelnerio()
        {
            using (var phone = new TestPhone())
            {
                var server = new IPEndPoint(IPAddress.Loopback, Port);
                // "OtherApp" must get no answer, while "melnerio" and the app's own name are both
                // answered with the app name. The final 500 ms TryTake confirms that no third
                // reply comes.
                foreach (string name in new[] { "OtherApp", "melnerio", AppName })
                {
                    var request = new NetDataWriter();
                    request.Put(name);
                    phone.Net.SendUnconnectedMessage(request, server);
                }
                string reply;
                Assert.True(phone.Replies.TryTake(out reply, Wait));
                Assert.Equal(AppName, reply);
                Assert.True(phone.Replies.TryTake(out reply, Wait));
                Assert.Equal(AppName, reply);
                Assert.False(phone.Replies.TryTake(out reply, 500));
            }
        }

        [Fact]
        public void Connect_TakesOurNameAsKey_AtMostMaxConnections_AndTellsComingAndGoing()
        {
            var connected = new BlockingCollection<NetPeer>();
            var disconnected = new BlockingCollection<NetPeer>();
            EventHandler<NetPeer> onConnected = (sender, peer) => connected.Add(peer);
            EventHandler<NetPeer> onDisconnected = (sender, peer) => disconnected.Add(peer);
            PeerClient.Instance.PeerConnected += onConnected;
            PeerClient.Instance.PeerDisconnected += onDisconnected;
            try
            {
                NetPeer peer;
                using (var phone = new TestPhone())
                using (var second = new TestPhone())
                {
                    // The wrong key is tried first, so the accepted connection that follows uses
                    // up the cap of 1 and the second phone is rejected.
                    Assert.Equal("ConnectionRejected", phone.Connect("WrongKey"));
                    Assert.Equal("connected", phone.Connect(AppName));
                    Assert.True(connected.TryTake(out peer, Wait));
                    // Both sides are on loopback, so the port alone identifies which phone the
                    // server saw.
                    Assert.Equal(phone.Net.LocalPort, peer.Port);
                    Assert.Equal("ConnectionRejected", second.Connect(AppName));
                    phone.Net.DisconnectAll();
                    Assert.True(disconnected.TryTake(out peer, Wait));
                    Assert.Equal(phone.Net.LocalPort, peer.Port);
                }
            }
            finally
            {
                PeerClient.Instance.PeerConnected -= onConnected;
                PeerClient.Instance.PeerDisconnected -= onDisconnected;
            }
        }

        [Fact]
        public void TextReceived_IsRaisedForTextWithOurProtocolVersionOnly()
        {
            var texts = new BlockingCollection<string>();
            int busy = 0, mostBusy = 0;
            // A slow handler: a pass outlasts the 10 ms interval, and passes must not overlap even
            // with spare pool threads, as on a PC with more cores.
            ThreadPool.SetMinThreads(8, 8);
            EventHandler<string> onText = (sender, text) =>
            {
                // Interlocked.Increment returns the number of passes now inside the handler, so
                // mostBusy reaching 2 would mean two passes overlapped.
                mostBusy = Math.Max(mostBusy, Interlocked.Increment(ref busy));
                Thread.Sleep(100);
                Interlocked.Decrement(ref busy);
                texts.Add(text);
            };
            PeerClient.Instance.TextReceived += onText;
            try
            {
                using (var phone = new TestPhone())
                {
                    Assert.Equal("connected", phone.Connect(AppName));
                    // Delivery is reliable and ordered, so if either of the first two messages
                    // (wrong version, IMAGE command) raised the event, it would be taken before
                    // "hello PC".
                    phone.Send(Version + 1, PeerClient.Command.TEXT, "other version");
                    phone.Send(Version, PeerClient.Command.IMAGE, "an image");
                    phone.Send(Version, PeerClient.Command.TEXT, "hello PC");
                    string text;
                    Assert.True(texts.TryTake(out text, Wait));
                    Assert.Equal("hello PC", text);
                    phone.Send(Version, PeerClient.Command.TEXT, "one");
                    // 40 ms apart, "two" arrives while the 100 ms handler is still busy with
                    // "one", so order and non-overlap are both tested.
                    Thread.Sleep(40);
                    phone.Send(Version, PeerClient.Command.TEXT, "two");
                    Assert.True(texts.TryTake(out text, Wait));
                    Assert.Equal("one", text);
                    Assert.True(texts.TryTake(out text, Wait));
                    Assert.Equal("two", text);
                    Assert.Equal(1, mostBusy);
                }
            }
            finally
            {
                PeerClient.Instance.TextReceived -= onText;
            }
        }

        [Fact]
        public void SendText_ReachesTheConnectedPhoneInTheProtocolLayout()
        {
            using (var phone = new TestPhone())
            {
                Assert.Equal("connected", phone.Connect(AppName));
                // The PC counts the phone a moment after the phone counts the PC.
                Assert.True(SpinWait.SpinUntil(() => PeerClient.Instance.Server.ConnectedPeersCount == 1, Wait));
                PeerClient.Instance.SendText("hello phone");
                NetDataReader message;
                Assert.True(phone.Messages.TryTake(out message, Wait));
                Assert.Equal(Version, message.GetUInt());
                Assert.Equal((ushort)PeerClient.Command.TEXT, message.GetUShort());
                Assert.Equal("hello phone", message.GetString());

                // Discovery replies go out on the polling thread while SendText runs on this one.
                var server = new IPEndPoint(IPAddress.Loopback, Port);
                var sent = new ManualResetEventSlim();
                // This thread floods discovery requests while the test thread sends 4000 texts, so
                // replies and texts go out at the same time.
                var asking = new Thread(() =>
                {
                    var request = new NetDataWriter();
                    request.Put(AppName);
                    while (!sent.IsSet) { phone.Net.SendUnconnectedMessage(request, server); }
                });
                asking.Start();
                // SpinWait(2000) spaces the sends so that discovery replies fall between them.
                for (int i = 0; i < 4000; ++i) { PeerClient.Instance.SendText("text " + i); Thread.SpinWait(2000); }
                sent.Set();
                asking.Join();
                // Each of the 4000 texts must arrive whole, in its layout and in order.
                for (int i = 0; i < 4000; ++i)
                {
                    Assert.True(phone.Messages.TryTake(out message, Wait));
                    Assert.Equal(Version, message.GetUInt());
                    Assert.Equal((ushort)PeerClient.Command.TEXT, message.GetUShort());
                    Assert.Equal("text " + i, message.GetString());
                }
                // At least one reply must have come during the run, and each must be the app name.
                Assert.NotEmpty(phone.Replies);
                Assert.All(phone.Replies, reply => Assert.Equal(AppName, reply));
            }
        }
    }
}
