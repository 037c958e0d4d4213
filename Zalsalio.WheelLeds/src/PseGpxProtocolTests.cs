/*
 * Self-tests the GPX+ premium HID path and returns how many checks passed, throwing on the first
 * one that fails. A 21-light frame with four marked lights is encoded, and the test pins each
 * command byte, RGB position, reserved zero and padding byte of the three 64-byte reports. It then
 * checks that validation rejects a 24-channel model and that descriptor matching accepts only the
 * output-report shape. Finally it checks that disposing a session writes three black reports
 * before the transport is disposed.
 */
using HidSharp.Reports;

namespace Zalsalio.WheelLeds;

// Each GPX+ write is three complete 64-byte reports. Every RGB light is followed by a reserved zero byte, and a
// light may cross a report boundary, which makes byte-boundary tests necessary.
internal static class PseGpxProtocolTests
{
    /// <summary>
    /// Reset by every Run so the returned count covers one run.
    /// </summary>
    private static int checks;

    private static void Require(bool result, string name)
    {
        checks++;
        if (!result)
        {
            throw new Exception(name);
        }
    }

    private static void Equal(byte[] actual, byte[] expected, string name)
    {
        Require(actual.SequenceEqual(expected), name);
    }

    internal static int Run(BackendModel[] models)
    {
        checks = 0;
        var model = models.Single(model => model.ModelId == "precision-sim-engineering-gpx-plus");
        // 63 bytes are 21 lights. Offsets 21, 24, 48 and 60 are lights 7, 8, 16 and 20. Traced
        // through the expected bytes, each report carries command bytes at 0 and 1 and then 4-byte
        // light slots from byte 2, so light 7 lands at 30..33 in report 0, and light 20 lands at
        // 18..21 in report 2.
        var pixels = new byte[63];
        new byte[] { 1, 2, 3 }.CopyTo(pixels, 21);
        new byte[] { 4, 5, 6 }.CopyTo(pixels, 24);
        new byte[] { 7, 8, 9 }.CopyTo(pixels, 48);
        new byte[] { 10, 11, 12 }.CopyTo(pixels, 60);
        var reports = PremiumWheelPackets.EncodeHidReports(model, pixels);
        Require(reports.Length == 3 && reports.All(report => report.Length == 64), "GPX+ sends exactly three full-sized output reports");
        Equal(reports[0][..2], new byte[] { 0, 2 }, "GPX+ first packet selects sequence command two");
        Equal(reports[0][30..34], new byte[] { 1, 2, 3, 0 }, "GPX+ eighth RGB light ends in its reserved zero byte");
        Equal(reports[1][..6], new byte[] { 0, 3, 4, 5, 6, 0 }, "GPX+ ninth light crosses into command three without shifting components");
        Equal(reports[2][..6], new byte[] { 0, 7, 7, 8, 9, 0 }, "GPX+ seventeenth light starts command seven");
        Equal(reports[2][18..22], new byte[] { 10, 11, 12, 0 }, "GPX+ last visible light preserves RGB and reserved zero");
        // Light 20 fills the fifth slot of the last report, so bytes from 22 onward must stay
        // zero, and byte 34 onward is padding in all three reports.
        Require(reports[2][22..].All(value => value == 0) && reports.All(report => report[34..].All(value => value == 0)), "GPX+ inactive transport slots and packet padding remain black");
        try
        {
            PremiumWheelModels.ValidateModel(model with { ChannelCount = 24 });
            // This plain Exception does not match the catch filter, so it escapes and fails Run.
            // Only a WheelFailure with code "selection" counts as a pass.
            throw new Exception("GPX+ accepted three unproven physical addresses");
        }
        catch (WheelFailure exception) when (exception.Code == "selection")
        {
            checks++;
        }
        var outputReport = new ReportDescriptor(new byte[]
        {
            0x06, 0x00, 0xff, 0x09, 0x01, 0xa1, 0x01, 0x15, 0x00, 0x26, 0xff, 0x00,
            0x75, 0x08, 0x95, 0x3f, 0x91, 0x02, 0xc0,
        });
        // Identical to outputReport except for one byte, as is mismatchedReport, so each probes a
        // single difference in the matcher.
        var featureReport = new ReportDescriptor(new byte[]
        {
            0x06, 0x00, 0xff, 0x09, 0x01, 0xa1, 0x01, 0x15, 0x00, 0x26, 0xff, 0x00,
            0x75, 0x08, 0x95, 0x3f, 0xb1, 0x02, 0xc0,
        });
        var mismatchedReport = new ReportDescriptor(new byte[]
        {
            0x06, 0x00, 0xff, 0x09, 0x01, 0xa1, 0x01, 0x15, 0x00, 0x26, 0xff, 0x00,
            0x75, 0x08, 0x95, 0x3e, 0x91, 0x02, 0xc0,
        });
        Require(PremiumHidWheelOutput.MatchesDescriptor(model, outputReport) &&
            !PremiumHidWheelOutput.MatchesDescriptor(model, featureReport) &&
            !PremiumHidWheelOutput.MatchesDescriptor(model, mismatchedReport),
            "GPX+ discovery requires the output report shape and rejects the LMX feature transport");
        var transport = new RecordingTransport();
        using (var output = new PremiumHidWheelOutput(model, transport))
        {
            output.Write(pixels);
        }
        // Six reports are the three from Write and three from Dispose. The transport throws on
        // writes after disposal, so the shutdown writes must come first.
        Require(transport.Disposed && transport.Reports.Count == 6, "GPX+ session writes three black shutdown reports before closing its transport");
        Equal(transport.Reports[3][..2], new byte[] { 0, 2 }, "GPX+ shutdown restarts the complete sequence");
        Equal(transport.Reports[5][..2], new byte[] { 0, 7 }, "GPX+ shutdown reaches the last packet");
        Require(transport.Reports.Skip(3).All(report => report[2..].All(value => value == 0)), "GPX+ shutdown clears every RGB byte");
        return checks;
    }

    private sealed class RecordingTransport : IWheelReportTransport
    {
        internal readonly List<byte[]> Reports = new();
        internal bool Disposed;

        public void WriteReport(byte[] report)
        {
            if (Disposed)
            {
                throw new Exception("GPX+ wrote after transport disposal");
            }
            // Cloning keeps later changes to the caller's array from altering what was recorded.
            Reports.Add((byte[])report.Clone());
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }
}
