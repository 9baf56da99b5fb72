// Stand-in for Mono.Zeroconf's Bonjour provider: the found service, and the one call into the Bonjour
// service that the suite makes, a reverse (PTR) query, answered from the registrations on this machine
// (see Registration.cs). Only the members that the suite calls.
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Mono.Zeroconf.Providers.Bonjour
{
	/// <summary>
	/// A service found by a ServiceBrowser. Its host entry (the loopback address, as every registration
	/// is on this machine), port and TXT record are filled by Resolve.
	/// </summary>
	public class BrowseService : IResolvableService
	{
		readonly Registration _registration;

		internal BrowseService(Registration registration)
		{
			_registration = registration;
			Name = registration.Name;
			FullName = registration.FullName;
		}

		public string Name { get; private set; }
		public string FullName { get; private set; }
		public ITxtRecord TxtRecord { get; private set; }
		public IPHostEntry HostEntry { get; private set; }
		public ushort UPort { get; private set; }

		public event EventHandler<ServiceResolvedEventArgs> Resolved;

		public void Resolve()
		{
			HostEntry = new IPHostEntry
			{
				HostName = _registration.Host + ".local.",
				Aliases = new string[0],
				AddressList = new[] { IPAddress.Loopback }
			};
			UPort = _registration.Port;
			TxtRecord = _registration.TxtRecord;
			EventHandler<ServiceResolvedEventArgs> resolved = Resolved;
			if (resolved != null)
				resolved(this, new ServiceResolvedEventArgs(this));
		}
	}

	[Flags]
	public enum ServiceFlags
	{
		ForceMulticast = 0x400
	}

	public enum ServiceType : ushort
	{
		PTR = 12
	}

	public enum ServiceClass : ushort
	{
		IN = 1
	}

	public enum ServiceError
	{
		NoError = 0,
		NoSuchRecord = -65554
	}

	/// <summary>
	/// A query made through Native; ProcessSingle delivers its answer to the reply callback.
	/// </summary>
	public struct ServiceRef
	{
		internal Native.DNSServiceQueryRecordReply Reply;
		internal ServiceFlags Flags;
		internal string FullName;
		internal byte[] Answer;
		internal IntPtr Context;

		public ServiceError ProcessSingle()
		{
			IntPtr rdata = Marshal.AllocHGlobal(Answer.Length);
			try
			{
				Marshal.Copy(Answer, 0, rdata, Answer.Length);
				Reply(this, Flags, 0, ServiceError.NoError, FullName, ServiceType.PTR, ServiceClass.IN, (ushort)Answer.Length, rdata, 120, Context);
			}
			finally
			{
				Marshal.FreeHGlobal(rdata);
			}
			return ServiceError.NoError;
		}

		/// <summary>
		/// Nothing to release: a query here holds no handle of the Bonjour service.
		/// </summary>
		public void Deallocate()
		{
		}
	}

	public static class Native
	{
		public delegate void DNSServiceQueryRecordReply(ServiceRef sdRef, ServiceFlags flags, uint interfaceIndex, ServiceError errorCode,
			string fullname, ServiceType rrtype, ServiceClass rrclass, ushort rdlen, IntPtr rdata, uint ttl, IntPtr context);

		/// <summary>
		/// Answers a PTR query for the reverse name of the loopback address, the address of every
		/// registration here, with the host name of a registration ("host.local." in DNS wire form).
		/// Any other query, or none registered, gives NoSuchRecord.
		/// </summary>
		public static ServiceError DNSServiceQueryRecord(out ServiceRef sdRef, ServiceFlags flags, uint interfaceIndex, string fullname,
			ServiceType rrtype, ServiceClass rrclass, DNSServiceQueryRecordReply callBack, IntPtr context)
		{
			sdRef = new ServiceRef();
			byte[] loopback = IPAddress.Loopback.GetAddressBytes();
			string reverseName = String.Format("{0}.{1}.{2}.{3}.in-addr.arpa", loopback[3], loopback[2], loopback[1], loopback[0]);
			if (rrtype != ServiceType.PTR || rrclass != ServiceClass.IN
				|| !String.Equals(fullname.TrimEnd('.'), reverseName, StringComparison.OrdinalIgnoreCase))
				return ServiceError.NoSuchRecord;
			foreach (Registration registration in Registration.All().Values)
			{
				var answer = new System.IO.MemoryStream();
				foreach (string label in new[] { registration.Host, "local" })
				{
					byte[] bytes = Encoding.UTF8.GetBytes(label);
					answer.WriteByte((byte)bytes.Length);
					answer.Write(bytes, 0, bytes.Length);
				}
				answer.WriteByte(0);
				sdRef = new ServiceRef { Reply = callBack, Flags = flags, FullName = fullname, Answer = answer.ToArray(), Context = context };
				return ServiceError.NoError;
			}
			return ServiceError.NoSuchRecord;
		}
	}
}
