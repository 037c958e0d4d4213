/*
 * Builds and sends the control commands for a Conspit screen over IScreenUsb: a size query, a
 * backlight level, and a frame header followed by a pixel write on endpoint 1.
 */
using System.Buffers.Binary;

namespace Zalsalio.Screens;

internal static class ConspitScreenProtocol
{
	internal static (int Width, int Height, string Serial) Identify(IScreenUsb usb)
	{
		// The first two little-endian words of the reply must be 480 then 854; the returned Width and
		// Height hold them in swapped order.
		byte[] reply = usb.Control(0, 0, new byte[7], true);
		if (BinaryPrimitives.ReadUInt16LittleEndian(reply) != 480 || BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(2)) != 854)
			throw new ScreenFailure("This Conspit screen size is not supported. Send a device report before enabling output.");
		return (Width: 854, Height: 480, Serial: "");
	}

	private static byte[] Command(byte kind, uint value)
	{
		byte[] command = new byte[14];
		"es_sc"u8.CopyTo(command);
		command[5] = kind;
		// Kind 1 places the value at offset 10 and every other kind at offset 6. The other bytes
		// after the prefix and kind stay zero.
		BinaryPrimitives.WriteUInt32LittleEndian(command.AsSpan((kind == 1) ? 10 : 6), value);
		return command;
	}

	internal static void Backlight(IScreenUsb usb, byte brightness)
	{
		// Brightness 0–255 is scaled to 0–100 by integer division, so 128 gives 12800 / 255 = 50.
		usb.Control(176, 0, Command(4, (uint)(brightness * 100) / 255u), false);
	}

	internal static void Frame(IScreenUsb usb, byte[] pixels)
	{
		if (pixels.Length != 819840)
			throw new ScreenFailure("The Conspit screen image has an unsupported size.");
		// The header carries the same byte count the payload was checked against.
		usb.Control(176, 0, Command(1, 819840u), false);
		usb.Write(1, pixels);
	}
}
