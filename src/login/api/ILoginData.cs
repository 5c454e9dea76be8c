using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.login.api
{
	/// <summary>
	/// Interface for login parameters.
	/// </summary>
	public interface ILoginData
	{
		/// <summary>
		/// Connection that this login data belongs to.
		/// </summary>
		Connection Connection { get; set; }
		string RedirectedLoginUrl { get; set; }
		string AbapRuntimeVersion { get; set; }
		string LoginLanguage { get; set; }
		string Client { get; set; }
		string LoginUser { get; set; }
		string ConnectionName { get; set; }
		string Server { get; set; }
		string LogonUrl { get; set; }
		string ConnectionUrl { get; set; }
		/// <summary>
		/// Selects basic authentication instead of the form-based login page.
		/// </summary>
		bool IsBasicAuthentification { get; set; }
		bool IsAccessibilityMode { get; set; }
		/// <summary>
		/// Ticket used to re-enter without asking for credentials again.
		/// </summary>
		string ReentranceTicket { get; set; }
		/// <summary>
		/// Method will return information about login instance.
		/// </summary>
		string ToString();
	}
}
