/*
 * Wraps a native ALAC encoder library whose state is global: the constructor calls alac_init,
 * EncodeFrame encodes one input buffer per call into a new byte array, and Dispose calls
 * alac_free. Native error codes and exceptions are logged or swallowed, so none of the three steps
 * throws to the caller.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;


namespace SymeZa.AirTunes
{
    internal class ALACWrapper : IDisposable
    {
        internal ALACWrapper()
        {
            try
            {
                var ret = NativeMethods.alac_init();
                if (ret != 0)
                {
                    Logger.Write("Error initializing ALAC Encoder: {0}", ret);
                }

            }
            catch (Exception e)
            {
                Logger.Write("Exception while initializing ALAC Encoder: {0}", e);
            }

        }

        /// <summary>
        /// Returns a fixed 3521-byte buffer; outSize is set by the native encoder, and after an
        /// exception it is 0, as nothing was encoded.
        /// </summary>
        internal byte[] EncodeFrame(byte[] data, ref int outSize)
        {
            var output = new byte[3521];
            // The array is pinned so its address can go to encode_frame as a raw pointer. The
            // finally block releases the handle even when the native call throws.
            GCHandle handle = GCHandle.Alloc(output, GCHandleType.Pinned);

            try
            {
                IntPtr outputBytes = handle.AddrOfPinnedObject();
                UInt32 ret = 0;

                unsafe
                {
                    fixed (byte* ptr = output)
                    {
                        IntPtr outputData = new IntPtr(ptr);
                        ret = NativeMethods.encode_frame(data, outputBytes, ref outSize);
                        // Copies outSize bytes from the start of the array back into the same
                        // array. If outSize exceeds 3521, Marshal.Copy throws, and the catch sets
                        // outSize to 0.
                        Marshal.Copy(outputData, output, 0, outSize);
                    }
                }

                if (ret != 0)
                {
                    Logger.Write("Error decoding ALAC data: {0}", ret);
                }
            }
            catch (Exception e)
            {
                Logger.Write("Exception while decoding ALAC data: {0}", e);
                outSize = 0;
            }
            finally
            {
                handle.Free();
            }

            return output;
        }

        public void Dispose()
        {
            try
            {
                // Any exception from the native free, such as a library that cannot be loaded, is
                // swallowed, so Dispose never throws.
                NativeMethods.alac_free();
            }
            catch (Exception)
            {

            }
        }

        internal class NativeMethods
        {
            [DllImport("SymeZa.ALAC.dll")]
            public static extern UInt32 alac_init();

            [DllImport("SymeZa.ALAC.dll")]
            public static extern UInt32 encode_frame(byte[] sampleBuffer, IntPtr outBuffer, ref int outNumBytes);

            [DllImport("SymeZa.ALAC.dll")]
            public static extern void alac_free();
        }
    }


}
