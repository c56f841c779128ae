/*
 * Writes one value of every field kind with a ByteWriter, reads them back in the same order with a
 * ByteReader and checks each value, and that no bytes are left over. It also checks the byte
 * layout of the variable-length integers and that reading past the end throws.
 */
using System.Numerics;
using Cross_platform.Net;
using Xunit;

namespace Cross_platform.Net.Tests;

public class CodecTests
{
    [Fact]
    public void EveryFieldRoundTripsAndAShortBufferThrows()
    {
        // A starting capacity of 4 is far below the output size, so the writer has to grow as it
        // goes.
        var w = new ByteWriter(4);
        w.U8(200); w.I8(-5); w.Bool(true); w.U16(65000); w.I32(-123456); w.U32(4000000000);
        w.F32(1.5f); w.F64(-2.25); w.Vec3(new Vector3(1, 2, 3));
        w.VarU(300); w.VarI(-3); w.Q16(1.26f, 64f); w.Q16(1e6f, 64f); w.Str("héllo");
        var bytes = w.ToArray();

        var r = new ByteReader(bytes);
        Assert.Equal(200, r.U8()); Assert.Equal(-5, r.I8()); Assert.True(r.Bool());
        Assert.Equal(65000, r.U16()); Assert.Equal(-123456, r.I32()); Assert.Equal(4000000000u, r.U32());
        Assert.Equal(1.5f, r.F32()); Assert.Equal(-2.25, r.F64()); Assert.Equal(new Vector3(1, 2, 3), r.Vec3());
        Assert.Equal(300u, r.VarU()); Assert.Equal(-3, r.VarI());
        // Q16 stores value × 64 as a whole number: 1.26 × 64 = 80.64 comes back as 81/64, so it
        // rounds to the nearest step.
        Assert.Equal(81 / 64f, r.Q16(64f));
        // 1e6 × 64 is far above the 16-bit range, so it is clamped to short.MaxValue rather than
        // wrapped.
        Assert.Equal(short.MaxValue / 64f, r.Q16(64f));
        Assert.Equal("héllo", r.Str());
        Assert.Equal(0, r.Remaining);

        // 300 is the two bytes 0xAC 0x02; -3 zigzags to 5.
        Assert.Equal(new byte[] { 0xAC, 0x02, 5 }, bytes[37..40]);
        // A 3-byte span cannot hold a 4-byte U32.
        Assert.Throws<IndexOutOfRangeException>(() => new ByteReader(bytes.AsSpan(0, 3)).U32());
        // Five continuation bytes followed by a sixth byte are more groups than VarU accepts; this
        // throws the same exception as a short buffer.
        Assert.Throws<IndexOutOfRangeException>(() => new ByteReader(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 }).VarU());
    }
}
