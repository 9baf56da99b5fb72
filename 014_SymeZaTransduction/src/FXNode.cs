/*
 * Wraps a native ten-parameter effect loaded at runtime from a 32- or 64-bit library. The
 * constructor loads the library and calls its main_4fx export to get a pointer to an effect
 * struct. It copies that struct to read the function pointers and preset count, then turns those
 * pointers into delegates that every other member uses. The band properties read and write native
 * parameters 0 to 9 directly. Preset names are read once at construction. ApplyFX copies split
 * float buffers into unmanaged memory, runs the native process and copies the results back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using SymeZa.Neurotransmitter;

namespace SymeZa.Transduction
{
	public class FXNode : AudioNode
	{
		string		_nativeDLL;
		/// <summary>
		/// Native effect handle from main_4fx, passed as the first argument to every delegate call.
		/// </summary>
		IntPtr		_effects4fx;
		/// <summary>
		/// Managed copy of the native struct, taken once at load; it supplies the function pointers
		/// and NumPresets.
		/// </summary>
		effect4fx	_effects4fxCopy;

		Delegate_dispatcher	_dispatcher;
		Delegate_process	_process;
		Delegate_reset		_reset;

		Delegate_setParameter	_setParameter;
		Delegate_getParameter	_getParameter;

		/// <summary>
		/// Dispatcher command codes count up from 0 in declaration order, so their order has to
		/// match the native side.
		/// </summary>
		enum DispatcherCommands
		{
			k4fxOpen = 0,
			k4fxClose,
			k4fxSetPreset,
			k4fxGetPreset,
			k4fxSetPresetName,
			k4fxGetPresetName,
			k4fxGetParamLabel,
			k4fxGetParamDisplay,
			k4fxGetParamName,
			k4fxSetSampleRate,
			k4fxSetBlockSize,
			k4fxEditorGetView,
			k4fxEditorClose,
			k4fxGetChunk,
			k4fxSetChunk,
			k4fxPluginName,
			k4fxGetControl,
			k4fxSetControl,
			k4fxStartProcessing,
			k4fxStopProcessing
		};

		/// <summary>
		/// Native parameter indices, one per band property.
		/// </summary>
		const int kBand32	= 0;
		const int kBand64	= 1;
		const int kBand125	= 2;
		const int kBand250	= 3;
		const int kBand500	= 4;
		const int kBand1K	= 5;
		const int kBand2K	= 6;
		const int kBand4K	= 7;
		const int kBand8K	= 8;
		const int kBand16K	= 9;

		/// <summary>
		/// True while either SetLevels overload runs, so ChangingPreset lets listeners tell bulk
		/// updates from single band edits.
		/// </summary>
		bool	_changingPreset;

		public bool ChangingPreset {get {return _changingPreset;} }


		public float	Band32
		{
			// Each getter queries the native plugin, so no band value is cached here.
			get { return _getParameter( _effects4fx, kBand32 ); }
			set { _setParameter( _effects4fx, kBand32, value ); NotifyPropertyChanged( "Band32" ); }
		}

		public float Band64
		{
			get { return _getParameter( _effects4fx, kBand64 ); }
			set { _setParameter( _effects4fx, kBand64, value ); NotifyPropertyChanged( "Band64" ); }
		}

		public float Band125
		{
			get { return _getParameter( _effects4fx, kBand125 ); }
			set { _setParameter( _effects4fx, kBand125, value ); NotifyPropertyChanged( "Band125" ); }
		}

		public float Band250
		{
			get { return _getParameter( _effects4fx, kBand250 ); }
			set { _setParameter( _effects4fx, kBand250, value ); NotifyPropertyChanged( "Band250" ); }
		}

		public float Band500
		{
			get { return _getParameter( _effects4fx, kBand500 ); }
			set { _setParameter( _effects4fx, kBand500, value ); NotifyPropertyChanged( "Band500" ); }
		}

		public float Band1K
		{
			get { return _getParameter( _effects4fx, kBand1K ); }
			set { _setParameter( _effects4fx, kBand1K, value ); NotifyPropertyChanged( "Band1K" ); }
		}

		public float Band2K
		{
			get { return _getParameter( _effects4fx, kBand2K ); }
			set { _setParameter( _effects4fx, kBand2K, value ); NotifyPropertyChanged( "Band2K" ); }
		}

		public float Band4K
		{
			get { return _getParameter( _effects4fx, kBand4K ); }
			set { _setParameter( _effects4fx, kBand4K, value ); NotifyPropertyChanged( "Band4K" ); }
		}

		public float Band8K
		{
			get { return _getParameter( _effects4fx, kBand8K ); }
			set { _setParameter( _effects4fx, kBand8K, value ); NotifyPropertyChanged( "Band8K" ); }
		}

		public float Band16K
		{
			get { return _getParameter( _effects4fx, kBand16K ); }
			set { _setParameter( _effects4fx, kBand16K, value ); NotifyPropertyChanged( "Band16K" ); }
		}

		public bool IsFlat
		{
			// Flat means every band is exactly 0.5, the value the constructor sets; because the
			// comparison is exact, 0.5001 counts as not flat.
			get { return new float[] {Band32, Band64, Band125, Band250, Band500, Band1K, Band2K, Band4K, Band8K, Band16K}.All( x => x == .5f ); }
		}

        public List<string> Presets { get; private set; }

		/// <summary>
		/// Returns a new array in index order 0 to 9, the order SetLevels(float[]) reads.
		/// </summary>
		public float[] Levels { get { return new float[]{ Band32, Band64, Band125, Band250, Band500, Band1K, Band2K, Band4K, Band8K, Band16K}; } }

		/// <summary>
		/// Needs at least ten values. Each setter writes to the plugin and raises its own change
		/// event while ChangingPreset is true.
		/// </summary>
		public void SetLevels( float[] values )
		{
			_changingPreset = true;

			Band32 = values[0];
			Band64 = values[1];
			Band125 = values[2];
			Band250 = values[3];
			Band500 = values[4];
			Band1K = values[5];
			Band2K = values[6];
			Band4K = values[7];
			Band8K = values[8];
			Band16K = values[9];

			_changingPreset = false;
		}

		/// <summary>
		/// Notifications are raised by hand because the native preset change does not go through
		/// the band setters. An unknown name leaves the plugin unchanged but still raises every
		/// event.
		/// </summary>
		public void SetLevels( string presetName )
		{
			_changingPreset = true;

			int index = Presets.IndexOf( presetName );

			// The list position works as the native preset index because LoadPresets fills Presets
			// in native index order.
			if ( index != -1 )
				_dispatcher( _effects4fx, DispatcherCommands.k4fxSetPreset, index, 0, null, 0 );


			NotifyPropertyChanged( "SetLevels" );
			NotifyPropertyChanged( "Band32" );
			NotifyPropertyChanged( "Band64" );
			NotifyPropertyChanged( "Band125" );
			NotifyPropertyChanged( "Band250" );
			NotifyPropertyChanged( "Band500" );
			NotifyPropertyChanged( "Band1K" );
			NotifyPropertyChanged( "Band2K" );
			NotifyPropertyChanged( "Band4K" );
			NotifyPropertyChanged( "Band8K" );
			NotifyPropertyChanged( "Band16K" );

			_changingPreset = false;
		}

        /// <summary>
        /// The order matters: the delegates must exist before LoadPresets calls the dispatcher and
        /// before the band setters run. Failing to load the library or to find the export throws
        /// from here.
        /// </summary>
        public FXNode()
		{
			ConfigureNativeInterface();

			LoadPresets();

			// The chained assignment sets all ten bands to 0.5 through the setters, giving ten
			// native writes and ten notifications.
			Band32 = Band64 = Band125 = Band250 = Band500 = Band1K = Band2K = Band4K = Band8K = Band16K = 0.5f;
		}

		/// <summary>
		/// Processes in place. Both channels are expected to have the same length, since the frame
		/// count and both copy-backs use the left length.
		/// </summary>
		public void ApplyFX( float[][] buffer )
		{
			if ( Bypass )		return;

			//Process the audio
			IntPtr[] inputs = new IntPtr[] { IntPtr.Zero, IntPtr.Zero };
			IntPtr[] outputs = new IntPtr[] { IntPtr.Zero, IntPtr.Zero };

			IntPtr pLeftInput = IntPtr.Zero;
			IntPtr pRightInput = IntPtr.Zero;

			IntPtr pLeftOutput = IntPtr.Zero;
			IntPtr pRightOutput = IntPtr.Zero;

			try
			{
				// Four bytes per float sample; input and output use separate unmanaged blocks.
				pLeftInput = Marshal.AllocHGlobal( 4 * buffer[0].Length );
				Marshal.Copy( buffer[0], 0, pLeftInput, buffer[0].Length );

				pRightInput = Marshal.AllocHGlobal( 4 * buffer[1].Length );
				Marshal.Copy( buffer[1], 0, pRightInput, buffer[1].Length );

				pLeftOutput = Marshal.AllocHGlobal( 4 * buffer[0].Length );
				pRightOutput = Marshal.AllocHGlobal( 4 * buffer[1].Length );
				
				inputs[0] = pLeftInput;
				inputs[1] = pRightInput;

				outputs[0] = pLeftOutput;
				outputs[1] = pRightOutput;


				// The frame count passed to the native call is the left channel length.
				_process( _effects4fx, inputs, outputs, buffer[0].Length );

				Marshal.Copy( pLeftOutput, buffer[0], 0, buffer[0].Length );
				Marshal.Copy( pRightOutput, buffer[1], 0, buffer[0].Length );
			}
			finally
			{
				// The finally block frees whatever was allocated even if a copy or the native call
				// throws; the zero checks skip blocks never allocated.
				if (pLeftInput != IntPtr.Zero) Marshal.FreeHGlobal( pLeftInput );
				if ( pRightInput != IntPtr.Zero ) Marshal.FreeHGlobal( pRightInput );
				if (pLeftOutput != IntPtr.Zero) Marshal.FreeHGlobal( pLeftOutput );
				if ( pRightOutput != IntPtr.Zero ) Marshal.FreeHGlobal( pRightOutput );
			}
		}

		private void LoadPresets()
		{
            Presets = new List<string>();

            // One 256-byte buffer is reused for every preset. Each name is read up to the first
            // zero byte, or the whole buffer if there is none, and decoded as UTF-8.
            byte[] nameBuffer = new byte[256];
			// The preset count comes from the struct copy taken in ConfigureNativeInterface.
			for ( int i = 0; i < _effects4fxCopy.NumPresets; i++ )
			{
				_dispatcher( _effects4fx, DispatcherCommands.k4fxGetPresetName, i, 0, nameBuffer, 0.0f );

				int count = 0;
				while ( count < nameBuffer.Length && nameBuffer[count] != '\0' )		count++;

				string str = System.Text.Encoding.UTF8.GetString( nameBuffer, 0, count );

				Presets.Add( str );
			}
		}

		private void ConfigureNativeInterface()
		{
            // Chooses which library name to load; LoadLibrary then looks it up by name alone.
            if (SymeZa.Neurotransmitter.LocalSystem.isSystem64Bit())
                _nativeDLL = "EffectsLibrary64.dll";
            else
                _nativeDLL = "EffectsLibrary32.dll";

            IntPtr effectDLL = LoadLibrary(_nativeDLL);

			// Stops construction with an exception when the library cannot be loaded.
			if ( effectDLL == IntPtr.Zero )			throw new System.ComponentModel.Win32Exception();

			IntPtr procAddress = GetProcAddress( effectDLL, "main_4fx" );

			if ( procAddress == IntPtr.Zero )		throw new System.ComponentModel.Win32Exception();

			Delegate_main_4fx main_4fx = (Delegate_main_4fx)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(Delegate_main_4fx));

			_effects4fx = main_4fx();

			// Copies the native struct, so the effect4fx layout below must match the native field
			// order and sizes.
			_effects4fxCopy = (effect4fx)Marshal.PtrToStructure( _effects4fx, typeof( effect4fx ) );

			SetupStructDelegates();
		}

		/// <summary>
		/// Each function pointer from the struct copy becomes a callable delegate with the matching
		/// signature below.
		/// </summary>
		private void SetupStructDelegates()
		{
			_dispatcher		= (Delegate_dispatcher)		Marshal.GetDelegateForFunctionPointer(_effects4fxCopy.FPtrDispatcher,	typeof( Delegate_dispatcher ) );
			_process		= (Delegate_process)		Marshal.GetDelegateForFunctionPointer(_effects4fxCopy.FPtrProcess,		typeof( Delegate_process ) );
			_reset			= (Delegate_reset)			Marshal.GetDelegateForFunctionPointer(_effects4fxCopy.FPtrReset,		typeof( Delegate_reset ) );
			_setParameter	= (Delegate_setParameter)	Marshal.GetDelegateForFunctionPointer(_effects4fxCopy.FPtrSetParameter,	typeof( Delegate_setParameter ) );
			_getParameter	= (Delegate_getParameter)	Marshal.GetDelegateForFunctionPointer(_effects4fxCopy.FPtrGetParameter,	typeof( Delegate_getParameter ) );
		}


        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

		[DllImport("kernel32", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr LoadLibrary(string lpFileName);

		#region C# Struct and Delegate Counterparts

		/// <summary>
		/// Sequential layout marshals the fields in declaration order. Uid is read as a pointer to
		/// an ANSI string, and the IntPtr fields change size with process bitness.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		struct effect4fx
		{
			public int	Magic;
			public int	Version;
			[MarshalAs( UnmanagedType.LPStr )]
			public string Uid;
			public int	Flags;
			public int	NumPresets;
			public int	NumParams;
			public int	NumInputs;
			public int	NumOutputs;
			public IntPtr	PluginData;
			public int Reserved;
			public IntPtr	FPtrDispatcher;
			public IntPtr	FPtrProcess;
			public IntPtr	FPtrReset;
			public IntPtr	FPtrSetParameter;
			public IntPtr	FPtrGetParameter;
		}

		/// <summary>
		/// The native entry points use cdecl; each delegate signature must match its native
		/// function.
		/// </summary>
		[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
		[return: MarshalAs( UnmanagedType.I4 )]
        delegate int Delegate_dispatcher(IntPtr fx, DispatcherCommands cmd, int idx, int val, byte[] ptr, float fval );

		[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
		delegate void Delegate_process( IntPtr fx, IntPtr[] inputs, IntPtr[] outputs, [MarshalAs( UnmanagedType.I4 )] int frames );

		[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
		delegate void Delegate_reset( IntPtr fx );

		[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
		delegate void Delegate_setParameter( IntPtr fx, [MarshalAs( UnmanagedType.I4 )] int index, float parameter );

		[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
		[return: MarshalAs( UnmanagedType.R4 )]
		delegate float Delegate_getParameter( IntPtr fx, [MarshalAs( UnmanagedType.I4 )] int index );

		// Bad naming here to keep in sync with SDK EffectsLibrary.h
		delegate IntPtr Delegate_main_4fx();
		#endregion
	}
}
