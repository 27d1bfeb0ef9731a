// Stand-in for the XSockets WebSocket server library, which no package registry serves. It holds only
// what XSocketsServer and CollaborationController call, and hands the real work on to WebSocketSharp
// (the WebSocket server) and Newtonsoft.Json (the payloads).
// A connection to ws://HOST:PORT/<controller class name>?k=v... makes a new instance of that
// controller class. Frames, both ways: {"event":"<name>","data":"<payload as JSON text>"}.

namespace XSockets.Core.Common.Configuration
{
	using System;

	public interface IConfigurationSetting
	{
		Uri Endpoint { get; }
	}
}

namespace XSockets.Core.Configuration
{
	using System;
	using XSockets.Core.Common.Configuration;

	public class ConfigurationSetting : IConfigurationSetting
	{
		public ConfigurationSetting(string uri)
		{
			Endpoint = new Uri(uri);
		}

		public Uri Endpoint { get; private set; }
	}
}

namespace XSockets.Core.Common.Globals
{
	using System;

	public interface IXSocketController
	{
		Guid ClientGuid { get; }
		void Close();
	}
}

namespace XSockets.Core.Common.Socket.Event.Interface
{
	public interface ITextArgs
	{
		string @event { get; }
		string data { get; }
	}

	public class TextArgs : ITextArgs
	{
		public TextArgs(string eventName, string data)
		{
			this.@event = eventName;
			this.data = data;
		}

		public string @event { get; private set; }
		public string data { get; private set; }
	}
}

namespace XSockets.Core.Common.Socket.Event.Arguments
{
	using System;
	using XSockets.Core.Common.Globals;

	public class OnErrorArgs : EventArgs
	{
		public OnErrorArgs(Exception exception, string message)
		{
			Exception = exception;
			Message = message;
		}

		public Exception Exception { get; private set; }
		public string Message { get; private set; }
	}

	public class OnClientConnectArgs : EventArgs
	{
		public OnClientConnectArgs(IXSocketController controller) { Controller = controller; }
		public IXSocketController Controller { get; private set; }
	}

	public class OnClientDisconnectArgs : EventArgs
	{
		public OnClientDisconnectArgs(IXSocketController controller) { Controller = controller; }
		public IXSocketController Controller { get; private set; }
	}
}

namespace XSockets.Core.XSocket
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using WebSocketSharp;
	using XSockets.Core.Common.Globals;
	using XSockets.Core.Common.Socket.Event.Arguments;
	using XSockets.Core.Common.Socket.Event.Interface;

	/// <summary>
	/// Base of the controllers: one instance for each open connection to its class's path.
	/// </summary>
	public abstract class XSocketController : IXSocketController
	{
		// Every open connection, on every listener, so that SendTo and SendToAll reach them all
		internal static readonly List<XSocketController> Open = new List<XSocketController>();

		internal WebSocket Socket;
		internal NameValueCollection Parameters;

		public event EventHandler<OnErrorArgs> OnError;
		public event EventHandler<OnClientDisconnectArgs> OnClose;

		public Guid ClientGuid { get; } = Guid.NewGuid();

		public void Close()
		{
			Socket.Close();
		}

		/// <summary>
		/// Called with each text frame the connection receives.
		/// </summary>
		public virtual void OnMessage(ITextArgs textArgs)
		{
		}

		internal void RaiseError(Exception exception, string message)
		{
			if (OnError != null)
				OnError(this, new OnErrorArgs(exception, message));
		}

		internal void RaiseClose()
		{
			if (OnClose != null)
				OnClose(this, new OnClientDisconnectArgs(this));
		}
	}

	/// <summary>
	/// WebSocketSharp's side of one connection, handing it on to a new controller.
	/// </summary>
	internal class Session : WebSocketSharp.Server.WebSocketBehavior
	{
		internal Type ControllerType;
		internal Action<XSocketController> Connected;
		private XSocketController controller;

		protected override void OnOpen()
		{
			controller = (XSocketController)Activator.CreateInstance(ControllerType);
			controller.Socket = Context.WebSocket;
			controller.Parameters = Context.QueryString;
			lock (XSocketController.Open)
				XSocketController.Open.Add(controller);
			Connected(controller);
		}

		protected override void OnMessage(MessageEventArgs e)
		{
			try {
				Newtonsoft.Json.Linq.JObject frame = Newtonsoft.Json.Linq.JObject.Parse(e.Data);
				controller.OnMessage(new TextArgs((string)frame["event"], (string)frame["data"]));
			}
			catch (Exception exception) {
				controller.RaiseError(exception, exception.Message);
			}
		}

		protected override void OnClose(CloseEventArgs e)
		{
			// A handshake refused by a stopped listener never opened a controller
			if (controller == null)
				return;
			lock (XSocketController.Open)
				XSocketController.Open.Remove(controller);
			controller.RaiseClose();
		}

		protected override void OnError(ErrorEventArgs e)
		{
			if (controller != null)
				controller.RaiseError(e.Exception, e.Message);
		}
	}
}

namespace XSockets.Core.Common.Socket
{
	using System;
	using System.Collections.Generic;
	using XSockets.Core.Common.Configuration;
	using XSockets.Core.Common.Socket.Event.Arguments;

	public interface IXSocketServerContainer
	{
		event EventHandler<OnErrorArgs> OnError;
		event EventHandler<OnClientConnectArgs> OnServerClientConnection;

		void StartServers(bool unusedFirst, bool unusedSecond, List<IConfigurationSetting> settings);
		void StopServers();
	}
}

namespace XSockets.Plugin.Framework
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using WebSocketSharp.Server;
	using XSockets.Core.Common.Configuration;
	using XSockets.Core.Common.Socket;
	using XSockets.Core.Common.Socket.Event.Arguments;
	using XSockets.Core.XSocket;
	using XSockets.Plugin.Framework.Exceptions;

	public static class Composable
	{
		public static T GetExport<T>()
		{
			if (typeof(T) == typeof(IXSocketServerContainer))
				return (T)(object)new XSocketServerContainer();
			throw new CompositionException("No export of " + typeof(T).FullName);
		}
	}

	/// <summary>
	/// One WebSocketSharp server for each setting's URI, with a path for each controller class.
	/// A stopped listener refuses new connections but keeps the open ones, which the caller restarts
	/// its listeners under; it is shut for good when stopped with no connection open.
	/// </summary>
	internal class XSocketServerContainer : IXSocketServerContainer
	{
		private readonly Dictionary<string, WebSocketServer> servers = new Dictionary<string, WebSocketServer>();
		private readonly HashSet<WebSocketServer> accepting = new HashSet<WebSocketServer>();

		public event EventHandler<OnErrorArgs> OnError;
		public event EventHandler<OnClientConnectArgs> OnServerClientConnection;

		public void StartServers(bool unusedFirst, bool unusedSecond, List<IConfigurationSetting> settings)
		{
			List<Type> controllerTypes = ControllerTypes().ToList();

			foreach (IConfigurationSetting setting in settings)
			{
				WebSocketServer server;
				string key = setting.Endpoint.Authority;

				if (!servers.TryGetValue(key, out server))
				{
					server = new WebSocketServer(IPAddress.Parse(setting.Endpoint.Host), setting.Endpoint.Port);
					// Binds again at once after a stop that closed connections
					server.ReuseAddress = true;
					foreach (Type type in controllerTypes)
					{
						server.AddWebSocketService<Session>("/" + type.Name, session => {
							session.ControllerType = type;
							session.Connected = Connected;
							// With its per-message compression offered, every message after the first
							// reached a WebSocket client empty
							session.IgnoreExtensions = true;
							session.OriginValidator = origin => { lock (accepting) return accepting.Contains(server); };
						});
					}
					try {
						server.Start();
					}
					catch (InvalidOperationException e) {
						if (OnError != null)
							OnError(this, new OnErrorArgs(e, setting.Endpoint + " did not start"));
						// As the caller expects: the SocketException, such as for a port in use
						throw e.InnerException ?? e;
					}
					servers.Add(key, server);
				}
				lock (accepting)
					accepting.Add(server);
			}
		}

		public void StopServers()
		{
			lock (accepting)
				accepting.Clear();

			foreach (KeyValuePair<string, WebSocketServer> entry in servers.ToList())
			{
				if (entry.Value.WebSocketServices.Hosts.All(host => host.Sessions.Count == 0))
				{
					entry.Value.Stop();
					servers.Remove(entry.Key);
				}
			}
		}

		private void Connected(XSocketController controller)
		{
			if (OnServerClientConnection != null)
				OnServerClientConnection(this, new OnClientConnectArgs(controller));
		}

		private static IEnumerable<Type> ControllerTypes()
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try {
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException e) {
					types = e.Types;
				}
				foreach (Type type in types)
				{
					if (type != null && !type.IsAbstract && type.IsSubclassOf(typeof(XSocketController)))
						yield return type;
				}
			}
		}
	}
}

namespace XSockets.Plugin.Framework.Exceptions
{
	using System;

	public class CompositionException : Exception
	{
		public CompositionException(string customMessage) : base(customMessage)
		{
			CustomMessage = customMessage;
		}

		public string CustomMessage { get; private set; }
	}
}

namespace XSockets.Core.XSocket.Helpers
{
	using System;
	using System.Linq;
	using Newtonsoft.Json;
	using WebSocketSharp;
	using XSockets.Core.Common.Socket.Event.Interface;

	public static class XSocketHelper
	{
		public static ITextArgs ToTextArgs(XSocketController controller, object obj, string eventName)
		{
			return new TextArgs(eventName, JsonConvert.SerializeObject(obj));
		}

		public static void Send(XSocketController controller, ITextArgs textArgs)
		{
			// A connection that has closed meanwhile gets nothing
			if (controller.Socket.ReadyState == WebSocketState.Open)
				controller.Socket.Send(JsonConvert.SerializeObject(new { @event = textArgs.@event, data = textArgs.data }));
		}

		public static void Send(XSocketController controller, object obj, string eventName)
		{
			Send(controller, ToTextArgs(controller, obj, eventName));
		}

		/// <summary>
		/// Sends to each open connection of the controller's class for which the predicate holds.
		/// </summary>
		public static void SendTo<T>(T controller, Func<T, bool> predicate, ITextArgs textArgs) where T : XSocketController
		{
			T[] connections;
			lock (XSocketController.Open)
				connections = XSocketController.Open.Where(c => c.GetType() == controller.GetType()).Cast<T>().ToArray();

			foreach (T connection in connections.Where(predicate))
				Send(connection, textArgs);
		}

		public static void SendToAll(XSocketController controller, object obj, string eventName)
		{
			SendTo(controller, c => true, ToTextArgs(controller, obj, eventName));
		}

		public static bool HasParameterKey(XSocketController controller, string key)
		{
			return controller.Parameters[key] != null;
		}

		public static string GetParameter(XSocketController controller, string key)
		{
			return controller.Parameters[key];
		}
	}
}
