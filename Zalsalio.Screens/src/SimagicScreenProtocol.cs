/*
 * Splits a JPEG into MagicDash packets. Each packet has a 76-byte header, up to 57,344 payload
 * bytes, a 16-bit checksum and a 2-byte trailer.
 */
using System.Buffers.Binary;

namespace Zalsalio.Screens;

internal static class SimagicScreenProtocol {
    internal static IEnumerable<byte[]> ImagePackets(byte[] jpeg, ushort frame) {
        // As an iterator, this check runs on first enumeration, not when the method is called.
        if (jpeg.Length < 4 || jpeg.Length > 1_920_000) throw new ScreenFailure("The MagicDash image has an unsupported size.");
        for (int offset = 0, chunk = 0; offset < jpeg.Length; offset += 57_344, chunk++) {
            int count = Math.Min(57_344, jpeg.Length - offset);
            var p = new byte[80 + count];
            p[0] = 0x55;
            p[1] = 0xaa;
            // The length counts everything after the first four bytes, that is 76 + count.
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), checked((ushort)(76 + count)));
            p[8] = 0x52; p[9] = 0x51; p[10] = 2; p[11] = 3;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(12), 800);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(14), 480);
            BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(16), (uint)jpeg.Length);
            p[20] = 17;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(23), frame);
            // At most 1,920,000 / 57,344, rounded up, is 34 chunks, so the index fits in one byte.
            p[25] = (byte)chunk;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(26), (ushort)count);
            jpeg.AsSpan(offset, count).CopyTo(p.AsSpan(76));
            // The checksum is the sum of all bytes except the last four, truncated to 16 bits and
            // stored big-endian.
            ushort checksum = (ushort)p.AsSpan(0, p.Length - 4).ToArray().Sum(value => value);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(p.Length - 4), checksum);
            p[^2] = 0xaa;
            p[^1] = 0x55;
            yield return p;
        }
    }
}
