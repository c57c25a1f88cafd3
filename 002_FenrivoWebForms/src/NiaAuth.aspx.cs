/*
 * Completes sign-in in one of two ways. Without a posted SAMLResponse, it decrypts an optional
 * LoginToken into credentials, logs the controller in and redirects to the site root. With a
 * SAMLResponse, Nia.Authenticate parses it. An invalid login gets an explanation on the page. A
 * valid one logs in through LoginNia and stores the result on the controller, where the static
 * NiaAuthResult property exposes it to Signature and SignatureResult.
 */
using Dingo.Authentication.Nia;
using System;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fenrivo.WebForms
{
    public class NiaAuth : System.Web.UI.Page
    {
        private (bool, Exception) _loginResult;
        private NiaAuthResult _niaAuthResult;
        public static NiaAuthResult NiaAuthResult => QI.Controller.Current.NiaAuthentication as NiaAuthResult;

        protected override void OnLoad(EventArgs e)
        {
            if (string.IsNullOrEmpty(Request.Form["SAMLResponse"]))
            {
                RegisterAsyncTask(new PageAsyncTask(LoginWithLoginToken));
                // The registered task runs to completion here, so the login is finished before the
                // redirect.
                ExecuteRegisteredAsyncTasks();
                // Passing false keeps the response from being ended, so execution continues
                // through the rest of OnLoad.
                Response.Redirect("~/", false);
            }
            else
            {
                GetData.InitializeNia();
                try
                {
                    _niaAuthResult = Nia.Authenticate(Request);
                    if (_niaAuthResult != null)
                    {
                        if (!_niaAuthResult.IsValidLogin)
                        {
                            Controls.Add(new LiteralControl("Přihlášení nebylo úspěšné. Je několik možností, jak k tomu došlo:"));
                            Controls.Add(new LiteralControl("<ul>"));
                            Controls.Add(new LiteralControl("<li>Nebyly zadány platné přihlašovací údaje"));
                            Controls.Add(new LiteralControl("<li>Nebylo uděleno povolení k předání informací o přihlášení (tlačítko \"NEuděluji souhlas\")"));
                            Controls.Add(new LiteralControl("<li>Váš prostředek pro elektronickou identifikaci byl založen, ale ještě nebyl aktivován. Prosím postupujte podle pokynů uvedených v mailu z adresy identitaobcana.cz, nazvaného nejspíše \"Identita občana – pokyny pro aktivaci NIA ID\".Bez této aktivace není možné přihlášení používat!"));
                            Controls.Add(new LiteralControl("</ul>"));
                            Log("Authentication failed.\n");
                            return;
                        }

                        // The second '_'-separated part of InResponseTo is compared. A value with
                        // no '_' throws and lands in the catch below.
                        var isConnect = _niaAuthResult.InResponseTo.Split('_')[1] == "Connect";
                        Log($"Auth. Is connect : {isConnect}<br>");
                        RegisterAsyncTask(new PageAsyncTask(LoginNia));
                        ExecuteRegisteredAsyncTasks();
                        // The result is stored so later requests can read it through
                        // NiaAuthResult.
                        Fenrivo.WebForms.QI.Controller.Current.NiaAuthentication = _niaAuthResult;
                        Response.Redirect("~/", false);
                    }
                    else
                    {
                        Log("Neplatná data přihlášení.<br>");
                    }
                }
                catch (Exception ex) when (ex is not System.Threading.ThreadAbortException)
                {
                    if (ex is System.Reflection.TargetInvocationException)
                    {
                        // One level of reflection wrapping is removed so the log shows the
                        // underlying exception.
                        ex = ex.InnerException;
                    }
                    Log("Chyba ověřování: " + ex.Message + "<br><br>Stack: " + ex.StackTrace + "<br>");
                }
            }

            Log("Nia authentication OK.");
            base.OnLoad(e);
        }

        async Task LoginWithLoginToken()
        {
            var token = Request.Form["LoginToken"];
            // With no token nothing happens, and the page simply redirects.
            if (string.IsNullOrEmpty(token))
                return;
            // The key is derived from the configured ExtAppId. The token is Base64 text whose
            // decrypted bytes are UTF-8 JSON holding Login and Password.
            var key = SecurityTools.CreateKey(QI.Controller.Current.Config.ExtAppId);
            var data = SafeEncryptor.Decrypt(key, Convert.FromBase64String(token));
            var loginInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<LoginInfo>(System.Text.Encoding.UTF8.GetString(data));
            // The credentials are kept on the controller before the login attempt.
            QI.Controller.Current.PortalLogin = loginInfo.Login;
            QI.Controller.Current.PortalPwd = loginInfo.Password;
            _loginResult = await QI.Controller.Current.Login(loginInfo.Login, loginInfo.Password).ConfigureAwait(true);
            Log($"Controller.Current.Login called, isOk: {_loginResult.Item1}, exception: {_loginResult.Item2?.Message}");
        }

        async Task LoginNia()
        {
            // This uses the configured registration account together with the personal id and SAML
            // token from _niaAuthResult. It therefore runs only after Authenticate has returned a
            // valid result.
            var login = QI.Controller.Current.Config.RegistrationLogin;
            var pwd = QI.Controller.Current.Config.RegistrationPassword;
            _loginResult = await QI.Controller.Current.LoginNia(login, pwd, _niaAuthResult.PersonalId, _niaAuthResult.Saml2Token);
            Log($"Controller.Current.LoginNia called, isOk: {_loginResult.Item1}, exception: {_loginResult.Item2?.Message}\n");
        }

        private class LoginInfo
        {
            public string Login { get; set; }
            public string Password { get; set; }
        }


        static void Log(string text)
        {
            Dingo.Authentication.Nia.Nia.Log(text);
        }
    }
}
