/*
 * Lists the message kinds that are exchanged as packets between Aura and the applications.
 */
namespace AuraVSCommunications
{
    public enum AuraVSMessages
    {
        None,
        Custom,
        Data,
        AppEnd,
        CC,
        Gen,
        Ready,
        Unload,
        RC,
        RCU,
        SwitchToHighGFX,
        SwitchToMedGFX,
        SwitchToLowGFX
    }
}
