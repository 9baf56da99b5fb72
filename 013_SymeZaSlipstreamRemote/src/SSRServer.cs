using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Zeroconf;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// The sender's end of the protocol. It listens on TCP and advertises itself through Zeroconf
	/// (_slipstreamrem._tcp., named after the machine, with its instance identifier in the TXT
	/// record), negotiates with each client that connects, hands on what the clients send, and
	/// sends notifications to the connections subscribed to them, or to all.
	/// </summary>
	public class SSRServer : IDisposable
	{
		readonly string _machineName;
		readonly string _ssrInstanceID = Guid.NewGuid().ToString();
		readonly List<SSRConnection> _connections = new List<SSRConnection>();
		// Subscribed connections by notification name; guarded by the _connections lock.
		readonly Dictionary<string, List<SSRConnection>> _subscribers = new Dictionary<string, List<SSRConnection>>();
		TcpListener _listener;
		RegisterService _service;

		public event MessageReceivedHandler MessageReceived;

		public SSRServer(string machineName)
		{
			_machineName = machineName;
			ListenAddress = IPAddress.Any;
		}

		/// <summary>
		/// Identifies this server to its clients (SSRConnection.SSRClientID).
		/// </summary>
		public string SSRInstanceID
		{
			get { return _ssrInstanceID; }
		}

		/// <summary>
		/// The address StartServer listens on: any, unless set before.
		/// </summary>
		public IPAddress ListenAddress { get; set; }

		/// <summary>
		/// Listens on a free port and advertises it.
		/// </summary>
		public void StartServer()
		{
			_listener = new TcpListener(ListenAddress, 0);
			_listener.Start();
			new Thread(AcceptConnections) { IsBackground = true, Name = "SSR server" }.Start(_listener);

			var txtRecord = new TxtRecord();
			txtRecord.Add("instance-identifier", Encoding.UTF8.GetBytes(_ssrInstanceID));
			_service = new RegisterService();
			_service.Name = _machineName;
			_service.RegType = SSRNetworkHelper.kSSRServiceString;
			_service.ReplyDomain = SSRNetworkHelper.kLocalLinkDomain;
			// The port is a short here: one above 32767 goes as its negative.
			_service.Port = (short)((IPEndPoint)_listener.LocalEndpoint).Port;
			_service.TxtRecord = txtRecord;
			_service.Register();
			Logger.Write("SSR server {0} listening on {1}", _machineName, _listener.LocalEndpoint);
		}

		void AcceptConnections(object listener)
		{
			try
			{
				while (true)
					ThreadPool.QueueUserWorkItem(Accept, ((TcpListener)listener).AcceptTcpClient());
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}

		void Accept(object client)
		{
			var connection = new SSRConnection((TcpClient)client);
			if (!connection.AcceptNegotiation())
			{
				Logger.Write("SSR negotiation with {0} failed", connection.RemoteAddress);
				connection.Dispose();
				return;
			}
			connection.LocalMachineName = _machineName;
			connection.MessageReceived += OnMessageReceived;
			lock (_connections)
				_connections.Add(connection);
			connection.StartReceivingMessages();
		}

		void OnMessageReceived(SSRConnection sender, SSRMessageEventArgs e)
		{
			MessageReceivedHandler handler = MessageReceived;
			if (handler != null)
				handler(sender, e);
		}

		/// <summary>
		/// From now on, notifications of this name (their request) go to this connection.
		/// </summary>
		public void AddSubscriberForMessage(SSRConnection connection, string notification)
		{
			lock (_connections)
			{
				List<SSRConnection> subscribers;
				if (!_subscribers.TryGetValue(notification, out subscribers))
					_subscribers[notification] = subscribers = new List<SSRConnection>();
				if (!subscribers.Contains(connection))
					subscribers.Add(connection);
			}
		}

		public void SendMessageToSubscribedConnections(SSRMessage message)
		{
			List<SSRConnection> subscribers;
			lock (_connections)
			{
				SSRRequestMessage notification = message as SSRRequestMessage;
				if (notification == null || !_subscribers.TryGetValue(notification.Request, out subscribers))
					return;
				subscribers = new List<SSRConnection>(subscribers);
			}
			Send(message, subscribers);
		}

		public void SendMessageToAllConnections(SSRMessage message)
		{
			List<SSRConnection> connections;
			lock (_connections)
				connections = new List<SSRConnection>(_connections);
			Send(message, connections);
		}

		/// <summary>
		/// A connection that can't be sent to has gone, and is dropped.
		/// </summary>
		void Send(SSRMessage message, List<SSRConnection> connections)
		{
			foreach (SSRConnection connection in connections)
			{
				if (connection.SendMessage(message))
					continue;
				lock (_connections)
				{
					_connections.Remove(connection);
					foreach (List<SSRConnection> subscribers in _subscribers.Values)
						subscribers.Remove(connection);
				}
				connection.Disconnect();
			}
		}

		/// <summary>
		/// Withdraws the advertisement, stops listening and disconnects every client.
		/// </summary>
		public void StopServer()
		{
			if (_service != null)
				_service.Dispose();
			_service = null;
			if (_listener != null)
				_listener.Stop();
			_listener = null;

			List<SSRConnection> connections;
			lock (_connections)
			{
				connections = new List<SSRConnection>(_connections);
				_connections.Clear();
				_subscribers.Clear();
			}
			foreach (SSRConnection connection in connections)
				connection.Disconnect();
		}

		public void Dispose()
		{
			StopServer();
		}
	}
}
