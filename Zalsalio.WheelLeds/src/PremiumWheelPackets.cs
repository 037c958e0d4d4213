/*
 * Turns a logical RGB frame into the output reports for several premium wheel lighting protocols.
 * ProjectHardwareColors checks the frame against the model, then places each logical light on its
 * wire channel, applying any per-light color reordering. EncodeHidReports always starts from that
 * projected buffer and splits it into pages. The page size, header and byte layout depend on
 * model.Backend. An unknown backend throws a WheelFailure with code "selection".
 */
namespace Zalsalio.WheelLeds;

internal static class PremiumWheelPackets
{
    internal static byte[] ProjectHardwareColors(BackendModel model, byte[] pixels)
    {
        WheelModels.CheckFrame(model, pixels);
        // The buffer is sized by wire channels, not logical ones, so any wire slot that no logical
        // light maps to stays zero, which is black.
        var output = new byte[PremiumWheelModels.WireChannelCount(model) * 3];
        for (var index = 0; index < model.ChannelCount; index++)
        {
            // An empty channel map means identity placement, so logical light n is written to wire
            // channel n.
            var target =
                model.HardwareChannels.Length == 0 ? index : model.HardwareChannels[index];
            var order = model.ColorOrderOverrides.GetValueOrDefault(index, "RGB");
            for (var component = 0; component < 3; component++)
                output[target * 3 + component] = pixels[index * 3 + "RGB".IndexOf(order[component])];
        }
        return output;
    }

    internal static byte[][] EncodeHidReports(BackendModel model, byte[] pixels)
    {
        var projected = ProjectHardwareColors(model, pixels);
        var reports = new List<byte[]>();
        switch (model.Backend)
        {
            case "gsi-simos":
            case "sim-lab":
            {
                // Lights are sent in chunks of 20, which is 60 bytes after a 4-byte header in a
                // 64-byte report. For example, 86 lights give chunks starting at 0, 20, 40, 60 and
                // 80, and the last chunk has a count of 6.
                var total = projected.Length / 3;
                for (var start = 0; start < total; start += 20)
                {
                    var count = Math.Min(20, total - start);
                    var report = new byte[64];
                    if (model.Backend == "gsi-simos")
                    {
                        report[0] = 4;
                        // The final flag is set only on the chunk that reaches total, and the
                        // address is a light offset rather than a chunk index.
                        report[1] = (byte)(start + count == total ? 1 : 0);
                        report[2] = (byte)start;
                        report[3] = (byte)count;
                    }
                    else
                    {
                        report[0] = 2;
                        report[1] = 2;
                        report[2] = 5;
                        // Here the chunk index is used instead of the offset, so start 80 becomes
                        // 4.
                        report[3] = (byte)(start / 20);
                    }
                    // In a partial chunk, the bytes after count*3 are left zero, so no light is
                    // repeated into the padding.
                    Array.Copy(projected, start * 3, report, 4, count * 3);
                    reports.Add(report);
                }
                // The apply report follows every staged chunk.
                if (model.Backend == "sim-lab")
                {
                    var commit = new byte[64];
                    commit[0] = 2;
                    commit[1] = 2;
                    commit[2] = 1;
                    reports.Add(commit);
                }
                break;
            }
            case "ascher-artura":
                // Three 65-byte pages of 21 slots each are built, with byte 0 left zero, so 63
                // wire channels are read.
                for (var page = 0; page < 3; page++)
                {
                    var report = new byte[65];
                    report[1] = (byte)page;
                    for (var slot = 0; slot < 21; slot++)
                    {
                        var led = (page * 21 + slot) * 3;
                        var target = 2 + slot * 3;
                        // Each slot is written as G, R, B by swapping the first two bytes of the
                        // projected triple.
                        report[target] = projected[led + 1];
                        report[target + 1] = projected[led];
                        report[target + 2] = projected[led + 2];
                    }
                    reports.Add(report);
                }
                break;
            case "cube-controls":
            {
                // Pages are emitted in the order 0, 1, 3, 2, so page 2 goes last, and each page
                // reads its own 36-byte window at page*36.
                int[] pages = [0, 1, 3, 2];
                foreach (var page in pages)
                {
                    var report = new byte[20];
                    report[0] = 3;
                    report[1] = (byte)page;
                    for (var index = 0; index < 36; index++)
                    {
                        // Only the top four bits of each component are kept. Even indexes fill the
                        // low nibble and odd indexes the high one, so 0xab, 0xcd gives 0x0a | 0xc0
                        // = 0xca.
                        var value = projected[page * 36 + index] >> 4;
                        report[2 + index / 2] |= (byte)(value << (index % 2 * 4));
                    }
                    reports.Add(report);
                }
                break;
            }
            case "pse-lmx":
                // There are four banks of four buttons, and each button uses a 4-byte stride: RGB
                // followed by a fixed 0x1f.
                int[] lmxPages = [2, 3, 7, 8];
                foreach (var page in Enumerable.Range(0, 4))
                {
                    var report = new byte[32];
                    report[1] = (byte)lmxPages[page];
                    for (var button = 0; button < 4; button++)
                    {
                        Array.Copy(projected, (page * 4 + button) * 3, report, 2 + button * 4, 3);
                        report[5 + button * 4] = 0x1f;
                    }
                    reports.Add(report);
                }
                // The apply report carries only the value 9 in byte 1, and every other byte stays
                // zero.
                var apply = new byte[32];
                apply[1] = 9;
                reports.Add(apply);
                break;
            case "pse-gpx":
            {
                // There are three pages of eight buttons, read from 24 wire channels. Each
                // button's fourth byte is left zero.
                int[] pages = [2, 3, 7];
                for (var page = 0; page < pages.Length; page++)
                {
                    var report = new byte[64];
                    report[1] = (byte)pages[page];
                    for (var button = 0; button < 8; button++)
                        Array.Copy(projected, (page * 8 + button) * 3, report, 2 + button * 4, 3);
                    reports.Add(report);
                }
                break;
            }
            default:
                throw new WheelFailure(
                    "selection",
                    "Choose a supported premium HID lighting protocol."
                );
        }
        return [.. reports];
    }
}
