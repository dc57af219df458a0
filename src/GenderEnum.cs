/*
 * Lists gender codes; 2, Undefined, is turned into Male by the parser.
 */
namespace AuraVSCommunications {

	public enum GenderEnum
	{
		Male = 0, 
		Female = 1,
        Undefined
	};
}
