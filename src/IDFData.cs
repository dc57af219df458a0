namespace AuraVSCommunications
{
    /// <summary>
    /// The values parsed from an IDF string; T is the caller's colour type.
    /// </summary>
    public class IDFData<T>
    {
        /// <summary>
        /// The caller's colours for the colour indices 1 to 7, in that order.
        /// </summary>
        public static T[] Colors = new T[7];

        public bool IsValid;

        public T CenterAuraColor;
        public T TopAuraColor;
        public T BottomAuraColor;
        public T LeftAuraColor;
        public T RightAuraColor;

        public int CenterAuraColorValue;
        public int TopAuraColorValue;
        public int BottomAuraColorValue;
        public int LeftAuraColorValue;
        public int RightAuraColorValue;

        public float AuraBrightness;
        public float AuraDarkness;

        public int CrownChakraSize;
        public int ThirdEyeChakraSize;
        public int ThroatChakraSize;
        public int HeartChakraSize;
        public int SolarPlexusChakraSize;
        public int SacralChakraSize;
        public int RootChakraSize;

        public float ReliabilityPercent;
        public int BalanceFactor;
        public int SampleCount;
        public GenderEnum Gender;

        public static T GetColor(int colorIndex)
        {
            return Colors[colorIndex - 1];
        }
    }
}
