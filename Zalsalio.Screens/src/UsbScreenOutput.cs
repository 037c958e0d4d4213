/*
 * Drives one screen through one of five USB protocols, chosen by the model's protocol string on
 * each call. Begin re-identifies the device, refuses a size or serial that differs from discovery,
 * then turns on the backlight. Frame and Clear send pixels in the protocol's format, and Off turns
 * the backlight off. AX206 and MagicDash transfers clear the synchronized flag while they run, so
 * a transfer that throws midway makes later transfers of that kind throw until a new output is
 * built.
 */
using System.Buffers.Binary;
using System.Linq;

namespace Zalsalio.Screens;

internal sealed class UsbScreenOutput : IScreenOutput {
	private readonly IScreenUsb port;
	private readonly ScreenModel model;
	/// <summary>
	/// The caller's callback runs before and after identification in Begin and before each Frame;
	/// Clear skips it.
	/// </summary>
	private readonly Action check;
	private readonly string expectedSerial;
	private bool synchronized;
	public UsbScreenOutput(IScreenUsb port, ScreenModel model, Action check, string expectedSerial) {
		this.port = port;
		this.model = model;
		this.check = check;
		this.expectedSerial = expectedSerial;
		synchronized = true;
	}
		/// <summary>
		/// The protocol string picks the probe, and any unlisted protocol falls through to the
		/// AX206 path.
		/// </summary>
		internal static (int Width, int Height, string Serial) Identify(IScreenUsb usb, string protocol) {
			if (protocol == "sim-lab") return SimLabScreenProtocol.Identify(usb);
			if (protocol == "conspit") return ConspitScreenProtocol.Identify(usb);
			if (protocol == "simagic-dash4") return (800, 480, "");
			if (protocol == "usbd480-libusb") {
				// The USBD480 reply is 64 bytes: width at 20, height at 22 and a 10-byte serial at
				// 26. An all-zero or all-0xff serial is refused.
				byte[] reply = usb.Control(0x80, 0, new byte[64], true);
				Span<byte> serial = reply.AsSpan(26, 10);
				if (serial.SequenceEqual(new byte[10]) || serial.ToArray().All(b => b == 0xff)) throw new ScreenFailure("The USB screen has no usable serial number.");
				return (BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(20)), BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(22)), Convert.ToHexString(serial));
			}
			byte[] command = new byte[16];
			command[0] = 0xcd;
			command[5] = 0x02;
			// The AX206 query is 0xcd with byte 5 set to 2, wrapped for a 5-byte device-to-host
			// reply on endpoint 0x81, followed by a 13-byte status.
			usb.Write(1, ScreenPackets.AxWrapper(command, 5, true));
			byte[] info = usb.Read(0x81, 5);
			ScreenPackets.CheckAxStatus(usb.Read(0x81, 13));
			if (info[4] != 0x02) throw new ScreenFailure("This AX206 screen does not report the supported pixel format.");
			return (BinaryPrimitives.ReadUInt16LittleEndian(info), BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(2)), "");
		}
	public bool Started { get; private set; }
	private void Ax(byte[] command, byte[] pixels) {
		if (!synchronized) throw new ScreenFailure("The AX206 screen has an incomplete transfer. Reconnect it before starting again.");
		synchronized = false;
		port.Write(1, ScreenPackets.AxWrapper(command, pixels.Length, false));
		if (pixels.Length != 0) port.Write(1, pixels);
		ScreenPackets.CheckAxStatus(port.Read(0x81, 13));
		synchronized = true;
	}
		public void Begin() {
			check();
			var identity = Identify(port, model.Match.Protocol);
			// AX206 and MagicDash report an empty serial, so for them only a size change is
			// caught.
			if (identity.Width != model.Width || identity.Height != model.Height || identity.Serial != expectedSerial) throw new ScreenFailure("The connected screen identity changed. Reconnect it and find devices again.");
			check();
		// Started is set before the backlight command, so it stays true even if that command
		// throws.
		Started = true;
			if (model.Match.Protocol == "simagic-dash4") return;
			// Each protocol gets brightness 96 here.
			if (model.Match.Protocol == "conspit") ConspitScreenProtocol.Backlight(port, 96);
			else if (model.Match.Protocol == "sim-lab") SimLabScreenProtocol.Backlight(port, 96);
			else if (model.Match.Protocol == "usbd480-libusb") { port.Control(0xc6, 0, [], false); port.Control(0x81, 96, [], false); }
			else {
				byte[] command = ScreenPackets.AxCommand(0x01);
				command[7] = 0x01;
				command[9] = 0x03;
				Ax(command, []);
			}
	}
		private ushort simagicFrame;
	private void Draw(byte[] pixels) {
			ScreenModels.CheckFrame(model, pixels);
			if (model.Match.Protocol == "simagic-dash4") {
				if (!synchronized) throw new ScreenFailure("The MagicDash screen has an incomplete transfer. Reconnect it before starting again.");
				var image = ScreenJpegEncoder.Encode(pixels, model.Width, model.Height);
				synchronized = false;
				ushort current = simagicFrame;
				// The number is taken only after encoding succeeds. It wraps from 65,535 to 0
				// through the ushort cast.
				simagicFrame = (ushort)(current + 1);
				foreach (var packet in SimagicScreenProtocol.ImagePackets(image, current)) port.Write(1, packet);
				synchronized = true;
				return;
			}
			if (model.Match.Protocol == "conspit") { ConspitScreenProtocol.Frame(port, pixels); return; }
			if (model.Match.Protocol == "sim-lab") { SimLabScreenProtocol.Frame(port, pixels); return; }
		if (model.Match.Protocol == "usbd480-libusb") {
			port.Control(0xc0, 0, [], false);
			port.Write(2, pixels);
			port.Control(0xc4, 0, [], false);
			return;
		}
		byte[] command = ScreenPackets.AxCommand(0x12);
		// The command carries width and height minus one, so an 800-wide model sends 799.
		BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(11), (ushort)(model.Width - 1));
		BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(13), (ushort)(model.Height - 1));
		byte[] rgb = new byte[pixels.Length];
		// Each byte pair is swapped, so 0x00, 0xf8 goes out as 0xf8, 0x00. Working on a copy
		// leaves the caller's array unchanged.
		for (int index = 0; index < pixels.Length; index += 2) { rgb[index] = pixels[index + 1]; rgb[index + 1] = pixels[index]; }
		Ax(command, rgb);
	}
	public void Frame(byte[] pixels) { check(); Draw(pixels); }
	/// <summary>
	/// Zero bytes draw black, and FrameBytes sizes the buffer to the model's full frame.
	/// </summary>
	public void Clear() => Draw(new byte[model.FrameBytes]);
	public void Off() {
		if (model.Match.Protocol == "simagic-dash4") return;
		if (model.Match.Protocol == "conspit") ConspitScreenProtocol.Backlight(port, 0);
		else if (model.Match.Protocol == "sim-lab") SimLabScreenProtocol.Backlight(port, 0);
		else if (model.Match.Protocol == "usbd480-libusb") port.Control(0x81, 0, [], false);
		else { byte[] command = ScreenPackets.AxCommand(0x01); command[7] = 0x01; Ax(command, []); }
	}
	/// <summary>
	/// Only the port is released, and nothing is sent to the screen.
	/// </summary>
	public void Dispose() => port.Dispose();
}
