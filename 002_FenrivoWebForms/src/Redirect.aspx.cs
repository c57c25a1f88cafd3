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
            // A relative Url is resolved against the current request address before the host
            // check.
            string url = Request["Url"];
            // Only addresses on this site or on the QI server are followed; any other goes to the start page.
            if (!Uri.TryCreate(Request.Url, url, out Uri target) || (target.Host != Request.Url.Host && target.Host != new Uri(QI.Controller.Current.Config.Server).Host))
                url = "~/";
            // Passing false leaves the request running instead of ending it with
            // ThreadAbortException.
            Response.Redirect(url, false);
        }
    }
}
