/*
 * Talks to the Sim-Lab screen through vendor control requests: register reads for identity, a
 * backlight command, and a frame announcement followed by raw pixels on bulk endpoint 2.
 */
using System.Buffers.Binary;

namespace Zalsalio.Screens;

internal static class SimLabScreenProtocol {
    /// <summary>
    /// Request 0xb5 names the offset and byte count, 0xb6 reads one status byte, and 0xb7 returns
    /// bytes+1 bytes whose value starts at index 1.
    /// </summary>
    private static byte[] Register(IScreenUsb usb, byte offset, byte bytes) {
        usb.Control(0xb5, 0, [0x51, 2, bytes, 0x1f, offset], false);
        usb.Control(0xb6, 0, new byte[1], true);
        return usb.Control(0xb7, 0, new byte[bytes + 1], true);
    }

    internal static (int Width, int Height, string Serial) Identify(IScreenUsb usb) {
        var panel = Register(usb, 0xfc, 4);
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(panel.AsSpan(1));
        // Only panel values 0, 1, 2 and 7 pass.
        if (value is not (<= 2u or 7u)) throw new ScreenFailure("This Sim-Lab screen revision is not supported. Send a device report before enabling output.");
        Span<byte> raw = Register(usb, 0xf0, 8).AsSpan(1, 8);
        if (raw.ToArray().All(static b => b == 0) || raw.ToArray().All(static b => b == 255)) throw new ScreenFailure("The Sim-Lab screen has no usable identity. Reconnect it and try again.");
        return (800, 480, Convert.ToHexString(raw));
    }

    internal static void Backlight(IScreenUsb usb, byte brightness) =>
        usb.Control(0xb0, 0, [0, 0x51, 2, 0, 0, 0, brightness, 0], false);

    internal static void Frame(IScreenUsb usb, byte[] pixels) {
        // 800 by 480 at 2 bytes per pixel is 768,000 bytes, or 0x000BB800, which the next command
        // carries little-endian from offset 2.
        if (pixels.Length != 800 * 480 * 2) throw new ScreenFailure("The Sim-Lab screen image has an unsupported size.");
        usb.Control(0xb0, 0, [0, 0x2c, 0, 0xb8, 0x0b, 0], false);
        usb.Write(2, pixels);
    }
}
