/*
 * Carries why a login was canceled; the constructor sets it, though it stays publicly settable.
 */
namespace com.sap.nw.nwbc.httpruntime.login.api {
    public class LoginCanceledEventArgs {
        public string Reason {
            get;
            set;
        }
        
        public LoginCanceledEventArgs(string reason) {
            Reason = reason;
        }
    }
}
