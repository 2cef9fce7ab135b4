#region Includes
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using Crestron.SimplSharp;
using Crestron.SimplSharp.WebScripting;



#endregion

namespace Janus.Components {
	internal class ApiRequestHandler : IHttpCwsHandler
	{
		private Debug.Debug DBG;

		private string _cwsPath = string.Empty;
		private string _apiPath = string.Empty;

		// i.e "GET, "LOGIN", event handler
		private Dictionary<string, Dictionary<string, ApiEventHandler>> _handlers;

		public ApiRequestHandler( Debug.Debug dbg, string cwsPath, string apiPath, Dictionary<string,Dictionary<string,ApiEventHandler>> handlers ) {
			
			DBG = dbg;

			_cwsPath = string.Format( "{0}/{1}", cwsPath, apiPath );
			_apiPath = apiPath;

			_handlers = handlers;
		}

		public void ProcessRequest( HttpCwsContext context ) {
			

			// Read the http method & pull out the last element of the URL
			var method = context.Request.HttpMethod;
			var comm = _trimRequestPath( context.Request.Path ).Split('/').Last();

			// Eject immediately if comm/command is empty
			if( string.IsNullOrEmpty( comm ) ) {
				context.Response.StatusCode = 404;
				context.Response.Write( "Unrecognised Command", true );
				return;
			}

			// Extract the collection of commands/verbs that correspond with this method
			// Eject if there are no commands/verbs for this method
			Dictionary<string, ApiEventHandler> verbs;
			if( !_handlers.TryGetValue( method, out verbs ) ) {
				context.Response.StatusCode = 501;
				context.Response.Write( string.Format( "{0} method not implemented!", method ), true );
				return;
			}

			// Extract the callback for the specific command/verb
			// Eject if there is no command/verb handler
			ApiEventHandler handler;
			if( !verbs.TryGetValue( comm, out handler ) ) {
				context.Response.StatusCode = 404;
				context.Response.Write( "Unrecognised Command", true );
				return;
			}

			// Prepare the API event arguments we're going to pass
			var eventArgs = new ApiEventArgs { 
				Method = method,
				Command = comm,
				Parameters = context.Request.QueryString,
				Context = context
			};

			// If the method was PUT or POST we need to get the body
			if( method == "PUT" || method == "POST" ) {

				// Eject if the uploaded body was empty
				if( context.Request.ContentLength < 0 ) {
					DBG.d( string.Format("ApiRequestHandler - " + method + " {0} failed - no data", comm ) );
					context.Response.StatusCode = 400;
					context.Response.Write( "Request Body Missing", true );
					return;
				}

				// Pull out the request body and add it to the API Event Arguments
				var inData = new byte[context.Request.ContentLength];
				context.Request.InputStream.Read( inData, 0, context.Request.ContentLength );

				eventArgs.Body = Encoding.UTF8.GetString(inData, 0, inData.Length);
			}

			// Invoke the command/verb handler with the given arguments
			handler.Invoke( this, eventArgs );
		}


		//--- Private

		private string _trimRequestPath( string input ) {
			// Remove the leading /CWX/API/v1 (or whatever it is) from the path
			var idx = input.IndexOf( _cwsPath );
			var output = idx < 0 ? input : input.Remove( idx, _cwsPath.Length );

			// Remove any leading or trailing slashes - again these inputs are not the same
			output = output.Trim( new char[] {'/'} );

			return output;
		}


		//--- Nested Classes & Delegates


		public class ApiEventArgs {
			public string Method;
			public string Command;
			public NameValueCollection Parameters;
			public string Body;
			public HttpCwsContext Context;
		}

		public delegate void ApiEventHandler(object sender, ApiEventArgs args);
	}
}
