/*
 * Finds supported USB screens through libusb and returns candidates that can later open a live
 * output. Discover walks the device list and matches each device's vendor and product IDs against
 * the given models. It opens each matched device once to read its reported size and serial, then
 * builds a route ID from the serial or from bus and port numbers. Matched devices keep an extra
 * libusb reference in this object, so the candidate factories can reopen them after the list is
 * freed. Dispose drops those references and then ends the libusb context.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zalsalio.Screens;

internal sealed class LibUsbScreens : IDisposable {
	private IntPtr context;
	/// <summary>
	/// Devices referenced by Discover. Each reference is released only in Dispose, so a factory
	/// stored in a ScreenCandidate still has a live device to open.
	/// </summary>
	private readonly List<IntPtr> references = [];
	internal LibUsbScreens() {
		if (Native.libusb_init(out context) != 0) throw new ScreenFailure("USB screen support could not start. Restart RenroTia and try again.");
	}
	internal IEnumerable<ScreenCandidate> Discover(ScreenModel[] models) {
		long count = Native.libusb_get_device_list(context, out IntPtr list);
		if (count < 0) throw new ScreenFailure("USB screens could not be listed. Reconnect them and try again.");
		var result = new List<ScreenCandidate>();
		try {
			// The list holds count device pointers, and at most the first 256 are examined.
			for (int index = 0; index < Math.Min(count, 256); index++) {
				IntPtr device = Marshal.ReadIntPtr(list, index * IntPtr.Size);
				byte[] descriptor = new byte[18];
				// The standard USB device descriptor is 18 bytes. idVendor sits at offset 8 and
				// idProduct at offset 10, both little-endian.
				if (Native.libusb_get_device_descriptor(device, descriptor) != 0) continue;
				int vid = BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(8));
				int pid = BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(10));
				// Several models may share one vendor and product pair; they are narrowed below by
				// the size the device reports. Only the five listed protocols are considered here.
				var candidates = models.Where(m => m.Match.VendorId == vid && m.Match.ProductId == pid && (m.Match.Protocol is "ax206" or "usbd480-libusb" or "sim-lab" or "conspit" or "simagic-dash4")).ToArray();
				if (candidates.Length == 0) continue;
				// The extra reference keeps the device valid after the finally block's
				// libusb_free_device_list unrefs every device in the list.
				IntPtr retained = Native.libusb_ref_device(device);
				references.Add(retained);
				try {
					using var probe = Open(retained);
					// The probe uses the first candidate's protocol, so every model sharing this
					// ID pair is identified through that one protocol. The probe handle is
					// released when the try block ends.
					var identity = UsbScreenOutput.Identify(probe, candidates[0].Match.Protocol);
					var matches = candidates.Where(m => m.Width == identity.Width && m.Height == identity.Height).ToArray();
					// If no model, or more than one model, has the reported size, the device is
					// left out rather than guessed.
					if (matches.Length != 1) continue;
					var model = matches[0];
					byte[] ports = new byte[8];
					// Port numbers give the device's path from the root hub; a device that reports
					// none is skipped.
					int portCount = Native.libusb_get_port_numbers(device, ports, ports.Length);
					if (portCount < 1) continue;
						// USBD480 uses its serial directly and Sim-Lab combines its IDs with the
						// serial. AX206 uses the bus and port path, and other protocols use
						// protocol, IDs, bus and port path, so these last two change when the
						// screen moves to another port. For example, ports 1 then 4 render as
						// 0104.
						string deviceId = model.Match.Protocol == "usbd480-libusb" ? $"usbd480-{identity.Serial}" : model.Match.Protocol == "sim-lab" ? ScreenModels.DeviceId($"sim-lab:{vid}:{pid}:{identity.Serial}") : model.Match.Protocol == "ax206" ? ScreenModels.DeviceId($"ax206:{Native.libusb_get_bus_number(device)}:{Convert.ToHexString(ports.AsSpan(0, portCount))}") : ScreenModels.DeviceId($"{model.Match.Protocol}:{vid}:{pid}:{Native.libusb_get_bus_number(device)}:{Convert.ToHexString(ports.AsSpan(0, portCount))}");
					// Each time the factory runs, it opens a fresh handle and passes the probe's
					// serial so that Begin can confirm it reached the same screen.
					result.Add(new ScreenCandidate(deviceId, model, check => new UsbScreenOutput(Open(retained), model, check, identity.Serial)));
				} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Console.Error.WriteLine("USB screen discovery: " + ex.GetType().Name); }
			}
		} finally { Native.libusb_free_device_list(list, 1); }
		return result;
	}
	private static IScreenUsb Open(IntPtr device) {
		// Failure to open or to claim interface 0 is fatal for this candidate only: ScreenFailure is an
		// IOException, so Discover's filter skips the candidate.
		if (Native.libusb_open(device, out IntPtr handle) != 0 || handle == IntPtr.Zero) throw new ScreenFailure("The USB screen could not be opened. Disable it in other apps and check its installed USB driver.");
		// The handle is closed before throwing, so a failed claim leaves nothing open.
		if (Native.libusb_claim_interface(handle, 0) != 0) { Native.libusb_close(handle); throw new ScreenFailure("The USB screen is busy. Disable it in other apps and try again."); }
		return new LibUsbPort(handle);
	}
	/// <summary>
	/// References are dropped before libusb_exit. Zeroing the context makes a second Dispose skip
	/// the exit call.
	/// </summary>
	public void Dispose() {
		foreach (IntPtr device in references) Native.libusb_unref_device(device);
		references.Clear();
		if (context != IntPtr.Zero) Native.libusb_exit(context);
		context = IntPtr.Zero;
	}
	private sealed class LibUsbPort : IScreenUsb {
		private IntPtr handle;
		public LibUsbPort(IntPtr handle) => this.handle = handle;
		public byte[] Control(byte request, ushort value, byte[] bytes, bool input) {
			// Request type 0xc0 is vendor, device-to-host, and 0x40 is vendor, host-to-device,
			// both with index 0 and a 500 ms timeout. A negative libusb error or a short transfer
			// both count as failure. A buffer over 65,535 bytes throws OverflowException from the
			// checked cast.
			if (Native.libusb_control_transfer(handle, (byte)(input ? 0xc0 : 0x40), request, value, 0, bytes, checked((ushort)bytes.Length), 500) != bytes.Length) throw new ScreenFailure("The screen request did not finish. Reconnect it and try again.");
			return bytes;
		}
		private byte[] Transfer(byte endpoint, byte[] bytes) {
			// Bulk transfers also time out after 500 ms, and the whole buffer must move or the
			// call throws.
			if (Native.libusb_bulk_transfer(handle, endpoint, bytes, bytes.Length, out int actual, 500) != 0 || actual != bytes.Length) throw new ScreenFailure("The screen USB transfer was incomplete. Reconnect it and try again.");
			return bytes;
		}
		public void Write(byte endpoint, byte[] bytes) => Transfer(endpoint, bytes);
		/// <summary>
		/// A new buffer of count bytes is filled by the device and returned.
		/// </summary>
		public byte[] Read(byte endpoint, int count) => Transfer(endpoint, new byte[count]);
		/// <summary>
		/// Closing happens whatever the release result, and a failed release is reported only after
		/// the handle is closed.
		/// </summary>
		public void Dispose() { int result = Native.libusb_release_interface(handle, 0); Native.libusb_close(handle); if (result != 0) throw new ScreenFailure("The screen USB interface could not be released. Reconnect it before trying again."); }
	}
	private static class Native {
		private const string Library = "libusb-1.0";
		[DllImport(Library)] internal static extern int libusb_init(out IntPtr context);
		[DllImport(Library)] internal static extern void libusb_exit(IntPtr context);
		[DllImport(Library)] internal static extern nint libusb_get_device_list(IntPtr context, out IntPtr list);
		[DllImport(Library)] internal static extern void libusb_free_device_list(IntPtr list, int unref);
		[DllImport(Library)] internal static extern IntPtr libusb_ref_device(IntPtr device);
		[DllImport(Library)] internal static extern void libusb_unref_device(IntPtr device);
		[DllImport(Library)] internal static extern int libusb_get_device_descriptor(IntPtr device, [Out] byte[] descriptor);
		[DllImport(Library)] internal static extern byte libusb_get_bus_number(IntPtr device);
		[DllImport(Library)] internal static extern int libusb_get_port_numbers(IntPtr device, [Out] byte[] ports, int count);
		[DllImport(Library)] internal static extern int libusb_open(IntPtr device, out IntPtr handle);
		[DllImport(Library)] internal static extern void libusb_close(IntPtr handle);
		[DllImport(Library)] internal static extern int libusb_claim_interface(IntPtr handle, int number);
		[DllImport(Library)] internal static extern int libusb_release_interface(IntPtr handle, int number);
		[DllImport(Library)] internal static extern int libusb_control_transfer(IntPtr handle, byte type, byte request, ushort value, ushort index, [In, Out] byte[] data, ushort length, uint timeout);
		[DllImport(Library)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, [In, Out] byte[] data, int length, out int actual, uint timeout);
	}
}
