using com.sap.nw.nwbc.model.api.runtime;
using System;

namespace com.sap.nw.nwbc.httpruntime.login.api
{
	/// <summary>
	/// Window that hosts the login browser control and reports when the login has ended.
	/// </summary>
	public interface ILoginUi 
	{
		/// <summary>
		/// This provides the IE web control
		/// </summary>
		ILoginControl GetLoginControl();

		/// <summary>
		/// Event that is fired when the login process has ended.
		/// </summary>
		event LoginEventHandler OnLoginEnded;
		/// <summary>
		/// Event that is fired when the event is closed.
		/// </summary>
		event EventHandler Closed; 
		/// <summary>
		/// Create a browser. The browser control will be contained in the Login UI Window.
		/// </summary>
		void CreateBrowser();
		/// <summary>
		/// Show the Login UI Window as a modal dialog box. 
		/// </summary>
		void ShowDialog();
		/// <summary>
		/// Close the Login UI Window.
		/// </summary>
		void Close();
		/// <summary>
		/// The current <see cref="LogonState"/> for this window.
		/// </summary>
		LogonState LogonState { get; set; }
	}
}
