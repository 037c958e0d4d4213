/*
 * Finds HID wheels and turns lighting frames into output reports. Discover probes up to four
 * devices with vendor ID 0xeb7 and 64-byte output reports through FanatecOutput's identity
 * handshake, caching detected candidates by device path. It then adds StandardCandidates, which
 * match configured models by vendor and product ID, report length and descriptor. Each candidate
 * carries a lambda that opens its output only when chosen. Outputs encode each frame with
 * FanatecReports, StandardReports or LogitechReport and write the reports in order, and send an
 * all-black frame from Dispose; FanatecOutput does so only for an owned, unchanged wheel.
 */
using System.Diagnostics;
using System.Threading;
using HidSharp;

namespace Zalsalio.WheelLeds;

internal static class HidWheelOutputs
{
    // A descriptor match is deliberately narrower than a vendor ID match. It
    // binds the command to the device's standard HID usage, output-report size,
    // and, when a release number is recorded, USB release number and product name.
    internal static bool MatchesStandardDescriptor(
        BackendModel model,
        HidSharp.Reports.ReportDescriptor descriptor,
        int revision,
        string productName)
    {
        var match = model.Hid;
        // Release number and product name are checked only when the model records a release, and
        // the product name must then equal the model's Name.
        if (match.DeviceRevision is { } expectedRevision
            && (revision != expectedRevision || productName != model.Name))
        {
            return false;
        }
        // Packs page and usage into one value, so UsagePage 0xFF00 with Usage 1 becomes
        // 0xFF000001. A device passes if any item has that usage and an output report with the
        // expected ID and length.
        var usage = (uint)((match.UsagePage << 16) | match.Usage);
        return descriptor.DeviceItems.Any(item => item.Usages.ContainsValue(usage)
            && item.OutputReports.Any(report =>
                report.ReportID == match.ReportId && report.Length == match.ReportBytes));
    }

    /// <summary>
    /// First match wins, so model order matters. An empty ModuleType accepts any module, while a
    /// non-empty one matches only module code 1 as PBME or 2 as PBMR.
    /// </summary>
    internal static BackendModel? MatchFanatec(BackendModel[] models, byte wheel, byte module) =>
        models.FirstOrDefault(m =>
            m.Backend == "fanatec" &&
            m.WheelCodes.Contains(wheel) &&
            (m.ModuleType == "" ||
             m.ModuleType == (module switch { 1 => "PBME", 2 => "PBMR", _ => "" })));

    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models)
    {
        var fanatecDevices = DeviceList.Local.GetHidDevices()
            .Where(d => d.VendorID == 0xeb7 && d.GetMaxOutputReportLength() == 64)
            .Take(4)
            .ToArray();
        foreach (var device in fanatecDevices)
        {
            // A cached candidate is reused without probing only while a named mutex for its device
            // id exists. Otherwise the device is opened and probed again.
            if (RememberedFanatec.TryGetValue(device.DevicePath, out var existing)
                && Mutex.TryOpenExisting("Local\\WheelLedOutput-" + existing.DeviceId, out var busy))
            {
                busy.Dispose();
                yield return existing;
                continue;
            }
            BackendModel? detected;
            try
            {
                // No expected model is passed, so the probe never owns the device: it only reads
                // the identity and is disposed without writing lights.
                using var discovery = new FanatecOutput(device, null, models);
                detected = discovery.Model;
            }
            catch (Exception error) when (error is IOException or TimeoutException or WheelFailure)
            {
                // A device that fails or times out while probing is skipped, and only the
                // exception type is logged.
                Console.Error.WriteLine("Fanatec discovery: " + error.GetType().Name);
                continue;
            }
            // A device whose identity matches no model yields nothing and is not cached.
            if (detected is not null)
            {
                var candidate = new WheelCandidate(WheelModels.DeviceId(detected, device.DevicePath), detected,
                    () => new FanatecOutput(device, detected, models));
                // Because this is an iterator, the cache changes only as the caller enumerates.
                RememberedFanatec[device.DevicePath] = candidate;
                yield return candidate;
            }
        }

        foreach (var candidate in StandardCandidates(models, "logitech", "standard-hid"))
        {
            yield return candidate;
        }
    }

    /// <summary>
    /// Finds the wheels of the models of the given backends by their HID identity and report
    /// format; each is written by the standard HID session.
    /// </summary>
    internal static IEnumerable<WheelCandidate> StandardCandidates(BackendModel[] models, params string[] backends)
    {
        foreach (var model in models.Where(m => backends.Contains(m.Backend)))
        {
            foreach (var device in DeviceList.Local
                .GetHidDevices(model.Hid?.VendorId ?? model.VendorId, model.Hid?.ProductId ?? model.ProductId)
                .Take(4))
            {
                // Logitech models expect 8-byte output reports; other backends take the length
                // from their HID match, which must be present.
                var length = model.Backend == "logitech" ? 8 : model.Hid!.ReportBytes;
                if (device.GetMaxOutputReportLength() != length)
                {
                    continue;
                }
                if (model.Hid is not null && !MatchesStandardDescriptor(
                        model, device.GetReportDescriptor(), device.ReleaseNumberBcd, device.GetProductName()))
                {
                    continue;
                }
                yield return new WheelCandidate(WheelModels.DeviceId(model, device.DevicePath), model,
                    () => new SimpleHidOutput(device, model));
            }
        }
    }

    /// <summary>
    /// Packs one channel into 16 bits with red in bits 0-4, green from bit 5 and blue in bits
    /// 11-15. For (255, 128, 0), 565 form gives red 31 and green 32, so 0x041F; 555 form gives
    /// green 16, so 0x021F, and bit 10 stays clear.
    /// </summary>
    internal static ushort PackColor(byte[] frame, int channel, bool rgb555)
    {
        var offset = channel * 3;
        int red = frame[offset] >> 3, green = frame[offset + 1] >> (rgb555 ? 3 : 2), blue = frame[offset + 2] >> 3;
        return (ushort)(red | (green << 5) | (blue << 11));
    }

    /// <summary>
    /// Builds one 64-byte report per color kind that has LEDs, in rev, flag, button order, tagged
    /// 0, 1 or 2 in byte 2. Each color goes big-endian at 3 + 2 × HwIndex, so rev and flag indices
    /// 0..29 end at byte 62 and button indices 0..11 at byte 26.
    /// </summary>
    internal static byte[][] FanatecReports(BackendModel model, byte[] pixels)
    {
        WheelModels.CheckFrame(model, pixels);
        var reports = new List<byte[]>();
        foreach (var kind in new[] { "revRgb", "flagRgb", "buttonRgb" })
        {
            // A channel is the LED's position in model.Leds, which also picks its three bytes in
            // pixels.
            var values = model.Leds.Select((led, channel) => (Led: led, Channel: channel))
                .Where(v => v.Led.Channel == kind).ToArray();
            if (values.Length == 0)
            {
                continue;
            }
            var report = new byte[64];
            report[0] = 0xff;
            report[1] = 1;
            report[2] = (byte)(kind == "revRgb" ? 0 : kind == "flagRgb" ? 1 : 2);
            foreach (var value in values)
            {
                if (value.Led.HwIndex < 0 || value.Led.HwIndex >= (kind == "buttonRgb" ? 12 : 30))
                {
                    throw new WheelFailure("selection", "The wheel profile has an invalid hardware address.");
                }
                var color = PackColor(pixels, value.Channel, model.ColorFormat == "Rgb555");
                report[3 + value.Led.HwIndex * 2] = (byte)(color >> 8);
                report[4 + value.Led.HwIndex * 2] = (byte)color;
            }
            reports.Add(report);
        }
        // Button intensities are separate one-byte levels, so a black
        // button explicitly commands zero.
        if (model.Leds.Any(led => led.Channel is "buttonRgb" or "buttonAuxIntensity"))
        {
            // This report, tagged 3, is added whenever any button RGB or auxiliary intensity LED
            // exists. Addresses 0..14 fill bytes 3..17, and byte 18 is fixed at 1.
            var intensity = new byte[64];
            intensity[0] = 0xff;
            intensity[1] = 1;
            intensity[2] = 3;
            intensity[18] = 1;
            foreach (var value in model.Leds.Select((led, channel) => (Led: led, Channel: channel))
                .Where(v => v.Led.Channel is "buttonRgb" or "buttonAuxIntensity"))
            {
                int address = value.Led.HwIndex;
                if (address is < 0 or > 14)
                {
                    throw new WheelFailure("selection", "The wheel profile has an invalid intensity address.");
                }
                var maximum = Math.Max(pixels[value.Channel * 3], Math.Max(
                    pixels[value.Channel * 3 + 1], pixels[value.Channel * 3 + 2]));
                // Button RGB LEDs get level 7 when any component is lit, else 0. Auxiliary LEDs
                // scale their brightest component to 0..7, so 128 gives round(3.51) = 4.
                intensity[3 + value.Led.HwIndex] = value.Led.Channel == "buttonRgb"
                    ? (byte)(maximum > 0 ? 7 : 0)
                    : (byte)Math.Round(maximum * 7.0 / 255.0);
            }
            reports.Add(intensity);
        }
        return reports.ToArray();
    }

    /// <summary>
    /// Splits the frame into runs of channels, each report holding ID, first channel, count and a
    /// last-report flag, then RGB bytes. With 64-byte reports (64 - 4) / 3 = 20 channels fit, so 45
    /// channels give reports starting at 0, 20 and 40; the last carries 5 channels and flag 1.
    /// </summary>
    internal static byte[][] StandardReports(BackendModel model, byte[] pixels)
    {
        WheelModels.CheckFrame(model, pixels);
        var match = model.Hid ?? throw new WheelFailure("selection", "The HID wheel model has no report format.");
        // The cap keeps the count within its one-byte field.
        var perReport = Math.Min(255, (match.ReportBytes - 4) / 3);
        var reports = new List<byte[]>();
        for (var first = 0; first < model.ChannelCount; first += perReport)
        {
            var next = Math.Min(perReport, model.ChannelCount - first);
            var report = new byte[match.ReportBytes];
            report[0] = (byte)match.ReportId;
            report[1] = (byte)first;
            report[2] = (byte)next;
            report[3] = (byte)(first + next == model.ChannelCount ? 1 : 0);
            Array.Copy(pixels, first * 3, report, 4, next * 3);
            reports.Add(report);
        }
        return reports.ToArray();
    }

    /// <summary>
    /// Only whether each of five lights is lit survives. Any nonzero component sets that light's
    /// bit, so lights 0 and 2 lit give mask 5.
    /// </summary>
    internal static byte[] LogitechReport(byte[] pixels)
    {
        if (pixels.Length != 15)
        {
            throw new WheelFailure("protocol", "The Logitech lighting frame must contain five light banks.");
        }
        byte mask = 0;
        for (var light = 0; light < 5; light++)
        {
            if (pixels.Skip(light * 3).Take(3).Any(c => c > 0))
            {
                mask |= (byte)(1 << light);
            }
        }
        return [0, 0xf8, 0x12, mask, 0, 0, 0, 0];
    }

    // Detected Fanatec wheels by device path, reused on later scans while
    // their lighting output is held open.
    private static readonly Dictionary<string, WheelCandidate> RememberedFanatec = [];

    /// <summary>
    /// Writes only when built with an expected model, which makes it owned; a probe instance just
    /// exposes the detected Model.
    /// </summary>
    private sealed class FanatecOutput : IWheelOutput
    {
        private readonly HidDevice device;
        private readonly HidStream stream;
        private byte wheel;
        private byte module;
        private bool owned;
        private bool disposed;
        /// <summary>
        /// Set once an identity reply differs from the owned wheel's; it stays set and blocks
        /// further writes and the blanking on Dispose.
        /// </summary>
        private bool changed;
        public BackendModel? Model { get; }
        /// <summary>
        /// Last frame written, used to skip repeats; it starts empty so the first non-empty frame
        /// is sent.
        /// </summary>
        private byte[] previous = [];

        public FanatecOutput(HidDevice device, BackendModel? expected, BackendModel[] models)
        {
            this.device = device;
            stream = device.Open();
            stream.WriteTimeout = 200;
            stream.ReadTimeout = 80;
            try
            {
                var request = new byte[64];
                request[0] = 0xff; request[1] = 8; request[2] = 1; request[3] = 0xff;
                stream.Write(request);
                var output = new byte[64];
                output[0] = 0xff; output[1] = 8; output[2] = 2;
                stream.Write(output);
                // Replies are read for up to half a second (Frequency / 2 ticks) until one is an
                // identity report; if none arrives, wheel and module stay 0.
                var deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2;
                while (Stopwatch.GetTimestamp() < deadline)
                {
                    if (ReadIdentity() == 2)
                    {
                        break;
                    }
                }
                // Model may be null when nothing matches. With an expected model, a different or
                // missing match throws, so owned is set only for the wheel the candidate was built
                // for.
                Model = HidWheelOutputs.MatchFanatec(models, wheel, module);
                if (expected is not null && Model?.ModelId != expected.ModelId)
                {
                    throw new WheelFailure("selection", "The attached Fanatec wheel changed. Choose its wheel profile again.");
                }
                owned = expected is not null;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads one input report and returns 0 on timeout, 1 for an unrelated report or 2 for an
        /// identity report. The identity starts at byte 0, or at byte 1 after a leading byte; the
        /// wheel code sits at 24 and the module at 31 from there.
        /// </summary>
        private int ReadIdentity()
        {
            var identity = new byte[Math.Max(64, device.GetMaxInputReportLength())];
            int read;
            try
            {
                read = stream.Read(identity);
            }
            catch (TimeoutException)
            {
                return 0;
            }
            var offset = read > 32 && identity[0] == 0xff && identity[1] == 8 ? 0
                : read > 33 && identity[1] == 0xff && identity[2] == 8 ? 1 : -1;
            if (offset < 0)
            {
                return 1;
            }
            // During the handshake owned is still false, so the first reply only records the
            // identity.
            if (owned && (wheel != identity[offset + 24] || module != identity[offset + 31]))
            {
                changed = true;
            }
            wheel = identity[offset + 24];
            module = identity[offset + 31];
            return 2;
        }

        public void Write(byte[] pixels)
        {
            if (!owned || Model is null || disposed)
            {
                throw new WheelFailure("connection", "The wheel lighting connection closed. Enable it again.");
            }
            // A 1 ms timeout lets the loop read queued reports without blocking long, and a
            // timeout ends it. If all 64 reads return data, the write fails as busy.
            stream.ReadTimeout = 1;
            var drained = false;
            for (var drain = 0; drain < 64; drain++)
            {
                if (ReadIdentity() == 0)
                {
                    drained = true;
                    break;
                }
            }
            if (!drained)
            {
                throw new WheelFailure("busy", "The wheel is sending too many status messages. Close other wheel software and try again.");
            }
            // Draining comes first so an identity change is caught even when the frame repeats the
            // last one.
            if (changed)
            {
                throw new WheelFailure("selection", "The attached Fanatec wheel changed. Choose its wheel profile again.");
            }
            if (pixels.SequenceEqual(previous))
            {
                return;
            }
            foreach (var report in FanatecReports(Model, pixels))
            {
                stream.Write(report);
            }
            // The clone keeps later changes to the caller's array from defeating the repeat check.
            previous = (byte[])pixels.Clone();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Write can throw, for instance when busy; finally still marks the output closed and
            // releases the stream.
            try
            {
                // Blank the lights on close, but not on a wheel that failed
                // the identity check.
                if (owned && Model is not null && !changed)
                {
                    Write(new byte[Model.ChannelCount * 3]);
                }
            }
            finally
            {
                disposed = true;
                stream.Dispose();
            }
        }
    }

    private sealed class SimpleHidOutput : IWheelOutput
    {
        private readonly HidStream stream;
        private readonly BackendModel model;

        /// <summary>
        /// Sends an ownership report only for models that ask for it: zeroed except the report ID
        /// and the flag in byte 3. The constructor sends 2 and Dispose sends 3.
        /// </summary>
        private void Ownership(byte flag)
        {
            if (model.Hid?.OwnershipReports != true)
            {
                return;
            }
            var report = new byte[model.Hid.ReportBytes];
            report[0] = (byte)model.Hid.ReportId;
            report[3] = flag;
            stream.Write(report);
        }

        public SimpleHidOutput(HidDevice device, BackendModel model)
        {
            // Repeats the discovery checks because the candidate's lambda runs later and the
            // device may have changed.
            if (model.Hid is not null && (device.GetMaxOutputReportLength() != model.Hid.ReportBytes
                || !MatchesStandardDescriptor(
                    model, device.GetReportDescriptor(), device.ReleaseNumberBcd, device.GetProductName())))
            {
                throw new WheelFailure("selection", "The wheel's lighting connection changed. Reconnect it and choose its profile again.");
            }
            this.model = model;
            stream = device.Open();
            stream.WriteTimeout = 200;
            try
            {
                Ownership(2);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        public void Write(byte[] pixels)
        {
            WheelModels.CheckFrame(model, pixels);
            if (model.Backend == "logitech")
            {
                stream.Write(LogitechReport(pixels));
            }
            else
            {
                foreach (var report in StandardReports(model, pixels))
                {
                    stream.Write(report);
                }
            }
        }

        public void Dispose()
        {
            // Blanks the lights, then sends ownership flag 3, then closes; nested finally blocks
            // run each later step even when an earlier one throws.
            try
            {
                Write(new byte[model.ChannelCount * 3]);
            }
            finally
            {
                try
                {
                    Ownership(3);
                }
                finally
                {
                    stream.Dispose();
                }
            }
        }
    }
}
