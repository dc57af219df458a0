namespace AuraVSCommunications 
{
	/// <summary>
	/// Defines parsing of raw input into an IDFData&lt;T&gt;.
	/// </summary>
	public interface IDataParser<T>
	{
		void Parse(object stringDta, IDFData<T> dta);
	}
}
