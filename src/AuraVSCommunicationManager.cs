using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AuraVSCommunications
{
    /// <summary>
    /// Sends and receives packets over one connected socket. Each packet travels as its message's
    /// UTF-8 byte count and its RequestID, 4 bytes each, then the message that
    /// MessageHelpers.ConvertPacketToMessage makes of it.
    /// </summary>
    public class AuraVSCommunicationManager : IDisposable
    {
        private readonly NetworkStream stream;
        private volatile bool connected = true;
        private volatile bool shutDown;

        /// <param name="ownsSocket">When true, Dispose also closes the socket.</param>
        public AuraVSCommunicationManager(Socket socket, bool ownsSocket)
        {
            stream = new NetworkStream(socket, ownsSocket);
        }

        /// <summary>
        /// True after Dispose, and once the connection has ended.
        /// </summary>
        public bool HasCommunicationsBeenShutDown
        {
            get { return shutDown || !connected; }
        }

        public bool IsConnected()
        {
            return !HasCommunicationsBeenShutDown;
        }

        /// <summary>
        /// Waits for one whole packet and calls the callback with it. The end of the connection is
        /// reported once; after it, and after Dispose, nothing is reported.
        /// </summary>
        public void ReceivePacketAsync(Action<CommunicationPacket> callback, object userToken)
        {
            if (IsConnected())
            {
                Receive(callback, userToken);
            }
        }

        private async void Receive(Action<CommunicationPacket> callback, object userToken)
        {
            var packet = new CommunicationPacket();
            packet.UserTokenObject = userToken;
            try
            {
                byte[] header = await ReadAsync(8);
                byte[] message = header == null ? null : await ReadAsync(BitConverter.ToInt32(header, 0));
                if (message == null)
                {
                    connected = false;
                }
                else
                {
                    MessageHelpers.ConvertMessageToPacket(Encoding.UTF8.GetString(message), out packet.AuraPacket);
                    packet.AuraPacket.RequestID = BitConverter.ToInt32(header, 4);
                }
            }
            catch (Exception)
            {
                connected = false;
                packet.Status.WasErrorEncountered = true;
            }

            packet.Status.IsSocketConnected = connected;
            if (!shutDown)
            {
                callback(packet);
            }
        }

        /// <summary>
        /// Reads exactly count bytes, or returns null when the peer closes the connection first.
        /// </summary>
        private async Task<byte[]> ReadAsync(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        public void SendPacketAsync(AuraVSPacket packet)
        {
            string message;
            MessageHelpers.ConvertPacketToMessage(packet, out message);
            byte[] text = Encoding.UTF8.GetBytes(message);
            var bytes = new byte[8 + text.Length];
            BitConverter.GetBytes(text.Length).CopyTo(bytes, 0);
            BitConverter.GetBytes(packet.RequestID).CopyTo(bytes, 4);
            text.CopyTo(bytes, 8);
            try
            {
                // A failed write ends in the returned task; it does not reach the caller.
                stream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            shutDown = true;
            stream.Dispose();
        }
    }
}
