/*
 * Runs byte-level self-checks of the premium wheel encoders against the loaded model definitions
 * and returns how many checks passed. Each block picks one model by id and builds a mostly zero
 * frame with marker bytes at chosen lights. It then encodes the frame and compares exact report
 * slices, so a shifted offset or wrong header shows up as a hex dump. Later blocks expect
 * validation failures for malformed model copies and exercise a session over a recording
 * transport. Any failed check throws and ends the run.
 */
namespace Zalsalio.WheelLeds;

using System.Linq;
using HidSharp.Reports;

internal static class PremiumWheelProtocolTests
{
    /// <summary>
    /// This counter is shared by all the helpers, reset at the start of Run and returned at the
    /// end.
    /// </summary>
    private static int checks;

    private static void Equal(byte[] actual, byte[] expected, string name)
    {
        checks++;
        if (!actual.SequenceEqual(expected))
            throw new Exception(name + ": " + Convert.ToHexString(actual));
    }

    private static void Require(bool result, string name)
    {
        checks++;
        if (!result)
            throw new Exception(name);
    }

    /// <summary>
    /// Only a WheelFailure with the expected code counts as a pass. A different code fails the
    /// exception filter and propagates, and completing without any throw fails with name.
    /// </summary>
    private static void Reject(Action run, string code, string name)
    {
        try
        {
            run();
        }
        catch (WheelFailure failure) when (failure.Code == code)
        {
            checks++;
            return;
        }
        throw new Exception(name);
    }

    internal static int Run(BackendModel[] models)
    {
        checks = 0;
        var x29 = models.Single(model => model.ModelId == "gsi-x-29");
        var sl = models.Single(model => model.ModelId == "gsi-hyper-sl");
        // 258 bytes is 86 lights. The markers sit on light 19 (the end of the first chunk), light
        // 20 (the start of the second) and light 85 (the last light).
        var pixels = new byte[258];
        new byte[] { 0x12, 0x34, 0x56 }.CopyTo(pixels, 57);
        new byte[] { 0x78, 0x9a, 0xbc }.CopyTo(pixels, 60);
        new byte[] { 0xde, 0xf0, 0x11 }.CopyTo(pixels, 255);
        var slReports = PremiumWheelPackets.EncodeHidReports(sl, pixels);
        Equal(
            slReports[0][..4],
            [0x04, 0x00, 0x00, 0x14],
            "GSI stages a full twenty-light chunk"
        );
        // Light 19 starts at 4 + 19*3 = 61, so its triple ends exactly at byte 64.
        Equal(
            slReports[0][61..64],
            [0x12, 0x34, 0x56],
            "GSI last RGB triple fits exactly"
        );
        Equal(
            slReports[1][..7],
            [0x04, 0x00, 0x14, 0x14, 0x78, 0x9a, 0xbc],
            "GSI next chunk advances its address"
        );
        // 0x50 is start 80, the count is 6 and the final flag is 1.
        Equal(
            slReports[4][..4],
            [0x04, 0x01, 0x50, 0x06],
            "GSI partial final chunk commits six real addresses"
        );
        // Light 85 is index 5 of the final chunk, so it sits at 4 + 15 = 19, and the bytes after
        // it stay zero.
        Equal(
            slReports[4][19..25],
            [0xde, 0xf0, 0x11, 0, 0, 0],
            "GSI does not repeat the last light into padding"
        );
        // 60 bytes is 20 lights, which fill one chunk, and that chunk also carries the final flag.
        var x29Pixels = new byte[60];
        x29Pixels[59] = 255;
        Equal(
            PremiumWheelPackets.EncodeHidReports(x29, x29Pixels)[0][..4],
            [0x04, 0x01, 0x00, 0x14],
            "X-29 commits a single full chunk"
        );
        // 255 bytes is one byte short of 86 lights, and the frame check is expected to reject it
        // with code "protocol".
        Reject(
            () => PremiumWheelPackets.EncodeHidReports(sl, new byte[255]),
            "protocol",
            "GSI accepted a truncated frame"
        );

        var artura = models.Single(model =>
            model.ModelId == "ascher-artura-ultimate-usb"
        );
        // 105 bytes is 35 lights, with markers on lights 6, 7 and 34.
        var arturaPixels = new byte[105];
        new byte[] { 1, 2, 3 }.CopyTo(arturaPixels, 18);
        new byte[] { 4, 5, 6 }.CopyTo(arturaPixels, 21);
        new byte[] { 7, 8, 9 }.CopyTo(arturaPixels, 102);
        var arturaReports =
            PremiumWheelPackets.EncodeHidReports(artura, arturaPixels);
        // Light 6 lands in page 0 slot 6 (2 + 18 = 20), with R and G swapped.
        Equal(
            arturaReports[0][20..26],
            [2, 1, 3, 0, 0, 0],
            "Artura GRB ends before the first unused slot"
        );
        Require(arturaReports[0][23..].All(value => value == 0),
            "Artura first-page holes must stay black");
        // Light 7 appears in page 1 slot 0, so the model's map sends it to hardware channel 21.
        Equal(
            arturaReports[1][..8],
            [0, 1, 5, 4, 6, 0, 0, 0],
            "Artura logical button eight starts the second page"
        );
        // Light 34 appears in page 2 slot 20, which is hardware channel 62, in the last three
        // bytes of the 65-byte report.
        Equal(
            arturaReports[2][62..65],
            [8, 7, 9],
            "Artura last logical light reaches slot sixty-two"
        );

        var sport = models.Single(model =>
            model.ModelId == "ascher-artura-sport-usb"
        );
        // This frame is 14 all-white lights. Page 2 must stay zero, so no light may map to
        // hardware channels 42 to 62.
        Require(
            PremiumWheelPackets.EncodeHidReports(
                sport,
                Enumerable.Repeat((byte)0xff, 42).ToArray()
            )[2][2..].All(value => value == 0),
            "SPORT must never illuminate the ULTIMATE rev addresses"
        );
        var gt4 = models.Single(model => model.ModelId == "ascher-artura-gt4-usb");
        // 30 bytes is 10 lights. Light 4 should land in slot 4 (bytes 14 to 16), and light 5 at
        // hardware channel 21.
        var gt4USBPixels = new byte[30];
        new byte[] { 1, 2, 3 }.CopyTo(gt4USBPixels, 12);
        new byte[] { 4, 5, 6 }.CopyTo(gt4USBPixels, 15);
        var gt4USBReports = PremiumWheelPackets.EncodeHidReports(
            gt4,
            gt4USBPixels
        );
        Equal(
            gt4USBReports[0][14..20],
            [2, 1, 3, 0, 0, 0],
            "GT4 USB leaves the hole after its fifth button black"
        );
        Equal(
            gt4USBReports[1][..8],
            [0, 1, 5, 4, 6, 0, 0, 0],
            "GT4 USB sixth button starts the second feature page"
        );
        Require(
            gt4USBReports[2][2..].All(value => value == 0),
            "GT4 USB must not address ULTIMATE rev lights"
        );
        var mission = models.Single(model =>
            model.ModelId == "vpg-mission-sim"
        );
        // 354 bytes is 118 lights, with markers on lights 92 and 117. The expected headers are
        // report id 104, start, count and final flag. Light 92 lands at (92 - 80)*3 + 4 = 40, and
        // light 117 at (117 - 100)*3 + 4 = 55.
        var missionPixels = new byte[354];
        new byte[] { 11, 22, 33 }.CopyTo(missionPixels, 276);
        new byte[] { 44, 55, 66 }.CopyTo(missionPixels, 351);
        var missionReports = HidWheelOutputs.StandardReports(mission, missionPixels);
        Require(
            missionReports.Length == 6,
            "Mission Sim must send all 118 LED addresses without a seventh page"
        );
        Equal(
            missionReports[4][..4],
            [104, 80, 20, 0],
            "Mission Sim stages the telemetry bar before its last page"
        );
        Equal(
            missionReports[4][40..43],
            [11, 22, 33],
            "Mission Sim first telemetry LED is zero-based address 92"
        );
        Equal(
            missionReports[5][..4],
            [104, 100, 18, 1],
            "Mission Sim commits exactly eighteen LEDs on its last page"
        );
        Equal(
            missionReports[5][55..61],
            [44, 55, 66, 0, 0, 0],
            "Mission Sim includes its final button segment without copying it into padding"
        );
        Require(
            missionReports.All(report => report[0] == 104),
            "Mission Sim RGB must never send settings or firmware reports"
        );
        var cube = models.Single(model => model.ModelId == "cube-controls-csx-3");
        // 129 bytes is 43 lights. The markers are on lights 0 and 1, and on light 36, the first
        // light of page 3's window.
        var cubePixels = new byte[129];
        new byte[] { 0xab, 0xcd, 0xef, 0x12, 0x34, 0x56 }.CopyTo(cubePixels, 0);
        new byte[] { 0x60, 0x70, 0x80 }.CopyTo(cubePixels, 108);
        var cubeReports = PremiumWheelPackets.EncodeHidReports(cube, cubePixels);
        // The high nibbles a, c, e, 1, 3, 5 pack in pairs, low nibble first, into 0xca, 0x1e and
        // 0x53.
        Equal(
            cubeReports[0][..5],
            [3, 0, 0xca, 0x1e, 0x53],
            "Cube RGB444 packs low nibble first and drops low component bits"
        );
        Equal(
            cubeReports.Select(report => report[1]).ToArray(),
            [0, 1, 3, 2],
            "Cube commit page must remain last"
        );
        // Report 2 carries page 3, whose window starts at byte 108. The nibbles 6, 7 and 8 pack
        // into 0x76 and 0x08.
        Equal(
            cubeReports[2][..4],
            [3, 3, 0x76, 0x08],
            "Cube page three reads its own RGB window"
        );
        Require(
            cubeReports[2][13..].All(value => value == 0),
            "Cube inactive transport slots stay black"
        );
        var gtx = models.Single(model => model.ModelId == "cube-controls-gt-x2");
        // 141 bytes is 47 lights. Lights 24 and 25 fall at the start of page 2, which is report 3.
        // The expected nibbles 1, 3, 2 and 6, 4, 5 show an RBG reorder on the first light and a
        // BRG reorder on the second.
        var gtxPixels = new byte[141];
        new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 }.CopyTo(gtxPixels, 72);
        Equal(
            PremiumWheelPackets.EncodeHidReports(gtx, gtxPixels)[3][..5],
            [3, 2, 0x31, 0x62, 0x54],
            "GT-X2 applies RBG and BRG corrections before nibble packing"
        );

        var grid = models.Single(model => model.ModelId == "sim-lab-grid-mpx");
        // 261 bytes is 87 lights, and byte 260 is the blue of light 86. That gives five chunks,
        // the last with start 80 and count 7. Light 86 is index 6 of that chunk, so its triple
        // begins at 4 + 18 = 22.
        var gridFrame = new byte[261];
        gridFrame[260] = 231;
        var gridReports = PremiumWheelPackets.EncodeHidReports(grid, gridFrame);
        Equal(
            gridReports[4][..4],
            [2, 2, 5, 4],
            "GRID final staging page uses a page number, not an LED offset"
        );
        Equal(
            gridReports[4][22..28],
            [0, 0, 231, 0, 0, 0],
            "GRID partial page is zero-padded"
        );
        Equal(
            gridReports[5][..5],
            [2, 2, 1, 0, 0],
            "GRID applies after all staged pages"
        );
        // The serial encoder receives the new frame plus the previous frame. The expected write is
        // three color bytes followed by the light index, 86.
        var gridSerialReports = PremiumSerialWheelOutput.EncodeReports(
            grid,
            gridFrame,
            new byte[261]
        );
        Require(
            gridSerialReports.Length == 2,
            "GRID serial delta must send only the changed LED and apply"
        );
        Equal(
            gridSerialReports[0],
            [0, 0, 231, 86],
            "GRID serial retains the individual four-byte write boundary"
        );
        Equal(
            gridSerialReports[1],
            [1],
            "GRID serial apply is its own write"
        );
        // Passing the same frame as the previous one must produce no reports at all.
        Require(
            PremiumSerialWheelOutput.EncodeReports(
                grid,
                gridFrame,
                gridFrame
            ).Length == 0,
            "GRID unchanged frames must not be applied again"
        );
        // An empty previous frame forces every light to be written: 87 writes plus one apply make
        // 88.
        var gridReleaseReports = PremiumSerialWheelOutput.EncodeReports(
            grid,
            new byte[261],
            []
        );
        Require(
            gridReleaseReports.Length == 88 &&
                gridReleaseReports[86].SequenceEqual(new byte[] { 0, 0, 0, 86 }) &&
                gridReleaseReports[87].SequenceEqual(new byte[] { 1 }),
            "GRID release must clear every real LED before applying"
        );
        // The count reply must match the text exactly, so a leading zero is rejected.
        Require(
            PremiumSerialWheelOutput.MatchesSimLabLedCount(grid, "87") &&
                !PremiumSerialWheelOutput.MatchesSimLabLedCount(grid, "80") &&
                !PremiumSerialWheelOutput.MatchesSimLabLedCount(grid, "087"),
            "GRID serial identity requires the exact expected count"
        );

        var bst = models.Single(model => model.ModelId == "bavarian-simtec-delta-usb");
        // 297 bytes is 99 lights. The two checks fix the report length at 311: an 11-byte header,
        // 297 frame bytes and a 3-byte terminator. Bytes 11 to 13 are the first light's zeros.
        var bstFrame = new byte[297];
        bstFrame[296] = 99;
        var bstReports = PremiumSerialWheelOutput.EncodeReports(bst, bstFrame, []);
        Equal(
            bstReports[0][..14],
            [
                0xff, 0xff, 0xff, 0xff, 0xff, 0xff, (byte)'s',
                (byte)'l', (byte)'e', (byte)'d', (byte)'s', 0, 0, 0,
            ],
            "BST sends its full frame inside the RGB envelope"
        );
        Equal(
            bstReports[0][305..],
            [0, 0, 99, 0xff, 0xfe, 0xfd],
            "BST final RGB triple precedes the serial terminator"
        );
        // The reply must carry the expected prefix, contain no control characters and stay within
        // a length limit that a 257-character string exceeds.
        Require(
            PremiumSerialWheelOutput.IsBstIdentityReply("info:1.0") &&
                !PremiumSerialWheelOutput.IsBstIdentityReply("proto:1.0") &&
                !PremiumSerialWheelOutput.IsBstIdentityReply("info\u0001") &&
                !PremiumSerialWheelOutput.IsBstIdentityReply(new string('i', 257)),
            "BST must identify its LED endpoint before output"
        );

        var lmx = models.Single(model =>
            model.ModelId == "precision-sim-engineering-lmx"
        );
        // 48 bytes is 16 lights. Byte 47 is the blue of light 15, which is button 3 of the last
        // bank, at offset 2 + 12 = 14, with brightness 31 at byte 17.
        var lmxPixels = new byte[48];
        lmxPixels[47] = 123;
        var lmxReports = PremiumWheelPackets.EncodeHidReports(lmx, lmxPixels);
        Equal(
            lmxReports.Select(report => report[1]).ToArray(),
            [2, 3, 7, 8, 9],
            "LMX stages four light banks before apply"
        );
        Equal(
            lmxReports[3][14..20],
            [0, 0, 123, 31, 0, 0],
            "LMX last bank includes RGB and brightness with reserved bytes clear"
        );
        Require(
            lmxReports[4][2..].All(value => value == 0),
            "LMX apply must not include unrelated settings"
        );
        // Each model is expected to match only the descriptor of its own kind. The third
        // descriptor is a copy of the second with one byte changed, and it must not match.
        var arturaMatch = new ReportDescriptor([
            0x06, 0x00, 0xff, 0x09, 0x01, 0xa1, 0x01, 0x15, 0x00, 0x26, 0xff, 0x00,
            0x75, 0x08, 0x95, 0x40, 0x09, 0x02, 0xb1, 0x02, 0xc0,
        ]);
        var simosMatch = new ReportDescriptor([
            0x06, 0x00, 0xff, 0x09, 0x01, 0xa1, 0x01, 0x85, 0x04, 0x15,
            0x00, 0x26, 0xff, 0x00, 0x75, 0x08, 0x95, 0x3f, 0x09, 0x02,
            0x91, 0x02, 0xc0,
        ]);
        Require(
            PremiumHidWheelOutput.MatchesDescriptor(artura, arturaMatch) &&
                !PremiumHidWheelOutput.MatchesDescriptor(artura, simosMatch) &&
                PremiumHidWheelOutput.MatchesDescriptor(sl, simosMatch) &&
                !PremiumHidWheelOutput.MatchesDescriptor(sl, new ReportDescriptor([
                    0x06, 0x00, 0xff, 0x09, 0x01, 0xa1, 0x01, 0x85, 0x03, 0x15,
                    0x00, 0x26, 0xff, 0x00, 0x75, 0x08, 0x95, 0x3f, 0x09, 0x02,
                    0x91, 0x02, 0xc0,
                ])) &&
                !PremiumHidWheelOutput.MatchesDescriptor(lmx, arturaMatch),
            "Discovery must match report direction, ID and exact length"
        );

        // Each model copy changes one field and must fail with "selection". The changes are: a
        // zero product id, 35 channels all mapped to 0, an empty map for a model that needs one, a
        // color override at index 47 on a 47-light model, a changed serial protocol, and a
        // repeated alternate product id.
        Reject(
            () => PremiumWheelModels.ValidateModel(sl with { ProductId = 0 }),
            "selection",
            "An absent USB product identity was accepted"
        );
        Reject(
            () => PremiumWheelModels.ValidateModel(
                artura with { HardwareChannels = Enumerable.Repeat(0, 35).ToArray() }
            ),
            "selection",
            "Overlapping hardware channels were accepted"
        );
        Reject(
            () => PremiumWheelModels.ValidateModel(
                artura with { HardwareChannels = [] }
            ),
            "selection",
            "Artura sparse mapping became optional"
        );
        Reject(
            () => PremiumWheelModels.ValidateModel(
                gtx with { ColorOrderOverrides = new Dictionary<int, string> { [47] = "RGB" } }
            ),
            "selection",
            "An out-of-range color correction was accepted"
        );
        Reject(
            () => PremiumWheelModels.ValidateModel(
                grid with { Serial = grid.Serial with { Protocol = "BST_RGB" } }
            ),
            "selection",
            "GRID accepted an unrelated serial protocol"
        );
        Reject(
            () => PremiumWheelModels.ValidateModel(
                lmx with { AlternateProductIds = [0xf1cb, 0xf1cb] }
            ),
            "selection",
            "A duplicate alternate PID was accepted"
        );
        // 24 lights is 72 bytes, so the second chunk has start 20, count 4 and the final flag set.
        var futureModel = sl with
        {
            ModelId = "future-simos-model",
            ProductId = 0x1234,
            ChannelCount = 24,
            Groups = [new LedGroup("lights", "Lights", "auxiliary", [.. Enumerable.Range(0, 24)])],
        };
        PremiumWheelModels.ValidateModel(futureModel);
        Equal(
            PremiumWheelPackets.EncodeHidReports(futureModel, new byte[72])[1][..4],
            [4, 1, 20, 4],
            "A future model file can reuse the adapter without changing a product-ID table"
        );

        var transport = new RecordingTransport();
        var session = new PremiumHidWheelOutput(x29, transport);
        session.Write(x29Pixels);
        session.Write(x29Pixels);
        // The second identical frame must send nothing.
        Require(transport.Reports.Count == 1,
            "Session must coalesce identical frames");
        session.Dispose();
        session.Dispose();
        // Disposing twice must add exactly one report, dark after its 4-byte header, and close the
        // transport once.
        Require(
            transport.Reports.Count == 2 &&
                transport.Disposals == 1 &&
                transport.Reports[1][4..].All(value => value == 0),
            "Session release clears LEDs and closes the transport exactly once"
        );
        // Writing after release must fail with code "connection".
        Reject(
            () => session.Write(x29Pixels),
            "connection",
            "A released session accepted another frame"
        );
        var failingTransport = new RecordingTransport { FailWrites = true };
        var failingSession = new PremiumHidWheelOutput(x29, failingTransport);
        // The first Dispose is expected to surface the IOException thrown by the clearing write.
        try
        {
            failingSession.Dispose();
            throw new Exception("A failed transport clear was hidden");
        }
        catch (IOException)
        {
            checks++;
        }
        failingSession.Dispose();
        Require(
            failingTransport.Disposals == 1,
            "A failed release must still close the transport exactly once"
        );
        return checks;
    }

    /// <summary>
    /// The transport stores clones, so later changes to the array passed in cannot alter what was
    /// recorded. With FailWrites set, every write throws an IOException.
    /// </summary>
    private sealed class RecordingTransport : IWheelReportTransport
    {
        internal List<byte[]> Reports { get; } = [];
        internal int Disposals { get; private set; }
        internal bool FailWrites { get; init; }
        public void WriteReport(byte[] report)
        {
            if (FailWrites)
                throw new IOException("Test transport disconnected.");
            Reports.Add((byte[])report.Clone());
        }
        public void Dispose() => Disposals++;
    }
}
