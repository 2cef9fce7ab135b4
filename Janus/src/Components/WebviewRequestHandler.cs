using System;
using System.Collections.Generic;

using Crestron.SimplSharp;
using Crestron.SimplSharp.WebScripting;

namespace Janus.Components {
#if CRESTRON
	internal class WebviewRequestHandler : IHttpCwsHandler {
        private Debug.Debug DBG;

		public string DriverPath
		{
			get
			{
				return _driverPath;
			}
			set
			{
				_driverPath = value;
			}
		}

		string _cwsPath = string.Empty;
		string _apiPath = string.Empty;
		string _driverPath = string.Empty;

		static readonly Dictionary<string, string> TYPE_FOR_SUFFIX = new Dictionary<string, string>() {
			{".css",      "text/css"},
			{".css.map",  "text/css"},
			{".html",     "text/html"},
			{".jpg",      "image/jpeg"},
			{".js",       "text/javascript"},
			{".js.map",   "text/javascript"},
			{".json",     "application/json"},
			{".otf",      "text/html"},
			{".png",      "image/png"},
			{".svg",      "image/svg+xml"},
			{".ttf",      "text/html"},
			{".woff",     "text/html"},
			{".woff2",    "text/html"},
		};

		public WebviewRequestHandler(Debug.Debug dbg, string cwsPath, string apiPath) {
			DBG = dbg;
			_cwsPath = string.Format("{0}/{1}", cwsPath, apiPath);
			_apiPath = apiPath;
		}

		public void ProcessRequest(HttpCwsContext context) {

			string httpMethod = context.Request.HttpMethod;

			switch (httpMethod)
			{
				case "GET":
					//  context.Request.Path will start with cwsPath - need to strip that off to get the actual relative path
					//  e.g:  context.Request.Path = cws/xsp/1.0/index.html ==> we want to change this to /MP-I-001/web/index.html

					string path = trimRequestPath(context.Request.Path);
					string fileDirectory = string.Format("{0}/{1}/{2}", _driverPath, _apiPath, path);

					if (string.IsNullOrEmpty(_driverPath))
					{
						// Filename is not set - no driver loaded
						DBG.i(string.Format("WebviewRequestHandler - page not found, requestPath = {0}, fileDirectory = {1}", context.Request.Path, fileDirectory));
						context.Response.StatusCode = 503;
						context.Response.Write("Page Unavailable", true);
						return;
					}

					if (string.IsNullOrEmpty(path))
					{
						// Filename is not specified in request - redirect to default
						DBG.d("WebviewRequestHandler - Redirecting to index.html");
						string redirect = string.Format("{0}/index.html", context.Request.Url);

						context.Response.StatusCode = 308;
						context.Response.Redirect(redirect);
						return;
					}

					if (hasParentSegment(path))
					{
						// Requested path would leave the web folder
						DBG.i(string.Format("WebviewRequestHandler - invalid path, path = {0}, requestPath = {1}", path, context.Request.Path));
						context.Response.StatusCode = 404;
						context.Response.Write("Page Not Found", true);
						return;
					}

					string contentType = null;
					string suffix;
					int dotPos = path.IndexOf('.');
					while (dotPos >= 0)
					{
						if (TYPE_FOR_SUFFIX.TryGetValue(path.Substring(dotPos), out suffix))
						{
							contentType = suffix;
							break;
						}
						dotPos = path.IndexOf('.', dotPos + 1);
					}

					if (contentType != null)
					{
						try
						{
							DBG.i(string.Format("WebviewRequestHandler {0} requestPath = {1}, fileDirectory = {2}", contentType, context.Request.Path, fileDirectory));
							context.Response.StatusCode = 200;
							context.Response.Headers.Add("Content-Type", contentType);
							context.Response.WriteFile(fileDirectory, true);
						}
						catch (Exception ex)
						{
							DBG.i(string.Format("WebviewRequestHandler - page not found, path = {0}, requestPath = {1}, fileDirectory = {2}, Exception = {3}", path, context.Request.Path, fileDirectory, ex));
							context.Response.StatusCode = 404;
							context.Response.Headers.Remove("Content-Type");
							context.Response.Write("Page Not Found", true);
							return;
						}
					}
					else
					{
						DBG.i(string.Format("WebviewRequestHandler - page type not found, path = {0}, requestPath = {1}, fileDirectory = {2}", path, context.Request.Path, fileDirectory));
						context.Response.StatusCode = 404;
						context.Response.Write("Page Not Found", true);
						return;
					}

					break;

				default: // not handled
					context.Response.StatusCode = 501;
					context.Response.Write(string.Format("{0} method not implemented!", httpMethod), true);
					break;
			}
		}
		private string trimRequestPath(string input) {
			//  context.Request.Path will start with cwsPath - need to remove that bit
			int cwsPathPos = input.IndexOf(_cwsPath);
			string output = (cwsPathPos < 0) ? input : input.Remove(cwsPathPos, _cwsPath.Length);
			output = output.Trim('/');
			return output;
		}

		private static bool hasParentSegment(string path) {
			foreach (string segment in path.Split('/', '\\')) {
				if (segment.Trim() == "..") {
					return true;
				}
			}
			return false;
		}
	}
#endif
}
