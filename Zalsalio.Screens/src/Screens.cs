/*
 * Finds attached display screens over several transports, wraps each as an IScreenOutput, and runs
 * a single-instance service that drives the chosen screen for a parent app over standard input and
 * output. Discovery builds ScreenCandidate values whose open factories take a check action, and
 * the outputs call check between device writes so a stop request can interrupt a long transfer.
 * Main reads a length-prefixed setup blob and pixel blob, picks a candidate from the arguments,
 * then loops over runtime messages, background polling, timers and process completion, drawing
 * frames and replying with one JSON object per line. Started, set at the start of Begin, gates the
 * Clear and Off callbacks handed to the session.
 */
using System.Buffers.Binary;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.Json;
using HidSharp;
using HidSharp.Reports;

namespace Zalsalio.Screens;

/// <summary>
/// Discover is an iterator, so no HID or serial device is touched until the caller enumerates the
/// result; Program does so when it spreads the result into its candidate array.
/// </summary>
static class HidSerialScreens
{
    internal static IEnumerable<ScreenCandidate> Discover(ScreenModel[] models)
    {
        // HID devices are looked up by the model's vendor and product ids, and at most 16 devices
        // are taken per model.
        foreach (ScreenModel model in models.Where(m => m.Match.Protocol == "corsair-nexus"))
        {
            foreach (HidDevice hid in DeviceList.Local.GetHidDevices(model.Match.VendorId, model.Match.ProductId).Take(16))
            {
                // A device is kept only if its largest output report is exactly ReportBytes long
                // and some descriptor item has a usage whose upper 16 bits equal UsagePage; for
                // example a 32-bit usage 0x000C0001 shifted right by 16 gives page 0x000C.
                if (hid.GetMaxOutputReportLength() != model.Match.ReportBytes ||
                    !hid.GetReportDescriptor().DeviceItems.Any(item =>
                        item.Usages.GetAllValues().Any(u => u >> 16 == model.Match.UsagePage)))
                {
                    continue;
                }
                // The id joins the protocol with the upper-cased device path, so path casing does
                // not change it; the factory captures this device and model and opens the HID
                // stream only when called.
                yield return new(ScreenModels.DeviceId(model.Match.Protocol + ":" + hid.DevicePath.ToUpperInvariant()),
                    model, check => new NexusOutput(hid, model, check));
            }
        }
        // The serial port list is read once and shared by every serial model, and only when at
        // least one such model exists.
        if (models.Any(m => m.Match.Protocol == "turing-rev-a"))
        {
            ScreenSerialPorts.Port[] ports = [.. ScreenSerialPorts.List()];
            foreach (ScreenModel model in models.Where(m => m.Match.Protocol == "turing-rev-a"))
            {
                // X4 formats each id as four upper-case hex digits, so VendorId 0xAB with
                // ProductId 0x12 gives the prefix USB\VID_00AB&PID_0012\ including the trailing
                // backslash.
                string hardware = $@"USB\VID_{model.Match.VendorId:X4}&PID_{model.Match.ProductId:X4}\";
                foreach (ScreenSerialPorts.Port port in ports.Where(p =>
                             p.UsbInstance.StartsWith(hardware, StringComparison.OrdinalIgnoreCase)))
                {
                    // The rest of the instance id after the prefix must start with one of the
                    // model's SerialPrefixes, ignoring case; an empty prefix list rejects every
                    // port because Any over nothing is false.
                    string serial = port.UsbInstance[hardware.Length..];
                    if (!model.Match.SerialPrefixes.Any(prefix =>
                            serial.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    yield return new(ScreenModels.DeviceId(port.UsbInstance), model, check =>
                    {
                        // At open time the ports are listed again, and the same name with the same
                        // instance id must still exist, so a port name now given to another device
                        // is not opened.
                        if (!ScreenSerialPorts.List().Any(p => p.Name == port.Name &&
                                p.UsbInstance == port.UsbInstance))
                        {
                            throw new ScreenFailure("The serial screen connection changed. Find devices again and try again.");
                        }
                        return new TuringOutput(port.Name, model, check);
                    });
                }
            }
        }
    }
}

/// <summary>
/// Sends control commands as zero-padded feature reports and images as output reports built by
/// ScreenPackets.NexusImage. After any failed image write, Clear still sends its command but then
/// throws, so the caller knows the device needs reconnecting.
/// </summary>
sealed class NexusOutput : IScreenOutput
{
    readonly HidStream stream;
    readonly ScreenModel model;
    readonly Action check;
    readonly int featureBytes;
    bool imageFailed;

    internal NexusOutput(HidDevice device, ScreenModel model, Action check)
    {
        this.model = model;
        this.check = check;
        // Feature commands are up to three bytes long, so a maximum below 3 would make CopyTo in
        // Feature throw; anything above 1024 is refused as well.
        featureBytes = device.GetMaxFeatureReportLength();
        if (featureBytes < 3 || featureBytes > 1024)
        {
            throw new ScreenFailure("The Nexus control interface is unsupported.");
        }
        stream = device.Open();
        // If setting the timeouts throws, the freshly opened stream is disposed before the
        // exception continues, so the handle does not leak.
        try
        {
            stream.ReadTimeout = 500;
            stream.WriteTimeout = 500;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Begin sets this before its first command, so even a Begin that fails part way leaves
    /// Program's Clear and Off callbacks free to reset the screen.
    /// </summary>
    public bool Started { get; private set; }

    void Feature(params byte[] command)
    {
        // The command fills the start of a buffer of exactly featureBytes, and the remaining bytes
        // stay zero.
        byte[] bytes = new byte[featureBytes];
        command.CopyTo(bytes, 0);
        stream.SetFeature(bytes);
    }

    public void Begin()
    {
        // check runs before each command so a stop request between the two steps ends Begin early.
        check();
        Started = true;
        Feature(3, 0x0F);
        check();
        Feature(3, 0x01, 0x23);
    }

    public void Frame(byte[] pixels)
    {
        // The frame is validated against the model before any report is written.
        ScreenModels.CheckFrame(model, pixels);
        try
        {
            // check runs before every report, so a stop can cut an image short; the catch records
            // that in imageFailed before rethrowing.
            foreach (byte[] report in ScreenPackets.NexusImage(pixels))
            {
                check();
                stream.Write(report);
            }
        }
        catch
        {
            imageFailed = true;
            throw;
        }
    }

    public void Clear()
    {
        // The clear command is sent first, then a pending image failure is reported.
        Feature(3, 0x04);
        if (imageFailed)
        {
            throw new ScreenFailure("The Nexus image transfer was incomplete. Reconnect it before starting again.");
        }
    }

    public void Off() => Feature(3, 0x01, 0x00);
    public void Dispose() => stream.Dispose();
}

/// <summary>
/// Drives a serial screen at 115200 baud, 8 data bits, no parity and one stop bit with RTS
/// handshaking, sending only the rectangle that changed since the last frame. healthy turns false
/// after any failed write and pendingPixels stays true while a rectangle's pixels are partly sent;
/// either one blocks further drawing and Off.
/// </summary>
sealed class TuringOutput : IScreenOutput
{
    readonly SerialPort port;
    readonly ScreenModel model;
    readonly Action check;
    /// <summary>
    /// The last frame sent completely; null until the first one finishes.
    /// </summary>
    byte[]? previous;
    bool pendingPixels;
    bool healthy = true;

    public bool Started { get; private set; }

    internal TuringOutput(string name, ScreenModel model, Action check)
    {
        this.model = model;
        this.check = check;
        port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.RequestToSend,
            DtrEnable = true,
            ReadTimeout = 500,
            WriteTimeout = 500
        };
        // If opening fails, the port object is disposed before the exception continues.
        try { port.Open(); }
        catch
        {
            port.Dispose();
            throw;
        }
    }

    void Write(byte[] bytes)
    {
        // Any write failure marks the link unhealthy, because the device may now be in the middle
        // of a command.
        try { port.Write(bytes, 0, bytes.Length); }
        catch
        {
            healthy = false;
            throw;
        }
    }

    void CheckSynchronized()
    {
        if (pendingPixels || !healthy) throw new ScreenFailure("The serial screen has an incomplete image transfer. Reconnect it before starting again.");
    }

    public void Begin()
    {
        check();
        // The six-byte probe is followed by reading up to six reply bytes, each byte waiting at
        // most the 500 ms read timeout; a timeout just ends the reading.
        Write([69, 69, 69, 69, 69, 69]);
        List<byte> reply = [];
        try
        {
            while (reply.Count < 6)
            {
                reply.Add((byte)port.ReadByte());
            }
        }
        catch (TimeoutException)
        {
        }
        // A silent device is accepted, and so is exactly six bytes all equal to 1; any other reply
        // is refused. For example, three bytes of 1 gives Count 3, which is not 6, so it throws.
        if (reply.Count > 0 && (reply.Count != 6 || reply.Any(b => b != 1)))
        {
            throw new ScreenFailure("This serial screen uses a different protocol revision.");
        }
        check();
        // Started is set before the first setup command, so a partial Begin still lets Clear and
        // Off run later.
        Started = true;
        Write(ScreenPackets.TuringLandscape(model.Width, model.Height));
        check();
        Write(ScreenPackets.TuringCommand(109, 0, 0, 0, 0));
        check();
        Write(ScreenPackets.TuringCommand(110, 0xA6, 0, 0, 0));
    }

    void Draw(byte[] pixels, bool clearing)
    {
        ScreenModels.CheckFrame(model, pixels);
        CheckSynchronized();
        (int x1, int y1, int x2, int y2)? dirty = ScreenPackets.Dirty(clearing ? null : previous, pixels, model.Width, model.Height);
        if (!dirty.HasValue) return;
        // Clearing skips check, so check cannot interrupt a clear part way through.
        if (!clearing) check();
        Write(ScreenPackets.TuringCommand(197, dirty.Value.x1, dirty.Value.y1, dirty.Value.x2, dirty.Value.y2));
        pendingPixels = true;
        // Each pixel takes two bytes, so x1 = 10 and x2 = 19 (inclusive) gives 10 pixels and 20
        // bytes per row.
        int bytes = (dirty.Value.x2 - dirty.Value.x1 + 1) * 2;
        // Rows go out in blocks of up to four; y1 = 0 and y2 = 9 gives writes of 4, 4 and 2 rows.
        for (int y = dirty.Value.y1; y <= dirty.Value.y2; y += 4)
        {
            if (!clearing) check();
            int rows = Math.Min(4, dirty.Value.y2 - y + 1);
            byte[] block = new byte[bytes * rows];
            for (int row = 0; row < rows; row++)
            {
                // The source offset is ((y + row) * Width + x1) * 2; with Width 320, y = 2, row =
                // 1 and x1 = 10 that is (3 * 320 + 10) * 2 = 1940.
                pixels.AsSpan(((y + row) * model.Width + dirty.Value.x1) * 2, bytes).CopyTo(block.AsSpan(row * bytes));
            }
            Write(block);
        }
        // Only after every block is written is the transfer marked complete and the frame copied,
        // so later changes to the caller's array do not alter the comparison base.
        pendingPixels = false;
        previous = [.. pixels];
    }

    public void Frame(byte[] pixels) => Draw(pixels, false);
    /// <summary>
    /// A clear draws an all-zero frame of FrameBytes bytes.
    /// </summary>
    public void Clear() => Draw(new byte[model.FrameBytes], true);

    public void Off()
    {
        // Off is refused while an image transfer is incomplete or after a failed write.
        CheckSynchronized();
        Write(ScreenPackets.TuringCommand(108, 0, 0, 0, 0));
    }

    public void Dispose() => port.Dispose();
}

/// <summary>
/// Walks the bus and device lists of the libusb0 library by reading its structures directly from
/// memory, opens each device whose descriptor has the expected ids, and asks it for its size and
/// serial. A device becomes a candidate only when exactly one model matches that size.
/// </summary>
static class LegacyUsbd480
{
    internal static IEnumerable<ScreenCandidate> Discover(ScreenModel[] models)
    {
        Native.usb_init();
        if (Native.usb_find_busses() < 0 || Native.usb_find_devices() < 0)
        {
            throw new ScreenFailure("Legacy USB screens could not be listed.");
        }
        List<ScreenCandidate> candidates = [];
        nint bus = Native.usb_get_busses();
        // The first pointer of each bus entry leads to the next one; the counts stop the walk
        // after 64 buses or 128 devices on one bus even if the list never ends.
        for (int busIndex = 0; bus != 0 && busIndex < 64; busIndex++, bus = Marshal.ReadIntPtr(bus))
        {
            nint device = Marshal.ReadIntPtr(bus, (2 * IntPtr.Size) + 0x200);
            for (int deviceIndex = 0; device != 0 && deviceIndex < 128; deviceIndex++, device = Marshal.ReadIntPtr(device))
            {
                // The 18 bytes are a standard USB device descriptor, where offsets 8 and 10 hold
                // the little-endian vendor and product ids.
                byte[] descriptor = new byte[18];
                Marshal.Copy(nint.Add(device, (3 * IntPtr.Size) + 0x200), descriptor, 0, descriptor.Length);
                if (BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(8)) != 0x16C0 ||
                    BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(10)) != 0x08A6)
                {
                    continue;
                }
                // The loop variable device is changed by the for statement, so the factory lambda
                // captures this per-iteration copy instead; capturing device would make every
                // factory see the last value.
                nint entry = device;
                try
                {
                    using IScreenUsb opened = Open(entry);
                    var identity = UsbScreenOutput.Identify(opened, "usbd480-libusb");
                    ScreenModel[] matching = [.. models.Where(m => m.Match.Protocol == "usbd480-libusb" &&
                        m.Width == identity.Width && m.Height == identity.Height)];
                    // Devices with no matching model, or with more than one, are skipped.
                    if (matching.Length != 1)
                    {
                        continue;
                    }
                    ScreenModel model = matching[0];
                    candidates.Add(new("usbd480-" + identity.Serial, model,
                        check => new UsbScreenOutput(Open(entry), model, check, identity.Serial)));
                }
                catch (IOException exception)
                {
                    Console.Error.WriteLine("Legacy USB discovery: " + exception.GetType().Name);
                }
            }
        }
        // Unlike the HID and serial iterator, this list is built eagerly, so every matching device
        // is probed during the call.
        return candidates;
    }

    static IScreenUsb Open(nint device)
    {
        nint handle = Native.usb_open(device);
        if (handle == 0) throw new ScreenFailure("The legacy USB screen could not be opened. Disable it in other apps and try again.");
        // If interface 0 cannot be claimed, the handle is closed before throwing, so no open
        // handle is left behind.
        if (Native.usb_claim_interface(handle, 0) < 0)
        {
            Native.usb_close(handle);
            throw new ScreenFailure("The legacy USB screen is busy. Disable it in other apps and try again.");
        }
        return new Port(handle);
    }

    /// <summary>
    /// Every transfer has a 500 ms timeout and must move exactly the requested number of bytes; a
    /// short count throws ScreenFailure.
    /// </summary>
    sealed class Port(nint handle) : IScreenUsb
    {
        /// <summary>
        /// These are standard USB request types for vendor requests to the device: 0xC0 reads from
        /// the device and 0x40 writes to it.
        /// </summary>
        const int ReadRequest = 0xc0;
        const int WriteRequest = 0x40;

        public byte[] Control(byte request, ushort value, byte[] bytes, bool input)
        {
            // For reads the same array comes back, filled in by the library.
            if (Native.usb_control_msg(handle, input ? ReadRequest : WriteRequest, request, value, 0, bytes, bytes.Length, 500) != bytes.Length)
            {
                throw new ScreenFailure("The legacy screen request did not finish. Reconnect it and try again.");
            }
            return bytes;
        }

        public void Write(byte endpoint, byte[] bytes)
        {
            if (Native.usb_bulk_write(handle, endpoint, bytes, bytes.Length, 500) != bytes.Length)
            {
                throw new ScreenFailure("The legacy screen image was not fully sent. Reconnect it and try again.");
            }
        }

        public byte[] Read(byte endpoint, int count)
        {
            byte[] bytes = new byte[count];
            if (Native.usb_bulk_read(handle, endpoint, bytes, count, 500) != count) throw new ScreenFailure("The legacy screen reply was incomplete.");
            return bytes;
        }

        public void Dispose()
        {
            // Release and close are both tried even when the first fails, and the failure is
            // reported only after both.
            int release = Native.usb_release_interface(handle, 0);
            int close = Native.usb_close(handle);
            if (release < 0 || close < 0) throw new ScreenFailure("The legacy screen could not be fully released. Reconnect it before trying again.");
        }
    }

    static class Native
    {
        /// <summary>
        /// The name is mapped to a file by the resolver in Program.ConfigureLibraries.
        /// </summary>
        const string Library = "libusb0";

        [DllImport(Library)]
        internal static extern void usb_init();

        [DllImport(Library)]
        internal static extern int usb_find_busses();

        [DllImport(Library)]
        internal static extern int usb_find_devices();

        [DllImport(Library)]
        internal static extern nint usb_get_busses();

        [DllImport(Library)]
        internal static extern nint usb_open(nint device);

        [DllImport(Library)]
        internal static extern int usb_close(nint handle);

        [DllImport(Library)]
        internal static extern int usb_claim_interface(nint handle, int number);

        [DllImport(Library)]
        internal static extern int usb_release_interface(nint handle, int number);

        [DllImport(Library)]
        internal static extern int usb_control_msg(nint handle, int type, int request, int value, int index,
            [In, Out] byte[] bytes, int length, int timeout);

        [DllImport(Library)]
        internal static extern int usb_bulk_write(nint handle, int endpoint, byte[] bytes, int length, int timeout);

        [DllImport(Library)]
        internal static extern int usb_bulk_read(nint handle, int endpoint, [Out] byte[] bytes, int length, int timeout);
    }
}

static class Program
{
    internal static void Reply(object reply)
    {
        // Flushing after each line lets the parent app read every reply as soon as it is written.
        Console.Out.WriteLine(JsonSerializer.Serialize(reply));
        Console.Out.Flush();
    }

    static void ConfigureLibraries()
    {
        // Names other than the two USB libraries resolve to IntPtr.Zero, which leaves them to the
        // runtime's default loading.
        NativeLibrary.SetDllImportResolver(typeof(Program).Assembly, (name, _, _) => name switch
        {
            "libusb-1.0" => UsbLibraryPath(),
            "libusb0" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "libusb0.dll"),
            _ => null
        } is { } path ? NativeLibrary.Load(path) : IntPtr.Zero);
    }

    static string UsbLibraryPath()
    {
        // When the variable is unset or empty, libusb-1.0.dll is loaded from the app folder;
        // otherwise it must be an absolute path.
        string? configured = Environment.GetEnvironmentVariable("ZALSALIO_SCREEN_LIBUSB_PATH");
        if (string.IsNullOrEmpty(configured)) return Path.Combine(AppContext.BaseDirectory, "libusb-1.0.dll");
        if (!Path.IsPathFullyQualified(configured)) throw new ScreenFailure("The replacement screen USB library needs an absolute file path.");
        return configured;
    }

    static async Task<int> Main(string[] args)
    {
        ConfigureLibraries();
        if (args.SequenceEqual(["--self-test"])) return ScreenSelfTests.Run();
        // The hardware modes run before the single-instance mutex, so they work while a service is
        // running, and they reply with one JSON result.
        if (args is ["--hardware-list"] or ["--hardware-report", _])
        {
            try { Reply(args.Length == 1 ? DeviceHardwareInventory.List() : DeviceHardwareInventory.Inspect(args[1])); return 0; }
            catch (ScreenFailure exception)
            {
                Reply(new { type = "error", message = exception.Message });
                return 1;
            }
        }
        // The named mutex allows one service per session. It is never waited on and works only as
        // an existence marker. A second copy replies "busy" at once and exits with success.
        using var instance = new Mutex(false, @"Local\io.github.screenowner.zalsalio.screen-service", out bool createdNew);
        if (!createdNew)
        {
            Reply(new { type = "busy" });
            return 0;
        }
        Exception? failure = null;
        LibUsbScreens? usb = null;
        ScreenCandidate? selected = null;
        ScreenSession? session = null;
        Stream? input = null;
        try
        {
            // Fewer than two arguments exits with code 2 and no reply.
            if (args.Length < 2) return 2;
            input = Console.OpenStandardInput();
            byte[] length = new byte[8];
            // Standard input starts with an 8-byte little-endian setup length, the setup bytes,
            // another 8-byte length and the pixel bytes; the setup is capped at 24 MiB and the
            // pixels at 0x1FE000 bytes.
            await input.ReadExactlyAsync(length);
            ulong stateBytes = BinaryPrimitives.ReadUInt64LittleEndian(length);
            if (stateBytes > 24L * 1024 * 1024) throw new InvalidDataException("The screen setup is too large.");
            byte[] state = new byte[(int)stateBytes];
            await input.ReadExactlyAsync(state);
            // The length buffer is reused: later ReadInput fills this same 8-byte array with each
            // runtime message.
            await input.ReadExactlyAsync(length);
            ulong pixelBytes = BinaryPrimitives.ReadUInt64LittleEndian(length);
            if (pixelBytes > 0x1FE000) throw new InvalidDataException("The screen image is too large.");
            // A zero pixel length gives an empty array and no read.
            byte[] pixels = pixelBytes == 0 ? [] : new byte[(int)pixelBytes];
            if (pixels.Length > 0) await input.ReadExactlyAsync(pixels);
            // usb is null when the libusb-1.0 runtime could not be loaded, and then only the other
            // sources are used.
            usb = TryUsb();
            List<ScreenCandidate> legacy = [.. LegacyUsbd480.Discover(ScreenModels.Models)];
            // Candidate order is libusb-1.0 screens whose ids the legacy scan did not also find,
            // then legacy screens, then HID and serial screens, then Asetek screens; on a shared
            // id the legacy entry wins.
            ScreenCandidate[] candidates = [.. (usb?.Discover(ScreenModels.Models) ?? [])
                .Where(c => !legacy.Any(l => l.DeviceId == c.DeviceId)), .. legacy,
                .. HidSerialScreens.Discover(ScreenModels.Models), .. AsetekScreenOutput.Discover(ScreenModels.Models)];
            if (args[0] == "--enumerate")
            {
                // With exactly one candidate whose model is not "auto", every candidate is listed;
                // otherwise, for example for an unknown id, the serial and Nexus candidates are
                // offered as model choices grouped by protocol.
                var exact = candidates.Where(c => c.DeviceId == args[1]).ToArray();
                if (exact.Length != 1 || exact[0].Model.ModelId.Equals("auto", StringComparison.OrdinalIgnoreCase))
                {
                    Reply(new
                    {
                        type = "modelChoices",
                        devices = candidates
                            .GroupBy(c => c.Model.Match.Protocol)
                            .Where(g => g.Key is "turing-rev-a" or "corsair-nexus")
                            .ToDictionary(g => g.Key,
                                g => g.Select(c => new { c.DeviceId, c.Model.ModelId, c.Model.Width, c.Model.Height }))
                    });
                    return 0;
                }
                selected = exact[0];
                Reply(new
                {
                    type = "devices",
                    devices = candidates.Select(c => new { c.DeviceId, c.Model.ModelId, c.Model.Width, c.Model.Height })
                });
                return 0;
            }
            // The first candidate with the id wins, and --start additionally requires args[2] to
            // equal its model id.
            selected = candidates.FirstOrDefault(c => c.DeviceId == args[1] &&
                (args[0] != "--start" || (args.Length > 2 && c.Model.ModelId == args[2])));
            if (selected == null)
            {
                Reply(new { type = "error", message = "Find devices again, then choose a screen." });
                return 1;
            }
            Reply(new { type = "started" });
            // The check action from StopChecker watches the same input stream and is passed to the
            // output and the session.
            Action check = StopChecker.Start(input,
                () => Reply(new { type = "error", message = "The app stopped talking to the screen." }));
            using IScreenOutput output = selected.Open(check);
            // The clear and off callbacks act only after Begin has run on the output.
            session = ScreenWork.Run(stateBytes <= int.MaxValue ? state : [], length, pixels,
                out bool signalWasLost, () => Reply(new { type = "restored" }), out bool durableIntent, check,
                () => { if (output.Started) output.Clear(); },
                () => { if (output.Started) output.Off(); });
            // Telemetry is sent only on --start, and a failure or disposed output there is
            // ignored.
            if (args[0] == "--start" && ScreenTelemetry.Sample(out string? telemetryJson, ScreenWork.WatchedRules(session),
                    ScreenWork.WatchedInputDevices(session)))
            {
                try { ScreenTelemetry.Send(output, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(telemetryJson!))); }
                catch (ScreenFailure) { }
                catch (ObjectDisposedException) { }
            }
            ScreenUpdate? last = null;
            // After a lost signal, or with neither a background source nor an active process, one
            // poll is drawn and reported; otherwise the current mode's stored pixels are
            // remembered without drawing.
            if (signalWasLost)
            {
                check();
                if (ScreenSource.Poll(session) is { } refreshed)
                {
                    output.Frame(refreshed.Pixels);
                    last = ScreenWork.Remember(session, refreshed);
                    check();
                    Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                }
            }
            else if (session.Background == null && session.ActiveProcess == null)
            {
                check();
                if (ScreenSource.Poll(session) is { } refreshed)
                {
                    output.Frame(refreshed.Pixels);
                    last = ScreenWork.Remember(session, refreshed);
                    check();
                    Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                }
            }
            else last = ScreenWork.Remember(session, new(session.Pixels[session.CurrentMode], session.CurrentMode,
                new(session.CurrentMode)));
            // Either the session writes fresh pixels itself or the output is begun and shown the
            // current mode.
            if (session.RefreshRequired) ScreenWork.WriteWithFreshPixels(output, session, check);
            else { output.Begin(); output.Frame(session.Pixels[session.CurrentMode]); check(); }
            check();
            Reply(new { type = "running" });
            // One read stays pending across passes, so no second read fills the same buffer.
            Task? pending = null;
            do
            {
                // With durableIntent the mode task is already complete, so the loop never waits on
                // input; otherwise the pending read is reused or a new one started.
                Task mode = durableIntent ? Task.CompletedTask
                    : pending ??= ReadInput(input, length, check);
                // An absent source waits forever, so only a real one wakes the loop.
                Task telemetry = durableIntent || session.Background == null || session.BackgroundMode < 0 ||
                    ScreenTelemetry.Unsupported(session.Background.Procedure[..^2], out _) ? Task.Delay(Timeout.Infinite) : Task.Delay(1000);
                // A background source is polled every 250 ms, and an active process wakes the loop
                // when its task ends.
                Task pollDone = session.Background == null ? Task.Delay(Timeout.Infinite) : Task.Delay(250);
                Task processDone = session.ActiveProcess == null ? Task.Delay(Timeout.Infinite) : session.ActiveProcess.Task;
                await Task.WhenAny(mode, telemetry, pollDone, processDone);
                check();
                if (ScreenWork.CheckDeviceType(session, distinguishMultifunction: false))
                    throw new ScreenFailure("The replacement device is a different USB function. Choose your screen again.");
                ScreenSource.ProcessCompleted(session);
                // While a stop or a message is pending, background polling skips physical devices
                // and no new frames are drawn; the message is still handled below.
                bool stopPending = durableIntent || mode.IsCompleted;
                if (ScreenSource.Poll(session, skipPhysical: stopPending) is { } background && !stopPending)
                {
                    output.Frame(background.Pixels);
                    ScreenUpdate remembered = ScreenWork.Remember(session, background);
                    // An update is reported only when the revision is not the next one after the
                    // last; with last at 4, a new revision 5 is silent and 7 is reported.
                    if ((last?.Revision + 1 ?? 0) != remembered.Revision)
                        Reply(new { type = "updated", modeId = remembered.ModeId, revision = remembered.Revision });
                    last = remembered;
                    check();
                }
                if (ScreenWork.Tick(session) is { } timed)
                {
                    output.Frame(timed.Pixels);
                    last = ScreenWork.Remember(session, timed);
                    check();
                    Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                }
                // While a restore runs, a failed finish reports restoreFailed, stops the stop
                // checker and leaves the loop; a successful one redraws, saves the Turbo mark and
                // publishes, then skips message handling, and pending stays set for the next pass.
                if (session.RestoreSequence > 0)
                {
                    if (!ScreenWork.FinishRestore(session, last?.Revision ?? 0UL))
                    {
                        Reply(new { type = "restoreFailed",
                            message = "The background app is no longer available. Enable another screen source and try again." });
                        StopChecker.Disable();
                        break;
                    }
                    check();
                    ScreenWork.WriteWithFreshPixels(output, session, check);
                    TurboMark.Save(session.TurboMarkPath, session.TurboStored);
                    last = ScreenWork.PublishRestore(session);
                    Reply(new { type = "restored",
                        modeId = last.ModeId, revision = last.Revision, reset = false });
                    continue;
                }
                // Flushing is skipped while a stop or message is pending.
                if (!stopPending) await ScreenWork.FlushAsync(check);
                // A completed read is handled unless the durable intent holds (its mode is no read).
                // Only unexpected read faults are rethrown. End of stream, disposal, I/O errors and a
                // timed-out (canceled) read fall through as a null message and are handled by Navigate.
                if (!durableIntent && mode.IsCompleted && mode.IsFaulted && mode.Exception is
                        { InnerException: not EndOfStreamException and not ObjectDisposedException and not IOException and not InvalidOperationException })
                    throw mode.Exception!;
                if (!durableIntent && mode.IsCompleted)
                {
                    // Clearing pending lets the next pass start a new read; a failed or canceled
                    // read gives a null message.
                    pending = null;
                    ScreenRuntimeMessage? message = mode.IsCompletedSuccessfully
                        ? JsonSerializer.Deserialize<ScreenRuntimeMessage>(length) : null;
                    if (message?.Type == "saveTurbo")
                    {
                        // Only 0 and 1 are accepted, and nothing is done when the value already
                        // matches.
                        if (message.Byte != 0 && message.Byte != 1)
                            throw new InvalidDataException("The Turbo middle-screen setting is unsupported.");
                        if (session.TurboMode != message.Byte)
                        {
                            ScreenUpdate? previous = last;
                            bool hadTurbo = session.TurboStored;
                            uint revision = ScreenWork.StoreTurbo(session, message.Byte, last?.Revision);
                            try
                            {
                                TurboMark.Save(session.TurboMarkPath, true);
                                // The screen is redrawn when the new Turbo mode took effect, or in
                                // the foreground when the last mode id equals the revision
                                // StoreTurbo returned.
                                if (session.TurboMode == message.Byte)
                                {
                                    output.Frame(session.Pixels[session.CurrentMode]);
                                    last = ScreenWork.Remember(session, new(session.Pixels[session.CurrentMode],
                                        session.CurrentMode, ScreenDisplay.State(session.CurrentMode, session.TurboMode)));
                                    check();
                                    Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                                }
                                else if (session.Foreground && last?.ModeId == revision)
                                {
                                    output.Frame(session.Pixels[session.CurrentMode]);
                                    last = ScreenWork.Remember(session, new(session.Pixels[session.CurrentMode],
                                        session.CurrentMode, ScreenDisplay.State(session.CurrentMode, session.TurboMode)));
                                    check();
                                    Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                                }
                            }
                            catch
                            {
                                // Any failure undoes the Turbo change, removes the mark file,
                                // restores the last update and ends the service with
                                // ScreenFailure.
                                ScreenWork.RevertTurbo(session, message.Byte, last?.ModeId ?? 0, hadTurbo,
                                    previous?.Pixels[session.CurrentMode]);
                                TurboMark.Delete(session.TurboMarkPath);
                                session.TurboMarkPath = null;
                                last = previous;
                                throw new ScreenFailure("The Turbo middle screen could not be saved. Fix this app's profile folder, then try again.");
                            }
                        }
                    }
                    else if (message?.Type == "output")
                    {
                        // The delay frames are shown one after another with a pause between them
                        // before the payload is sent, and a background source then gets its screen
                        // back.
                        foreach (byte[] frame in ScreenTelemetry.DelayFrames())
                        {
                            output.Frame(frame);
                            ScreenTelemetry.Delay();
                        }
                        ScreenTelemetry.Send(output, message.Base64);
                        if (session.Background != null)
                        {
                            ScreenUpdate published = ScreenWork.Restore(session);
                            ScreenWork.WriteWithFreshPixels(output, session, check);
                            last = ScreenWork.Remember(session, published);
                            check();
                            Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                        }
                        check();
                    }
                    else if (!ScreenWork.Navigate(session, message?.Byte ?? byte.MaxValue, () => ScreenSource.Poll(session)))
                    {
                        Reply(new { type = "updated", modeId = last?.ModeId, revision = last?.Revision });
                        continue;
                    }
                    else
                    {
                        output.Frame(session.Pixels[session.CurrentMode]);
                        last = ScreenWork.Remember(session, new(session.Pixels[session.CurrentMode], session.CurrentMode,
                            ScreenDisplay.State(session.CurrentMode, session.TurboMode)));
                        check();
                        Reply(new { type = "updated", modeId = last.ModeId, revision = last.Revision });
                    }
                }
            } while (!durableIntent);
            bool? decision = ScreenWork.ClosingDecision(session);
            // With no decision yet, one more message is awaited (the loop's pending read, if any).
            // Whatever arrives, or a failure, turns into false, so the screen is not cleared.
            if (decision == null) decision = await (pending ?? ReadInput(input, length, check)).ContinueWith(_ => false);
            ScreenWork.Shutdown(session);
            // The screen is cleared only for a true decision and switched off whenever
            // durableIntent is set.
            if (decision == true) output.Clear();
            if (durableIntent) output.Off();
            return 0;
        }
        catch (Exception exception) when (exception is EndOfStreamException or ObjectDisposedException or IOException or InvalidOperationException or ScreenFailure or JsonException or InvalidDataException)
        {
            failure = exception;
        }
        catch (Exception exception)
        {
            failure = new Exception("The screen service stopped unexpectedly (" + exception.GetType().FullName + ")", exception);
        }
        finally
        {
            // After a failure, the screen is cleared through a fresh connection with a do-nothing
            // check unless the session has restorable work, has an unpublished failed restore, or
            // is known to be in the background; a null session counts as foreground.
            if (failure != null && selected != null &&
                !ScreenWork.HasRestorableWork(session) &&
                !ScreenWork.RestoreFailedUnpublished(session) &&
                (session?.Foreground != false))
            {
                try { using IScreenOutput output = selected.Open(() => { }); output.Clear(); }
                catch { }
            }
            // Any running process is canceled and awaited, and its errors are ignored.
            session?.ActiveProcess?.Cancel();
            try { if (session?.ActiveProcess != null) await session.ActiveProcess.Task; }
            catch { }
            usb?.Dispose();
            instance.Dispose();
        }
        // This reply is reached only after one of the catch blocks ran.
        Reply(new { type = "error", message = failure?.Message ?? "This screen did not respond. Unplug its data cable and reconnect it to power." });
        return 1;
    }

    static async Task ReadInput(Stream input, byte[] bytes, Action check)
    {
        // The whole read gets five seconds, and check runs every 100 ms while it waits.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Task read = input.ReadExactlyAsync(bytes, timeout.Token).AsTask();
        try
        {
            while (!read.IsCompleted)
            {
                await Task.WhenAny(read, Task.Delay(100, timeout.Token));
                check();
                // After the timeout this throws OperationCanceledException, which leaves the task
                // canceled rather than faulted, so Main reads it as a null message.
                timeout.Token.ThrowIfCancellationRequested();
            }
            await read;
        }
        finally
        {
            // Cancelling on the way out ends the delay timer and asks an unfinished read to stop,
            // for example when check has thrown.
            timeout.Cancel();
        }
    }

    static LibUsbScreens? TryUsb()
    {
        // A missing or unloadable native library, or an IOException, is logged by type name and
        // gives null.
        try { return new(); }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or IOException)
        {
            Console.Error.WriteLine("USB screen runtime: " + exception.GetType().Name);
            return null;
        }
    }
}
