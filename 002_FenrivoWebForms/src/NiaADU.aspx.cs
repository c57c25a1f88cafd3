/*
 * Shows the result of a Nia ADU check when the request carries an Id. Only a Result of "1"
 * triggers ADUCheckStatus, and a true VysledekOvereni selects the success message; every other
 * case shows the failure message.
 */
using System;
using Dingo.Authentication.Nia;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nito.AsyncEx;
using System.IdentityModel.Tokens;

namespace Fenrivo.WebForms
{
    public class NiaADU : System.Web.UI.Page
    {
        protected override void OnLoad(EventArgs e)
        {
            // Nia is set up on every load, before any query is handled.
            GetData.InitializeNia();
            var id = Request.QueryString["Id"];
            if (!string.IsNullOrEmpty(id))
            {
                HandleADUResponse();
                // Returning here skips base.OnLoad, so no Load handlers run.
                return;
            }

            base.OnLoad(e);
        }

        void HandleADUResponse()
        {
            var id = Request.QueryString["Id"];
            var result = Request.QueryString["Result"];
            var isSuccess = false;
            if (result == "1")
            {
                var res = Nia.ADUCheckStatus(id);
                if (res.VysledekOvereni) isSuccess = true;
            }

            Controls.Add(new LiteralControl(isSuccess ? "Ověření proběhlo úspěšně." : "Ověření nebylo úspěšné."));
            return;
        }

        static void Log(string text)
        {
            Dingo.Authentication.Nia.Nia.Log(text);
        }
    }
}
