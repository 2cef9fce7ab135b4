using System;

using Crestron.SimplSharp.WebScripting;

namespace Janus.CWS
{
	/// <summary>
	/// An object that serves the requests under its own route of the processor's CWS server
	/// </summary>
	public interface IJanusCws
	{
		/// <summary>The route of this object below the CWS server (E.G. "/acswitchermanager")</summary>
		string CwsRoute { get; }

		/// <summary>Handles one request under the route; the context is an HttpCwsContext</summary>
		void HandleCwsContext(object context);
	}

	/// <summary>
	/// Puts IJanusCws objects on the processor's CWS server and hands each request on to its object
	/// </summary>
	public class JanusCwsHelper
	{
		/// <summary>Path of the CWS server</summary>
		private const string CWS_PATH = "/cws";

		private static readonly JanusCwsHelper _helper = new JanusCwsHelper();

		/// <summary>The one helper</summary>
		public static JanusCwsHelper Get
		{
			get { return _helper; }
		}

		private readonly HttpCwsServer _server = new HttpCwsServer(CWS_PATH);

		/// <summary>Registers the object under its route; returns the path its requests arrive under</summary>
		public string RegisterCws(IJanusCws cws)
		{
			var route = new HttpCwsRoute(cws.CwsRoute) { RouteHandler = new CwsHandler(cws) };
			lock (_server)
			{
				_server.Routes.Add(route);
				_server.Register();
			}
			return CWS_PATH + "/" + route.Url;
		}

		/// <summary>Takes the object off the CWS server</summary>
		public void RemoveCws(IJanusCws cws)
		{
			lock (_server)
			{
				_server.Routes.RemoveAll(route => ((CwsHandler)route.RouteHandler).Cws == cws);
				if (_server.Routes.Count == 0)
				{
					_server.Unregister();
				}
			}
		}

		private class CwsHandler : IHttpCwsHandler
		{
			public readonly IJanusCws Cws;

			public CwsHandler(IJanusCws cws)
			{
				Cws = cws;
			}

			public void ProcessRequest(HttpCwsContext context)
			{
				Cws.HandleCwsContext(context);
			}
		}
	}
}
