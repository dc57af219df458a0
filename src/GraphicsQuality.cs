namespace AuraVSCommunications
{
    /// <summary>
    /// The int value of each member is what the console's component sends and receives.
    /// </summary>
    public enum GraphicsQuality
    {
        Low,
        Medium,
        High
    }
}
