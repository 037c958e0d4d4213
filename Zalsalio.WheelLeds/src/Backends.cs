/*
 * Turns RGB pixel frames into wheel lighting traffic over serial ports or HID reports, for several
 * wheel backends chosen by the model's Backend string. Each output class has a Discover method
 * that lazily yields WheelCandidate entries holding a factory, so a port or device is opened only
 * when a candidate is chosen. Write validates the frame, encodes it for the backend and sends it.
 * Dispose sends an all-zero frame before closing the connection. PremiumWheelModels holds the
 * backend tables and model validation that the premium outputs rely on.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using HidSharp;
using HidSharp.Reports;

namespace Zalsalio.WheelLeds;

/// <summary>
/// Sends every frame in full, with no change detection or pacing, to matching "nextion-serial"
/// models.
/// </summary>
internal sealed class LegacySerialWheelOutput : IWheelOutput
{
    private readonly SerialPort port;
    private readonly BackendModel model;
    private bool disposed;

    private LegacySerialWheelOutput(string name, BackendModel model)
    { this.model = model; port = SerialWheelOutputs.OpenPort(name, model.Serial!.BaudRate, false); }

    /// <summary>
    /// Ports are de-duplicated by name and capped at eight. Each port is paired with every model
    /// whose serial vendor and product IDs match, so one port can yield several candidates.
    /// </summary>
    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models)
    {
        foreach (var identity in SerialWheelOutputs.Ports(models).DistinctBy(p => p.Port).Take(8))
            foreach (var model in models.Where(model => model.Backend == "nextion-serial" &&
                model.Serial?.VendorId == identity.Vid && model.Serial.ProductId == identity.Pid))
                yield return new WheelCandidate(WheelModels.DeviceId(model, identity.Instance), model,
                    () => new LegacySerialWheelOutput(identity.Port, model));
    }

    /// <summary>
    /// Wraps the pixels between a fixed header (six 0xff bytes, ASCII "sleds", one 0xff) and a
    /// three-byte trailer. For two channels (6 pixel bytes) the frame is 6 + 5 + 1 + 6 + 3 = 21
    /// bytes.
    /// </summary>
    internal static byte[] EncodeFrame(BackendModel model, byte[] pixels)
    {
        WheelModels.CheckFrame(model, pixels);
        return [.. Enumerable.Repeat((byte)0xff, 6), .. Encoding.ASCII.GetBytes("sleds"),
            0xff, .. pixels, 0xff, 0xfe, 0xfd];
    }

    public void Write(byte[] pixels)
    {
        if (disposed) throw new WheelFailure("connection", "The serial lighting session closed. Enable it again.");
        var frame = EncodeFrame(model, pixels);
        port.Write(frame, 0, frame.Length);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Blanks the lights with a zero frame of ChannelCount * 3 bytes. The finally block marks
        // the session closed and releases the port even if that write throws, and a second Dispose
        // returns at once.
        try { Write(new byte[model.ChannelCount * 3]); }
        finally { disposed = true; port.Dispose(); }
    }
}

/// <summary>
/// HID output for premium backends. It skips unchanged frames, can space writes apart, and sends
/// through either feature or output reports depending on the backend.
/// </summary>
internal sealed class PremiumHidWheelOutput : IWheelOutput
{
    private readonly BackendModel model;
    private readonly IWheelReportTransport transport;
    /// <summary>
    /// Last frame sent. It starts empty, so the first real frame is never skipped as unchanged.
    /// </summary>
    private byte[] previous = [];
    /// <summary>
    /// Stopwatch timestamp of the last send. Zero means nothing has been sent yet, so no wait
    /// applies.
    /// </summary>
    private long lastWrite;
    private bool disposed;

    internal PremiumHidWheelOutput(BackendModel model, IWheelReportTransport transport)
    {
        this.model = model;
        this.transport = transport;
    }

    /// <summary>
    /// A device matches if any of its descriptor items has a report with the backend's report ID
    /// and exact length, looked up among feature or output reports as the format says.
    /// </summary>
    internal static bool MatchesDescriptor(BackendModel model, ReportDescriptor descriptor)
    {
        var format = PremiumWheelModels.ReportFormat(model.Backend);
        return descriptor.DeviceItems.Any(item => (format.featureReports
            ? item.FeatureReports : item.OutputReports).Any(report =>
                report.ReportID == format.reportId && report.Length == format.reportLength));
    }

    /// <summary>
    /// Each HID model is tried under its main product ID and each alternate, with at most four
    /// devices per ID.
    /// </summary>
    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models)
    {
        foreach (var model in models.Where(model => PremiumWheelModels.UsesHid(model.Backend)))
            foreach (int productId in new[] { model.ProductId }.Concat(model.AlternateProductIds))
            foreach (var device in DeviceList.Local.GetHidDevices(model.VendorId, productId).Take(4))
            {
                bool matched;
                // A device whose descriptor can't be read because of an IO or access error is
                // logged by exception type only and skipped, so one device does not stop
                // discovery.
                try { matched = MatchesDescriptor(model, device.GetReportDescriptor()); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { Console.Error.WriteLine("Premium wheel descriptor: " + error.GetType().Name); continue; }
                if (!matched) continue;
                yield return new WheelCandidate(WheelModels.DeviceId(model, device.DevicePath), model,
                    () => OpenDevice(device, model));
            }
    }

    private static IWheelOutput OpenDevice(HidDevice device, BackendModel model)
    {
        // The descriptor is checked again at open time because the device found during discovery
        // may have changed since.
        if (!MatchesDescriptor(model, device.GetReportDescriptor()))
            throw new WheelFailure("selection", "The wheel connection changed. Reconnect it and select its profile again.");
        IWheelReportTransport transport = PremiumWheelModels.ReportFormat(model.Backend).featureReports
            ? new WindowsFeatureReports(device.DevicePath) : new OutputReports(device);
        return new PremiumHidWheelOutput(model, transport);
    }

    /// <summary>
    /// A repeat of the last frame returns without any I/O. Otherwise the call sleeps out the
    /// backend's minimum gap, sends the encoded reports, and then records the frame and time.
    /// </summary>
    public void Write(byte[] pixels)
    {
        if (disposed) throw new WheelFailure("connection", "The premium wheel lighting session closed. Enable it again.");
        WheelModels.CheckFrame(model, pixels);
        if (pixels.SequenceEqual(previous)) return;
        // Only "cube-controls" has a gap: with 30 ms required and 12 ms elapsed, it sleeps 18 ms.
        // A delay of 0 makes remaining negative, so nothing sleeps.
        int delay = model.Backend == "cube-controls" ? 30 : 0;
        if (lastWrite != 0)
        {
            int remaining = delay - (int)Stopwatch.GetElapsedTime(lastWrite).TotalMilliseconds;
            if (remaining > 0) Thread.Sleep(remaining);
        }
        foreach (var report in PremiumWheelPackets.EncodeHidReports(model, pixels)) transport.WriteReport(report);
        // A copy is stored so that a caller who changes its array later can't alter the comparison
        // baseline.
        previous = (byte[])pixels.Clone();
        lastWrite = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
        if (disposed) return;
        // Clearing previous stops the unchanged-frame check from skipping the blanking frame when
        // the lights already show all zeros.
        try { previous = []; Write(new byte[model.ChannelCount * 3]); }
        finally { disposed = true; transport.Dispose(); }
    }

    private sealed class OutputReports : IWheelReportTransport
    {
        private readonly HidStream stream;
        /// <summary>
        /// Writes time out after 200 ms, so a stalled device throws instead of blocking Write.
        /// </summary>
        internal OutputReports(HidDevice device)
        { stream = device.Open(); stream.WriteTimeout = 200; }
        public void WriteReport(byte[] report) => stream.Write(report);
        public void Dispose() => stream.Dispose();
    }
}

/// <summary>
/// Serial output for the "bst-serial" and "sim-lab" backends. Its constructor checks the
/// controller's identity before it returns.
/// </summary>
internal sealed class PremiumSerialWheelOutput : IWheelOutput
{
    private readonly SerialPort port;
    private readonly BackendModel model;
    private byte[] previous = [];
    private long lastWrite;
    private bool disposed;

    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models)
    {
        foreach (var identity in SerialWheelOutputs.Ports(models).DistinctBy(p => p.Port).Take(8))
            foreach (var model in models.Where(model => model.Backend is "bst-serial" or "sim-lab" &&
                model.Serial?.VendorId == identity.Vid && model.Serial.ProductId == identity.Pid))
                yield return new WheelCandidate(WheelModels.DeviceId(model, identity.Instance), model,
                    () => new PremiumSerialWheelOutput(identity.Port, model));
    }

    /// <summary>
    /// The port is opened with the flag set to true, unlike the legacy output. Any failure during
    /// the identity exchange disposes the port before rethrowing, so a failed open does not hold
    /// the port.
    /// </summary>
    private PremiumSerialWheelOutput(string name, BackendModel model)
    {
        this.model = model;
        port = SerialWheelOutputs.OpenPort(name, model.Serial!.BaudRate, true);
        try
        {
            if (model.Backend == "bst-serial")
            {
                // Starts from an empty standard frame and overwrites bytes from offset 6 with the
                // ASCII command text.
                byte[] command = SerialWheelOutputs.StandardFrame([]);
                Encoding.ASCII.GetBytes("infoo").CopyTo(command, 6);
                port.Write(command, 0, command.Length);
                if (!IsBstIdentityReply(ReadResponse(nulTerminated: false)))
                    throw new WheelFailure("selection", "The BST lighting controller did not identify itself. Close PitStopApp and reconnect the wheel.");
            }
            else
            {
                // The other backend takes single-byte queries. The version reply must be 1 to 64
                // printable ASCII characters. The reply to the second query must equal the model's
                // channel count.
                port.Write([0x03], 0, 1);
                string version = ReadResponse(nulTerminated: true);
                if (version.Length is < 1 or > 64 || version.Any(c => c < ' ' || c > '~'))
                    throw new WheelFailure("protocol", "The GRID controller returned an unreadable firmware version. Reconnect the wheel.");
                port.Write([0x05], 0, 1);
                if (!MatchesSimLabLedCount(model, ReadResponse(nulTerminated: true)))
                    throw new WheelFailure("selection", "The GRID light count differs from this profile. Select the matching wheel model.");
            }
        }
        catch { port.Dispose(); throw; }
    }

    /// <summary>
    /// Accepts 4 to 256 printable ASCII characters starting with "info". The comparison is ordinal.
    /// </summary>
    internal static bool IsBstIdentityReply(string reply)
        => reply.Length is >= 4 and <= 256 && reply.StartsWith("info", StringComparison.Ordinal) &&
            reply.All(c => c is >= ' ' and <= '~');

    /// <summary>
    /// Compares the reply with the count written in invariant culture, so 16 must arrive as exactly
    /// "16", with no padding.
    /// </summary>
    internal static bool MatchesSimLabLedCount(BackendModel model, string reply)
        => reply == model.ChannelCount.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads at most 256 bytes within half a second in total. In NUL-terminated mode, a zero byte
    /// ends the reply only after a CRLF. A zero byte anywhere else counts as a control character
    /// and throws. In the other mode a newline ends the reply. Trailing CR and LF are trimmed from
    /// the result.
    /// </summary>
    private string ReadResponse(bool nulTerminated)
    {
        long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2;
        var text = new StringBuilder();
        for (int i = 0; i < 256; i++)
        {
            int remaining = (int)((deadline - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency);
            if (remaining <= 0) throw new TimeoutException("Premium serial identity exceeded its deadline.");
            // Each read waits at most 200 ms and at least 1 ms, so 350 ms left gives a 200 ms
            // timeout and the overall deadline is still checked between bytes.
            port.ReadTimeout = Math.Clamp(remaining, 1, 200);
            int value = port.ReadByte();
            if (nulTerminated ? value == 0 && text.ToString().EndsWith("\r\n", StringComparison.Ordinal)
                : value == '\n') return text.ToString().TrimEnd('\r', '\n');
            if (value < 32 && value is not ('\n' or '\r'))
                throw new WheelFailure("protocol", "The wheel returned an unreadable identity. Reconnect it.");
            text.Append((char)value);
        }
        throw new WheelFailure("protocol", "The wheel returned an oversized identity. Reconnect it.");
    }

    /// <summary>
    /// The "bst-serial" backend gets one full frame. For "sim-lab", each light whose projected
    /// colour differs from the previous frame gets a four-byte report: R, G, B, then the light
    /// index. One 0x01 byte is added when anything changed.
    /// </summary>
    internal static byte[][] EncodeReports(BackendModel model, byte[] pixels, byte[] previous)
    {
        byte[] colors = PremiumWheelPackets.ProjectHardwareColors(model, pixels);
        if (model.Backend == "bst-serial") return [SerialWheelOutputs.StandardFrame(colors)];
        if (model.Backend != "sim-lab") throw new WheelFailure("selection", "Choose a supported premium serial protocol.");
        // When previous differs in length from pixels, as on the first write (previous is empty),
        // every light is sent. For three lights where only index 1 changes, the output is
        // [r,g,b,1] then [0x01].
        byte[] oldColors = previous.Length == pixels.Length
            ? PremiumWheelPackets.ProjectHardwareColors(model, previous) : [];
        var reports = new List<byte[]>();
        for (int index = 0; index < colors.Length / 3; index++)
        {
            int offset = index * 3;
            if (oldColors.Length == 0 || !colors.AsSpan(offset, 3).SequenceEqual(oldColors.AsSpan(offset, 3)))
                reports.Add([colors[offset], colors[offset + 1], colors[offset + 2], (byte)index]);
        }
        if (reports.Count > 0) reports.Add([0x01]);
        return [.. reports];
    }

    public void Write(byte[] pixels)
    {
        if (disposed) throw new WheelFailure("connection", "The premium serial lighting session closed. Enable it again.");
        WheelModels.CheckFrame(model, pixels);
        if (pixels.SequenceEqual(previous)) return;
        // Gives "bst-serial" a 40 ms minimum gap between sends. The skip and sleep logic is the
        // same as in the HID output.
        int delay = model.Backend == "bst-serial" ? 40 : 0;
        if (lastWrite != 0)
        {
            int remaining = delay - (int)Stopwatch.GetElapsedTime(lastWrite).TotalMilliseconds;
            if (remaining > 0) Thread.Sleep(remaining);
        }
        foreach (var report in EncodeReports(model, pixels, previous)) port.Write(report, 0, report.Length);
        previous = (byte[])pixels.Clone();
        lastWrite = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
        if (disposed) return;
        try { previous = []; Write(new byte[model.ChannelCount * 3]); }
        finally { disposed = true; port.Dispose(); }
    }
}

internal static class PremiumWheelModels
{
    /// <summary>
    /// Lists the backends treated as premium. Every method below that checks support uses this
    /// list.
    /// </summary>
    internal static bool SupportsBackend(string backend) => backend is
        "gsi-simos" or "ascher-artura" or "cube-controls" or "sim-lab" or "pse-lmx" or "pse-gpx" or "bst-serial";

    /// <summary>
    /// "bst-serial" is the only supported backend that doesn't use HID, so it is the only one
    /// validated against a serial identity.
    /// </summary>
    internal static bool UsesHid(string backend) => SupportsBackend(backend) && backend != "bst-serial";

    /// <summary>
    /// Number of addressable slots on the wire for each backend. It falls back to the model's own
    /// channel count and is used as the upper bound for hardware channel indices.
    /// </summary>
    internal static int WireChannelCount(BackendModel model) =>
        model.Backend == "ascher-artura" ? 63 : model.Backend == "cube-controls" ? 48 :
        model.Backend == "pse-lmx" ? 16 : model.Backend == "pse-gpx" ? 24 : model.ChannelCount;

    /// <summary>
    /// Returns the report kind, report ID and exact report length that MatchesDescriptor requires.
    /// A backend not in the table throws a selection failure.
    /// </summary>
    internal static (bool featureReports, int reportId, int reportLength) ReportFormat(string backend) => backend switch
    {
        "ascher-artura" => (true, 0, 65),
        "pse-lmx" => (true, 0, 32),
        "pse-gpx" => (false, 0, 64),
        "cube-controls" => (false, 3, 20),
        "gsi-simos" => (false, 4, 64),
        "sim-lab" => (false, 2, 64),
        _ => throw new WheelFailure("selection", "This wheel has no supported HID lighting protocol."),
    };

    internal static void ValidateModel(BackendModel model)
    {
        // Models with unsupported backends are left unchecked here.
        if (!SupportsBackend(model.Backend)) return;
        bool validIdentity = UsesHid(model.Backend)
            ? model.VendorId is >= 1 and <= 65_535 && model.ProductId is >= 1 and <= 65_535
            : model.Serial is { VendorId: >= 1 and <= 65_535, ProductId: >= 1 and <= 65_535,
                BaudRate: 9_600, Protocol: "BST_RGB" };
        // Rejects a light count outside 1 to 256 and more than eight alternate product IDs.
        // Alternate IDs must be distinct, within 1 to 65535, different from the main ID, and
        // present only on HID backends.
        if (!validIdentity || model.ChannelCount is < 1 or > 256 ||
            model.AlternateProductIds.Length > 8 ||
            model.AlternateProductIds.Any(pid => !UsesHid(model.Backend) || pid is < 1 or > 65_535 ||
                pid == model.ProductId) ||
            model.AlternateProductIds.Distinct().Count() != model.AlternateProductIds.Length)
            throw new WheelFailure("selection", "The premium wheel model needs an exact USB identity and a bounded light count.");
        // A "sim-lab" model may also carry serial settings, and if it does they must be complete
        // and exact.
        if (model.Backend == "sim-lab" && model.Serial != null && model.Serial is not
            { VendorId: >= 1 and <= 65_535, ProductId: >= 1 and <= 65_535,
              BaudRate: 115_200, Protocol: "SIMLAB_RGB" })
            throw new WheelFailure("selection", "The GRID serial model needs its exact USB identity and supported serial protocol.");
        if (model.Backend == "pse-lmx" && model.ChannelCount != 16)
            throw new WheelFailure("selection", "The LMX protocol requires sixteen light addresses.");
        if (model.Backend == "pse-gpx" && model.ChannelCount != 21)
            throw new WheelFailure("selection", "The GPX+ protocol requires twenty-one light addresses.");
        int capacity = WireChannelCount(model);
        // A non-empty hardware map must give one distinct slot per channel, each below the wire
        // capacity. For "pse-gpx", 21 channels map into 24 slots. Colour-order overrides must name
        // an existing channel and a permutation of RGB.
        if ((model.HardwareChannels.Length != 0 && (model.HardwareChannels.Length != model.ChannelCount ||
                model.HardwareChannels.Distinct().Count() != model.ChannelCount ||
                model.HardwareChannels.Any(index => index < 0 || index >= capacity))) ||
            model.ChannelCount > capacity ||
            model.ColorOrderOverrides.Any(pair => pair.Key < 0 || pair.Key >= model.ChannelCount ||
                pair.Value is not ("RGB" or "RBG" or "GRB" or "GBR" or "BRG" or "BGR")))
            throw new WheelFailure("selection", "The premium wheel model has an invalid hardware address map.");
        // Unlike the other backends, "ascher-artura" requires an explicit hardware map.
        if (model.Backend == "ascher-artura" && model.HardwareChannels.Length != model.ChannelCount)
            throw new WheelFailure("selection", "The Artura model must identify its active hardware slots.");
    }
}
