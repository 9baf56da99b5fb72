using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	#region Class AlacInterface
		/// <summary>
		/// Helper class containing Apple Lossless Interface information.
		/// </summary>
		public class AlacInterface
		{
		#region Class NativeMethods
			/// <summary>
			/// NativeMethods declaration.
			/// Wraps methods of NewAlac.dll, which is a C wrapper for
			/// reference implementation of Apple Lossless decoder/encoder.
			/// </summary>
			public class NativeMethods
			{
				/// <summary>
				/// Returns a native handle for a decoder sized by sample size, channel count and
				/// frames per packet.
				/// </summary>
				[DllImport("NewAlac.dll", CallingConvention = CallingConvention.Cdecl, 
					 EntryPoint="create_alac")]
				public static extern IntPtr create_alac(int samplesize, int numchannels, int framecount);
					
				/// <summary>
				/// Native code writes decoded samples through outbuffer, so that memory must stay
				/// pinned for the whole call; outputsize comes back by reference.
				/// </summary>
				[DllImport("NewAlac.dll", CallingConvention = CallingConvention.Cdecl,
					 EntryPoint="decode_frame")]
				public static extern void decode_frame(int samplesize, int numchannels, 
					int framecount, [In]byte[] inbuffer, IntPtr outbuffer, ref int outputsize);

				/// <summary>
				/// The struct is passed by reference, so its layout must match the native decoder
				/// struct field for field.
				/// </summary>
				[DllImport("NewAlac.dll", CallingConvention = CallingConvention.Cdecl,
					 EntryPoint="destroy_alac_decoder")]
				public static extern void destroy_alac_decoder(ref alac_file decoder);
			}
		#endregion

		#region Struct ALAC_file
			//This struct is used to implement proper marshaling of ALAC file in C# way.
			public unsafe struct alac_file {
				/// <summary>
				/// Field order and types are marshalled by position; adding, removing or reordering
				/// members breaks every call that takes this struct.
				/// </summary>
				[MarshalAs(UnmanagedType.LPStr)]   public string input_buffer;            // buffer containing input (encoded) data
				public int input_buffer_bitaccumulator;   // used the same way as an unsigned long 

				//these members are extracted from decoder/encoder parameters
				public int samplesize;                    // currently optimized for 16 bit data
				public int numchannels;
				public int bytespersample;                // samplesize/8 * numchannels

				// buffers used for decompression
				public IntPtr predicterror_buffer_a;
				public IntPtr predicterror_buffer_b;
				public IntPtr outputsamples_buffer_a;
				public IntPtr outputsamples_buffer_b;
				public IntPtr uncompressed_bytes_buffer_a;
				public IntPtr uncompressed_bytes_buffer_b;

				public uint setinfo_max_samples_per_frame;
				public uint setinfo_7a;
				public uint setinfo_sample_size;
				public uint setinfo_rice_historymult;
				public uint setinfo_rice_initialhistory;
				public uint setinfo_rice_kmodifier;
				public uint  setinfo_7f;
				public ushort  setinfo_80;
				public uint  setinfo_82;
				public uint setinfo_86;
				public uint setinfo_8a_rate;
			}
		#endregion
		}
	#endregion


	#region Class ALACWrapper
	/// <summary>
	/// Wrapper class for Apple Lossless.
	/// </summary>
	class ALACWrapper : IDisposable
	{
	#region Class NativeMethods
		/// <summary>
		/// NativeMethods declaration for the native Apple Lossless decoder.
		/// </summary>
		internal class NativeMethods
		{
			/// <summary>
			/// Entry points of a separate native library using the default calling convention,
			/// unlike the Cdecl imports above.
			/// </summary>
			[DllImport("SymeZa.ALAC.dll")]
			public static extern uint alac_init(); //returns 0 on success, nonzero on failure.
				
			[DllImport("SymeZa.ALAC.dll")]
			public static extern uint decode_frame(byte[] sampleBuffer, uint numSamples, IntPtr outBuffer, ref uint outNumSamples);

			[DllImport("SymeZa.ALAC.dll")]
			public static extern void alac_free();
		}
	#endregion
		#region Constructor/Dispose
		/// <summary>
		/// Initializes new instance of ALACWrapper class
		/// </summary>
		internal ALACWrapper()
		{
			//create alac object
			try
			{
				// A nonzero result is only logged, so the constructor never throws and the wrapper
				// exists even if the decoder failed to start.
				uint retVal = NativeMethods.alac_init();
				
				if (retVal != 0)
					Logger.SharedLogger.Write("Error initializing ALAC Decoder: {0}", retVal);
				
			} catch (Exception ex)
			{
				Logger.SharedLogger.Write("Exception while initializing ALAC Decoder: {0}", ex);
			}
		}

		/// <summary>
		/// Disposes of all resources taken by ALAC wrapper.
		/// </summary>
		public void Dispose()
		{
			//destroy decoder object
			try
			{
				// Exceptions are swallowed so Dispose never throws.
				NativeMethods.alac_free();
			} catch (Exception)
			{

			}
		}
		#endregion

		#region Instance members
		#region DecodeFrame methods

		internal byte[] DecodeFrame(byte[] data, ref uint outSize)
		{
			// 352 frames at 4 bytes per frame (two 16-bit channels, as in the copy length below)
			// gives 1408 bytes.
			outSize = 352 * 4;
			byte[] outBuf = new byte[outSize];

			// Pinned so the GC cannot move the array while native code writes into it through
			// pinnedOutPtr.
			GCHandle pinnedOut = GCHandle.Alloc( outBuf, GCHandleType.Pinned );

			try
			{
				IntPtr pinnedOutPtr = pinnedOut.AddrOfPinnedObject();

				unsafe
				{
					uint retVal = 0;

					fixed ( byte *outptr = outBuf )
					{
						// Points at the same array as pinnedOutPtr.
						IntPtr outIntPtr = new System.IntPtr( outptr );
					
						// On return outSize holds a frame count, not a byte count: 352 frames are
						// copied as 352 * 2 * 2 = 1408 bytes.
						retVal = NativeMethods.decode_frame( data, (uint)data.Length, pinnedOutPtr, ref outSize );
					
						Marshal.Copy( outIntPtr, outBuf, 0, ((int)outSize * 2 * 2) );
					}
					
					if (retVal != 0)
					{
						Logger.SharedLogger.Write("Error decoding ALAC data: {0}", retVal);
					}
				}
				
			} catch (Exception ex)
			{
				Logger.SharedLogger.Write("Exception while decoding ALAC data: {0}",
					ex);
				// After an exception outSize reports the input length, while the returned buffer
				// is still the 1408-byte output array.
				outSize = (uint)data.Length;
			} finally
			{
				// Released in finally so an exception never leaves the buffer pinned.
				pinnedOut.Free();
			}

			return outBuf;
		}
		#endregion
		#endregion
	}
	#endregion
}
