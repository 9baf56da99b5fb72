/*
 * Managed mirrors of the PE image header records from winnt.h, laid out so a block of bytes from
 * an image can be marshalled straight into them. The common struct holds only the signature and
 * file header, which have the same shape in both widths, so it can be read before the width is
 * known. The optional header then differs between the 32-bit and 64-bit forms, which the PE format
 * tells apart by the Magic field at its start.
 */
using System.Runtime.InteropServices;

namespace SymeZa.Hijacker
{
    #region From winnt.h

    /// <summary>
    /// Pack = 2 keeps the marshaller from padding fields past 2-byte alignment, so with these field
    /// orders every offset matches the file; for example, OptionalHeader starts at 4 + 20 = 24.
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

    /// <summary>
    /// Marshals to 20 bytes: 2 + 2 + 4 + 4 + 4 + 2 + 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_FILE_HEADER
    {
        public ushort Machine;
        public ushort NumberOfSections;
        public uint TimeDateStamp;
        public uint PointerToSymbolTable;
        public uint NumberOfSymbols;
        public ushort SizeOfOptionalHeader;
        public ushort Characteristics;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_DATA_DIRECTORY
    {
        public uint VirtualAddress;
        public uint Size;
    }

    /// <summary>
    /// Marshals to 224 bytes: 96 bytes of fixed fields plus 16 data directories of 8 bytes each.
    /// Unlike the 64-bit form, it carries BaseOfData, and its ImageBase and stack and heap sizes
    /// are 4 bytes each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_OPTIONAL_HEADER32
    {
        public ushort Magic;
        public byte MajorLinkerVersion;
        public byte MinorLinkerVersion;
        public uint SizeOfCode;
        public uint SizeOfInitializedData;
        public uint SizeOfUninitializedData;
        public uint AddressOfEntryPoint;
        public uint BaseOfCode;
        public uint BaseOfData;
        public uint ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort MajorOperatingSystemVersion;
        public ushort MinorOperatingSystemVersion;
        public ushort MajorImageVersion;
        public ushort MinorImageVersion;
        public ushort MajorSubsystemVersion;
        public ushort MinorSubsystemVersion;
        public uint Win32VersionValue;
        public uint SizeOfImage;
        public uint SizeOfHeaders;
        public uint CheckSum;
        public ushort Subsystem;
        public ushort DllCharacteristics;
        public uint SizeOfStackReserve;
        public uint SizeOfStackCommit;
        public uint SizeOfHeapReserve;
        public uint SizeOfHeapCommit;
        public uint LoaderFlags;
        public uint NumberOfRvaAndSizes;
        /// <summary>
        /// ByValArray with SizeConst = 16 marshals the directories inline as exactly 16 entries of
        /// 8 bytes, whatever NumberOfRvaAndSizes holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public IMAGE_DATA_DIRECTORY[] DataDirectory;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct IMAGE_OPTIONAL_HEADER64
    {
        public ushort Magic;
        public byte MajorLinkerVersion;
        public byte MinorLinkerVersion;
        public uint SizeOfCode;
        public uint SizeOfInitializedData;
        public uint SizeOfUninitializedData;
        public uint AddressOfEntryPoint;
        public uint BaseOfCode;
        /// <summary>
        /// ImageBase widens to 8 bytes and BaseOfData is absent, so every later field sits at a
        /// different offset than in the 32-bit form; the total is 112 + 128 = 240 bytes.
        /// </summary>
        public ulong ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort MajorOperatingSystemVersion;
        public ushort MinorOperatingSystemVersion;
        public ushort MajorImageVersion;
        public ushort MinorImageVersion;
        public ushort MajorSubsystemVersion;
        public ushort MinorSubsystemVersion;
        public uint Win32VersionValue;
        public uint SizeOfImage;
        public uint SizeOfHeaders;
        public uint CheckSum;
        public ushort Subsystem;
        public ushort DllCharacteristics;
        /// <summary>
        /// The four stack and heap sizes are 8 bytes each here, against 4 in the 32-bit form.
        /// </summary>
        public ulong SizeOfStackReserve;
        public ulong SizeOfStackCommit;
        public ulong SizeOfHeapReserve;
        public ulong SizeOfHeapCommit;
        public uint LoaderFlags;
        public uint NumberOfRvaAndSizes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public IMAGE_DATA_DIRECTORY[] DataDirectory;
    }
    #endregion
}
