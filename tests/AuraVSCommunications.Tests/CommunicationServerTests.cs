/*
 * Tests a live CommunicationServer on loopback port 15000. xUnit builds a new instance for each
 * test, so every test gets a fresh server started in the constructor and stopped in Dispose. The
 * server's connect, disconnect and packet events feed blocking queues, which tests drain with Next
 * under a timeout. Clients are either raw sockets that write hand-made frames or
 * AuraVSCommunicationManager instances. A frame is a 4-byte UTF-8 length and a 4-byte request id
 * followed by the text, which matches what AuraVSCommunicationManager writes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AuraVSCommunications;
using Xunit;

namespace AuraVSCommunications.Tests
{
    /// <summary>
    /// Each test starts a server on loopback port 15000, so these tests never run in parallel.
    /// </summary>
    public class CommunicationServerTests : IDisposable
    {
        /// <summary>
        /// GetGeneralTorranorFolder creates the folder if needed. The file is deleted before each
        /// server starts, so the trace test sees only its own server's lines.
        /// </summary>
        readonly string tracePath = Path.Combine(AuraVSUtilities.GetGeneralTorranorFolder(), "ServerTrace.txt");
        readonly CommunicationServer server = new CommunicationServer();
        /// <summary>
        /// Blocking queues let a test wait for events that the server raises on its own threads.
        /// </summary>
        readonly BlockingCollection<AuraVSApplications> connected = new BlockingCollection<AuraVSApplications>();
        readonly BlockingCollection<AuraVSApplications> disconnected = new BlockingCollection<AuraVSApplications>();
        readonly BlockingCollection<AuraVSPacket> received = new BlockingCollection<AuraVSPacket>();

        public CommunicationServerTests()
        {
            File.Delete(tracePath);
            // Handlers are attached before InitServer, so a connection made right after start is
            // not missed.
            server.ClientConnectedEvent += connected.Add;
            server.ClientDisconnectedEvent += disconnected.Add;
            server.PacketReceivedEvent += received.Add;
            server.InitServer();
        }

        public void Dispose()
        {
            server.Shutdown();
        }

        /// <summary>
        /// Fails the test with "nothing arrived" after the timeout instead of blocking forever.
        /// </summary>
        static T Next<T>(BlockingCollection<T> items, int seconds = 5)
        {
            T item;
            Assert.True(items.TryTake(out item, TimeSpan.FromSeconds(seconds)), "nothing arrived");
            return item;
        }

        /// <summary>
        /// Writes the header bytes as given, with no length frame, so tests can also send headers
        /// the server must refuse.
        /// </summary>
        static Socket Open(byte[] header)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, 15000);
            socket.Send(header);
            return socket;
        }

        /// <summary>
        /// Returns only after the server has raised its connected event for this application.
        /// Callers can therefore query IsClientConnected at once, and the event is already taken
        /// off the queue.
        /// </summary>
        AuraVSCommunicationManager Connect(AuraVSApplications application)
        {
            var client = new AuraVSCommunicationManager(Open(BitConverter.GetBytes((int)application)), true);
            Assert.Equal(application, Next(connected));
            return client;
        }

        /// <summary>
        /// ReceivePacketAsync reports one packet per call, so the callback re-arms itself after
        /// each one. It is declared null first because a lambda cannot name itself in its own
        /// initializer. Once the connection has ended, IsConnected is false, so the re-arm does
        /// nothing and the loop stops.
        /// </summary>
        static BlockingCollection<CommunicationPacket> ReceiveAll(AuraVSCommunicationManager client)
        {
            var packets = new BlockingCollection<CommunicationPacket>();
            Action<CommunicationPacket> receive = null;
            receive = packet =>
            {
                packets.Add(packet);
                client.ReceivePacketAsync(receive, null);
            };
            client.ReceivePacketAsync(receive, null);
            return packets;
        }

        /// <summary>
        /// For example, "DATA:one" is 8 UTF-8 bytes, so with request id 1 the frame is 16 bytes: 8,
        /// 1, then the text.
        /// </summary>
        static byte[] Frame(string message, int requestID)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            return BitConverter.GetBytes(text.Length).Concat(BitConverter.GetBytes(requestID)).Concat(text).ToArray();
        }

        [Fact]
        public void InitServerListensOnLoopbackAndWritesItsTrace()
        {
            // Connecting and closing at once is enough; the assertion checks only that starting
            // the server wrote its trace line.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(IPAddress.Loopback, 15000);
            }
            Assert.Contains("Server starting connection.", File.ReadAllText(tracePath));
        }

        [Fact]
        public void ClientConnectsWithItsApplicationHeader()
        {
            using (Connect(AuraVSApplications.IES_AuraGraph))
            {
                Assert.True(server.IsClientConnected(AuraVSApplications.IES_AuraGraph));
                Assert.False(server.IsClientConnected(AuraVSApplications.IES_AuraVid));
            }
        }

        [Fact]
        public void UndefinedApplicationOrShortHeaderConnectsNothing()
        {
            // 99 is not an application the test expects to be accepted, and two bytes are short of
            // the 4-byte header. The valid Connect must see IES_AuraSim as the next event, and
            // afterwards the queue must be empty, so neither bad socket may raise one.
            using (Open(BitConverter.GetBytes(99)))
            using (Open(new byte[] { 1, 0 }))
            using (Connect(AuraVSApplications.IES_AuraSim))
            {
                Assert.Empty(connected);
            }
        }

        [Fact]
        public void AcceptingGoesOnAfterAConnectedHandlerThrows()
        {
            // This handler is added after connected.Add, which still runs first and records the
            // event before this one throws. The second Connect shows that accepting continues.
            server.ClientConnectedEvent += application => { throw new InvalidOperationException(); };
            using (Connect(AuraVSApplications.IES_AuraVid))
            using (Connect(AuraVSApplications.IES_AuraSim))
            {
                Assert.True(server.IsClientConnected(AuraVSApplications.IES_AuraSim));
            }
        }

        [Fact]
        public void PacketsInArriveInOrderAndKeepAliveIsConsumed()
        {
            using (var socket = Open(BitConverter.GetBytes((int)AuraVSApplications.IES_AuraWave)))
            {
                Next(connected);
                byte[] split = Frame("DATA:two", 2);
                // The first write carries two whole frames and the first 5 bytes of a third, which
                // cuts through its 8-byte header. The pause makes the server likely to see the
                // rest in a separate read. "CUSTOM:AWAKE:" is a keep-alive, so it must not surface
                // as a packet.
                socket.Send(Frame("DATA:one", 1).Concat(Frame("CUSTOM:AWAKE:", 0)).Concat(split.Take(5)).ToArray());
                Thread.Sleep(100);
                socket.Send(split.Skip(5).Concat(Frame("GEN:three", 3)).ToArray());

                var packets = new[] { Next(received), Next(received), Next(received) };
                Assert.Equal(new[] { AuraVSMessages.Data, AuraVSMessages.Data, AuraVSMessages.Gen }, packets.Select(p => p.Message).ToArray());
                Assert.Equal(new[] { "one", "two", "three" }, packets.Select(p => p.Data));
                Assert.Equal(new[] { 1, 2, 3 }, packets.Select(p => p.RequestID));
                // A 300 ms wait for a fourth packet proves that the keep-alive was swallowed.
                Assert.False(received.TryTake(out packets[0], 300));
            }
        }

        [Fact]
        public void SendMessageReachesTheClientWithFreshRequestIDs()
        {
            using (var client = Connect(AuraVSApplications.IES_AuraScript))
            {
                var packets = ReceiveAll(client);
                // The given RequestID of 1000 is not checked. The test asserts only that the ids
                // the client receives increase across the three sends.
                var packet = new AuraVSPacket { Message = AuraVSMessages.Data, Data = "1", RequestID = 1000 };
                Assert.True(server.SendMessage(AuraVSApplications.IES_AuraScript, packet));
                Assert.True(server.SendMessage(AuraVSApplications.IES_AuraScript, AuraVSMessages.Ready, "2"));
                // The raw text "RC:3" must arrive split into message RC and data "3".
                Assert.True(server.SendMessage(AuraVSApplications.IES_AuraScript, "RC:3"));

                var got = new[] { Next(packets).AuraPacket, Next(packets).AuraPacket, Next(packets).AuraPacket };
                Assert.Equal(new[] { AuraVSMessages.Data, AuraVSMessages.Ready, AuraVSMessages.RC }, got.Select(p => p.Message).ToArray());
                Assert.Equal(new[] { "1", "2", "3" }, got.Select(p => p.Data));
                Assert.True(got[0].RequestID < got[1].RequestID && got[1].RequestID < got[2].RequestID);

                // Sending is refused, returning false, for an application with no connection and
                // for an empty message.
                Assert.False(server.SendMessage(AuraVSApplications.IES_AuraVid, AuraVSMessages.Data, "4"));
                Assert.False(server.SendMessage(AuraVSApplications.IES_AuraScript, ""));
            }
        }

        [Fact]
        public void SilentClientIsDroppedAfterTimeoutUnlessKeptAwake()
        {
            using (var silent = Connect(AuraVSApplications.IES_AuraVid))
            using (var awake = Connect(AuraVSApplications.IES_AuraSim))
            {
                // The awake client stays quiet for 12 s and then sends a keep-alive. The silent
                // one must be dropped within 10 s more while the awake one survives, so the
                // server's idle limit must lie past 12 s. The keep-alive itself must never reach
                // PacketReceivedEvent.
                Thread.Sleep(12000);
                awake.SendPacketAsync(new AuraVSPacket { Message = AuraVSMessages.Custom, Data = "AWAKE:" });

                Assert.Equal(AuraVSApplications.IES_AuraVid, Next(disconnected, 10));
                Assert.False(server.IsClientConnected(AuraVSApplications.IES_AuraVid));
                Assert.True(server.IsClientConnected(AuraVSApplications.IES_AuraSim));
                Assert.Empty(received);
            }
        }

        [Fact]
        public void SecondConnectionOfAnApplicationReplacesTheFirst()
        {
            using (var first = Connect(AuraVSApplications.IES_AuraVidMoods))
            {
                var firstPackets = ReceiveAll(first);
                using (var second = Connect(AuraVSApplications.IES_AuraVidMoods))
                {
                    // A second connection for the same application raises disconnected for it. The
                    // first client's pending receive then reports end of stream, with
                    // IsSocketConnected false.
                    Assert.Equal(AuraVSApplications.IES_AuraVidMoods, Next(disconnected));
                    Assert.False(Next(firstPackets).Status.IsSocketConnected);

                    var packets = ReceiveAll(second);
                    Assert.True(server.SendMessage(AuraVSApplications.IES_AuraVidMoods, "READY:"));
                    Assert.Equal(AuraVSMessages.Ready, Next(packets).AuraPacket.Message);
                }
            }
        }

        [Fact]
        public void ClosedClientIsDisconnectedCanReconnectAndShutdownRefusesClients()
        {
            // Dispose closes the owned socket, the server sees end of stream, and the same
            // application can connect again afterwards.
            Connect(AuraVSApplications.IES_AuraGraph).Dispose();
            Assert.Equal(AuraVSApplications.IES_AuraGraph, Next(disconnected));
            Assert.False(server.IsClientConnected(AuraVSApplications.IES_AuraGraph));
            Connect(AuraVSApplications.IES_AuraGraph).Dispose();

            server.Shutdown();
            // After Shutdown nothing listens on port 15000, so Connect fails with a
            // SocketException; Dispose then calls Shutdown again.
            Assert.Throws<SocketException>(() => Open(BitConverter.GetBytes((int)AuraVSApplications.IES_AuraGraph)));
        }
    }
}
