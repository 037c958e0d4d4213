/*
 * Checks the wheel LED encoders directly, using hand-built models and pixel buffers of three bytes
 * per channel. Model builds a BackendModel with the given backend and channel count and no LEDs,
 * which each test then refines with a with-expression. Code returns the failure code thrown. In
 * these tests, layout problems come back as selection failures and buffers of the wrong length as
 * protocol failures.
 */
using Zalsalio.DeviceNative;
using Zalsalio.WheelLeds;

namespace Zalsalio.Tests;

/// <summary>
/// The encoding rules of the wheel backends that the service's own self-test leaves out.
/// </summary>
public sealed class WheelLedEncodingTests
{
    private static BackendModel Model(string backend, int channels) => new(backend + "-test", "Test", backend, channels, []);

    private static string Code(Action run) => Assert.Throws<WheelFailure>(run).Code;

    [Fact]
    public void FanatecReportsPackColoursPerBankAndButtonIntensities()
    {
        var model = Model("fanatec", 5) with
        {
            Leds = [new("revRgb", 0), new("revRgb", 29), new("flagRgb", 1), new("buttonRgb", 0), new("buttonAuxIntensity", 14)],
        };
        // Three bytes per channel: red, white, blue, a faint green and a half-bright red.
        byte[] pixels = [255, 0, 0, 255, 255, 255, 0, 0, 255, 0, 1, 0, 128, 0, 0];
        var reports = HidWheelOutputs.FanatecReports(model, pixels);
        // One report per bank, numbered 0 to 3 in byte 2 after the two fixed bytes 0xff and 1.
        Assert.Equal([0, 1, 2, 3], reports.Select(report => (int)report[2]));
        Assert.All(reports, report => Assert.Equal([0xff, 1], report[..2]));
        // Red sits in the low bits and blue in the high bits, each colour written high byte first.
        Assert.Equal([0x00, 0x1f], reports[0][3..5]);
        // Rev slot 29 lands at byte 3 + 29 × 2 = 61, and white fills all sixteen bits.
        Assert.Equal([0xff, 0xff], reports[0][61..63]);
        // Flag slot 1 is at bytes 5 and 6, where pure blue gives 0xf800.
        Assert.Equal([0xf8, 0x00], reports[1][5..7]);
        // A dim button light is on at level 7; the auxiliary light scales 128 to 4.
        Assert.Equal((7, 4, 1), (reports[3][3], reports[3][17], reports[3][18]));
        Assert.Equal([0xfb, 0xff], HidWheelOutputs.FanatecReports(model with { ColorFormat = "Rgb555" }, pixels)[0][61..63]);
        // Rev slot 30 and auxiliary slot 15 are each one past the highest slot accepted above.
        Assert.Equal("selection", Code(() => HidWheelOutputs.FanatecReports(model with { Leds = [.. model.Leds[..4], new("revRgb", 30)] }, pixels)));
        Assert.Equal("selection", Code(() => HidWheelOutputs.FanatecReports(model with { Leds = [.. model.Leds[..4], new("buttonAuxIntensity", 15)] }, pixels)));
        BackendModel[] models = [model with { ModelId = "pbme", WheelCodes = [3], ModuleType = "PBME" }, model with { ModelId = "any", WheelCodes = [3] }];
        // Wheel code 3 with second byte 1 picks the PBME model, with second byte 2 the other
        // model, and code 4 matches nothing.
        Assert.Equal(["pbme", "any", null], new[] { (3, 1), (3, 2), (4, 1) }.Select(code => HidWheelOutputs.MatchFanatec(models, (byte)code.Item1, (byte)code.Item2)?.ModelId));
    }

    [Fact]
    public void StandardReportsSplitTheFrameAndLogitechKeepsOnlyAMask()
    {
        var model = Model("standard-hid", 6) with { Hid = new HidMatch(1, 2, 0xff00, 1, 7, 16) };
        var pixels = Enumerable.Range(1, 18).Select(value => (byte)value).ToArray();
        var reports = HidWheelOutputs.StandardReports(model, pixels);
        // Sixteen bytes hold four lights after the header; only the last report is flagged.
        Assert.Equal([7, 0, 4, 0, .. pixels[..12]], reports[0]);
        // The second report starts at light 4, holds two lights and pads the rest of its sixteen
        // bytes with zeros.
        Assert.Equal([7, 4, 2, 1, .. pixels[12..], 0, 0, 0, 0, 0, 0], reports[1]);
        Assert.Equal("selection", Code(() => HidWheelOutputs.StandardReports(model with { Hid = null }, pixels)));
        Assert.Equal("protocol", Code(() => HidWheelOutputs.StandardReports(model, pixels[..15])));
        byte[] banks = [0, 0, 1, 0, 0, 0, 0, 0, 0, 9, 0, 0, 0, 0, 0];
        // Any non-zero byte lights its bit: byte 2 sets light 0 and byte 9 sets light 3, giving
        // mask 0b1001.
        Assert.Equal([0, 0xf8, 0x12, 0b1001, 0, 0, 0, 0], HidWheelOutputs.LogitechReport(banks));
        Assert.Equal("protocol", Code(() => HidWheelOutputs.LogitechReport(banks[..12])));
    }

    [Fact]
    public void MozaFramesEscapeAndChecksumAndColourGroupsSetTheirMasks()
    {
        // 0x7E in the body is doubled and counted twice in the sum: 467 + 13 gives 0xE0.
        Assert.Equal([0x7e, 2, 0x3f, 23, 0x7e, 0x7e, 1, 0xe0], SerialWheelOutputs.MozaFrame(0x3f, 23, [0x7e, 1]));
        // The sum 0x7e + 1 + 0xf2 = 369, plus 13, is 382, whose low byte 0x7e is itself doubled at
        // the end.
        Assert.Equal([0x7e, 1, 0, 0, 0xf2, 0x7e, 0x7e], SerialWheelOutputs.MozaFrame(0, 0, [0xf2]));
        Assert.Equal("protocol", Code(() => SerialWheelOutputs.MozaFrame(0, 0, new byte[65])));
        var model = Model("moza", 3) with { RpmCount = 2, ButtonCount = 1 };
        // Channel 0 is red, channel 1 black and channel 2 blue; with two rev lights and one
        // button, channel 2 is the button.
        byte[] pixels = [255, 0, 0, 0, 0, 0, 0, 0, 255];
        byte[] Frame(params byte[] payload) => SerialWheelOutputs.MozaFrame(0x3f, 23, payload);
        // The black rev light is set but not on; unmapped buttons send no set mask.
        Assert.Equal([Frame(25, 0, 0, 255, 0, 0, 1, 0, 0, 0), Frame(26, 0, 1, 0, 0, 0, 3, 0, 0, 0),
            Frame(25, 1, 0, 0, 0, 255), Frame(26, 1, 1, 0, 0, 0, 0, 0, 0, 0)], SerialWheelOutputs.MozaColors(model, pixels, false));
        // Mapping button 0 to index 5 sends its colour at index 5 and sets bit 5, value 32, in
        // both masks.
        var mapped = SerialWheelOutputs.MozaColors(model with { ButtonMap = [5] }, pixels, false);
        Assert.Equal([Frame(25, 1, 5, 0, 0, 255), Frame(26, 1, 32, 0, 0, 0, 32, 0, 0, 0)], mapped[2..]);
        // With the last argument true, the button mask frame is all zero.
        Assert.Equal(Frame(26, 1, 0, 0, 0, 0, 0, 0, 0, 0), SerialWheelOutputs.MozaColors(model with { ButtonMap = [5] }, pixels, true)[3]);
        Assert.Equal("selection", Code(() => SerialWheelOutputs.MozaColors(model with { ButtonMap = [32] }, pixels, false)));
    }

    [Fact]
    public void NextionFrameWrapsThePixels()
    {
        var model = Model("nextion-serial", 2);
        // Six 0xff bytes, sleds, 0xff, the pixels, then 0xff 0xfe 0xfd.
        Assert.Equal([0xff, 0xff, 0xff, 0xff, 0xff, 0xff, .. "sleds"u8.ToArray(), 0xff, 1, 2, 3, 4, 5, 6, 0xff, 0xfe, 0xfd],
            LegacySerialWheelOutput.EncodeFrame(model, [1, 2, 3, 4, 5, 6]));
        Assert.Equal("protocol", Code(() => LegacySerialWheelOutput.EncodeFrame(model, [1, 2, 3])));
    }

    [Fact]
    public void AGenericSerialWheelReportingVersionOneIsMatchedWithoutItsName()
    {
        var model = Model("standard-serial", 8) with { Serial = new SerialMatch(1, 2, 115200, "SIMHUB_STANDARD", "Wheel") };
        // A version 1.0 device is not asked its name; later versions must report the expected one.
        Assert.True(SerialWheelOutputs.MatchesStandardIdentity(model, "SIMHUB_1.0", "", "8"));
        Assert.False(SerialWheelOutputs.MatchesStandardIdentity(model, "SIMHUB_1.1", "Other", "8"));
    }

    [Fact]
    public void RaceHubLaysFlagsAroundRevsAndSynthesizesTheReportedModel()
    {
        // The 10 and 4 here yield ten rev channels and four flag channels, two on each side of the
        // revs.
        var snapshot = new RaceHubSnapshot(new RaceHubIdentity(1, 2, 0, false), 0, 0, 10, 4, false, true, 0, [], []);
        var model = AsetekRaceHubProtocol.SelectModel([], snapshot);
        Assert.Equal([[0, 1], [.. Enumerable.Range(2, 10)], [12, 13]], model.Groups.Select(group => group.Channels));
        AsetekRaceHubOutput.ValidateModel(model);
        var known = model with { ModelId = "known" };
        // Given a list holding a generic 14-channel model and one with this layout, SelectModel
        // returns the latter instance.
        Assert.Same(known, AsetekRaceHubProtocol.SelectModel([Model("asetek-racehub", 14), known], snapshot));
        // Fourteen channels at three bytes each; channels 1, 2 and 12 start at bytes 3, 6 and 36.
        var pixels = new byte[42];
        new byte[] { 1, 2, 3 }.CopyTo(pixels, 3);
        new byte[] { 4, 5, 6 }.CopyTo(pixels, 6);
        new byte[] { 7, 8, 9 }.CopyTo(pixels, 36);
        var (rev, flag) = AsetekRaceHubProtocol.EncodeColors(model, pixels);
        // Channel 1 is flag slot 1, channel 2 rev slot 0 and channel 12 flag slot 2; unused slots
        // stay empty, alpha included.
        Assert.Equal([4, 5, 6, 0xff], rev[..4]);
        // Rev slot 9, the last of ten, is black with full alpha, and every byte past it is zero.
        Assert.Equal([0, 0, 0, 0xff], rev[36..40]);
        Assert.All(rev[40..], value => Assert.Equal(0, value));
        // Flag slots 0 to 3 hold channels 0, 1, 12 and 13, and the remaining two slots are zero.
        Assert.Equal([0, 0, 0, 0xff, 1, 2, 3, 0xff, 7, 8, 9, 0xff, 0, 0, 0, 0xff, 0, 0, 0, 0, 0, 0, 0, 0], flag);
        static string Translate(RaceHubFailureReason reason) => AsetekRaceHubProtocol.TranslateFailure(new RaceHubFailure(reason, "test")).Code;
        // Busy keeps its own code, closed maps to connection, a changed hub counts as a selection
        // failure, and layout and frame faults count as protocol failures.
        Assert.Equal(["busy", "selection", "connection", "protocol", "protocol"], new[] { RaceHubFailureReason.Busy,
            RaceHubFailureReason.Changed, RaceHubFailureReason.Closed, RaceHubFailureReason.InvalidLayout, RaceHubFailureReason.Frame }.Select(Translate));
    }
}
