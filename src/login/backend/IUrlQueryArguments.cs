namespace com.sap.nw.nwbc.httpruntime.login.backend
{
	/// <summary>
	/// None is 1 and Abap is 0, so a default-initialized value means Abap, not None.
	/// </summary>
	public enum BackendType
	{
		/// <summary>
		/// Go with the one you think is good
		/// </summary>
		None = 1,
		/// <summary>
		/// Abap/AS
		/// </summary>
		Abap = 0,
		/// <summary>
		/// ex. Cloud
		/// </summary>
		PortalSuite = 2
	}
	/// <summary>
	/// Base interface that shall only be used by the <see cref="UrlQueryArguments"/>
	/// </summary>
	public interface IUrlQueryArguments
	{
		/// <summary>
		/// Method that builds the user part of the url from the given value 
		/// </summary>
		string User(string value);

		/// <summary>
		/// Method that builds the client part of the url from the given value 
		/// </summary>
		string Client(string value);

		/// <summary>
		/// Method that builds the language part of the url from the given value 
		/// </summary>
		string Language(string value);
		
		/// <summary>
		/// Method that builds the password part of the url from the given value 
		/// </summary>
		string Password(string value);
	}
}
