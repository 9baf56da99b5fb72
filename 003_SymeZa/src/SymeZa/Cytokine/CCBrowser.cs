/*
 * Discovers devices that advertise the service type in kChromeCastServiceString over mDNS in the
 * "local." domain and keeps them in Devices, raising PropertyChanged("Devices") after each add or
 * remove. StartBrowsing creates a single ServiceBrowser. Added services are resolved first and
 * become CCDevice entries, carrying the app label and icon, only once they resolve. The removal
 * and resolution handlers both lock Devices and match entries by FullName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Mono.Zeroconf;
  
namespace SymeZa.Cytokine
{
    public class CCBrowser : INotifyPropertyChanged
        {
            public IList<CCDevice> Devices { get; private set; }

            private const string kLocalLinkDomain = "local.";
            private const string kChromeCastServiceString = "_googlecast._tcp.";

            private ServiceBrowser _browser;
            private string _appLabel;
            private byte[] _appIcon;

            public CCBrowser(string appLabel, byte[] appIcon)
            {
                this._appLabel = appLabel;
                this._appIcon = appIcon;
                this.Devices = new List<CCDevice>();
            }

            /// <summary>
            /// A second call while browsing is ignored; after StopBrowsing clears _browser,
            /// browsing can start again.
            /// </summary>
            public void StartBrowsing()
            {
                // Abort if a browser session is already ongoing
                if (_browser != null) return;

                // Start looking for Chromecast devices on the network
                _browser = new ServiceBrowser();
                _browser.ServiceAdded += OnServiceAdded;
                _browser.ServiceRemoved += OnServiceRemoved;
                _browser.Browse(AddressProtocol.Any, kChromeCastServiceString, kLocalLinkDomain);
            }

            public void StopBrowsing()
            {
                if (_browser == null) return;
                _browser.Dispose();
                _browser = null;
            }

			/// <summary>
			/// Removes only the first match and breaks at once, since changing the list ends the
			/// enumeration; the event fires even when nothing was removed.
			/// </summary>
			void OnServiceRemoved (object o, ServiceBrowseEventArgs args)
			{
				lock(Devices){
					foreach(var ccDevice in Devices){
						if(ccDevice.FullName.Equals(args.Service.FullName)){
							Devices.Remove (ccDevice);
							break;
						}
					}
				}
				NotifyPropertyChanged("Devices");
			}
            /// <summary>
            /// No device is added until resolution supplies its details.
            /// </summary>
            void OnServiceAdded(object o, ServiceBrowseEventArgs args)
            {
                args.Service.Resolved += OnServiceResolved;
                args.Service.Resolve();
            }

            void OnServiceResolved(object o, ServiceResolvedEventArgs args)
            {
                lock (Devices)
                {
                    // A service that resolves again keeps its existing entry.
                    foreach (var ccDevice in Devices)
                    {
                        if (ccDevice.FullName.Equals(args.Service.FullName)) return;
                    }
                    Devices.Add(new CCDevice(args.Service, _appLabel, _appIcon ));
                }
                NotifyPropertyChanged("Devices");
            }
            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged(string propertyName)
            {
                // Copied to a local so that an unsubscribe between the null check and the call
                // cannot make it null.
                var propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

        }   
}
