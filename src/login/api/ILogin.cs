using com.sap.nw.nwbc.browser;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.httpruntime.login.api
{
	/// <summary>
	/// Event Handler for Login events.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public delegate void LoginCanceledEventHandler(object sender, LoginCanceledEventArgs e);
	/// <summary>
	/// Interface prototype for login. All functionality necessary to login is defined in this class.
	/// </summary>
	[ComVisible(false)]
	public interface ILogin
	{
		/// <summary>
		/// Method will try to login.
		/// </summary>
		/// <param name="loginData"> instance of ILoginData that contains all login information necessary for login.</param>
		void Logon(ILoginData loginData);
		/// <summary>
		/// OnLoggedIn event will be fired if succesfully logged on. 
		/// </summary>
		event System.EventHandler OnLoggedIn;
		/// <summary>
		/// OnLoginCancelled event will be fired if login was canceled. 
		/// </summary>
		event LoginCanceledEventHandler OnLoginCancelled;
		/// <summary>
		/// LoginPageLoaded event will be fired after login page is fully loaded. 
		/// </summary>
		event System.EventHandler<IWebResourceEventArgs> LoginPageLoaded;
        /// <summary>
        /// Raised when the login data is submitted as a navigation.
        /// </summary>
        event System.EventHandler<INavigationStartingEventArgs> LoginDataSubmitted;
        /// <summary>
        /// Raised when the login page navigates.
        /// </summary>
        event System.EventHandler<IWebResourceEventArgs> LoginNavigate;
	}
}
