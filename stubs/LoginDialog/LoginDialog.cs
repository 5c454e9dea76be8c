// Stand-in for the host program's logon dialog: instead of showing a browser with the backend's
// logon page, it posts the logon form with the LoginData fields and the password the host was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.httpruntime.login.backend;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.standin.login
{
    public class LoginDialog : ILoginUi, ILoginControl
    {
        private readonly Connection _connection;
        private readonly string _user;
        private readonly string _password;

        /// <summary>The user and password stand for what a person would type into the logon page.</summary>
        public LoginDialog(Connection connection, string user, string password)
        {
            _connection = connection;
            _user = user;
            _password = password;
        }

        public event LoginEventHandler OnLoginEnded;
        public event EventHandler Closed;
        public event EventHandler OnLoginReadyToUse;
        public event EventHandler OnLoginProcessStarted;
        public event EventHandler OnLoggedIn;
        public event LoginCanceledEventHandler OnLoginCancelled;
        public event EventHandler<IWebResourceEventArgs> LoginPageLoaded;
        public event EventHandler<INavigationStartingEventArgs> LoginDataSubmitted;
        public event EventHandler<IWebResourceEventArgs> LoginNavigate;

        public LogonState LogonState { get; set; }
        public ILoginData LoginData { get; set; }

        public ILoginControl GetLoginControl() { return this; }

        public void CreateBrowser() { }

        public void ShowDialog()
        {
            OnLoginReadyToUse?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Posts the logon form; a 2xx answer is a logon, anything else ends the dialog unsuccessful.</summary>
        public void Logon(ILoginData loginData)
        {
            LoginData = loginData;
            OnLoginProcessStarted?.Invoke(this, EventArgs.Empty);
            BackendSpecifics backend = connection.Instance.Backend(_connection.Type) ?? connection.Instance.Backend(ConnectionType.AbapSys);
            var fields = new Dictionary<string, string>
            {
                { backend.UserField, string.IsNullOrEmpty(_user) ? loginData.LoginUser : _user },
                { backend.PasswordField, _password },
                { backend.ClientField, loginData.Client },
                { backend.LanguageField, loginData.LoginLanguage },
            };
            var body = new StringBuilder();
            foreach (var field in fields)
                body.Append(body.Length > 0 ? "&" : "").Append(field.Key).Append('=').Append(HttpUtility.UrlEncode(field.Value ?? ""));

            Uri uri = new Uri(loginData.ConnectionUrl);
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.CookieContainer = _connection.GetCookieContainer(uri);
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            {
                _connection.UpdateCookieStoreFromResponse(uri, response);
                if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300)
                {
                    LogonState = LogonState.Success;
                    OnLoggedIn?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    LogonState = LogonState.Error_Logon;
                    OnLoginEnded?.Invoke(this, new LoginEventArgs());
                    Close();
                }
            }
        }
    }
}
