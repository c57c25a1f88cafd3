<%@ Page Language="C#" %>
<%-- Test helper, copied into the site by a test: runs ControllerRegister.RemoveInvalidSessions as the
     removal of the last controller does (Controller.Dispose, which the host never calls). --%>
<script runat="server">
protected void Page_Load(object sender, EventArgs e)
{
	var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
	var register = typeof(Fenrivo.WebForms.QI.Controller).GetProperty("Register", flags).GetValue(null);
	register.GetType().GetMethod("RemoveInvalidSessions", flags).Invoke(register, null);
}
</script>
