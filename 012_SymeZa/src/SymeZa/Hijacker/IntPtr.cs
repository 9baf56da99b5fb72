using System.Runtime.InteropServices;

namespace SymeZa.Hijacker
{
    #region From winnt.h

    /// <summary>
    /// The 64-bit form differs only in its optional header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_NT_HEADERS64
    {
        public uint Signature;
        public IMAGE_FILE_HEADER FileHeader;
        public IMAGE_OPTIONAL_HEADER64 OptionalHeader;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_NT_HEADERS32
    {
        public uint Signature;
        public IMAGE_FILE_HEADER FileHeader;
        public IMAGE_OPTIONAL_HEADER32 OptionalHeader;
    }

    // 32/64B generic
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_NT_HEADERS_COMMON
    {
        public uint Signature;
        public IMAGE_FILE_HEADER FileHeader;
    }
    #endregion
}
