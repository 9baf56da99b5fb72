/*
 * Looks up the host name for an IP address with a multicast DNS reverse (PTR) query through the
 * native Bonjour API, giving up after a timeout. The reverse-lookup name is built from the
 * address, the query runs on a pool thread, and the caller polls the shared hostName field that
 * the reply callback fills in. A lock on a shared object, with finished and started flags, makes
 * sure the service reference is deallocated once, by whichever side finishes first.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;
using Mono.Zeroconf.Providers.Bonjour.Native;

namespace SymeZa.AirTunes.Server
{
	public class BonjourExtensions
	{
		string hostName;

		/// <summary>
		/// Held in a field so the delegate handed to native code stays reachable as long as this
		/// object does.
		/// </summary>
		DNSServiceQueryRecordReply query_record_reply_handler;

		public BonjourExtensions()
		{
			query_record_reply_handler = new DNSServiceQueryRecordReply(OnQueryRecordReply);
		}

		public string GetBonjourNameFromIPAddress(IPAddress address, int timeOut)
		{
			this.hostName = null;
			string ipAddress = null;
			if (address.AddressFamily == AddressFamily.InterNetwork)
			{
				byte[] addressBytes = address.GetAddressBytes();
				ipAddress = String.Format("{0}.{1}.{2}.{3}.in-addr.arpa", addressBytes[3], addressBytes[2], addressBytes[1], addressBytes[0]);
			}
			else
			{
				byte[] tempAddressBytes = address.GetAddressBytes();
				StringBuilder reverseAddress = new StringBuilder();
				// Walks all 16 bytes backwards, writing the low nibble before the high one, so a
				// last byte of 0xAB gives "b.a.".
				for (int i = 15; i >= 0; i--)
				{
					byte addressByte = tempAddressBytes[i];
					byte low = (byte)((addressByte) & 0xf);
					byte high = (byte)((addressByte >> 4) & 0xf);
					reverseAddress.AppendFormat("{0:x1}.{1:x1}.", low, high);
				}
				reverseAddress.Append("ip6.arpa.");
				ipAddress = reverseAddress.ToString();
			}

			// The query runs on a pool thread because processing replies blocks, while the caller polls
			// below so it can give up after timeOut.
			object sync = new object();
			bool finished = false;
			bool started = false;
			ServiceRef activeRef = default(ServiceRef);
			ThreadPool.QueueUserWorkItem(
				delegate
				{
					ServiceRef sdRef;
					ServiceError error = Native.DNSServiceQueryRecord(
						out sdRef,
						ServiceFlags.ForceMulticast,
						0,
						ipAddress,
						ServiceType.PTR,
						ServiceClass.IN,
						query_record_reply_handler,
						IntPtr.Zero);

					if (error != ServiceError.NoError)
					{
						this.hostName = null;
					}
					else
					{
						lock (sync)
						{
							if (finished)
							{
								sdRef.Deallocate();
								return;
							}
							activeRef = sdRef;
							started = true;
						}
						// Handles one reply per call until the callback sets hostName or
						// processing returns an error.
						while (this.hostName == null && sdRef.ProcessSingle() == ServiceError.NoError)
						{
						}
						lock (sync)
						{
							if (!finished)
							{
								finished = true;
								sdRef.Deallocate();
							}
						}
					}
				});

			DateTime start = DateTime.Now;
			// Checks every 125 ms, so null is returned if no reply arrives within timeOut
			// milliseconds.
			while (DateTime.Now < start.AddMilliseconds(timeOut) && this.hostName == null)
			{
				Thread.Sleep(125);
			}

			lock (sync)
			{
				if (!finished)
				{
					finished = true;
					if (started)
					{
						activeRef.Deallocate();
					}
				}
			}

			return this.hostName;
		}

		private void OnQueryRecordReply(ServiceRef sdRef, ServiceFlags flags, uint interfaceIndex, ServiceError errorCode, string fullname, ServiceType rrtype, ServiceClass rrclass, ushort rdlen, IntPtr rdata, uint ttl, IntPtr context)
		{
			try
			{
				byte[] rd = new byte[rdlen];
				Marshal.Copy(rdata, rd, 0, rdlen);
				int len = (int)rd[0];
				// PTR data starts with the length of its first label, so only that label is
				// decoded.
				this.hostName = Encoding.UTF8.GetString(rd, 1, len);
			}
			catch (Exception)
			{
				this.hostName = null;
			}
		}
	}
}
