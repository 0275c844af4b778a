/*
 * Runs a self-hosted HTTP server on SocketHttpListener and routes each request to WebSync or to
 * the REST handler. Start marks the WebSync config as self-hosted, registers HTTP and optional
 * HTTPS prefixes, starts the listener, raises Started and installs the context callback.
 * ProcessContext dispatches by URL path: the exact WebSync path becomes a WebSocket or plain HTTP
 * WebSync request, paths under the REST prefix go to the REST handler, and all others get an
 * "Invalid URL." body. WebSocket messages are handed to WebSync, and replies go back on the same
 * socket.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using FM.Server.Configuration;
using FM.WebSync.Server;
using RalreRa.Core.Web;
using RalreRa.Server.Managers;
using SocketHttpListener;
using SocketHttpListener.Net;

namespace RalreRa.WebAPI
{
	public class Listener
	{
		public event Action<HttpListener> Started;
		public event Action<HttpListener> Stopped;
		
		public string WebSyncPath { get; set; }
		public string TheRestPath { get; set; }
		private HttpListener httpListener;
		
		/// <summary>
		/// Start returns false if this is already true, and Stop returns false if it is already
		/// false.
		/// </summary>
		private volatile bool Running = false;
		
		public bool Start(string domain, int port, int? sslPort, string websyncPath, string theRestPath)
		{
			if (Running) return false;
			// The flag is set before the listener is built, so if construction or startup throws,
			// it stays true and later Start calls return false.
			Running = true;
			
			//Mark WebSync Server as Self-Hosted
			((BaseServerConfig)FM.WebSync.Server.Config.Current.Server).IsSelfHosted = true;
			
			//Setup Paths
			WebSyncPath = websyncPath;
			TheRestPath = theRestPath;
			
      try
      {
        
        httpListener = new HttpListener(new Patterns.Logging.NullLogger(), string.Empty);
        httpListener.Prefixes.Add(string.Format("http://{0}:{1}/", domain, port.ToString()));

        // The HTTPS prefix is added only for a non-null port above zero; null or 0 means HTTP
        // only.
        if (sslPort != null && sslPort > 0)
        {
          httpListener.Prefixes.Add(string.Format("https://{0}:{1}/", domain, sslPort.ToString()));
        }

        httpListener.Start();
      }
      catch (System.Net.HttpListenerException e)
      {
        // Only error code 5 is rewrapped with the administrator message; any other listener error
        // is rethrown unchanged.
        if(e.ErrorCode == 5)
        {
          throw new Exception("Administrator permissions are required to start an HTTP server. Re-run the application as an Administrator.");
        }
        else
        {
          throw;
        }
      }
			
			//Invoke Started Event
			if (Started != null)
				Started(httpListener);
			
			//Start Receiving Connections
			httpListener.OnContext = context =>
			{
				// Each request runs inside this catch, so a failure is logged and does not escape
				// into the listener.
				try
				{
					ProcessContext(context);
				}
				catch (Exception e)
				{
					FM.Log.Error("Failed to process request context", e);
				}
			};
			
			return true;
		}
		
		//Handle WebSocket Requests
		private static void socket_OnMessage(object sender, MessageEventArgs e)
		{
			// A WebSync context is rebuilt from the socket's context on every message, and the
			// domain key and name are read from its headers.
			try
			{
				var socket = sender as WebSocket;
				var context = new WebSyncContext(new WebSyncWebSocketContext(socket.Context));
				var headers = context.Headers;
				var domainKey = context.GetDomainKey(headers);
				var domainName = context.GetDomainName(headers);
				
				string requestJson = null;
				byte[] requestBytes = null;
				
				// Binary frames fill RequestBytes and text frames fill RequestJson, so exactly one
				// of the two is set per message.
				if (e.Type == Opcode.Binary)
				{
					requestBytes = e.RawData;
				}
				else
				{
					requestJson = e.Data;
				}
				
				// Every WebSocket message is processed with Authorized session access and an empty
				// request header collection.
				var state = new State
				{
					Context = context,
					RequestHeaders = new NameValueCollection(),
					SessionAccessLevel = FM.Server.SessionAccessLevel.Authorized,
					DomainKey = domainKey,
					DomainName = domainName,
					RequestJson = requestJson,
					RequestBytes = requestBytes
				};
				
				// The callback serializes all responses together and sends them asynchronously
				// with a completion callback that does nothing. Errors typical of a closing or
				// disconnected socket are ignored, and any other error is logged.
				FM.WebSync.Server.RequestHandler.ProcessState(state, (requests, responses) =>
				                            {
				                            	try
				                            	{
				                            		socket.SendAsync(FM.WebSync.Message.ToJsonMultiple(responses), complete => {} );
				                            	}
				                            	catch (WebSocketException) {}
				                            	catch (ObjectDisposedException) {} // Connection Closed
				                            	catch (System.Runtime.InteropServices.COMException) {}	// Connection Closed
				                            	catch (EndOfStreamException) {} // Client Closing Connection
				                            	catch (InvalidOperationException) {} // WebSocket not connected.
				                            	catch (Exception exc)
				                            	{
				                            		FM.Server.Logger.Log.Error("Unknown exception processing WebSocket response.", exc);
				                            	}
				                            });
			}
			catch (Exception exc)
			{
				FM.Log.Error("Failure processing websocket message", exc);
			}
		}
		
    /// <summary>
    /// The listener is stopped before Stopped is raised, so subscribers see a listener that has
    /// already shut down.
    /// </summary>
    public bool Stop()
    {
			if (!Running) return false;
			Running = false;
			
			//Shutdown Listener
			httpListener.Stop();

			//Invoke Stopped Event
			if (Stopped != null)
				Stopped(httpListener);
			
			return true;
		}
		
		#region Process Context
		/**
		 * Attempt to Establish WebSocket, Pass into WebSync if WebSocket or THErest
		 * 
		 **/
		private void ProcessContext(Object state)
		{
			try
			{
				
				// HEAD requests return at once, without a body and without closing the response
				// here.
				var context = (HttpListenerContext)state;
				
				//Skip HEAD Requests
				if (context.Request.HttpMethod == "HEAD") return;
				
				//Accept WebSocket Requests or Request by WebSyncPath
				if (context.Request.Url.AbsolutePath == WebSyncPath) {
					// Attempt WebSocket Connection
					var webSocketContext = context.AcceptWebSocket(null);
					// A null result, or one that is not a WebSocket request, falls back to
					// handling the exact WebSync path as a plain HTTP request.
					if (webSocketContext != null && webSocketContext.IsWebSocketRequest)
					{
						// The server handshake completes first; afterwards every incoming frame
						// goes to socket_OnMessage.
						webSocketContext.WebSocket.ConnectAsServer();
						webSocketContext.WebSocket.OnMessage += socket_OnMessage;
					}
					
					//Process Standard Request.
					else
					{
						BeginProcessRequest(context);
					}
				}
				
				//Process THERest Request
				else if (context.Request.Url.AbsolutePath.StartsWith(TheRestPath))
				{
					// Matching is by prefix, so with "/api" both "/api/users" and "/apiv2" land
					// here. The exact WebSync path is tested first, so it wins even if it also
					// starts with the REST path.
					ProcessTheRestRequest(context);
				}
				else
				{
					//Report Invalid URL
					try
					{
						// The body is the JSON-serialized string "Invalid URL." and no status code
						// is set here. Write or close failures are ignored.
						var bytes = Encoding.UTF8.GetBytes(FM.Json.Serialize<string>("Invalid URL."));
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						context.Response.Close();
						
					}
					catch {}
				}
			}
			catch (Exception exc)
			{
				FM.Log.Error("Failure processing request", exc);
			}
		}
		
		private void ProcessTheRestRequest(HttpListenerContext context)
		{
			// Passing the REST path lets the request wrapper strip it off in PathInfo.
			var contextBase = new HttpListenerContextBase(context, this.TheRestPath);
			FM.TheRest.Server.RequestHandler.ProcessRequestBase(contextBase);
			
			//Add additional Access-Control-Allow-Headers for IE
			if(context.Request.HttpMethod == "OPTIONS")
			{
				// After the handler runs, OPTIONS replies get ", X-Requested-With, *" appended.
				// "Content-Type" becomes "Content-Type, X-Requested-With, *", and a missing header
				// becomes ", X-Requested-With, *".
				var actualAccessHeaders = context.Response.Headers["Access-Control-Allow-Headers"] ?? string.Empty;
				actualAccessHeaders += ", X-Requested-With, *"; //IE Requires * as additional header
				context.Response.Headers["Access-Control-Allow-Headers"] = actualAccessHeaders;
			}

			// The REST handler runs synchronously, so the response is closed as soon as it
			// returns.
			context.Response.Close();
		}

		private void BeginProcessRequest(HttpListenerContext context)
		{
			var contextBase = new HttpListenerContextBase(context, this.WebSyncPath);
			// The raw listener context is passed as async state so EndProcessRequest can close its
			// response after WebSync finishes.
			FM.WebSync.Server.RequestHandler.BeginProcessHttpRequest(contextBase, this.EndProcessRequest, context);
		}

		private void EndProcessRequest(IAsyncResult result)
		{
			// WebSync's end call completes first, and only then is the response closed, so the
			// reply is fully written before the connection is released.
			var context = (HttpListenerContext)result.AsyncState;
			FM.WebSync.Server.RequestHandler.EndProcessHttpRequest(result);
			context.Response.Close();
		}
		
		/// <summary>
		/// A null cookie, or a cookie that yields no identity, produces an unauthenticated
		/// MWIdentity named "Unauthenticated". Either way the principal has no roles and is stored
		/// before it is returned.
		/// </summary>
		public static GenericPrincipal ProcessAuthenticationCookie(System.Web.HttpCookie authCookie, SocketHttpListener.Net.HttpListenerContext context)
		{
			MWIdentity identity = null;
			
			//Load Identity From Cookie if Cookie Present
			if (authCookie != null)
			{
				identity = AuthenticationManager.GetIdentityFromCookie(authCookie);
			}
			
			//Otherwise Identity is MWIdentity Unauthenticated = false;
			GenericPrincipal principal = null;
			if (identity != null)
			{
				principal = new GenericPrincipal(identity, new string[] {});
				StoreUserPrincipal(principal, context);
			}
			else
			{
				principal = new GenericPrincipal(new MWIdentity { Name="Unauthenticated", IsAuthenticated = false }, new string[] {});
				StoreUserPrincipal(principal, context);
			}
			return principal;
		}
		
		public static void StoreUserPrincipal(GenericPrincipal userPrincipal, SocketHttpListener.Net.HttpListenerContext context)
		{
			// The principal is stored only on the current thread, so code running on other threads
			// will not see it.
			Thread.CurrentPrincipal = userPrincipal;
		}
		#endregion
	}
}
