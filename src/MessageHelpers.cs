using System;
using System.Collections.Generic;
using System.Linq;

namespace AuraVSCommunications
{
    /// <summary>
    /// These are helpful functions for managing the messages that are passed through the Aura VS infrastructure.
    /// </summary>
    public static class MessageHelpers
    {
        /// <summary>
        /// Keys are the wire names; "CR" maps to the same value as "GEN", so both strings parse to
        /// Gen.
        /// </summary>
        static Dictionary<string, AuraVSMessages> strToMessage = new Dictionary<string, AuraVSMessages>()
        {
            {"CUSTOM", AuraVSMessages.Custom},
            {"DATA", AuraVSMessages.Data},
            {"APP-END", AuraVSMessages.AppEnd},
            {"CC", AuraVSMessages.CC},
            {"GEN", AuraVSMessages.Gen},
            { "READY", AuraVSMessages.Ready },
            { "UNLOAD", AuraVSMessages.Unload },
            {"RC", AuraVSMessages.RC},
            {"RCU", AuraVSMessages.RCU },
            {"CR", AuraVSMessages.Gen }
        };
        static Dictionary<AuraVSMessages, string> msgToString;
        /// <summary>
        /// Builds the reverse map keeping only the first key seen per value, so Gen always converts
        /// back to "GEN", never "CR".
        /// </summary>
        static MessageHelpers()
        {
            msgToString = new Dictionary<AuraVSMessages, string>();
            foreach (var item in strToMessage)
            {
                if (!msgToString.ContainsKey(item.Value))
                {
                    msgToString.Add(item.Value, item.Key);
                }
            }
        }
        /// <summary>
        /// Convert an Aura Message object into its string representation.
        /// </summary>
        /// <param name="message"><see cref="AuraVSMessages"/> to be converted</param>
        /// <returns>Returns the string representation of the <see cref="AuraVSMessages"/>.</returns>
        public static string ConvertAuraMessageToString(AuraVSMessages message)
        {
            // Values with no wire name, such as None or the graphics switches, come back as null.
            string msg = null;
            msgToString.TryGetValue(message, out msg);
            return msg;
        }

        /// <summary>
        /// Convert a string representation into an Aura message object.  If the string is not managed by Aura, the
        /// AuraVSMessages.None return value is returned and the string is considered custom.
        /// </summary>
        /// <param name="str">String representation to be converted into an event.</param>
        /// <returns>
        /// Returns the converted enumeration if the string was successfully converted.  If the string is not understood by Aura
        /// as a valid string, the <see cref="AuraVSMessages.None"/> message is returned.
        /// </returns>
        public static AuraVSMessages ConvertStringToAuraMessage(string str)
        {
            AuraVSMessages message = AuraVSMessages.None;
            // Only the text before the first colon is matched, so "DATA:123" converts to Data.
            int index = str.IndexOf(":");
            if (index != -1)
            {
                str = str.Substring(0, index);
            }
            // TryGetValue writes the default on a miss, and None is the first member, so unknown
            // names yield None.
            strToMessage.TryGetValue(str, out message);

            return message;
        }

        /// <summary>
        /// Extract the data from the message.
        /// </summary>
        /// <param name="str">String of the message containing data.</param>
        /// <returns>Returns the string part that are considered data in the message.  This means that everything
        /// after the :.</returns>
        public static string ExtractDataFromAuraMessage(string str)
        {
            int index = str.IndexOf(":");
            if (index != -1)
            {
                // Skips the colon itself; for "DATA:123" the index moves from 4 to 5 and "123" is
                // returned.
                index++;
                return str.Substring(index, str.Length - index);
            }

            return "";
        }

        /// <summary>
        /// Convert an Aura message in string format to a packet of data.
        /// </summary>
        /// <param name="message">Message to be converted.</param>
        /// <param name="auraPacket">Reference to the packet to be output.</param>
        /// <returns>Returns true if the conversion was successful, false if it was not.</returns>
        public static bool ConvertMessageToPacket(string message, out AuraVSPacket auraPacket)
        {
            // The out packet is always assigned, even when false is returned.
            auraPacket = new AuraVSPacket();
            if (string.IsNullOrEmpty(message))   
            {
                return false;
            }

            auraPacket.Message = ConvertStringToAuraMessage(message);
            auraPacket.Data = ExtractDataFromAuraMessage(message);
            return true;
        }

        /// <summary>
        /// Convert an Aura packet item into a string to be transferred across the system.
        /// </summary>
        /// <param name="packet">Packet containing the data.</param>
        /// <param name="auraMessage">Reference to the string of the message that contains the data.</param>
        public static void ConvertPacketToMessage(AuraVSPacket packet, out string auraMessage)
        {
            string message = MessageHelpers.ConvertAuraMessageToString(packet.Message);
            string data = packet.Data;
            // A message with no wire name is formatted as an empty string, so the result starts
            // with a bare colon.
            auraMessage = String.Format("{0}:{1}", message, data);
        }
    }
}
