/*
 * Builds the byte packets the native screen protocols send and checks one kind of reply, with no
 * shared state. Coordinates pack into a 6-byte command and dimensions into a 16-byte header.
 * 16-bit frames expand to RGBA split across 1024-byte reports. Bulk transfers go inside a 31-byte
 * command block whose 13-byte status is checked. Dirty finds the changed rectangle between two
 * frames.
 */
using System.Buffers.Binary;

namespace Zalsalio.Screens;

internal static class ScreenPackets
{
    internal static byte[] TuringCommand(byte command, int x = 0, int y = 0, int right = 0, int bottom = 0)
    {
        // Each coordinate gets exactly 10 bits across bytes 0 to 4, so a value above 1023 would
        // spill into its neighbour.
        if (new[] { x, y, right, bottom }.Any(v => v is < 0 or > 1023))
            throw new ScreenFailure("The screen update is outside its supported area.");
        return new byte[]
        {
            (byte)(x >> 2), (byte)((x & 3) << 6 | y >> 4), (byte)((y & 15) << 4 | right >> 6),
            (byte)((right & 63) << 2 | bottom >> 8), (byte)bottom, command
        };
    }

    internal static byte[] TuringLandscape(int width, int height)
    {
        byte[] packet = new byte[16];
        packet[5] = 0x79;
        packet[6] = 0x65;
        // The checked cast throws OverflowException, not ScreenFailure, for sizes above 65535; a
        // width of 480 is written as 01 e0.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(7), checked((ushort)width));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(9), checked((ushort)height));
        return packet;
    }

    internal static IEnumerable<byte[]> NexusImage(byte[] rgb565)
    {
        byte[] rgba = new byte[rgb565.Length * 2];
        for (int pixel = 0; pixel < rgb565.Length / 2; pixel++)
        {
            int value = BinaryPrimitives.ReadUInt16LittleEndian(rgb565.AsSpan(pixel * 2));
            // Each channel is scaled to 0 to 255 with rounding: red 31 gives (31*255+15)/31 = 255,
            // and green 63 likewise gives 255.
            rgba[pixel * 4] = (byte)(((value >> 11) * 255 + 15) / 31);
            rgba[pixel * 4 + 1] = (byte)(((value >> 5 & 63) * 255 + 31) / 63);
            rgba[pixel * 4 + 2] = (byte)(((value & 31) * 255 + 15) / 31);
            rgba[pixel * 4 + 3] = 255;
        }
        // Each report holds an 8-byte header and up to 1016 data bytes. A 640x48 frame gives
        // 122880 RGBA bytes and so 121 reports; the last carries 960 bytes, has byte 3 set to 1
        // and is zero-padded after its data.
        for (int offset = 0, block = 0; offset < rgba.Length; offset += 1016, block++)
        {
            int length = Math.Min(1016, rgba.Length - offset);
            byte[] packet = new byte[1024];
            packet[0] = 2;
            packet[1] = 5;
            packet[2] = 0x40;
            packet[3] = (byte)(offset + length == rgba.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4), checked((ushort)block));
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), (ushort)length);
            rgba.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            yield return packet;
        }
    }

    internal static byte[] AxCommand(byte operation) =>
        new byte[] { 0xcd, 0, 0, 0, 0, 6, operation, 0, 0, 0, 0, 0, 0, 0, 0, 0 };

    internal static byte[] AxWrapper(byte[] command, int length, bool input)
    {
        if (command.Length != 16 || length is < 0 or > 2 * 1024 * 1024)
            throw new ScreenFailure("The screen USB request is invalid.");
        // Bytes 4 to 7 are a tag that the status check expects to be echoed back. The length goes
        // little-endian at byte 8, 0x80 at byte 12 marks a device-to-host transfer, and byte 14
        // holds the 16-byte command length.
        byte[] wrapper = new byte[31];
        "USBC"u8.CopyTo(wrapper);
        wrapper[4] = 0xde;
        wrapper[5] = 0xad;
        wrapper[6] = 0xbe;
        wrapper[7] = 0xef;
        BinaryPrimitives.WriteUInt32LittleEndian(wrapper.AsSpan(8), (uint)length);
        wrapper[12] = input ? (byte)0x80 : (byte)0;
        wrapper[14] = 16;
        command.CopyTo(wrapper, 15);
        return wrapper;
    }

    internal static void CheckAxStatus(byte[] status)
    {
        // A status is accepted only with the USBS signature, the same tag, zero residue and a zero
        // status byte.
        if (status.Length != 13
            || !status.AsSpan(0, 4).SequenceEqual("USBS"u8)
            || !status.AsSpan(4, 4).SequenceEqual(new byte[] { 0xde, 0xad, 0xbe, 0xef })
            || BinaryPrimitives.ReadUInt32LittleEndian(status.AsSpan(8)) != 0
            || status[12] != 0)
            throw new ScreenFailure("The screen did not confirm its USB update. Reconnect it and try again.");
    }

    /// <summary>
    /// Returns the inclusive bounding box of pixels whose two bytes differ, the whole screen when
    /// there is no previous frame, or null when nothing changed. Both arrays must hold
    /// width*height*2 bytes.
    /// </summary>
    internal static (int Left, int Top, int Right, int Bottom)? Dirty(byte[]? previous, byte[] current, int width, int height)
    {
        if (previous is null) return (0, 0, width - 1, height - 1);
        // Left and top start past the screen and right starts at -1, so the first changed pixel
        // sets all four values; if right is still -1, nothing changed.
        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = (y * width + x) * 2;
                if (current[index] != previous[index] || current[index + 1] != previous[index + 1])
                {
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
        }
        return right >= 0 ? (left, top, right, bottom) : null;
    }
}
