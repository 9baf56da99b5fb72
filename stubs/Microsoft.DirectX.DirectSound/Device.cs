// Stand-in for the sound devices of Managed DirectX's DirectSound (Microsoft.DirectX.DirectSound), which no package
// registry serves. This machine has one output device, the primary one (Guid.Empty, as DirectSound lists it): its
// buffers play in real time into the WAV file that SYMEZA_DSOUND_WAV names (see SecondaryBuffer). Written from the
// callers: 002's LocalAudioPlayer and 001's legacy sources.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.DirectX.DirectSound
{
	public enum CooperativeLevel
	{
		Priority = 2
	}

	public enum SpeakerConfig
	{
		Stereo = 4
	}

	public struct DeviceInformation
	{
		internal DeviceInformation(Guid driverGuid, string description)
		{
			DriverGuid = driverGuid;
			Description = description;
		}

		public Guid DriverGuid { get; private set; }

		public string Description { get; private set; }
	}

	/// <summary>
	/// The output devices of this machine.
	/// </summary>
	public class DevicesCollection : IEnumerable<DeviceInformation>
	{
		internal static readonly DeviceInformation Primary = new DeviceInformation(Guid.Empty, "Primary Sound Driver");

		readonly List<DeviceInformation> _devices = new List<DeviceInformation> { Primary };

		public int Count
		{
			get { return _devices.Count; }
		}

		public IEnumerator<DeviceInformation> GetEnumerator()
		{
			return _devices.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// What the device can do, for the log.
	/// </summary>
	public struct Caps
	{
		public override string ToString()
		{
			return "software mixing, PCM, into the WAV file named by " + SecondaryBuffer.WavFileVariable;
		}
	}

	public class Device : IDisposable
	{
		/// <summary>
		/// The default device.
		/// </summary>
		public Device() : this(DevicesCollection.Primary.DriverGuid)
		{
		}

		/// <summary>
		/// Opens the device with this Guid; one that DevicesCollection does not list throws.
		/// </summary>
		public Device(Guid driverGuid)
		{
			if (driverGuid != DevicesCollection.Primary.DriverGuid)
				throw new ArgumentException("No sound device has the Guid " + driverGuid, nameof(driverGuid));
		}

		public Caps Caps
		{
			get { return new Caps(); }
		}

		public SpeakerConfig SpeakerConfig
		{
			get { return SpeakerConfig.Stereo; }
		}

		/// <summary>
		/// The device is shared with no other program here, so any level is granted.
		/// </summary>
		public void SetCooperativeLevel(IntPtr owner, CooperativeLevel level)
		{
		}

		public void Dispose()
		{
		}
	}
}
