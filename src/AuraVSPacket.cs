namespace AuraVSCommunications
{
    /// <summary>
    /// A message with its data, as sent between applications; RequestID numbers the packets a server sends.
    /// </summary>
    public struct AuraVSPacket
    {
        public AuraVSMessages Message;
        public string Data;
        public int RequestID;
    }
}
