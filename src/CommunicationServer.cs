/*
 * Runs a loopback TCP server on port 15000 that accepts one client per application. Each client
 * first sends a 4-byte integer naming its application. The server then keeps a communication
 * manager and a one-shot 20-second disconnection timer for that client, both keyed by application.
 * Received packets are raised through PacketReceivedEvent, except custom packets starting with
 * "AWAKE:", which only restart the timer; if the timer runs out, the client is disconnected.
 * InitServer must be called first, because it creates the log and the socket that the accept loop
 * uses, and each accept callback starts the next accept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AuraVSCommunications
{
    public class CommunicationServer : IDisposable
    {
        private Socket serverSock;
        // The accept, receive and timer callbacks use these maps from different threads at once.
        private IDictionary<AuraVSApplications, AuraVSCommunicationManager> communicationMgrs =
                new ConcurrentDictionary<AuraVSApplications, AuraVSCommunicationManager>();
        private IDictionary<AuraVSApplications, Timer> disconnectionTimers = 
                new ConcurrentDictionary<AuraVSApplications, Timer>(); 
        /// <summary>
        /// 20 seconds, which is 20000 ms, allowed between a connection or its last AWAKE packet and
        /// the next one before the timer disconnects the client.
        /// </summary>
        private readonly int TIMEOUT_TIME = (int)TimeSpan.FromSeconds(20).TotalMilliseconds;
        /// <summary>
        /// Static, so every server instance in the process draws from the same counter; SendMessage
        /// hands out 0, 1, 2 and so on.
        /// </summary>
        private static int requestID = 0;

        /// <summary>
        /// Raised on the receive callback's thread, not on the thread that created the server.
        /// </summary>
        public event Action<AuraVSPacket> PacketReceivedEvent;
        public event Action<AuraVSApplications> ClientConnectedEvent;
        public event Action<AuraVSApplications> ClientDisconnectedEvent;

        private SimpleLog log;

        public void InitServer()
        {
            string path = System.IO.Path.Combine(AuraVSUtilities.GetGeneralTorranorFolder(), "ServerTrace.txt");
            log = new SimpleLog(path);
            serverSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Bound to the loopback address only, so only processes on the same machine can
            // connect.
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Loopback, 15000);
            serverSock.Bind(endpoint);
            // Backlog of one pending connection; further clients wait or are refused until the
            // accept callback runs again.
            serverSock.Listen(1);
            StartConnection();
        }

        /// <summary>
        /// True only when a manager is registered for the application and that manager reports
        /// itself connected.
        /// </summary>
        public bool IsClientConnected(AuraVSApplications application)
        {
            AuraVSCommunicationManager cMgr;
            return communicationMgrs.TryGetValue(application, out cMgr) && cMgr.IsConnected();
        }

        /// <summary>
        /// Starts one asynchronous accept; its callback handles that client and then calls
        /// StartConnection again, which keeps a single accept outstanding at a time.
        /// </summary>
        private void StartConnection()
        {
            log.WriteDebugLine("Server starting connection.");

            // Reads the first block of up to 4 bytes after the accept, which name the connecting
            // application. (Mono's BeginAccept with a receive size completes only once per socket.)
            serverSock.BeginAccept(
                async =>
                {
                    try
                    {
                        log.WriteDebugLine("Client socket accepted");
                        byte[] bytes = new byte[4];
                        Socket socket = serverSock.EndAccept(async);
                        // Receive returns the number of bytes read, which can be fewer than 4. The
                        // array is shrunk to that count so the length check below rejects short
                        // reads; for example, 2 bytes give length 2, and a client that closes at
                        // once gives length 0.
                        Array.Resize(ref bytes, socket.Receive(bytes));

                        if (bytes.Length == 4)
                        {
                            // BitConverter uses the machine's byte order, so on little-endian
                            // hardware the bytes 01 00 00 00 give 1, IES_AuraSim.
                            AuraVSApplications result = (AuraVSApplications)BitConverter.ToInt32(bytes, 0);
                            log.WriteDebugLine("Connection result = " + result.ToString());
                            // Values outside 0 to 5 name no application, and their socket is
                            // closed without registering anything.
                            if (System.Enum.IsDefined(typeof(AuraVSApplications), result))
                            {
                                // A second connection for the same application first tears down
                                // the old manager and timer, because Add would throw on a
                                // duplicate key.
                                if (communicationMgrs.ContainsKey(result))
                                {
                                    log.WriteDebugLine("Client reconnecting");
                                    Disconnect(result);
                                }
                                communicationMgrs.Add(result, new AuraVSCommunicationManager(socket, true));

                                // Runs on a thread-pool thread when the timer fires and removes
                                // this client as if it had disconnected.
                                TimerCallback tcb = (o =>
                                    {
                                        Disconnect(result);
                                    });
                                // A timer built without a due time does not run until Change arms
                                // it as a one-shot with no repeat period.
                                Timer disconnectionTimer = new Timer(tcb);
                                disconnectionTimer.Change(TIMEOUT_TIME, Timeout.Infinite);
                                // Kept so that AWAKE packets can restart the timer and Disconnect
                                // can stop and dispose it.
                                disconnectionTimers.Add(result, disconnectionTimer);

                                // The application value is passed as the user token, so the shared
                                // callback can tell which client a packet came from.
                                communicationMgrs[result].ReceivePacketAsync(ReceivePacketAsyncCallback, result);

                                if (ClientConnectedEvent != null)
                                {
                                    log.WriteDebugLine("Calling the Client Connected Event");
                                    ClientConnectedEvent(result);
                                    log.WriteDebugLine("Event called successfully");
                                }
                                else
                                {
                                    log.WriteDebugLine("Client Connected Event was null");
                                }
                            }
                            else
                            {
                                socket.Close();
                            }
                        }
                        else
                        {
                            log.WriteDebugLine("Connection buffer is not of the correct size.");
                            socket.Shutdown(SocketShutdown.Both);
                            socket.Disconnect(true);
                            socket.Close();
                        }
                        // Re-arms the accept for the next client, whether this one was registered
                        // or rejected.
                        StartConnection();
                    }
                    catch (ObjectDisposedException)
                    {
                        // server must have been disposed
                    }
                    catch (Exception e)
                    {
                        log.WriteDebugLine("Server encountered an error while connecting. " + Environment.NewLine + e.ToString());
                        // One failed client does not stop the server accepting others.
                        try
                        {
                            StartConnection();
                        }
                        catch (ObjectDisposedException)
                        {
                            // server must have been disposed
                        }
                    }
                }, null);
        }

        /// <summary>
        /// Disposes and removes the manager, then stops, disposes and removes the timer, and raises
        /// ClientDisconnectedEvent only after both maps have been cleared for the application.
        /// </summary>
        private void Disconnect(AuraVSApplications application)
        {
            // Throws if the application is no longer present.
            communicationMgrs[application].Dispose();
            communicationMgrs.Remove(application);
            disconnectionTimers[application].Change(Timeout.Infinite, Timeout.Infinite);
            disconnectionTimers[application].Dispose();
            disconnectionTimers.Remove(application);
            if (ClientDisconnectedEvent != null)
            {
                ClientDisconnectedEvent(application);
            }
        }

        /// <summary>
        /// Called for each completed receive; it handles the packet and then either queues the next
        /// receive or disconnects the client.
        /// </summary>
        private void ReceivePacketAsyncCallback(CommunicationPacket packet)
        {
            var application = (AuraVSApplications)packet.UserTokenObject;
            
            // This means we got a good packet from the connected socket.
            if (!packet.Status.WasErrorEncountered &&
                packet.Status.IsSocketConnected &&
                packet.AuraPacket.Message != AuraVSMessages.None)
            {
                // if the packet is for us, we just reset the timer and move on..
                if (packet.AuraPacket.Message == AuraVSMessages.Custom && packet.AuraPacket.Data.StartsWith("AWAKE:"))
                {
                    // Restarts the full 20-second window from now, so a client has to send AWAKE
                    // packets more often than every 20 seconds to stay connected.
                    disconnectionTimers[application].Change(TIMEOUT_TIME, Timeout.Infinite);
                }
                // otherwise, bubble the event
                else if (PacketReceivedEvent != null)
                {
                    PacketReceivedEvent.Invoke(packet.AuraPacket);
                }
            }

            // Re-establish having wait for a new packet
            if (packet.UserTokenObject != null)
            {
                // The receive loop continues only while the manager's communications are still
                // open.
                if (!communicationMgrs[application].HasCommunicationsBeenShutDown)
                {
                    communicationMgrs[application].ReceivePacketAsync(ReceivePacketAsyncCallback, packet.UserTokenObject);
                }
                else
                {
                    // The closed connection is disconnected at once, its timer with it.
                    Disconnect(application);
                }
            }
        }

        public void Shutdown()
        {
            Dispose();
        }

        /// <summary>
        /// Returns false when no manager is registered; true only means a manager was found and the
        /// asynchronous send was started.
        /// </summary>
        public bool SendMessage(AuraVSApplications application, AuraVSPacket packet)
        {
            AuraVSCommunicationManager cMgr;
            if (communicationMgrs.TryGetValue(application, out cMgr))
            {
                // Interlocked.Increment returns the new value, so subtracting 1 gives the value
                // before the increment: the first packet gets 0. Concurrent senders never receive
                // the same ID.
                packet.RequestID = Interlocked.Increment(ref requestID) - 1;
                cMgr.SendPacketAsync(packet);
                return true;
            }

            return false;
        }

        public bool SendMessage(AuraVSApplications application, AuraVSMessages message, string data)
        {
            var packet = new AuraVSPacket();
            packet.Message = message;
            packet.Data = data;
            return SendMessage(application, packet);
        }

        /// <summary>
        /// Parses text such as "DATA:abc" into a packet with MessageHelpers; null or empty text and
        /// unregistered applications return false.
        /// </summary>
        public bool SendMessage(AuraVSApplications application, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }

            if (communicationMgrs.ContainsKey(application))
            {
                AuraVSPacket packet;
                MessageHelpers.ConvertMessageToPacket(message, out packet);
                return SendMessage(application, packet);
            }

            return false;
        }

        /// <summary>
        /// Closing the listening socket makes the pending accept callback end with
        /// ObjectDisposedException, which the accept loop treats as shutdown and does not re-arm.
        /// </summary>
        public void Dispose()
        {
            if (serverSock != null)
            {
                if (serverSock.Connected)
                {
                    serverSock.Shutdown(SocketShutdown.Both);
                }
                serverSock.Close();
            }

            // Managers and timers are disposed; the dictionaries are not cleared.
            foreach (var c in communicationMgrs)
            {
                c.Value.Dispose();
            }
            foreach (var t in disconnectionTimers)
            {
                t.Value.Dispose();
            }
        }
    }
}
