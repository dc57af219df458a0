/*
 * Lists the applications that can connect, identified by their integer value.
 */
namespace AuraVSCommunications
{
    public enum AuraVSApplications
    {
        IES_AuraVid,
        IES_AuraSim,
        IES_AuraGraph,
        IES_AuraWave,
        IES_AuraScript,
        IES_AuraVidMoods
    }
}
