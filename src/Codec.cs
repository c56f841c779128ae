using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Cross_platform.Net;

/// Little-endian byte writer over a growable buffer. Methods mirror
/// BinaryPrimitives so encode and decode spell byte order the same way.
public sealed class ByteWriter
{
    private byte[] _buf;
    public int Length { get; private set; }
    public byte[] Buffer => _buf;

    public ByteWriter(int capacity = 256) => _buf = new byte[capacity];

    public ByteWriter Reset() { Length = 0; return this; }

    private Span<byte> Take(int n)
    {
        if (Length + n > _buf.Length)
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Length + n));
        // The span points into _buf, so it is only valid until the next Take resizes the buffer.
        var span = _buf.AsSpan(Length, n);
        Length += n;
        return span;
    }

    public void U8(byte v) => Take(1)[0] = v;
    public void I8(sbyte v) => Take(1)[0] = (byte)v;
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void U16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
    public void I32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
    public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
    public void F32(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
    public void F64(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v);

    public void Vec3(Vector3 v) { F32(v.X); F32(v.Y); F32(v.Z); }

    /// Signed 16-bit, the storage for fixed-point values.
    public void I16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), v);

    /// Unsigned LEB128, 7 bits per byte. Small numbers cost one byte.
    public void VarU(uint v)
    {
        // Example: 300 becomes bytes 0xAC 0x02. A uint never needs more than 5 bytes.
        while (v >= 0x80) { U8((byte)(v | 0x80)); v >>= 7; }
        U8((byte)v);
    }

    /// Zigzag onto a varint, so small negatives stay small too.
    public void VarI(int v) => VarU((uint)((v << 1) ^ (v >> 31)));

    /// Fixed-point float in 16 bits: the value times scale, rounded and clamped to
    /// the range of a short. Half the bytes of a float.
    public void Q16(float v, float scale)
        => I16((short)Math.Clamp(MathF.Round(v * scale), short.MinValue, short.MaxValue));

    public void QVec3(Vector3 v, float scale) { Q16(v.X, scale); Q16(v.Y, scale); Q16(v.Z, scale); }

    /// Length-prefixed UTF-8 (u16 byte count).
    public void Str(string s)
    {
        // The count is in bytes, not chars, because the prefix has to match what GetBytes writes.
        var n = Encoding.UTF8.GetByteCount(s);
        if (n > ushort.MaxValue) throw new ArgumentException("string too long");
        U16((ushort)n);
        Encoding.UTF8.GetBytes(s, Take(n));
    }

    /// <summary>
    /// Copies only the written part. Buffer exposes the whole backing array, including the unused
    /// tail.
    /// </summary>
    public byte[] ToArray() => _buf.AsSpan(0, Length).ToArray();
}

/// Forward-only reader over a span. Throws IndexOutOfRange on a short buffer.
public ref struct ByteReader
{
    private readonly ReadOnlySpan<byte> _s;
    private int _pos;

    public ByteReader(ReadOnlySpan<byte> s) { _s = s; _pos = 0; }

    public int Remaining => _s.Length - _pos;

    private ReadOnlySpan<byte> Take(int n)
    {
        // A malformed or short packet fails here, before it can read past the span. Callers catch
        // this to reject the message.
        if (_pos + n > _s.Length) throw new IndexOutOfRangeException("truncated message");
        var span = _s.Slice(_pos, n);
        _pos += n;
        return span;
    }

    public byte U8() => Take(1)[0];
    public sbyte I8() => (sbyte)Take(1)[0];
    public bool Bool() => U8() != 0;
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public double F64() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

    public Vector3 Vec3() => new(F32(), F32(), F32());

    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));

    public uint VarU()
    {
        uint result = 0;
        for (int shift = 0; ; shift += 7)
        {
            // The fifth byte is read at shift 28. A sixth continuation byte is rejected so a
            // stream of 0x80 bytes cannot loop. High bits beyond 32 in the fifth byte are dropped
            // by the shift.
            if (shift > 28) throw new IndexOutOfRangeException("bad varint");
            byte b = U8();
            result |= (uint)(b & 0x7F) << shift;
            if (b < 0x80) return result;
        }
    }

    /// <summary>
    /// Inverse of the writer's zigzag: even values are non-negative, odd values are negative.
    /// </summary>
    public int VarI() { uint v = VarU(); return (int)(v >> 1) ^ -(int)(v & 1); }

    /// <summary>
    /// The scale must equal the one used by the writer, or values come back scaled wrong. A scale
    /// of 0 gives infinity or NaN.
    /// </summary>
    public float Q16(float scale) => I16() / scale;
    public Vector3 QVec3(float scale) => new(Q16(scale), Q16(scale), Q16(scale));

    /// <summary>
    /// The u16 prefix is read first, then that many bytes. A truncated body throws instead of
    /// returning a partial string.
    /// </summary>
    public string Str() => Encoding.UTF8.GetString(Take(U16()));

    public ReadOnlySpan<byte> Rest() => Take(Remaining);
}
