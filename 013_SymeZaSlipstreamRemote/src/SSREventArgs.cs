using System;
using Mono.Zeroconf;

namespace SymeZa.SlipstreamRemote
{
	public delegate void MessageReceivedHandler(SSRConnection sender, SSRMessageEventArgs e);

	public class SSRMessageEventArgs : EventArgs
	{
		public SSRMessageEventArgs(SSRMessage message)
		{
			Message = message;
		}

		public SSRMessage Message { get; private set; }
	}

	/// <summary>
	/// A service of the SSR type that the client's browser found or lost.
	/// </summary>
	public class SSRServiceEventArgs : EventArgs
	{
		public SSRServiceEventArgs(IResolvableService service)
		{
			Service = service;
		}

		public IResolvableService Service { get; private set; }
	}
}
