/*
 * Tests the Conspit and MagicDash paths of the USB output against a fake device, then checks
 * MagicDash packet framing directly. The fake answers control request 0 with its Geometry bytes,
 * echoes every other request, and can be set to fail bulk writes.
 */
namespace Zalsalio.Screens;

internal static partial class SimagicConspitScreenTests {
    /// <summary>
    /// Exercises Conspit identity, backlight, drawing and failure, and MagicDash packets, against a
    /// fake device. The MagicDash JPEG encoder needs Windows, so no MagicDash frame is drawn here.
    /// </summary>
    internal static void Run(Action<bool, string> check) {
        var raw = new ScreenUsb();
        var id = UsbScreenOutput.Identify(raw, "conspit");
        // Discovery may send only request 0, and the Conspit identity carries an empty serial.
        check(id is (854, 480, "") && raw.Commands.All(c => c.Request == 0), "Conspit discovery reads its geometry without output");
        var model = new ScreenModel("conspit-test", "Conspit", 854, 480, "clockwise", new("native", "conspit", 0x3514, 0x0012, 854, 480, [], 0, 0));
        var output = new UsbScreenOutput(raw, model, () => { }, id.Serial);
        output.Begin();
        // Brightness 96 of 255 becomes 37 percent, at offset 6 of the "es_sc" command.
        check(raw.Commands[^1].Request == 176 && raw.Commands[^1].Bytes.SequenceEqual("es_sc"u8.ToArray().Concat(new byte[] { 4, 37, 0, 0, 0, 0, 0, 0, 0 })), "Conspit backlight is sent in percent");
        var pixels = new byte[854 * 480 * 2];
        pixels[1] = 0xf8;
        output.Frame(pixels);
        // 819,840 bytes is 0x000C8280, written little-endian at offset 10 of the frame command.
        check(raw.Commands[^1].Bytes.AsSpan(5).SequenceEqual(new byte[] { 1, 0, 0, 0, 0, 0x80, 0x82, 0x0c, 0 }) && raw.Pixels[1] == 0xf8 && raw.Endpoint == 1, "Conspit frame announces its byte count and sends pixels on endpoint 1");
        raw.Fail = true;
        var failed = false;
        // The fake throws a plain IOException, which is the base of ScreenFailure. The frame
        // command is recorded first, and Pixels still holds the earlier frame.
        try { output.Frame(pixels); } catch (IOException) { failed = true; }
        check(failed && raw.Commands[^1].Bytes[5] == 1 && raw.Pixels[1] == 0xf8, "A Conspit frame whose pixels fail is reported after its announcement");
        raw.Fail = false;
        output.Clear();
        output.Off();
        check(raw.Pixels.All(static b => b == 0) && raw.Commands[^1].Bytes.AsSpan(5, 2).SequenceEqual(new byte[] { 4, 0 }), "Conspit clear sends black and backlight off");
        output.Dispose();
        // Only the third geometry byte changes, from 86 to 32, and Identify must refuse the
        // result.
        var other = new ScreenUsb { Geometry = [224, 1, 32, 3, 1, 0, 0] };
        var rejected = false;
        try { UsbScreenOutput.Identify(other, "conspit"); } catch (ScreenFailure) { rejected = true; }
        check(rejected && other.Commands.All(c => c.Request == 0), "Conspit geometry other than 480 by 854 is refused before output");

        var dash = new ScreenUsb();
        var dashModel = new ScreenModel("simagic-test", "MagicDash", 800, 480, "rows", new("native", "simagic-dash4", 0x3670, 0x0607, 800, 480, [], 0, 0));
        // The empty serial matches what Identify returns for simagic-dash4.
        var dashOutput = new UsbScreenOutput(dash, dashModel, () => { }, "");
        dashOutput.Begin();
        dashOutput.Off();
        // The simagic-dash4 identity is fixed in code, so Begin reads nothing from the device.
        check(dashOutput.Started && dash.Commands.Count == 0, "MagicDash start and stop send no control requests");
        // Only the first and last bytes are set, so that the chunk checks below can find them.
        var jpeg = new byte[120_000];
        jpeg[0] = 0xff;
        jpeg[^1] = 0xd9;
        // 120,000 bytes split at 57,344 gives 57,344, 57,344 and 5,312, and each chunk gets 80
        // bytes of framing. Frame 0x0102 appears big-endian as 1 and 2 at bytes 23 and 24.
        var packets = SimagicScreenProtocol.ImagePackets(jpeg, 0x0102).ToArray();
        check(packets.Select(p => p.Length).SequenceEqual(new[] { 57_424, 57_424, 5_392 }) && packets.Select(p => p[25]).SequenceEqual(new byte[] { 0, 1, 2 }) && packets.All(p => p[23] == 1 && p[24] == 2), "MagicDash image is split into numbered chunks of one frame");
        var last = packets[^1];
        // The length field is 76 + 5,312 = 5,388 = 0x150C. Byte 76 is the first payload byte,
        // jpeg[114,688], which is still 0, and ^5 is the last payload byte.
        check(last[2] == 0x15 && last[3] == 0x0c && last[76] == 0 && last[^5] == 0xd9 && last[^2] == 0xaa && last[^1] == 0x55 && last[^4] * 256 + last[^3] == (ushort)last.Take(last.Length - 4).Sum(b => b), "MagicDash chunk carries its length, payload, checksum and trailer");
        rejected = false;
        // ToArray forces the lazy iterator, and its size check runs only on first enumeration.
        try { SimagicScreenProtocol.ImagePackets(new byte[3], 0).ToArray(); } catch (ScreenFailure) { rejected = true; }
        check(rejected, "MagicDash refuses an image too small to be a JPEG");
    }

    private sealed class ScreenUsb : IScreenUsb {
        public byte Endpoint;
        public byte[] Pixels;
        public bool Fail;
        /// <summary>
        /// This is the default geometry that Conspit Identify accepts, as the first check shows.
        /// </summary>
        public byte[] Geometry = [224, 1, 86, 3, 1, 0, 0];
        public List<(byte Request, byte[] Bytes)> Commands = [];
        public byte[] Control(byte request, ushort value, byte[] bytes, bool input) {
            Commands.Add((request, bytes.ToArray()));
            // For request 0 the fixed Geometry array itself is returned, not the caller's buffer.
            return request == 0 ? Geometry : bytes;
        }
        public void Write(byte endpoint, byte[] bytes) { if (Fail) throw new IOException(); Endpoint = endpoint; Pixels = bytes.ToArray(); }
        public byte[] Read(byte endpoint, int count) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
