/*
 * Sends debug text over UDP to a set of addresses that are attached and removed at run time
 * through HTTP GET requests. It also passes console commands from those requests on to
 * subscribers. ProcessRequest reads the query string and calls _sendConsoleCommand,
 * _setUnicastAddress or _setBroadcastPort, which share the address-to-UDPServer map and the port.
 * The map is touched only while _clientsLock is acquired. Send encodes a message once and writes
 * it to every attached address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.WebScripting;
using Crestron.SimplSharp.Cryptography;

using Newtonsoft.Json.Linq;

using Janus.Utils;

namespace Janus 
{
	// SSharp Debug Logging 
	////////////////////////////////////////////////////////////////////////

	namespace Debug
	{
	    public class DebugBroadcaster
	    {
	        static DebugBroadcaster _debugBroadcaster;

	        /// <summary>
	        /// The instance is created on the first call and reused after that.
	        /// </summary>
	        public static DebugBroadcaster Get()
	        {
	            if (_debugBroadcaster == null)
	            {
	                _debugBroadcaster = new DebugBroadcaster();
	            }

	            return _debugBroadcaster;
	        }

	        /// <summary>
	        /// Keyed by the address string exactly as given in the request, so two spellings of one
	        /// host make two entries.
	        /// </summary>
	        Dictionary<String, UDPServer> _udpClients = new Dictionary<string, UDPServer>();

	        /// <summary>
	        /// The port to send the Debug messages on
	        /// </summary>
	        int _port = 8900;

			/// <summary>
			/// Guards _udpClients; _port itself is written outside this lock in _setBroadcastPort.
			/// </summary>
			Locker _clientsLock = new Locker();

	        DebugBroadcaster()
	        {

	        }

	        /// <param name="context"></param>
	        public void ProcessRequest(HttpCwsContext context)
	        {
		        string method = context.Request.HttpMethod;

		        switch(method)
		        {
		            case "GET":
		            {
		                // Process a GET Request

		                JObject jResponse = new JObject();
		                // Starts as 404 and becomes 200 once any parameter is handled, so the
		                // final status tells whether at least one command took effect.
		                context.Response.StatusCode = 404;

		                // Loop Through Url Parameters
		                foreach (string key in context.Request.QueryString)
		                {
		                    // Parameters with empty values are skipped, and key matching ignores
		                    // case, so "Attach=x" acts as "attach=x".
		                    var value = context.Request.QueryString.Get(key);
		                    if (!String.IsNullOrEmpty(value))
		                    {
		                        if (key.ToLower() == "consolecommand")
		                        {
		                            // A value of "status all" is split on spaces and raised as the
		                            // parameters ["status", "all"]. The reply echoes the whole
		                            // value even when no one subscribes.
		                            _sendConsoleCommand(value);
		                            jResponse.Add(new JProperty("consolecommand", value));
		                            context.Response.StatusCode = 200;
		                        }
		                        else if (key.ToLower() == "attach")
		                        {
		                            // Only a successful attach marks the request as handled; a
		                            // failed one leaves the status as it was.
		                            if (_setUnicastAddress(value, true))
		                            {
		                                jResponse.Add(new JProperty("attach", value));
		                                context.Response.StatusCode = 200;
		                            }
		                        }
		                        else if (key.ToLower() == "remove")
		                        {
		                            // Removal counts as handled whatever the result, even for an
		                            // address that was never attached.
		                            _setUnicastAddress(value, false);
		                            jResponse.Add(new JProperty("remove", value));
		                            context.Response.StatusCode = 200;
		                        }
		                        else if (key.ToLower() == "port")
		                        {
		                            int port;
		                            // Non-numeric values are ignored. An address attached in the
		                            // same request ends up on the new port either way: either the
		                            // port change re-creates every entry, or attach reads the
		                            // updated _port.
		                            if (int.TryParse(value, out port))
		                            {
		                                _setBroadcastPort(port);
		                                jResponse.Add(new JProperty("port", port)); 
		                                context.Response.StatusCode = 200;
		                            }
		                        }
		                    }
		                }

		                // Any handled parameter returns the collected JSON, even if other
		                // parameters in the request failed.
		                if (context.Response.StatusCode == 200)
		                {
		                    context.Response.Write(jResponse.ToString(), true);
		                    return;
		                }
		                // Invalid parameters 
		                jResponse.Add(new JProperty("error", "No valid parameters"));
		                // The error reply is written with the status still 404 and lists the
		                // recognised keys.
		                jResponse.Add(new JProperty("avalible_commands,", new JArray { "consolecommand", "attach", "remove", "port" }));
		                context.Response.Write(jResponse.ToString(), true);
		                return;
		            }
		        }
		        // Any method other than GET falls through the switch to a 501 reply.
		        context.Response.StatusCode = 501;
		        context.Response.Write(String.Format("{0} method not implemented!", method), true);
	        }

	        public event EventHandler<DebugConsoleCommand> ConsoleCommand;

	        private void _sendConsoleCommand(string consoleCommand)
	        {
	            // Nothing is raised when there is no subscriber or the command is empty.
	            if (ConsoleCommand != null && !String.IsNullOrEmpty(consoleCommand))
	            {
	                String[] parameters = consoleCommand.Split(' ');
	                ConsoleCommand(this, new DebugConsoleCommand(parameters));
	            }
	        }

	        /// <returns>false when the address could not be attached or removed</returns>
	        private bool _setUnicastAddress(String ipAddress, bool add)
	        {
	            using (_clientsLock.Acquire())
	            {
	                try
	                {
	                    if (add)
		                {
		                    // An address that is already attached is left as is and reported as
		                    // success.
		                    if (!_udpClients.ContainsKey(ipAddress))
		                    {
		                        // The new server uses the current _port. If EnableUDPServer does
		                        // not return SOCKET_OK, the server is disposed and not stored, so
		                        // the map holds only servers that enabled.
		                        UDPServer udpClient = new UDPServer(ipAddress, _port, 10000);
		                        if (udpClient.EnableUDPServer() != SocketErrorCodes.SOCKET_OK)
		                        {
		                            udpClient.Dispose();
		                            return false;
		                        }
		                        _udpClients.Add(ipAddress, udpClient);
		                    }
		                }
		                else
		                {
		                    // Removing an unknown address does nothing and still returns true.
		                    if (_udpClients.ContainsKey(ipAddress))
		                    {
		                        _udpClients[ipAddress].DisableUDPServer();
		                        _udpClients[ipAddress].Dispose();
		                        _udpClients.Remove(ipAddress);
		                    }
		                }
	                }
	                catch (Exception e)
	                {
	                    // Any exception is printed to the console and reported as false.
	                    CrestronConsole.PrintLine(String.Format("_setUnicastAddress : Exception - {0}", e.ToString()));
	                    return false;
	                }
	            }
	            return true;
	        }

	        private void _setBroadcastPort(int port)
	        {
	            // Set before the lock is taken, so an attach waiting on the lock already uses the
	            // new port.
	            _port = port;

	            using (_clientsLock.Acquire())
	            {
		            try
		            {
		                // The keys are copied to a list first, because assigning through the
		                // indexer while enumerating the live key collection would make the
		                // enumerator throw.
		                foreach (var key in _udpClients.Keys.ToList())
		                {
		                    _udpClients[key].DisableUDPServer();
		                    _udpClients[key].Dispose();
		                    _udpClients[key] = new UDPServer(key, _port, 30000);
		                    // The catch sits outside the loop, so one exception ends the pass for
		                    // all remaining addresses.
		                    _udpClients[key].EnableUDPServer();
		                }
		            }
		            catch (Exception e)
		            {
		                CrestronConsole.PrintLine(String.Format("_setBroadcastPort : Exception - {0}", e.ToString()));
		            }
	            }
	        }

	        /// <param name="msg"></param>
	        public void Send(String msg)
	        {
	            using (_clientsLock.Acquire())
	            {
	                // ASCII encoding turns any non-ASCII character into '?'; the bytes are built
	                // once and reused for every address.
	                Byte[] bytes = Encoding.ASCII.GetBytes(msg);

	                foreach (var item in _udpClients)
	                {
	                    try
	                    {
	                        // Each send has its own try, so a failure for one address does not
	                        // stop the others.
	                        item.Value.SendData(bytes, bytes.Length);
	                    }
	                    catch (Exception e)
	                    {
	                        CrestronConsole.PrintLine(String.Format("Send : Exception - {0}", e.ToString()));
	                    }
	                }
	            }
	        }
	    }

	}
}
