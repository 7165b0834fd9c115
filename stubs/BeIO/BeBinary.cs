// Stand-in for the Be.IO package (not served here): big-endian BinaryReader/BinaryWriter with the
// members AuthenticatorData calls (16- and 32-bit unsigned integers; bytes pass through as they are).
using System.Buffers.Binary;
using System;
using System.IO;

namespace Be.IO;

public class BeBinaryReader : BinaryReader
{
    public BeBinaryReader(Stream input) : base(input) { }

    public override ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(ReadCount(2));

    public override uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(ReadCount(4));

    private byte[] ReadCount(int count)
    {
        var bytes = ReadBytes(count);
        if (bytes.Length != count) throw new EndOfStreamException();
        return bytes;
    }
}

public class BeBinaryWriter : BinaryWriter
{
    public BeBinaryWriter(Stream output) : base(output) { }

    public override void Write(ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        Write(bytes);
    }

    public override void Write(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        Write(bytes);
    }
}
