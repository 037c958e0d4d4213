/*
 * Checks the packet builders, and UsbScreenOutput driven by a scripted fake USB device, counting
 * each assertion and throwing on the first failure. After its own checks, Run passes Check to
 * three more suites so their assertions join the same count. It then prints the total and returns
 * 0.
 */
namespace Zalsalio.Screens;

internal static class ScreenSelfTests
{
    /// <summary>
    /// Records each control request and keeps any bulk write longer than 31 bytes as the frame, so
    /// command wrappers never overwrite it. It answers 5-byte reads with a reply ending in
    /// BytesPerPixel and all other reads with a passing status.
    /// </summary>
    private sealed class FakeUsb : IScreenUsb
    {
        public byte[]? LastPixels;
        public bool FailPixels, Closed;
        public byte BytesPerPixel = 2;
        public List<(byte Request, ushort Value)> Controls = [];
        /// <summary>
        /// For request 0x80 it writes 224,1 and 16,1 at bytes 20 to 23 and ten ASCII digits at byte
        /// 26. The test below expects identification to read these as 480 by 272 with serial
        /// 31323334353637383930. The caller's buffer must reach byte 35.
        /// </summary>
        public byte[] Control(byte request, ushort value, byte[] bytes, bool input) { Controls.Add((request, value)); if (request == 0x80) { bytes[20] = 224; bytes[21] = 1; bytes[22] = 16; bytes[23] = 1; "1234567890"u8.CopyTo(bytes.AsSpan(26)); } return bytes; }
        /// <summary>
        /// FailPixels makes frame writes throw a plain IOException, not a ScreenFailure.
        /// </summary>
        public void Write(byte endpoint, byte[] bytes) { if (bytes.Length > 31) { if (FailPixels) throw new IOException(); LastPixels = bytes; } }
        public byte[] Read(byte endpoint, int count) => count == 5 ? new byte[] { 64, 1, 224, 1, BytesPerPixel } : new byte[] { 0x55, 0x53, 0x42, 0x53, 0xde, 0xad, 0xbe, 0xef, 0, 0, 0, 0, 0 };
        public void Dispose() { Closed = true; }
    }

    private static int checks;
    /// <summary>
    /// The count rises before each test but is printed only when all pass, so the printed total
    /// equals the number passed.
    /// </summary>
    private static void Check(bool value, string message) { checks++; if (!value) throw new Exception(message); }

    internal static int Run()
    {
        Check(ScreenPackets.TuringCommand(0xc5, 1, 2, 479, 319).SequenceEqual(new byte[] { 0, 0x40, 0x27, 0x7d, 0x3f, 0xc5 }), "Turing coordinate packing");
        Check(ScreenPackets.TuringLandscape(480, 320).SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0x79, 0x65, 1, 0xe0, 1, 0x40, 0, 0, 0, 0, 0 }), "Turing landscape dimensions");
        // In a 3x2 frame, byte 10 starts pixel 5, which is x 2, y 1.
        var old = new byte[12]; var next = new byte[12]; next[10] = 0x1f;
        var dirty = ScreenPackets.Dirty(old, next, 3, 2);
        Check(dirty is (2, 1, 2, 1), "Only changed pixels must be sent");
        Check(ScreenPackets.Dirty(next, next, 3, 2) is null, "Unchanged frames must skip serial output");
        Check(ScreenPackets.Dirty(null, next, 3, 2) is (0, 0, 2, 1), "The first frame must cover the screen");

        var frame = new byte[640 * 48 * 2];
        // Byte 1 makes the first little-endian pixel 0xf800, which is pure red; the last pixel is
        // white.
        frame[1] = 0xf8; frame[^2] = 0xff; frame[^1] = 0xff;
        var chunks = ScreenPackets.NexusImage(frame).ToArray();
        Check(chunks.Length == 121 && chunks.All(p => p.Length == 1024), "Nexus complete image chunking");
        Check(chunks[0].AsSpan(0, 12).SequenceEqual(new byte[] { 2, 5, 0x40, 0, 0, 0, 0xf8, 3, 255, 0, 0, 255 }), "Nexus RGBA red pixel");
        // Block 120 carries 960 bytes, written as 192 + 3*256, because 120 full blocks used 121920
        // of the 122880 bytes.
        Check(chunks[^1].AsSpan(0, 8).SequenceEqual(new byte[] { 2, 5, 0x40, 1, 120, 0, 192, 3 }), "Nexus final block identity and length");
        // The 960 data bytes start at byte 8, so the last pixel fills bytes 964 to 967 and padding
        // follows.
        Check(chunks[^1].AsSpan(964, 4).SequenceEqual(new byte[] { 255, 255, 255, 255 }) && chunks[^1].AsSpan(968).IndexOfAnyExcept((byte)0) < 0, "Nexus white final pixel and zero padding");

        byte[] command = ScreenPackets.AxWrapper(ScreenPackets.AxCommand(0x12), 320 * 480 * 2, false);
        // 307200 bytes is 0x4b000, written little-endian as 00 b0 04 00.
        Check(command.AsSpan(0, 15).SequenceEqual(new byte[] { 0x55, 0x53, 0x42, 0x43, 0xde, 0xad, 0xbe, 0xef, 0, 0xb0, 4, 0, 0, 0, 16 }), "AX206 CBW payload length");
        Check(command.AsSpan(15).SequenceEqual(new byte[] { 0xcd, 0, 0, 0, 0, 6, 18, 0, 0, 0, 0, 0, 0, 0, 0, 0 }), "AX206 draw CDB");
        byte[] status = { 0x55, 0x53, 0x42, 0x53, 0xde, 0xad, 0xbe, 0xef, 0, 0, 0, 0, 0 };
        ScreenPackets.CheckAxStatus(status);
        // Flips one bit in turn in the signature, the tag, the residue and the status byte.
        foreach (int i in new[] { 0, 4, 8, 12 })
        {
            byte[] invalid = status.ToArray(); invalid[i] ^= 1;
            bool rejected = false;
            try { ScreenPackets.CheckAxStatus(invalid); } catch (ScreenFailure) { rejected = true; }
            Check(rejected, "AX206 invalid status must not acknowledge a frame");
        }

        var model = new ScreenModel("ax-test", "AX", 320, 480, "rows",
            new NativeMatch("native", "ax206", 0x1908, 0x0102, 320, 480, [], 0, 0));
        var fake = new FakeUsb();
        var output = new UsbScreenOutput(fake, model, () => { }, "");
        output.Begin();
        var pixels = new byte[320 * 480 * 2]; pixels[1] = 0xf8;
        output.Frame(pixels);
        // This model sends each 16-bit pixel with its two bytes swapped.
        Check(fake.LastPixels?[0] == 0xf8 && fake.LastPixels[1] == 0, "AX206 RGB565 is big endian");
        // The same output then covers the failure path: the frame throws the fake's IOException, a
        // later Clear must refuse with ScreenFailure, and disposal must still close the handle.
        fake.FailPixels = true;
        bool fullFrameRejected = false;
        try { output.Frame(pixels); } catch (IOException) { fullFrameRejected = true; }
        Check(fullFrameRejected, "Failed AX206 image must fail the frame");
        bool clearRejected = false;
        try { output.Clear(); } catch (ScreenFailure) { clearRejected = true; }
        Check(clearRejected, "An incomplete AX206 transaction must not claim clearing");
        output.Dispose();
        Check(fake.Closed, "Native USB handles must close after failed output");

        // A bytes-per-pixel value of 3 in the fake's reply must make identification fail.
        var invalidFormat = new FakeUsb { BytesPerPixel = 3 };
        bool formatRejected = false;
        try { UsbScreenOutput.Identify(invalidFormat, "ax206"); } catch (ScreenFailure) { formatRejected = true; }
        Check(formatRejected, "AX206 must reject an unknown reported pixel format");

        var usbDisplay = new FakeUsb();
        (int width, int height, string usbSerial) = UsbScreenOutput.Identify(usbDisplay, "usbd480-libusb");
        Check(width == 480 && height == 272 && usbSerial == "31323334353637383930" && usbDisplay.Controls.SequenceEqual(new[] { ((byte)0x80, (ushort)0) }), "USBD480 discovery must preserve its ten-byte serial and only read details");
        var usbModel = new ScreenModel("usbd480-test", "LCD", 480, 272, "rows",
            new NativeMatch("native", "usbd480-libusb", 0x16c0, 0x08ad, 480, 272, [], 0, 0));
        var usbOutput = new UsbScreenOutput(usbDisplay, usbModel, () => { }, usbSerial);
        usbOutput.Begin();
        var usbPixels = new byte[480 * 272 * 2]; usbPixels[1] = 0xf8;
        usbOutput.Frame(usbPixels);
        Check(usbDisplay.LastPixels?[0] == 0 && usbDisplay.LastPixels[1] == 0xf8, "USBD480 retains little-endian RGB565");
        // After a frame on the 480x272 model, the last two control requests must be 0xC0 then
        // 0xC4.
        Check(usbDisplay.Controls.TakeLast(2).SequenceEqual(new[] { ((byte)0xC0, (ushort)0), ((byte)0xC4, (ushort)0) }), "USBD480 frames reset the write address and present the completed frame");
        usbOutput.Clear(); usbOutput.Off(); usbOutput.Dispose();
        // Clear must leave an all-zero last write, and Off must leave 0x81 as the final request.
        Check(usbDisplay.Closed && usbDisplay.LastPixels!.All(b => b == 0) && usbDisplay.Controls.Last() == ((byte)0x81, (ushort)0), "USBD480 cleanup sends black, backlight off and releases its handle");

        var changed = new FakeUsb();
        // This serial differs from the one identification reads, so Begin must refuse before
        // sending anything other than 0x80 requests and must leave Started false.
        var changedOutput = new UsbScreenOutput(changed, usbModel, () => { }, "other-serial");
        bool refused = false;
        try { changedOutput.Begin(); } catch (ScreenFailure) { refused = true; }
        Check(refused && !changedOutput.Started && changed.Controls.All(c => c.Request == 0x80), "Changed USBD480 serial must fail before any output command");
        changedOutput.Dispose();
        SimLabScreenTests.Run(Check);
        SimagicConspitScreenTests.Run(Check);
        RaceHubScreenTests.Run(Check);

        Console.WriteLine($"Passed {checks} native screen protocol checks.");
        return 0;
    }
}
