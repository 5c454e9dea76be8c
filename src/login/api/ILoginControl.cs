namespace com.sap.nw.nwbc.httpruntime.login.api
{
	/// <summary>
	/// This class contains complete functionality of login process for remote connections.
	/// All communication goes here first. Inside of the class first separation and branching 
	/// of backend types (ABAP, Portal, etc.) is performed. After correct backend is defined
	/// login process branches into different assemblies, dlls and classes.
	/// Current implementation supports WebBrowser control from mshtml.dll and available
	/// all over system using URLMoniker component.
	/// </summary>
	public interface ILoginControl : ILogin
	{
		/// <summary>
		/// OnLoginReadyToUse event will be fired after login control is succesfully initialized
		/// and browser is ready to use.
		/// </summary>
		event System.EventHandler OnLoginReadyToUse;
		/// <summary>
		/// OnLoginProcessStarted event will be fired after we launch initial navigation to login.
		/// No results of login are defined but we know that process is started successfully.
		/// </summary>
		event System.EventHandler OnLoginProcessStarted;

		/// <summary>
		/// Method will try to login.
		/// </summary>
		/// <param name="loginData"> instance of ILoginData that contains all login information necessary for login.</param>
		void Logon(ILoginData loginData);

		/// <summary>
		/// Current property for login instance. Login instance is created via prototype "Login" and started via "Logon".
		/// </summary>
		ILoginData LoginData { get; set; }

	}
}
