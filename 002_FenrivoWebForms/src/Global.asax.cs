using System;
using System.Web;
using System.Web.Routing;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// The application: registers the routes of GetData and of the AI chat's WebSocket handler.
	/// </summary>
	public class Global : HttpApplication
	{
		protected void Application_Start(object sender, EventArgs e)
		{
			RouteTable.Routes.Add(new Route("GetData/{DataType}", new HandlerRoute(rc => new GetData())));
			RouteTable.Routes.Add(new Route("AIWebSocket", new HandlerRoute(rc => new AIWebSocketHandler(HttpContext.Current))));
		}

		private class HandlerRoute : IRouteHandler
		{
			private readonly Func<RequestContext, IHttpHandler> _create;

			public HandlerRoute(Func<RequestContext, IHttpHandler> create) => _create = create;

			public IHttpHandler GetHttpHandler(RequestContext requestContext) => _create(requestContext);
		}
	}
}
