/*
 * Checks MessageHelpers conversions between message text, AuraVSMessages values and packets, in
 * both directions. The assembly attribute disables parallel test runs for every test class. This
 * matters because the server tests share port 15000 and the channel tests set a process-wide
 * environment variable.
 */
using AuraVSCommunications;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuraVSCommunications.Tests
{
    public class MessageHelpersTests
    {
        [Fact]
        public void StringsAndMessagesConvertBothWays()
        {
            Assert.Equal(AuraVSMessages.Data, MessageHelpers.ConvertStringToAuraMessage("DATA:123"));
            Assert.Equal(AuraVSMessages.None, MessageHelpers.ConvertStringToAuraMessage("HELLO:123"));
            // "CR" is read as Gen, while Gen is written as "GEN".
            Assert.Equal(AuraVSMessages.Gen, MessageHelpers.ConvertStringToAuraMessage("CR"));
            Assert.Equal("GEN", MessageHelpers.ConvertAuraMessageToString(AuraVSMessages.Gen));
            Assert.Equal("123", MessageHelpers.ExtractDataFromAuraMessage("DATA:123"));
            Assert.Equal("AWAKE:", MessageHelpers.ExtractDataFromAuraMessage("CUSTOM:AWAKE:"));
            // Text without a colon has empty data.
            Assert.Equal("", MessageHelpers.ExtractDataFromAuraMessage("READY"));
        }

        [Fact]
        public void PacketsAndMessagesConvertBothWays()
        {
            AuraVSPacket packet;
            Assert.True(MessageHelpers.ConvertMessageToPacket("APP-END:now", out packet));
            Assert.Equal(AuraVSMessages.AppEnd, packet.Message);
            Assert.Equal("now", packet.Data);

            string message;
            MessageHelpers.ConvertPacketToMessage(packet, out message);
            Assert.Equal("APP-END:now", message);
            // An empty string gives no packet, and the call returns false.
            Assert.False(MessageHelpers.ConvertMessageToPacket("", out packet));
        }
    }
}
