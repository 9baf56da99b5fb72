/*
 * Declares managed mirrors of a native ALAC encoder's structures, its frame option bits and three
 * cdecl entry points in NewAlac.dll. The structs are only marshaled, so their field order and
 * sizes must match the native layout. The options value built from NativeConstants is passed as
 * the uint options argument of the create and encode calls, and alac_output_free takes an
 * alac_output by reference.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;


namespace SymeZa.AirTunes
{
    class ALACInterface
    {
        public ALACInterface() {
        }

        /// <summary>
        /// Structs use sequential layout by default, so fields are marshaled in declaration order.
        /// Here name is inlined as a fixed 20-character buffer rather than passed as a pointer.
        /// </summary>
        public struct alac_encoding_mark
        {
            public IntPtr prev;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string name;

            public int output_buffer_i;
            public int output_buffer_bitaccumulator;
        }

        public struct alac_extrainfo
        {
            public UInt32 max_samples_per_frame;
            public byte setinfo_7a;
            public byte samplesize;
            public byte rice_historymult;
            public byte rice_initialhistory;
            public byte rice_kmodifier;
            public byte setinfo_7f;
            public UInt16 setinfo_80;
            public UInt32 setinfo_82;
            public UInt32 setinfo_86;
            public UInt32 setinfo_8a_rate;
        }

        /// <summary>
        /// Field order and the SizeConst values below set the marshaled size. The three arrays must
        /// be allocated with 16, 16 and 2 elements before the struct is passed by reference, and
        /// the two LPStr fields travel as ANSI string pointers.
        /// </summary>
        public struct alac_output
        {
            public uint options;
            public int samplesize;
            public int numchannels;
            public int bytespersample;
            public IntPtr buffer;

            [MarshalAs(UnmanagedType.LPStr)]
            public string output_buffer;
            public int output_buffer_bitaccumulator;
            public int output_buffer_i;

            [MarshalAs(UnmanagedType.LPStr)]
            public string input_buffer;
            public int input_buffer_bitaccumulator;

            public IntPtr inputsamples_buffer_a;
            public IntPtr inputsamples_buffer_b;
            public IntPtr predicterror_buffer_a;
            public IntPtr predicterror_buffer_b;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I4)]
            public Int32[] tail_previous_buffer;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I2)]
            public Int16[] previous_coefs;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.I4)]
            public Int32[] have_previous_coefs;

            public IntPtr encoding_stack;
            public alac_extrainfo extrainfo;
        }

        public class NativeConstants
        {
            public const int MAX_FIR_COEFS = 8;

            public const int ALAC_FRAME_COMPRESS = (1 << 16);
            public const int ALAC_FRAME_RICEZEROS = (1 << 17);
            public const int ALAC_FRAME_SMARTDEINTERLACE = (1 << 18);
            /// <summary>
            /// Little-endian input means bit 20 is clear, so this constant is 0 and OR-ing it into
            /// a mask changes nothing.
            /// </summary>
            public const int ALAC_FRAME_INPUT_LITTLEENDIAN = (0 << 20);
            public const int ALAC_FRAME_INPUT_BIGENDIAN = (1 << 20);

            /// <summary>
            /// Works out to (1 &lt;&lt; 17) | (1 &lt;&lt; 16) = 196608: Rice zeros and compression
            /// are on, and bit 20 stays clear for little-endian input.
            /// </summary>
            public const int ALAC_FRAME_OPTIONS_DEFAULT = (ALAC_FRAME_RICEZEROS | ALAC_FRAME_INPUT_LITTLEENDIAN | ALAC_FRAME_COMPRESS);
        }

        public class NativeMethods
        {
            [DllImport("NewAlac.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr alac_output_create(int samplesize, int numchannels, int samplerate, uint options, int samples_per_frame);

            /// <summary>
            /// The encoded frame comes back through output_buf and output_size, which the native
            /// side writes. The same format parameters given to alac_output_create are passed
            /// again.
            /// </summary>
            [DllImport("NewAlac.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void alac_output_encode_frame(int samplesize, int numchannels, int samplerate, uint options, int samples_per_frame, IntPtr buffer, int samples, ref IntPtr output_buf, ref int output_size);

            [DllImport("NewAlac.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void alac_output_free(ref alac_output param0);
        }

    }

}
