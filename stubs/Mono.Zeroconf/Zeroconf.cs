// Stand-in for the Mono.Zeroconf library over a Bonjour service on this one machine (see Registration.cs):
// RegisterService publishes a service, ServiceBrowser finds services of a type, and a found service
// resolves to the loopback address. Only the members that the suite calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using Mono.Zeroconf.Providers.Bonjour;

namespace Mono.Zeroconf
{
	public enum AddressProtocol
	{
		Any
	}

	/// <summary>
	/// Raised when no Zeroconf service can be reached.
	/// </summary>
	public class MissingProviderException : Exception
	{
		public MissingProviderException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	public class TxtRecordItem
	{
		internal TxtRecordItem(string key, byte[] valueRaw)
		{
			Key = key;
			ValueRaw = valueRaw;
		}

		public string Key { get; private set; }
		internal byte[] ValueRaw { get; private set; }

		public string ValueString
		{
			get { return Encoding.UTF8.GetString(ValueRaw); }
		}
	}

	public interface ITxtRecord : IDisposable
	{
		int Count { get; }
		TxtRecordItem GetItemAt(int index);
		/// <summary>The item with this key (keys ignore case), or null.</summary>
		TxtRecordItem this[string key] { get; }
	}

	public class TxtRecord : ITxtRecord
	{
		readonly List<TxtRecordItem> _items = new List<TxtRecordItem>();

		public void Add(string key, byte[] value)
		{
			_items.Add(new TxtRecordItem(key, value));
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public TxtRecordItem GetItemAt(int index)
		{
			return _items[index];
		}

		public TxtRecordItem this[string key]
		{
			get { return _items.Find(item => String.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)); }
		}

		public void Dispose()
		{
			_items.Clear();
		}
	}

	public interface IResolvableService
	{
		string Name { get; }
		string FullName { get; }
		/// <summary>Filled by Resolve, as are HostEntry and UPort.</summary>
		ITxtRecord TxtRecord { get; }
		IPHostEntry HostEntry { get; }
		ushort UPort { get; }
		event EventHandler<ServiceResolvedEventArgs> Resolved;
		void Resolve();
	}

	public class ServiceBrowseEventArgs : EventArgs
	{
		public ServiceBrowseEventArgs(IResolvableService service)
		{
			Service = service;
		}

		public IResolvableService Service { get; private set; }
	}

	public class ServiceResolvedEventArgs : EventArgs
	{
		public ServiceResolvedEventArgs(IResolvableService service)
		{
			Service = service;
		}

		public IResolvableService Service { get; private set; }
	}

	/// <summary>
	/// A service to publish. Register makes it visible to browsers in every process on this machine
	/// until Dispose, or until this process ends.
	/// </summary>
	public class RegisterService : IDisposable
	{
		string _path;

		public string Name { get; set; }
		public string RegType { get; set; }
		public string ReplyDomain { get; set; }
		public short Port { get; set; }
		public ITxtRecord TxtRecord { get; set; }

		public void Register()
		{
			Dispose();
			var registration = new Registration
			{
				ProcessId = Process.GetCurrentProcess().Id,
				Host = Dns.GetHostName(),
				Port = (ushort)Port,
				Name = Name,
				RegType = RegType,
				ReplyDomain = ReplyDomain
			};
			for (int i = 0; TxtRecord != null && i < TxtRecord.Count; i++)
				registration.TxtRecord.Add(TxtRecord.GetItemAt(i).Key, TxtRecord.GetItemAt(i).ValueRaw);
			_path = registration.Write();
		}

		/// <summary>
		/// Withdraws the registration.
		/// </summary>
		public void Dispose()
		{
			if (_path != null)
				System.IO.File.Delete(_path);
			_path = null;
		}
	}

	/// <summary>
	/// Raises ServiceAdded for each registration of the browsed type that appears, from a thread of its
	/// own that polls the registration folder, and ServiceRemoved with the same service when it goes.
	/// </summary>
	public class ServiceBrowser : IDisposable
	{
		const int PollMilliseconds = 100;

		readonly ManualResetEvent _stopped = new ManualResetEvent(false);
		readonly Dictionary<string, BrowseService> _services = new Dictionary<string, BrowseService>();
		string _regType;
		string _domain;

		public event EventHandler<ServiceBrowseEventArgs> ServiceAdded;
		public event EventHandler<ServiceBrowseEventArgs> ServiceRemoved;

		public ServiceBrowser()
		{
			Registration.Folder();
		}

		public void Browse(AddressProtocol addressProtocol, string regtype, string domain)
		{
			_regType = regtype;
			_domain = domain;
			new Thread(Poll) { IsBackground = true, Name = "Zeroconf browser " + regtype }.Start();
		}

		void Poll()
		{
			do
			{
				Dictionary<string, Registration> found = Registration.All();
				foreach (string path in new List<string>(_services.Keys))
				{
					if (found.ContainsKey(path))
						continue;
					BrowseService service = _services[path];
					_services.Remove(path);
					Raise(ServiceRemoved, service);
				}
				foreach (KeyValuePair<string, Registration> entry in found)
				{
					if (_services.ContainsKey(entry.Key) || !entry.Value.Matches(_regType, _domain))
						continue;
					var service = new BrowseService(entry.Value);
					_services.Add(entry.Key, service);
					Raise(ServiceAdded, service);
				}
			}
			while (!_stopped.WaitOne(PollMilliseconds));
		}

		void Raise(EventHandler<ServiceBrowseEventArgs> handler, BrowseService service)
		{
			if (handler != null && !_stopped.WaitOne(0))
				handler(this, new ServiceBrowseEventArgs(service));
		}

		public void Dispose()
		{
			_stopped.Set();
		}
	}
}
