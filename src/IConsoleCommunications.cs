using System;

namespace AuraVSCommunications
{
    /// <summary>
    /// Console Communications is an interface that allows applications to communicate with the console.  This interface
    /// is used by the software development team to communicate with the console and handle messages across multiple platforms.
    /// </summary>
    public interface IConsoleCommunications
    {
        /// <summary>
        /// Register a callback with a specific message.   If a message is sent by Aura that is identified by the message enumeration,
        /// this callback will be called.
        /// </summary>
        /// <param name="msg">Message type that the callback will be associated with.</param>
        /// <param name="callback">Callback to register.</param>
        void RegisterCallbackForMessage(AuraVSMessages msg, Action<AuraVSPacket> callback);

        /// <summary>
        /// Unregister a callback and stop listening for the specific message.
        /// </summary>
        /// <param name="msg">Message type to stop listening for.</param>
        /// <param name="callback">Callback delegate that was used to register with the callback initially.</param>
        void UnregisterCallbackForMessage(AuraVSMessages msg, Action<AuraVSPacket> callback);

        /// <summary>
        /// Get the last message that was received in aura in the string format.  If a message has never been received, this
        /// will be null or the empty string.
        /// </summary>
        /// <returns>Returns the last message received by the communications channels.</returns>
        string GetLastMessage();

        /// <summary>
        /// This message will inject a string as if that string had been received by the communications channel.
        /// </summary>
        /// <param name="message">Message to be injected as if it had been received by the communications channel.</param>
        void InjectMessage(string message);

        /// <summary>
        /// This message will inject a string as if that string had been received by the communications channel.
        /// </summary>
        /// <param name="message">Message to be injected as if it had been received by the communications channel.</param>
        void InjectMessage(AuraVSMessages message);

        /// <summary>
        /// This function injects the messages into the system as if a packet has been received by the communications channel.
        /// </summary>
        /// <param name="packet">Packet to send to the system as if it were received as a communications packet.</param>
        void InjectMessage(AuraVSPacket packet);

        /// <summary>
        /// Connect to the backend Software Development Communications manager so that information can be exchanged
        /// between the dynamic library using Aura and the application being developed by the Software Development team.
        /// </summary>
        void ConnectToConsole();

        /// <summary>
        /// This function sends a message that consists of a message and data to the console.
        /// </summary>
        /// <param name="message">Message to send across communications channel.</param>
        void SendMessage(AuraVSMessages message);
    }
}
