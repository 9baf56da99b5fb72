using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// The ISynchronizeInvoke that the AirTunes server and the provider manager marshal through: the
	/// SynchronizationContext current where it is made, which on the app's UI thread is the
	/// Dispatcher's. Without one, Invoke runs on the caller's thread and BeginInvoke on the thread
	/// pool. No WPF type, so the engine classes that make it load without WPF.
	/// </summary>
	internal class ContextInvoker : ISynchronizeInvoke
	{
		readonly SynchronizationContext _context;
		readonly Thread _thread;

		internal ContextInvoker()
		{
			_context = SynchronizationContext.Current;
			_thread = Thread.CurrentThread;
			if (_context == null) {
				_context = new SynchronizationContext();
				_thread = null;
			}
		}

		/// <summary>
		/// True off the thread that made it (the UI thread in the app); never without a context.
		/// </summary>
		public bool InvokeRequired
		{
			get { return _thread != null && Thread.CurrentThread != _thread; }
		}

		public IAsyncResult BeginInvoke(Delegate method, object[] args)
		{
			var done = new TaskCompletionSource<object>();
			_context.Post(delegate {
				try {
					done.SetResult(method.DynamicInvoke(args));
				} catch (Exception e) {
					done.SetException(e);
				}
			}, null);
			return done.Task;
		}

		public object EndInvoke(IAsyncResult result)
		{
			return ((Task<object>)result).Result;
		}

		public object Invoke(Delegate method, object[] args)
		{
			if (!InvokeRequired) {
				return method.DynamicInvoke(args);
			}
			object result = null;
			_context.Send(delegate { result = method.DynamicInvoke(args); }, null);
			return result;
		}
	}
}
