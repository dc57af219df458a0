/*
 * Names the seven chakras, from crown down to root.
 */
namespace AuraVSCommunications {

	public enum Chakras
	{
		Crown,
		ThirdEye,
		Throat,
		Heart,
		SolarPlexus,
		Sacral,
		Root
	};
}
