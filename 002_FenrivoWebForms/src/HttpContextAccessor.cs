using System.Web;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// The current request's HttpContext, for code that is not handed one.
	/// </summary>
	public static class HttpContextAccessor
	{
		public static HttpContext HttpContext => System.Web.HttpContext.Current;
	}
}
