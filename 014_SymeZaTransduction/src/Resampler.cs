/*
 * Input bytes are appended to a buffered provider in the input format and read back out through
 * the chain that CreateResampler builds. ConvertSamples does both steps under one lock, so
 * concurrent callers are serialized and the buffered input stays in order.
 */
using System;

namespace SymeZa.Transduction
{
	/// <summary>
	/// Converts byte blocks between wave formats through Media Foundation (Windows); elsewhere,
	/// 16-bit blocks between sample rates through NAudio's managed WDL resampler.
	/// </summary>
	public class Resampler : IDisposable
	{
		private NAudio.Wave.BufferedWaveProvider _waveProvider;
		private NAudio.Wave.IWaveProvider _resampler;

		private NAudio.Wave.WaveFormat _inFormat;
		private NAudio.Wave.WaveFormat _outFormat;

		private object _resampleLock = new object();

		public Resampler( int channelsIn, int rateIn, int bitsIn,
							int channelsOut, int rateOut, int bitsOut )
		{
			_inFormat = new NAudio.Wave.WaveFormat( rateIn, bitsIn, channelsIn );
			_outFormat = new NAudio.Wave.WaveFormat( rateOut, bitsOut, channelsOut );

			_waveProvider = new NAudio.Wave.BufferedWaveProvider( _inFormat );
			_resampler = CreateResampler();
		}

		public Resampler( NAudio.Wave.WaveFormat inFormat, NAudio.Wave.WaveFormat outFormat )
		{
			_inFormat = inFormat;
			_outFormat = outFormat;

			_waveProvider = new NAudio.Wave.BufferedWaveProvider( _inFormat );
			_resampler = CreateResampler();
		}

		private NAudio.Wave.IWaveProvider CreateResampler()
		{
			// Media Foundation handles rate, bit depth and channel count. The other path changes
			// only the sample rate, keeps the input channel count and always emits 16-bit samples.
			if ( Environment.OSVersion.Platform == PlatformID.Win32NT )
				return new NAudio.Wave.MediaFoundationResampler( _waveProvider, _outFormat );
			var samples = NAudio.Wave.WaveExtensionMethods.ToSampleProvider( _waveProvider );
			var resampled = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider( samples, _outFormat.SampleRate );
			return new NAudio.Wave.SampleProviders.SampleToWaveProvider16( resampled );
		}

		public void Dispose()
		{
			( _resampler as IDisposable )?.Dispose();
		}

		public byte[] ConvertSamples( byte[] buffer, int offset, int length )
		{
			lock ( _resampleLock )
			{
				_waveProvider.AddSamples( buffer, offset, length );

				// The output size scales by the ratio of byte rates; for example, 4410 bytes of
				// 44.1 kHz 16-bit stereo (176400 B/s) is 0.025 s, giving 4800 bytes at 48 kHz
				// 16-bit stereo.
				float timeInSeconds = (float)length / (float)_inFormat.AverageBytesPerSecond;
				int outBufferSize = (int)Math.Round( timeInSeconds * (float)_outFormat.AverageBytesPerSecond );

				byte[] outBuffer = new byte[outBufferSize];
				int readLength = _resampler.Read( outBuffer, 0, outBufferSize );

				return outBuffer;
			}
		}
	}
}
