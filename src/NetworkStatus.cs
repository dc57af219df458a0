namespace AuraVSCommunications
{
    /// <summary>
    /// State of the socket when a packet, or the end of the connection, was received.
    /// </summary>
    public struct NetworkStatus
    {
        public bool WasErrorEncountered;
        public bool IsSocketConnected;
    }
}
