/*
 * Starts a Nia ADU signing action for posted data and sends the user on to complete it. It needs
 * the NiaAuthResult left by NiaAuth, with a personal id that does not start with '_'. It stores
 * the act-as token from ADUStart on the controller for SignatureResult. Before redirecting, it
 * calls the portal's registration page with the action id and a return address that points at
 * SignatureResult.aspx.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Fenrivo.WebForms.QI;
using NiaAuth = Fenrivo.WebForms.NiaAuth;

namespace Fenrivo.WebForms
{
    public class Signature : System.Web.UI.Page
    {
        protected override void OnLoad(EventArgs e)
        {
            // Request validation is turned off before the form fields are read.
            Page.ValidateRequestMode = ValidateRequestMode.Disabled;
            var data = Request.Form["data"];
            var hash = Request.Form["hash"];
            // A posted hash is used as given. Otherwise data is hashed with SHA-256 and converted
            // by ToHexString.
            var dataHash = string.IsNullOrEmpty(hash) ? DataSignature.GetHash(data, new System.Security.Cryptography.SHA256Managed()).ToHexString() : hash;
            if (NiaAuth.NiaAuthResult?.PersonalId == null)
            {
                Controls.Add(new LiteralControl("Pro provedení digitálního podpisu je nutné přihlášení přes <a href=\"https://www.identitaobcana.cz/Account/SignIn\">Identitu občana</a>." +
                    "<br>Pokud jste toto již provedli, došlo zřejmě k vypršení relace, nebo k jinému technickému problému. V takovém případě prosím zopakujte přihlášení."));
                return;
            }

            // A personal id starting with '_' is handled as an identity that exists but isn't
            // activated.
            if (NiaAuth.NiaAuthResult.PersonalId.StartsWith("_"))
            {
                Controls.Add(new LiteralControl("Váš prostředek pro elektronickou identifikaci byl založen, ale ještě nebyl aktivován. Prosím postupujte podle pokynů uvedených v mailu z adresy identitaobcana.cz, nazvaného nejspíše \"Identita občana – pokyny pro aktivaci NIA ID\"." +
                    "<br>Bez této aktivace není možné dokumenty digitálně podepisovat!"));
                return;
            }


            Dingo.Authentication.Nia.messages.ADUStartResponse resp = null;
            try
            {
                resp = Dingo.Authentication.Nia.Nia.ADUStart(dataHash, "Podpis žádosti", "Ověření autenticity podpisu žádosti.", NiaAuth.NiaAuthResult, out var token);
                QI.Controller.Current.NiaActAsToken = token;
            }
            catch (Exception ex)
            {
                QI.Controller.WriteToLog(ex.Message + "\n" + ex.StackTrace);
                // The error is logged and rethrown, so the page stops here.
                throw;
            }

            // Example: a request to .../Signature.aspx?x=1 sets rdr to the URL-encoded
            // .../SignatureResult.aspx?x=1.
            var regUrl = $"https://portal.grant-portal.example/nia/ADU.aspx?regId={resp.IdUkonu}&rdr={HttpUtility.UrlEncode(Request.Url.AbsoluteUri.Replace("Signature.aspx", "SignatureResult.aspx"))}";
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(2);
                client.DefaultRequestHeaders.Add("User-Agent", "Dingo.WebForms.Nia");
                // HttpContext.Current is saved before the call and restored in finally if it has
                // changed.
                var bckp = System.Web.HttpContext.Current;
                try
                {
                    Nito.AsyncEx.AsyncContext.Run(delegate
                    {
                        return client.GetStringAsync(regUrl);
                    });
                }
                catch (System.Threading.Tasks.TaskCanceledException) { /*assume timeout*/ }
                finally
                {
                    if (System.Web.HttpContext.Current != bckp)
                        System.Web.HttpContext.Current = bckp;
                }
            }

            var signReturnUrl = "https://portal.grant-portal.example/nia/ADU.aspx";
            Dingo.Authentication.Nia.Nia.ADUSubmissionRedirect(resp.IdUkonu, signReturnUrl);
            base.OnLoad(e);
        }
    }
}
