/*
 * Passes native-login and cancel requests straight through to the WebLoginPage supplied at
 * construction and does nothing else.
 */
namespace ClientShell
{
    public class ClientLoginHandler
    {
        private WebLoginPage mWebLogin;

        public ClientLoginHandler(WebLoginPage wl)
        {
            mWebLogin = wl;
        }

        public void NativeLogin()
        {
            mWebLogin.NativeLogin();
        }

        public void CancelLogin()
        {
            mWebLogin.CancelLogin();
        }
    }
}
