using System.Runtime.InteropServices;

namespace PelsaNix
{
    /// <summary>
    /// Header at the start of a package container. Its bytes are written and read as they lie in
    /// memory (little-endian, packed), so the field order is the file format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct QCCFileHeader
    {
        public int Magic;
        public byte Version;
        public byte EncryptionType;
        public byte EncryptionKeyID;
        public byte CompressionType;
        public ushort HeaderLen;
        public ushort CypherLen;
        public uint BlockCount;
        public long IndexOffset;
        public uint Reserved1;
        public uint Reserved2;
        public uint Reserved3;
    }

    /// <summary>
    /// Header in front of each block's payload in a package container.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct QCCBlockHeader
    {
        public int Magic;
        public uint BlockID;
        public long OriginalSize;
        public long PayloadSize;
        public byte PayloadType;
        public byte PayloadVersion;
        public byte CompressionType;
        public byte Reserved1;
        public uint Reserved2;
    }
}
