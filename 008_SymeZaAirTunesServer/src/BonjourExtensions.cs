/*
 * Finds the multicast DNS host name for an IP address by asking for its reverse-lookup PTR record.
 * The address is turned into an in-addr.arpa or ip6.arpa name, and a pool thread starts a native
 * DNS-SD query whose reply handler writes hostName. The caller polls hostName until it is set or
 * the timeout passes, then, under a shared lock, marks the lookup finished and frees the query
 * handle if one was created. Returns null on timeout, on query error or on an unreadable reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using Mono.Zeroconf.Providers.Bonjour;

namespace SymeZa.AirTunes.Server
{
	public class BonjourExtensions
	{
		/// <summary>
		/// Written by the reply handler on the pool thread and polled by the caller; null means no
		/// answer yet.
		/// </summary>
		private string hostName;
		private Mono.Zeroconf.Providers.Bonjour.Native.DNSServiceQueryRecordReply query_record_reply_handler;
		
		public BonjourExtensions()
		{
			// Held in a field so the delegate handed to native code stays reachable as long as
			// this object does.
			query_record_reply_handler = new Mono.Zeroconf.Providers.Bonjour.Native.DNSServiceQueryRecordReply(this.OnQueryRecordReply);
		}
		
		/// <summary>
		/// timeOut is in milliseconds.
		/// </summary>
		public string GetBonjourNameFromIPAddress(IPAddress address, int timeOut) 
		{
			hostName = null;

			string ipAddress = null;
			if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
				var ip = address.GetAddressBytes ();
				ipAddress = String.Format ("{0}.{1}.{2}.{3}.in-addr.arpa", ip [3], ip [2], ip [1], ip [0]);
			} else {
				var ipBytes = address.GetAddressBytes ();
				var sb = new System.Text.StringBuilder ();
				// Walks all 16 bytes from the last, writing the low nibble then the high nibble in
				// hex, e.g. a last byte of 0xAB starts the name with "b.a.".
				for (int i = 15; i >= 0; i--) {
					var thisByte = ipBytes [i];
					var a = (byte)(thisByte & 0xF);
					var b = (byte)((thisByte >> 4) & 0xF);
					sb.AppendFormat ("{0:x1}.{1:x1}.", a, b);
				}
				sb.Append ("ip6.arpa.");
				ipAddress = sb.ToString ();
			}
			
			// sync, finished and allocated let the pool thread and the caller agree on whether the
			// query was started and must be freed.
			object sync = new object();
			bool finished = false;
			bool allocated = false;
			ServiceRef ref_query = default(ServiceRef);
			ThreadPool.QueueUserWorkItem(new WaitCallback((state) => {
				lock (sync) {
				// The caller has already given up, so no query is started that nobody would free.
				if (finished) {
					return;
				}
				ServiceError error = Mono.Zeroconf.Providers.Bonjour.Native.DNSServiceQueryRecord(out ref_query, 
					ServiceFlags.ForceMulticast, 
					0, 
					ipAddress, 
					ServiceType.PTR, 
					ServiceClass.IN, 
					query_record_reply_handler, 
					IntPtr.Zero);
		             
				if (error != ServiceError.NoError) {
					hostName = null;
					return;
				}
				allocated = true;
				}
		             
				// ProcessSingle dispatches one reply to OnQueryRecordReply on this pool thread,
				// and returns once the handle is deallocated after the wait.
				ref_query.ProcessSingle();
			}));
			
			var waitStart = DateTime.Now;
			// Polls every 125 ms, so an answer is seen up to about 125 ms after it arrives.
			while (DateTime.Now < waitStart.AddMilliseconds(timeOut) && hostName == null) { 
	            Thread.Sleep (125); 
	        }
			
			// Under the lock so the pool thread cannot allocate a handle after this point and
			// leave it unfreed.
			lock (sync) {
				finished = true;
				if (allocated) {
					ref_query.Deallocate();
				}
			}
			
			return hostName;
		}
		
		private void OnQueryRecordReply (
		   ServiceRef sdRef,
	       ServiceFlags flags,
	       uint interfaceIndex,
	       ServiceError errorCode,
	       String fullname,
	       ServiceType rrtype,
	       ServiceClass rrclass,
	       ushort rdlen,
	       IntPtr rdata,
	       uint ttl,
	       IntPtr context)
		{
			// hack to get the name back out, since we are not sure what the service type is.
			try {
				// rdata holds the name in DNS label form: the first byte is the length of the
				// first label, so [5,'h','o','s','t','1',...] gives "host1". Any failure, such as
				// an empty rdata, leaves null.
				byte[] rdBytes = new byte[(UInt16)rdlen];
				System.Runtime.InteropServices.Marshal.Copy(rdata, rdBytes, 0, (int) rdlen);
				var bytes = rdBytes[0];
				hostName = System.Text.Encoding.UTF8.GetString(rdBytes, 1, bytes);
			} catch(Exception) {
				hostName = null;
			}
		}
	}
}
