using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fenrivo.WebForms
{
    public class Redirect : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string url = Request["Url"];
            Response.Redirect(url, false);
        }
    }
}
