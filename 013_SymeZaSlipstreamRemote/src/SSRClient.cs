/*
 * Finds Slipstream Remote services on the local network through Mono.Zeroconf and opens negotiated
 * connections to them. BrowseForServices must run first, because it creates both the source list
 * and the browser. The browser's added events lead to a Resolve call, and only resolved services
 * are kept, one per name, before SSRSourceAdded fires. Removal events drop the entry with the same
 * name and fire SSRSourceRemoved. ConnectToService is separate from browsing: it picks an address,
 * negotiates, fills in the local identity and starts the connection's message loop.
 */
using SymeZa;
using SymeZa.SlipstreamRemote;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;

namespace SymeZa.SlipstreamRemote
{
	public class SSRClient : IDisposable
	{
		/// <summary>
		/// Created by BrowseForServices and disposed in CleanUpNativeResources.
		/// </summary>
		ServiceBrowser _bonjourClient;
		/// <summary>
		/// Resolved services, matched by Name. It also serves as the lock object for list changes,
		/// and it is replaced with an empty list on each BrowseForServices call.
		/// </summary>
		List<IResolvableService> _SSRSources;
		/// <summary>
		/// Becomes LocalNetworkID on each new connection. Null means the default adapter's hardware
		/// address is looked up on every connect instead.
		/// </summary>
		string _interfaceAddress;

		public delegate void SSRSourceAddedHandler(SSRClient sender, SSRServiceEventArgs e);
		public event SSRSourceAddedHandler SSRSourceAdded;
		public delegate void SSRSourceRemovedHandler(SSRClient sender, SSRServiceEventArgs e);
		public event SSRSourceRemovedHandler SSRSourceRemoved;
		/// <summary>
		/// Attached to each connection when it is made. The handlers subscribed at that moment are
		/// copied into the connection's event, so handlers added later reach only connections made
		/// afterwards.
		/// </summary>
		public event MessageReceivedHandler MessageReceived;

		/// <summary>
		/// Construction
		/// </summary>
		public SSRClient()
		{
			_interfaceAddress = null;
		}

		public SSRClient(string interfaceAddress)
		{
			_interfaceAddress = interfaceAddress;
		}

		/// <summary>
		/// This will start the Bonjour browser
		/// </summary>
		public void BrowseForServices()
		{
			Logger.Write("Starting SSRClient");
			_SSRSources = new List<IResolvableService>();

			try
			{
				_bonjourClient = new ServiceBrowser();
			}
			catch (MissingProviderException ex)
			{
				// Without a Zeroconf provider no browsing is possible, so the failure is rethrown
				// as a protocol exception that carries the original.
				throw new SSRProtocolException("No bonjour provider avialable", ex);
			}
			
            // The handlers go on before Browse is called, so services reported as soon as browsing
            // starts are delivered.
            _bonjourClient.ServiceAdded += OnBonjourServiceAdded;
            _bonjourClient.ServiceRemoved += OnBonjourServiceRemoved;
            _bonjourClient.Browse(AddressProtocol.Any, SSRNetworkHelper.kSSRServiceString, SSRNetworkHelper.kLocalLinkDomain);

            Logger.Write("SSRClient searching for services {0}", SSRNetworkHelper.kSSRServiceString);
		} // BrowseForServices

		/// <summary>
		/// Linear search by Name, returning the index or -1. Two services with the same name count
		/// as one entry.
		/// </summary>
		private int ServiceExists(IResolvableService newService)
		{
			for (int i = 0; i < _SSRSources.Count; i++ )
			{
				IResolvableService service = _SSRSources[i];
				if (service.Name == newService.Name)
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Name lookup done under the list lock. It returns null when nothing matches.
		/// </summary>
		private BrowseService ServiceWithName(string serviceName)
		{
			lock (_SSRSources)
			{
				foreach (BrowseService service in _SSRSources)
				{
					if (service.Name == serviceName)
						return service;
				}
			}

			return null;
		}

		private void OnBonjourServiceRemoved(object o, ServiceBrowseEventArgs args)
		{
			Logger.Write("Bonjour service removed: {0}", args.Service.Name);

 			// The TXT record is printed to the console as key = 'value' pairs separated by commas.
 			// A missing or empty record prints only a line break.
 			ITxtRecord record = args.Service.TxtRecord;
			int count = (record != null) ? record.Count : 0;
			if (count > 0)
			{
				Console.Write(", TXT Record = [");
				for (int i = 0, n = record.Count ; i < n; ++i)
				{
					TxtRecordItem item = record.GetItemAt(i);
					Console.Write("{0} = '{1}'", item.Key, item.ValueString);
					if (i < n-1)
					{
						Console.Write(", ");
					}
				}
				Console.WriteLine("]");
			}
			else
			{
				Console.WriteLine();
			}

			// The lookup and RemoveAt share one lock, so the index cannot shift between them.
			// SSRSourceRemoved is raised while the lock is still held, and only when an entry was
			// actually removed.
			lock (_SSRSources)
			{
				int index = ServiceExists((BrowseService) args.Service);
				if (index >= 0)
				{
					Logger.Write("Removing service from list: {0}", args.Service.Name);
					_SSRSources.RemoveAt(index);

					if (SSRSourceRemoved != null)
						SSRSourceRemoved(this, new SSRServiceEventArgs(args.Service));
				}
			}
		} // SSRBonjourServiceRemoved

		private void OnBonjourServiceAdded(object o, ServiceBrowseEventArgs args)
		{
			try {
				Logger.Write ("Found bonjour service: {0}", args.Service.Name);

				// Resolved is hooked before Resolve is called, so a resolution that completes at
				// once is still seen. Failures are logged and not passed back to the browser.
				args.Service.Resolved += OnBonjourServiceResolved;
				args.Service.Resolve ();
			} catch (Exception e) {
				Logger.Write ("Exception while adding bonjour service: {0}", e);
			}
		}

		private void OnBonjourServiceResolved(object o, ServiceResolvedEventArgs args)
		{
			Logger.Write("Resolved bonjour service: {0}", args.Service.Name);

			// Only the first resolved service with a given name is kept and announced; later
			// resolutions of that name are ignored. The added event fires outside the lock.
			if (ServiceExists(args.Service) < 0)
			{
				Logger.Write("{0} is new, adding to source list.", args.Service.Name);
				lock (_SSRSources)
				{
					_SSRSources.Add(args.Service);
				}

				BrowseService service = (BrowseService)args.Service;

				if (SSRSourceAdded != null)
					SSRSourceAdded(this, new SSRServiceEventArgs(args.Service));
			}
		} // SSRBonjourServiceResolved

        public SSRConnection ConnectToService(BrowseService service)
        {
            try
            {
                Logger.Write("Attempting connection to service : {0}", service.Name);

                // The address preference rules live in SSRNetworkHelper. Null here means the host
                // entry gave no usable address.
                IPAddress destinationAddress = SSRNetworkHelper.GetBestIPAddressFromList(service.HostEntry);
                if (destinationAddress == null)
                {
                    Logger.Write("Couldn't get IP Address for service {0} ({1})", service.Name, service.HostEntry.AddressList);
                    return null;
                }
                Logger.Write("Trying on Address : {0}", destinationAddress.ToString());

                // The constructor opens the TCP connection, so a refused connect throws, lands in
                // the catch below and returns null.
                SSRConnection connection = new SSRConnection(destinationAddress.ToString(), service);
                if (connection.NegotiateConnection() == true)
                {
                    Logger.Write("Connected to SSR service : {0}", service.Name);

                    connection.MessageReceived += this.MessageReceived;

                    // Front-load this for speed.
                    if (_interfaceAddress == null)
                        connection.LocalNetworkID = SSRNetworkHelper.GetDefaultInterfaceAddress();
                    else
                        connection.LocalNetworkID = _interfaceAddress;

                    // The connection constructor takes this name from the environment. If that is
                    // null, the network ID stands in for it.
                    if (connection.LocalMachineName == null)
                        connection.LocalMachineName = connection.LocalNetworkID;

                    // Receiving starts last, after negotiation has ended and the identity fields
                    // are set.
                    connection.StartReceivingMessages();

                    return connection;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Error connection to SSR Service {0}: {1}", service.Name, ex);
            }
            
            // Null covers every failure: no address, failed negotiation or any exception.
            return null;
        } // ConnectToService

		#region IDisposable interface

		public void Dispose()
		{
			Logger.Write("Disposing of SSRClient");

			CleanUpManagedResources();
			CleanUpNativeResources();

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// CleanUpManagedResources method
		/// </summary>
		/// <remarks>This method should be extended by objects that use managed resources</remarks>
		protected virtual void CleanUpManagedResources()
		{
			_interfaceAddress = null;
		}

		/// <summary>
		/// CleanUpNativeResources method
		/// </summary>
		/// <remarks>This method should be extended by objects that use native resources</remarks>
		protected virtual void CleanUpNativeResources()
		{
			// Runs from both Dispose and the finalizer. It clears and drops the list and disposes
			// the browser.
			if (_SSRSources != null)
			{
				_SSRSources.Clear();
				_SSRSources = null;
			}

			if (_bonjourClient != null)
				_bonjourClient.Dispose();
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~SSRClient()
		{
			CleanUpNativeResources();
		}
		#endregion IDisposable interface
	}
}
