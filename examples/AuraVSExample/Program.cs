/*
 * Runs a host and a client in one process over loopback. The host's CommunicationServer gets
 * handlers for connections and packets and then starts. A raw socket announces itself as
 * IES_AuraVid and is wrapped in an AuraVSCommunicationManager. The client sends one IDF string,
 * the host parses it and replies, and Main waits for that reply before closing both ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AuraVSCommunications;

namespace AuraVSExample
{
    /// <summary>
    /// A host starts the server, an Aura application connects and sends an IDF data string, and the
    /// host parses it and answers.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // Colors is static and shared by every IDFData<ConsoleColor>, so it is set before any
            // parse; colour index 1 maps to Red and 7 to Magenta.
            IDFData<ConsoleColor>.Colors = new[] { ConsoleColor.Red, ConsoleColor.DarkYellow, ConsoleColor.Yellow,
                ConsoleColor.Green, ConsoleColor.Blue, ConsoleColor.DarkBlue, ConsoleColor.Magenta };

            var server = new CommunicationServer();
            server.ClientConnectedEvent += application => Console.WriteLine("Host: " + application + " connected");
            server.PacketReceivedEvent += packet =>
            {
                Console.WriteLine("Host received: " + packet.Message + " " + packet.Data);
                var data = new IDFData<ConsoleColor>();
                new IDFDataParser2<ConsoleColor>().Parse(packet.Data, data);
                Console.WriteLine("Host parsed: centre colour " + data.CenterAuraColor + ", brightness " + data.AuraBrightness
                    + ", crown chakra " + data.CrownChakraSize + ", " + data.SampleCount + " samples");
                server.SendMessage(AuraVSApplications.IES_AuraVid, "READY:centre " + data.CenterAuraColor);
            };
            server.InitServer();

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, 15000);
            // The header is the application's int value in 4 bytes; the server reads it to
            // identify this socket, and the reply is addressed by it.
            socket.Send(BitConverter.GetBytes((int)AuraVSApplications.IES_AuraVid));
            // The reply callback runs off the main thread; Main waits up to 5 seconds for it, then
            // disposes anyway.
            var answered = new ManualResetEvent(false);
            using (var client = new AuraVSCommunicationManager(socket, true))
            {
                client.ReceivePacketAsync(packet =>
                {
                    Console.WriteLine("Client received: " + packet.AuraPacket.Message + " " + packet.AuraPacket.Data
                        + " (request " + packet.AuraPacket.RequestID + ")");
                    answered.Set();
                }, null);
                // Traced through the parser, this string gives centre colour 1 (Red), brightness
                // 6, crown chakra 07 and 001234 samples, so the host prints Red, 6, 7 and 1234.
                client.SendPacketAsync(new AuraVSPacket { Message = AuraVSMessages.Data, Data = "12345670102030405060788420012342" });
                answered.WaitOne(TimeSpan.FromSeconds(5));
            }
            server.Shutdown();
        }
    }
}
