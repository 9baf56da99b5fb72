/*
 * Declares the ole32 entry points for registering, resuming and revoking class objects, along with
 * the flag enums they take. Both enums carry [Flags], so values combine with bitwise OR, as
 * RegisterClassObject does with REGCLS.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting {
    class Win32COM {
        [Flags]
	    public enum CLSCTX : uint
	    {
		    CLSCTX_INPROC_SERVER =				0x1,
		    CLSCTX_INPROC_HANDLER =				0x2,
		    CLSCTX_LOCAL_SERVER	 =				0x4,
		    CLSCTX_INPROC_SERVER16 =			0x8,
		    CLSCTX_REMOTE_SERVER =				0x10,
		    CLSCTX_INPROC_HANDLER16 =			0x20,
		    CLSCTX_RESERVED1 =					0x40,
		    CLSCTX_RESERVED2 =					0x80,
		    CLSCTX_RESERVED3 =					0x100,
		    CLSCTX_RESERVED4 =					0x200,
		    CLSCTX_NO_CODE_DOWNLOAD =			0x400,
		    CLSCTX_RESERVED5 =					0x800,
		    CLSCTX_NO_CUSTOM_MARSHAL	 =		0x1000,
		    CLSCTX_ENABLE_CODE_DOWNLOAD	 =		0x2000,
		    CLSCTX_NO_FAILURE_LOG =				0x4000,
		    CLSCTX_DISABLE_AAA =				0x8000,
		    CLSCTX_ENABLE_AAA =					0x10000,
		    CLSCTX_FROM_DEFAULT_CONTEXT	 =		0x20000,
		    /// <summary>
		    /// Composites are ORs of the single bits above: SERVER is 0x1|0x4|0x10 = 0x15, and ALL
		    /// adds 0x2 for 0x17.
		    /// </summary>
		    CLSCTX_INPROC      =		CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER,
		    CLSCTX_SERVER 	   =		CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
		    CLSCTX_ALL         =		CLSCTX_SERVER | CLSCTX_INPROC_HANDLER
	    }

	    [Flags]
	    public enum REGCLS : uint
	    {
		    /// <summary>
		    /// SINGLEUSE is 0, so OR-ing it adds nothing; single use just means the MULTIPLEUSE bit
		    /// is absent.
		    /// </summary>
		    REGCLS_SINGLEUSE =		0,
		    REGCLS_MULTIPLEUSE =	1,
		    REGCLS_MULTI_SEPARATE = 2,
		    REGCLS_SUSPENDED =	    4,
		    REGCLS_SURROGATE	=	8,
	    }

        /// <summary>
        /// Each call returns an HRESULT as int, which callers treat as failure when nonzero. The
        /// managed object is passed as an IUnknown pointer, and lpdwRegister receives the cookie
        /// later given to CoRevokeClassObject.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject([In] ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, Win32COM.CLSCTX dwClsContext, Win32COM.REGCLS flags, out uint lpdwRegister);
        [DllImport("ole32.dll")]
        public static extern int CoResumeClassObjects();
        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(uint dwRegister);
    }
}
