/*
 * Holds one received packet with its user token and network status.
 */
namespace AuraVSCommunications 
{	
    public struct CommunicationPacket
	{
		public AuraVSPacket AuraPacket;
		public object UserTokenObject;
		public NetworkStatus Status;
    }
}
