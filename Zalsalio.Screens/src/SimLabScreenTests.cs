/*
 * Drives Sim-Lab identification, the output lifecycle and refusals against a fake device that
 * records every control request and the last bulk write. Each check pairs a condition with the
 * behavior it proves.
 */
using System.Buffers.Binary;
using System.Linq;
namespace Zalsalio.Screens;

internal static class SimLabScreenTests {
    internal static void Run(Action<bool, string> check) {
        var raw = new SimLabUsb();
        var id = SimLabScreenProtocol.Identify(raw);
        // Requests 0xb5 through 0xb7 are register reads only, so passing shows that identification
        // sends no backlight or frame command.
        check(id is (800, 480, "0102030405060708") && raw.Commands.All(c => c.Request is >= 0xb5 and <= 0xb7), "Sim-Lab discovery reads panel and unique ID without output");
        var model = new ScreenModel("sim-lab-test", "Sim-Lab", 800, 480, "rows", new("native", "sim-lab", 0x2ad5, 0x1005, 800, 480, [], 0, 0));
        var output = new UsbScreenOutput(raw, model, () => { }, id.Serial);
        output.Begin();
        var pixels = new byte[800 * 480 * 2];
        // A lone 0xf8 in byte 1 must arrive unchanged, showing that Sim-Lab pixels are not
        // byte-swapped as AX206 pixels are.
        pixels[1] = 0xf8;
        output.Frame(pixels);
        check(raw.Commands[^1].Bytes.SequenceEqual(new byte[] { 0, 0x2c, 0, 0xb8, 0x0b, 0 }) && raw.Pixels![1] == 0xf8 && raw.Endpoint == 2, "Sim-Lab frame uses exact full-frame byte count, RGB565 order and bulk endpoint2");
        output.Clear();
        output.Off();
        output.Dispose();
        // Clear leaves the last written frame all zeros, Off sends brightness 0 in byte 6, and
        // Dispose reaches the fake.
        check(raw.Pixels!.All(static b => b == 0) && raw.Commands[^1].Bytes.SequenceEqual(new byte[] { 0, 0x51, 2, 0, 0, 0, 0, 0 }) && raw.Closed, "Sim-Lab clear sends black and backlight off before release");
        var panelRaw = new SimLabUsb { Panel = 3 };
        var rejected = false;
        // Panel 3 is outside the accepted revisions.
        try { SimLabScreenProtocol.Identify(panelRaw); } catch (ScreenFailure) { rejected = true; }
        check(rejected && panelRaw.Commands.All(c => c.Request is >= 0xb5 and <= 0xb7), "Unknown Sim-Lab panel fails before initialization or pixels");
        var emptyRaw = new SimLabUsb { Serial = new byte[8] };
        rejected = false;
        try { SimLabScreenProtocol.Identify(emptyRaw); } catch (ScreenFailure) { rejected = true; }
        check(rejected, "Sim-Lab all-zero serial cannot become a stable route");
        var changedRaw = new SimLabUsb();
        // The expected serial differs from the fake's 0102030405060708. Begin must therefore throw
        // before Started is set and before any 0xb0 request is sent.
        var changed = new UsbScreenOutput(changedRaw, model, () => { }, "different");
        rejected = false;
        try { changed.Begin(); } catch (ScreenFailure) { rejected = true; }
        check(rejected && !changed.Started && changedRaw.Commands.All(c => c.Request != 0xb0), "Changed Sim-Lab identity cannot light or write another screen");
        changed.Dispose();
    }

    private sealed class SimLabUsb : IScreenUsb {
        /// <summary>
        /// The offset from the last 0xb5 request decides which reply the next 0xb7 request
        /// receives.
        /// </summary>
        private byte register;
        public uint Panel = 7;
        public byte[] Serial = [1, 2, 3, 4, 5, 6, 7, 8];
        public byte[]? Pixels;
        public byte Endpoint;
        public bool Closed;
        public List<(byte Request, byte[] Bytes)> Commands = [];
        public byte[] Control(byte request, ushort value, byte[] bytes, bool input) {
            Commands.Add((request, bytes.ToArray()));
            if (request == 0xb5) register = bytes[4];
            if (request == 0xb7 && register == 0xfc) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1), Panel);
            if (request == 0xb7 && register == 0xf0) Serial.CopyTo(bytes, 1);
            return bytes;
        }
        public void Write(byte endpoint, byte[] bytes) { Endpoint = endpoint; Pixels = bytes.ToArray(); }
        public byte[] Read(byte endpoint, int count) => throw new NotSupportedException();
        public void Dispose() => Closed = true;
    }
}
