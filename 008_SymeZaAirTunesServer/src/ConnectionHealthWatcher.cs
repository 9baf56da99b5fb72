/*
 * Rates a connection as Healthy, Unhappy or Dead from the time since its last packet against two
 * thresholds. A one-shot timer is rescheduled on each check to fire when the next threshold would
 * be crossed. Checks run on Server.Invokable's thread, so Server.Run must have set it first. Run
 * starts the timer and counts as a packet, and Stop makes later checks return at once.
 */
using System;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace SymeZa.AirTunes.Server
{
	internal class ConnectionHealthWatcher : IDisposable
	{
		private ConnectionHealth mHealth;
		private DateTime mLastReceivedTime;
		private TimeSpan mUnhappy;
		private TimeSpan mDeath;
		private System.Threading.Timer mTimer;
		private bool mRunning;
		private readonly object mLock = new object ();

		public event HealthWatcherHealthChanged HealthChanged;

		public ConnectionHealthWatcher (TimeSpan unhappy, TimeSpan death)
		{
			mLastReceivedTime = DateTime.MinValue;
			mHealth = ConnectionHealth.Healthy;

			mUnhappy = unhappy;
			mDeath = death;
		}

		/// <summary>
		/// A packet only forces an immediate check when the state is not Healthy, so recovery is
		/// reported without waiting for the timer.
		/// </summary>
		public void NotePacketReceived ()
		{
			bool healthy;
			lock (mLock) {
				mLastReceivedTime = DateTime.Now;
				healthy = mHealth == ConnectionHealth.Healthy;
			}
			if (!healthy) {
				CheckHealthOnInvokable ();
			}
		}

		public ConnectionHealth Health {
			get { return mHealth; }
		}

		private void CheckHealth ()
		{
			bool changed = false;
			lock (mLock) {
			// After Stop, late timer callbacks and queued invokes do nothing.
			if (!mRunning || mTimer == null) {
				return;
			}

			// E.g. unhappy 2 s, death 10 s, 3 s since the last packet: Unhappy, with the next
			// check in 7 s.
			TimeSpan timeSincePacket = DateTime.Now - mLastReceivedTime;
			ConnectionHealth calculatedHealth = ConnectionHealth.Dead;
			if (timeSincePacket < mUnhappy) {
				calculatedHealth = ConnectionHealth.Healthy;
			} else if (timeSincePacket < mDeath) {
				calculatedHealth = ConnectionHealth.Unhappy;
			}

			// Once Dead, the check repeats every second.
			TimeSpan nextCheck = TimeSpan.FromSeconds (1);
			if (timeSincePacket < mUnhappy) {
				nextCheck = mUnhappy - timeSincePacket;
			} else if (timeSincePacket < mDeath) {
				nextCheck = mDeath - timeSincePacket;
			}
			int intNextCheck = (int)nextCheck.TotalMilliseconds;
			// A sub-millisecond remainder truncates to 0, so a 1000 ms delay is used instead.
			if (intNextCheck < 1) {
				intNextCheck = 1000;
			}
			mTimer.Change (intNextCheck, Timeout.Infinite);

			if (calculatedHealth != mHealth) {
				mHealth = calculatedHealth;
				changed = true;
			}
			}
			// Raised after the lock is released, so handlers do not run while mLock is held.
			if (changed) {
				OnHealthCHanged ();
			}
		}

		public void Run ()
		{
			lock (mLock) {
				mRunning = true;
				if (mTimer == null) {
					// First check after one second; each check reschedules the next one.
					mTimer = new System.Threading.Timer ((state) => CheckHealthOnInvokable (), null, 1000, Timeout.Infinite);
				}
			}
			// Treats start as a fresh packet so the connection begins Healthy.
			NotePacketReceived ();
			CheckHealthOnInvokable ();
		}

		/// <summary>
		/// CheckHealth marshalled onto the Invokable's thread, so HealthChanged handlers run there.
		/// </summary>
		private void CheckHealthOnInvokable ()
		{
			if (Server.Invokable.InvokeRequired) {
				Server.Invokable.Invoke (new MethodInvoker (() => CheckHealth ()), null);
			} else {
				CheckHealth ();
			}
		}

		public void Stop ()
		{
			lock (mLock) {
				mRunning = false;
				mTimer = null;
			}
		}

		protected virtual void OnHealthCHanged ()
		{
			if (HealthChanged != null) {
				HealthChanged (this);
			}
		}
		#region IDisposable implementation

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
			if (disposing) {
				if (mTimer != null) {
					mTimer.Dispose ();
				}
			}
		}

		~ConnectionHealthWatcher ()
		{
			Dispose (false);
		}
		#endregion
	}
}
