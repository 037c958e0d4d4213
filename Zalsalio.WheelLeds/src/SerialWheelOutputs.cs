/*
 * Finds USB serial wheels on Windows, checks what each one reports, and builds output objects that
 * send LED colors to them. Ports scans the registry for matching devices, and Discover probes each
 * port with either the Moza binary protocol or the text identity queries. Discover caches each
 * match by device instance in Remembered. The factory in each candidate builds a StandardOutput or
 * MozaOutput, which opens the port again and checks the device's identity before any colors are
 * written.
 */
using System.IO.Ports;
using System.Diagnostics;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Buffers.Binary;

namespace Zalsalio.WheelLeds;

internal static class SerialWheelOutputs
{
    internal sealed record PortIdentity(string Port, int Vid, int Pid, string Instance);
    /// <summary>
    /// Keyed by USB instance path, and shared across Discover calls, so a port can be reported
    /// again without probing it.
    /// </summary>
    private static readonly Dictionary<string, WheelCandidate> Remembered = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<int> MozaPids = [0, 2, 4, 6, 18, 22, 32];
    /// <summary>
    /// Yields nothing off Windows or when the USB enum key is missing. It checks at most 1024
    /// device keys and 32 instances per device, and only keeps entries served by usbser whose
    /// PortName is a serial port that is present now.
    /// </summary>
    internal static IEnumerable<PortIdentity> Ports(BackendModel[] models)
    {
        if (!OperatingSystem.IsWindows()) yield break;
        var names = SerialPort.GetPortNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        using var enumerator = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        if (enumerator == null) yield break;
        foreach (var instance in enumerator.GetSubKeyNames().Take(1024))
        {
            // Accepts keys like VID_346E&PID_0004 or VID_1234&PID_5678&MI_00, in any letter case.
            // Both ids are parsed as hex.
            var match = Regex.Match(instance, @"^VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&MI_[0-9A-F]{2})?$", RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            var vid = Convert.ToInt32(match.Groups[1].Value, 16);
            var pid = Convert.ToInt32(match.Groups[2].Value, 16);
            // A device passes if it is vendor 0x346E with a listed PID, or if a serial-type model
            // declares the same vendor and product ids.
            if (!(vid == 0x346E && MozaPids.Contains(pid)) && !models.Any(m => m.Backend is "standard-serial" or "bst-serial" or "sim-lab" or "nextion-serial" && m.Serial?.VendorId == vid && m.Serial.ProductId == pid)) continue;
            using var device = enumerator.OpenSubKey(instance); if (device == null) continue;
            foreach (var child in device.GetSubKeyNames().Take(32))
            {
                using var id = device.OpenSubKey(child);
                if (!string.Equals(id?.GetValue("Service") as string, "usbser", StringComparison.OrdinalIgnoreCase)) continue;
                using var parameters = id?.OpenSubKey(@"Device Parameters");
                if (parameters?.GetValue("PortName") is string port && names.Contains(port))
                    yield return new PortIdentity(port, vid, pid, instance + "\\" + child);
            }
        }
    }

    /// <summary>
    /// Opens the port as 8N1 with 200 ms read and write timeouts. DTR and RTS are raised only for
    /// the standard protocol. If Open fails, the port is disposed before the exception is rethrown.
    /// </summary>
    internal static SerialPort OpenPort(string port, int baud, bool standard = false)
    {
        var serial = new SerialPort(port, baud, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 200, WriteTimeout = 200, DtrEnable = standard, RtsEnable = standard, NewLine = "\n"
        };
        try { serial.Open(); return serial; }
        catch { serial.Dispose(); throw; }
    }

    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Looks at no more than eight ports, and skips a port name already handled in this call.
        foreach (var port in Ports(models).Take(8))
        {
            if (!seen.Add(port.Port)) continue;
            // If a mutex with this device's name already exists, the cached candidate is yielded
            // without opening the port.
            if (Remembered.TryGetValue(port.Instance, out var remembered) && Mutex.TryOpenExisting("Local\\WheelLedOutput-" + remembered.DeviceId, out var activeMutex)) { activeMutex.Dispose(); yield return remembered; continue; }

            if (port.Vid == 0x346E && MozaPids.Contains(port.Pid))
            {
                BackendModel? model = null;
                // The candidate is built outside the try because C# does not allow yield return
                // inside a try block that has a catch.
                try
                {
                    using var serial = OpenPort(port.Port, 115200);
                    model = ReadMozaModel(serial, models);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException or WheelFailure)
                {
                    Console.Error.WriteLine("MOZA discovery: " + error.GetType().Name);
                    continue;
                }
                if (model != null)
                {
                    var candidate = new WheelCandidate(WheelModels.DeviceId(model, port.Instance), model, () => new MozaOutput(port.Port, model, models));
                    Remembered[port.Instance] = candidate;
                    yield return candidate;
                }
                continue;
            }

            // Each standard-serial model with matching ids is probed on its own at that model's
            // baud rate. Several models can therefore yield several candidates for one port, and
            // the last one overwrites the cache entry.
            foreach (var model in models.Where(m => m.Backend == "standard-serial" && m.Serial?.VendorId == port.Vid && m.Serial.ProductId == port.Pid))
            {
                var matches = false;
                try
                {
                    using var serial = OpenPort(port.Port, model.Serial!.BaudRate, true);
                    matches = CheckStandard(serial, model);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException or WheelFailure)
                {
                    Console.Error.WriteLine("Serial wheel discovery: " + error.GetType().Name);
                    continue;
                }
                if (!matches) continue;
                var candidate = new WheelCandidate(WheelModels.DeviceId(model, port.Instance), model, () => new StandardOutput(port.Port, model));
                Remembered[port.Instance] = candidate;
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Six 0xFF bytes, the ASCII text "sleds", the RGB bytes, then FF FE FD. Two LEDs (6 bytes)
    /// give a 20-byte frame.
    /// </summary>
    internal static byte[] StandardFrame(byte[] pixels) => Enumerable.Repeat((byte)0xFF, 6).Concat("sleds"u8.ToArray()).Concat(pixels).Concat([(byte)0xFF, (byte)0xFE, (byte)0xFD]).ToArray();

    internal static bool MatchesStandardIdentity(BackendModel model, string protocol, string name, string count)
    {
        var expected = model.Serial!;
        // A model whose protocol is SIMHUB_STANDARD accepts any of the five listed version
        // strings. Any other model needs an exact match.
        var protocolMatches = expected.Protocol == "SIMHUB_STANDARD" ? protocol is "SIMHUB_1.0" or "SIMHUB_1.1" or "SIMHUB_1.2" or "SIMHUB_1.3" or "SIMHUB_1.4" : protocol == expected.Protocol;
        // Names are not compared when the device reports SIMHUB_1.0, or when no name is expected.
        // The LED count is always compared as invariant-culture text.
        return protocolMatches && (protocol == "SIMHUB_1.0" || expected.ExpectedName.Length == 0 || name == expected.ExpectedName) && count == model.ChannelCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clears stale input, then sends six 0xFF bytes and the ASCII command. It collects bytes up to
    /// '\n', drops '\r' and trims the result. A silent device raises TimeoutException from
    /// ReadByte. More than 256 bytes without a newline raises WheelFailure.
    /// </summary>
    private static string StandardQuery(SerialPort port, string command)
    {
        port.DiscardInBuffer();
        var request = Enumerable.Repeat((byte)0xFF, 6).Concat(System.Text.Encoding.ASCII.GetBytes(command)).ToArray();
        port.Write(request, 0, request.Length);
        var reply = new System.Text.StringBuilder();
        for (var i = 0; i < 256; i++)
        {
            var value = port.ReadByte();
            if (value == '\n') return reply.ToString().Trim();
            if (value != '\r') reply.Append((char)value);
        }
        throw new WheelFailure("protocol", "The serial wheel returned an oversized identity reply.");
    }
    private static bool CheckStandard(SerialPort port, BackendModel model)
    {
        var protocol = StandardQuery(port, "proto");
        // Skips the name query in the same cases where MatchesStandardIdentity ignores the name,
        // which saves a round trip.
        var name = protocol == "SIMHUB_1.0" || model.Serial!.ExpectedName.Length == 0 ? "" : StandardQuery(port, "dname");
        return MatchesStandardIdentity(model, protocol, name, StandardQuery(port, "ledsc"));
    }

    private sealed record MozaReply(byte Group, byte Device, byte[] Payload);
    /// <summary>
    /// The frame is 0x7E, then length, group, device and payload, with every 0x7E in the body
    /// doubled. The checksum is the byte sum of the escaped frame plus 13, mod 256, and is doubled
    /// too if it equals 0x7E. For group 7, device 23 and payload [1]: 126+1+7+23+1+13 = 171, so the
    /// frame is 7E 01 07 17 01 AB.
    /// </summary>
    internal static byte[] MozaFrame(byte group, byte device, byte[] payload)
    {
        if (payload.Length > 64) throw new WheelFailure("protocol", "The MOZA lighting message is too large.");
        var body = new List<byte> { (byte)payload.Length, group, device }; body.AddRange(payload);
        var frame = new List<byte> { 0x7E }; foreach (var value in body) { frame.Add(value); if (value == 0x7E) frame.Add(value); }
        var check = (byte)((frame.Sum(value => value) + 13) & 0xFF);
        frame.Add(check); if (check == 0x7E) frame.Add(check);
        return frame.ToArray();
    }
    private static byte ReadMozaByte(SerialPort port, long deadline)
    {
        // Turns the ticks left into milliseconds, and caps each read at 200 ms so no single read
        // can run past the shared deadline.
        var milliseconds = (deadline - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
        if (milliseconds <= 0) throw new TimeoutException("MOZA response deadline");
        port.ReadTimeout = (int)Math.Clamp(milliseconds, 1, 200);
        return (byte)port.ReadByte();
    }
    private static byte Unescape(SerialPort port, long deadline)
    {
        var value = ReadMozaByte(port, deadline);
        // Inside a reply, a 0x7E byte must be doubled. A single 0x7E means the reader is out of
        // step with the frame boundaries.
        if (value == 0x7E && ReadMozaByte(port, deadline) != 0x7E) throw new WheelFailure("protocol", "The MOZA reply lost its message boundary. Reconnect the wheel.");
        return value;
    }
    /// <summary>
    /// Waits up to a third of a second and at most 128 frame starts. Replies that do not match the
    /// request are skipped, and the loop keeps looking. The deadline can end the wait through a
    /// TimeoutException from ReadMozaByte or through the WheelFailure below.
    /// </summary>
    private static MozaReply QueryMoza(SerialPort port, byte group, byte[] payload)
    {
        var frame = MozaFrame(group, 23, payload);
        port.Write(frame, 0, frame.Length);
        var deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 3;
        for (var attempts = 0; attempts < 128 && Stopwatch.GetTimestamp() < deadline; attempts++)
        {
            if (ReadMozaByte(port, deadline) != 0x7E) continue;
            int length = ReadMozaByte(port, deadline);
            if (length is < 0 or > 64) continue;
            // The body holds the group byte, the device byte and length payload bytes, all
            // unescaped.
            var body = new byte[length + 2];
            for (var i = 0; i < body.Length; i++) body[i] = Unescape(port, deadline);
            var check = Unescape(port, deadline);
            // This mirrors MozaFrame: 139 is the 0x7E start byte plus 13, and each doubled 0x7E
            // adds one more 0x7E to the sum.
            var expected = (byte)((139 + length + body.Sum(value => value) + body.Count(value => value == 0x7E) * 0x7E) & 0xFF);
            // A reply is accepted only if its group has the high bit set, its device byte is 0x71
            // and its payload echoes the request. The returned Payload still begins with that
            // echo.
            if (expected == check && body[0] == (group | 0x80) && body[1] == 0x71 && body.Skip(2).Take(payload.Length).SequenceEqual(payload)) return new MozaReply(body[0], body[1], body.Skip(2).ToArray());
        }
        throw new WheelFailure("connection", "The MOZA wheel did not answer. Close Pit House and check its connection.");
    }
    private static BackendModel? ReadMozaModel(SerialPort port, BackendModel[] models)
    {
        var status = QueryMoza(port, 0x07, [1]);
        // Skips the single echoed request byte, reads up to 16 ASCII bytes and trims trailing NULs
        // and spaces.
        var name = System.Text.Encoding.ASCII.GetString(status.Payload.Skip(1).Take(16).ToArray()).TrimEnd('\0', ' ');
        return MatchMozaModel(models, name);
    }
    internal static BackendModel? MatchMozaModel(BackendModel[] models, string name) => models.FirstOrDefault(model => model.Backend == "moza" && model.Aliases.Any(alias => name.Equals(alias, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Pixels are ordered RPM LEDs, then button LEDs, then knob LEDs, three bytes each. For each
    /// group that has LEDs, it builds color frames of up to five LEDs and then one mask frame. With
    /// 10 RPM LEDs there are two color frames. If only LEDs 0 and 3 are non-black, the mask frame
    /// has on=9 and set=0x3FF.
    /// </summary>
    internal static byte[][] MozaColors(BackendModel model, byte[] pixels, bool release)
    {
        WheelModels.CheckFrame(model, pixels);
        var frames = new List<byte[]>();
        var index = 0;
        foreach (var (group, count) in new[] { (0, model.RpmCount), (1, model.ButtonCount), (3, model.KnobCount) })
        {
            if (count == 0) continue;
            uint on = 0, set = 0;
            for (var offset = 0; offset < count; offset += 5)
            {
                var frame = new List<byte> { 25, (byte)group };
                for (var i = offset; i < Math.Min(offset + 5, count); i++)
                {
                    var output = group == 1 && model.ButtonMap.Length != 0 ? model.ButtonMap[i] : i;
                    // Addresses must fit in 0–31 because each one becomes a bit in the 32-bit
                    // masks.
                    if (output is < 0 or > 31) throw new WheelFailure("selection", "The MOZA model has an invalid LED address.");
                    var color = pixels.Skip((index + i) * 3).Take(3).ToArray();
                    frame.Add((byte)output); frame.AddRange(color); set |= 1u << output;
                    // Only in the RPM group does a black LED stay out of the on mask.
                    if (group == 0 && !color.Any(value => value > 0)) continue;
                    on |= 1u << output;
                }
                frames.Add(MozaFrame(0x3F, 23, frame.ToArray()));
            }
            // Buttons without a ButtonMap send a zero set mask. Release clears both masks for
            // every group.
            if (group == 1 && model.ButtonMap.Length == 0) set = 0;
            if (release) { on = 0; set = 0; }
            var request = new byte[10];
            request[0] = 26; request[1] = (byte)group; BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(2), on); BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(6), set);
            frames.Add(MozaFrame(0x3F, 23, request));
            // Moves the pixel offset past this group, so the next group reads its own colors.
            index += count;
        }
        return frames.ToArray();
    }

    private sealed class StandardOutput : IWheelOutput
    {
        private readonly SerialPort port;
        private readonly BackendModel model;
        public StandardOutput(string portName, BackendModel model)
        {
            // Opens with DTR and RTS raised and checks the identity again, because the device may
            // have changed since discovery.
            this.model = model; port = OpenPort(portName, model.Serial!.BaudRate, true);
            try
            {
                if (!CheckStandard(port, model)) throw new WheelFailure("selection", "The serial wheel no longer matches its model file.");
            }
            catch { port.Dispose(); throw; }
        }
        public void Write(byte[] pixels)
        {
            WheelModels.CheckFrame(model, pixels);
            var frame = StandardFrame(pixels);
            port.Write(frame, 0, frame.Length);
        }
        /// <summary>
        /// Sends an all-black frame first. The port is still disposed even if that write fails.
        /// </summary>
        public void Dispose() { try { Write(new byte[model.ChannelCount * 3]); } finally { port.Dispose(); } }
    }

    private sealed class MozaOutput : IWheelOutput
    {
        private readonly SerialPort port;
        private readonly BackendModel model;
        /// <summary>
        /// refresh is the tick count of the last color send, and identity is the tick count of the
        /// last name check.
        /// </summary>
        private long refresh, identity;
        /// <summary>
        /// Set when the wheel's name stops matching. Dispose then skips all further traffic.
        /// </summary>
        private bool changed;
        private byte[] previous = [];
        public MozaOutput(string portName, BackendModel model, BackendModel[] models)
        {
            this.model = model; port = OpenPort(portName, 115200);
            try
            {
                if (ReadMozaModel(port, models)?.ModelId != model.ModelId) throw new WheelFailure("selection", "The attached MOZA wheel changed. Choose its wheel profile again.");
                var protocol = QueryMoza(port, 0x40, [0x1C, 0x00]);
                // The reply's payload starts with the two echoed request bytes, so index 2 is the
                // first returned byte. A value of 2 there, or a reply that is too short, stops
                // construction.
                if (protocol.Payload.Length < 3 || protocol.Payload[2] == 2) throw new WheelFailure("selection", "Enable wheel telemetry in Pit House, close Pit House, then enable direct wheel lighting.");
                identity = Stopwatch.GetTimestamp();
            }
            catch { port.Dispose(); throw; }
        }
        public void Write(byte[] pixels)
        {
            WheelModels.CheckFrame(model, pixels); var now = Stopwatch.GetTimestamp();
            // Reads the name again about once a second. On a mismatch it marks the output as
            // changed and throws, so nothing is written to a different wheel.
            if (now - identity >= Stopwatch.Frequency)
            {
                var status = QueryMoza(port, 0x07, [1]);
                var name = System.Text.Encoding.ASCII.GetString(status.Payload.Skip(1).Take(16).ToArray()).TrimEnd('\0', ' ');
                if (MatchMozaModel([model], name) == null)
                {
                    changed = true;
                    throw new WheelFailure("selection", "The attached MOZA wheel changed. Choose its wheel profile again.");
                }
                identity = now;
            }
            // An unchanged frame is sent again only after 0.4 s, which is two fifths of Frequency.
            if (pixels.SequenceEqual(previous) && now - refresh < Stopwatch.Frequency * 2 / 5) return;
            // Waits 4 ms between frames. The pixels are cloned so that later changes by the caller
            // cannot affect the unchanged check.
            foreach (var frame in MozaColors(model, pixels, false)) { port.Write(frame, 0, frame.Length); Thread.Sleep(4); }
            previous = (byte[])pixels.Clone(); refresh = now;
        }
        public void Dispose()
        {
            try
            {
                // Sends all-black release frames, which zero both masks, but only if the wheel
                // still reports this model's name. The finally block closes the port on every
                // path.
                if (!changed)
                {
                    var status = QueryMoza(port, 0x07, [1]);
                    var name = System.Text.Encoding.ASCII.GetString(status.Payload.Skip(1).Take(16).ToArray()).TrimEnd('\0', ' ');
                    if (MatchMozaModel([model], name) == null) return;
                    foreach (var frame in MozaColors(model, new byte[model.ChannelCount * 3], true)) { port.Write(frame, 0, frame.Length); Thread.Sleep(4); }
                }
            }
            finally { port.Dispose(); }
        }
    }
}
