/*
 * Receives the return from a Nia ADU signing action in a window opened by another page. When
 * Result is "1", it checks the status of action Id using the stored authentication and act-as
 * token. It then writes a script that passes the status as JSON to the opener's
 * ProcessSignedDataNia, if defined, and closes the window.
 */
using System;
using System.IdentityModel.Tokens;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fenrivo.WebForms
{
    public class SignatureResult : System.Web.UI.Page
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var idUkonu = Request.QueryString["Id"];
            var result = Request.QueryString["Result"];

            Dingo.Authentication.Nia.messages.ADUStatusResponse aduStatus = null;
            if (result == "1")
            {
                var auth = QI.Controller.Current.NiaAuthentication as Dingo.Authentication.Nia.NiaAuthResult;
                var niaActAsToken = QI.Controller.Current.NiaActAsToken as SecurityToken;
                // The cast leaves null when no token is stored. In that case a new token is
                // fetched from Nia and cached on the controller.
                if (!(niaActAsToken is SecurityToken))
                {
                    niaActAsToken = Dingo.Authentication.Nia.Nia.GetActAsToken(auth);
                    QI.Controller.Current.NiaActAsToken = niaActAsToken;
                }
                aduStatus = Dingo.Authentication.Nia.Nia.ADUCheckStatus(idUkonu, auth, niaActAsToken);
            }
            // Without a Result of "1", the status stays null and serializes to null, so the opener
            // receives null.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(aduStatus);
            Controls.Add(new LiteralControl("<html><head><script type=\"text/javascript\">"));
            // Script errors, such as those from a closed opener, are swallowed so the window still
            // closes.
            Controls.Add(new LiteralControl("try {"));
            Controls.Add(new LiteralControl("if (typeof(window.opener.Fenrivo.WebForms.WebApp.DataSignature.ProcessSignedDataNia) != 'undefined') {"));
            Controls.Add(new LiteralControl("window.opener.Fenrivo.WebForms.WebApp.DataSignature.ProcessSignedDataNia(" + json + ").wait(); }"));
            Controls.Add(new LiteralControl("} catch (err) { }"));
            Controls.Add(new LiteralControl("window.close();"));
            Controls.Add(new LiteralControl("</script>"));
            Controls.Add(new LiteralControl("<body>Pokud nedošlo k automatickému zavření tohoto okna, můžete jej zavřít sami.</body>"));
            Controls.Add(new LiteralControl("</head></html>"));
        }
    }
}
