<%@ Page Language="C#" %>
<%--
  Example: the part of a portal that hosts Fenrivo WebForms as its module, for trying the embedding
  without a portal. Copy it into the site folder (README). It hands the portal user's QI credentials
  to the module through GetData, so the browser's GetData calls work without a Login call:
    Portal.aspx?login=jnovak&password=Heslo-123&urlWsIs=<QI server URL>   embeds and signs in
    Portal.aspx?reset=1                                                   ends the embedding
--%>
<script runat="server">
protected void Page_Load(object sender, EventArgs e)
{
	var module = new Fenrivo.WebForms.GetData();
	Response.ContentType = "text/plain";
	if (Request["reset"] != null)
		module.ResetRunningInPortal();
	else
	{
		module.SetRunningInPortal("FenrivoWebForms", null, Request["urlWsIs"]);
		module.SetCredentials(Request["login"], Request["password"]).GetAwaiter().GetResult();
		Response.Write("CredentialsSet: " + module.CredentialsSet + ", SessionUserName: " + module.SessionUserName + ", SessionTicket: " + module.SessionTicket + "\n");
	}
	Response.Write("RunningInPortal: " + module.RunningInPortal + "\n");
}
</script>
