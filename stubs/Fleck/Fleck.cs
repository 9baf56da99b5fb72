// Stand-in for the Fleck websocket server library, handed on to websocket-sharp (the
// WebSocketSharp-netstandard package). Only the members that the suite calls.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace Fleck
{
	/// <summary>
	/// One client of a WebSocketServer. The handlers are set by the server's Start callback.
	/// </summary>
	public interface IWebSocketConnection
	{
		Action OnOpen { get; set; }
		Action OnClose { get; set; }
		Action<Exception> OnError { get; set; }
		/// <summary>Text messages.</summary>
		Action<string> OnMessage { get; set; }
		/// <summary>Sends a binary message.</summary>
		Task Send(byte[] message);
	}

	/// <summary>
	/// A websocket server at a location "ws://address:port/path", listening on that address.
	/// </summary>
	public class WebSocketServer : IDisposable
	{
		readonly Uri _location;
		WebSocketSharp.Server.WebSocketServer _server;

		public WebSocketServer(string location)
		{
			_location = new Uri(location);
		}

		/// <summary>
		/// Starts listening; config is called with each new connection before it opens.
		/// </summary>
		public void Start(Action<IWebSocketConnection> config)
		{
			_server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(_location.Host), _location.Port);
			_server.AddWebSocketService<Session>(_location.AbsolutePath, () =>
			{
				var session = new Session();
				config(session.Connection);
				return session;
			});
			_server.Start();
		}

		public void Dispose()
		{
			if (_server != null)
				_server.Stop();
			_server = null;
		}

		class Connection : IWebSocketConnection
		{
			internal Session Session;

			public Action OnOpen { get; set; }
			public Action OnClose { get; set; }
			public Action<Exception> OnError { get; set; }
			public Action<string> OnMessage { get; set; }

			public Task Send(byte[] message)
			{
				Session.SendBinary(message);
				return Task.FromResult(true);
			}
		}

		class Session : WebSocketSharp.Server.WebSocketBehavior
		{
			internal readonly Connection Connection = new Connection();

			public Session()
			{
				Connection.Session = this;
			}

			internal void SendBinary(byte[] message)
			{
				Send(message);
			}

			/// <summary>
			/// The open handler runs on a thread of its own: it may wait for replies, and
			/// websocket-sharp delivers no message until its own open callback returns.
			/// </summary>
			protected override void OnOpen()
			{
				Action open = Connection.OnOpen;
				if (open != null)
					ThreadPool.QueueUserWorkItem(state => open());
			}

			protected override void OnClose(CloseEventArgs e)
			{
				Connection.OnClose?.Invoke();
			}

			protected override void OnError(ErrorEventArgs e)
			{
				Connection.OnError?.Invoke(e.Exception ?? new Exception(e.Message));
			}

			protected override void OnMessage(MessageEventArgs e)
			{
				if (e.IsText)
					Connection.OnMessage?.Invoke(e.Data);
			}
		}
	}
}
