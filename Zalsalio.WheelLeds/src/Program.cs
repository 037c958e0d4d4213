/*
 * Runs a line-based JSON request loop over standard input and output that drives at most one wheel
 * LED output at a time. Each request line is parsed and dispatched by its "kind" while holding
 * Gate: "discover" probes every backend and caches candidates by device id, "open" takes a
 * per-device named mutex and opens one candidate, "frame" writes validated RGB bytes, and "close"
 * releases everything. A timer watchdog shares Gate and closes the output when frames stop
 * arriving. Every request gets one JSON reply line, and any failure closes the output before an
 * error reply is written.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Zalsalio.WheelLeds;

internal static class Program
{
    /// <summary>
    /// Serializes request handling against the watchdog callback, which runs on a thread-pool
    /// thread.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Rebuilt by each discover; "open" only accepts device ids found here.
    /// </summary>
    internal static readonly Dictionary<string, WheelCandidate> Candidates = new();
    private static IWheelOutput? current;
    /// <summary>
    /// Named mutex held for as long as an output is open, so only one process drives a given
    /// device.
    /// </summary>
    private static Mutex? lease;
    /// <summary>
    /// Stopwatch timestamp of the last successful write, read by the watchdog.
    /// </summary>
    private static long lastFrame;

    private static void Close()
    {
        // Clearing current before disposing means a throwing Dispose still leaves no open output,
        // and the finally block still releases the mutex.
        var output = current;
        current = null;
        try
        {
            output?.Dispose();
        }
        finally
        {
            lease?.Dispose();
            lease = null;
        }
    }

    private static void EnsureActiveSession()
    {
        if (!WindowsSession.IsActive())
        {
            throw new WheelFailure("busy", "Unlock Windows to resume wheel lighting.");
        }
    }

    private static WheelCandidate[] ProbeSafely(Func<IEnumerable<WheelCandidate>> probe)
    {
        try
        {
            // ToArray forces a lazy sequence to enumerate inside the try, so enumeration errors
            // are caught too; one failing backend then yields no candidates instead of aborting
            // discovery.
            return probe().ToArray();
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Wheel backend discovery: " + exception);
            return Array.Empty<WheelCandidate>();
        }
    }

    private static object Handle(JsonElement request, BackendModel[] models)
    {
        // A request without "kind" makes GetProperty throw, which reaches Main's generic
        // connection error.
        var kind = request.GetProperty("kind").GetString() ?? string.Empty;
        if (kind is "discover")
        {
            // Take(32) keeps the first 32 in this backend order, so later backends are dropped
            // first. If two candidates share a DeviceId, the later one wins in Candidates, but
            // both still appear in the reply.
            var found = ProbeSafely(() => HidWheelOutputs.Discover(models))
                .Concat(ProbeSafely(() => SerialWheelOutputs.Discover(models)))
                .Concat(ProbeSafely(() => SrwS1Output.Discover(models)))
                .Concat(ProbeSafely(() => SimagicUsbWheelOutput.Discover(models)))
                .Concat(ProbeSafely(() => PremiumHidWheelOutput.Discover(models)))
                .Concat(ProbeSafely(() => PremiumSerialWheelOutput.Discover(models)))
                .Concat(ProbeSafely(() => LegacySerialWheelOutput.Discover(models)))
                .Concat(ProbeSafely(() => AsetekRaceHubOutput.Discover(models)))
                .Concat(ProbeSafely(() => SimucubeOutput.Discover(models)))
                .Take(32)
                .ToArray();
            Candidates.Clear();
            foreach (var candidate in found)
            {
                Candidates[candidate.DeviceId] = candidate;
            }
            return new { status = "ok", candidates = found.Select(candidate => candidate.Public).ToArray() };
        }
        if (kind is "open")
        {
            // Any previous session is released first, so a failed open leaves nothing running.
            Close();
            EnsureActiveSession();
            var deviceId = request.GetProperty("deviceId").GetString() ?? string.Empty;
            if (!Candidates.TryGetValue(deviceId, out var candidate))
            {
                // On a cache miss, one fresh discovery runs through the same handler, which
                // replaces Candidates.
                Handle(JsonSerializer.SerializeToElement(new { kind = "discover" }), models);
                if (!Candidates.TryGetValue(deviceId, out candidate))
                {
                    throw new WheelFailure("selection", "The selected wheel is unavailable. Reconnect it and choose its profile again.");
                }
            }
            lease = new Mutex(false, "Local\\WheelLedOutput-" + deviceId, out var created);
            // created is false when the name already exists, meaning another holder owns this
            // device.
            if (!created)
            {
                lease.Dispose();
                lease = null;
                throw new WheelFailure("busy", "Another application is controlling this wheel. Stop its lighting first.");
            }
            try
            {
                current = candidate.Open();
                // An all-zero frame blanks every channel, for example 21 channels give 63 zero
                // bytes.
                current.Write(new byte[candidate.Model.ChannelCount * 3]);
                // Arms the watchdog from the moment the device is opened.
                lastFrame = Stopwatch.GetTimestamp();
            }
            catch
            {
                Close();
                throw;
            }
            return new { status = "ok", candidates = Array.Empty<object>() };
        }
        if (kind is "frame")
        {
            EnsureActiveSession();
            if (current is null)
            {
                throw new WheelFailure("connection", "The wheel lighting session closed. Enable it again.");
            }
            var encoded = request.GetProperty("pixels").GetString() ?? string.Empty;
            // Bounds the base64 text before decoding: 1024 characters decode to at most 768 bytes,
            // which is 256 RGB lights, and "AAAA" decodes to a single light. Invalid base64 makes
            // FromBase64String throw a FormatException.
            if (encoded.Length is < 4 or > 1024)
            {
                throw new WheelFailure("protocol", "The wheel lighting frame is too large.");
            }
            var pixels = Convert.FromBase64String(encoded);
            if (pixels.Length is < 3 or > 768 || pixels.Length % 3 != 0)
            {
                throw new WheelFailure("protocol", "The wheel lighting frame could not be read.");
            }
            current.Write(pixels);
            lastFrame = Stopwatch.GetTimestamp();
            return new { status = "ok", candidates = Array.Empty<object>() };
        }
        if (kind is "close")
        {
            Close();
            return new { status = "ok", candidates = Array.Empty<object>() };
        }
        throw new WheelFailure("protocol", "Choose a supported wheel lighting operation.");
    }

    private static string? ReadLine()
    {
        // Reject unbounded newline-free input; the shortest valid request is far below this.
        var line = new System.Text.StringBuilder();
        // Allows up to 16385 characters before the newline. Because this throw happens outside the
        // per-request try, it ends the process with exit code 1.
        for (var length = 0; length <= 16 * 1024; length++)
        {
            var value = Console.In.Read();
            if (value < 0)
            {
                // At end of input a partial final line is still returned, and null ends the
                // request loop.
                return line.Length == 0 ? null : line.ToString();
            }
            if (value == '\n')
            {
                return line.ToString();
            }
            line.Append((char)value);
        }
        throw new WheelFailure("protocol", "The wheel lighting request is too large.");
    }

    public static int Main(string[] args)
    {
        if (args.SequenceEqual(new[] { "--self-test" }))
        {
            return WheelProtocolTests.Run();
        }
        string? modelsDirectory = null;
        string? catalogModels = null;
        // Apart from the self-test, only zero, one or two option pairs are accepted, and each
        // option may appear once. Anything else exits with 2.
        if (args.Length > 4 || args.Length % 2 != 0)
        {
            return 2;
        }
        for (var index = 0; index < args.Length; index += 2)
        {
            if (args[index] == "--models-dir" && modelsDirectory is null)
            {
                modelsDirectory = Path.GetFullPath(args[index + 1]);
            }
            else if (args[index] == "--catalog-models" && catalogModels is null)
            {
                catalogModels = Path.GetFullPath(args[index + 1]);
            }
            else
            {
                return 2;
            }
        }
        try
        {
            var models = WheelModels.Load(modelsDirectory, catalogModels);
            using var watchdog = new Timer(_ =>
            {
                lock (Gate)
                {
                    // Polls every 100 ms and closes the output once more than 0.9 s (Frequency * 9
                    // / 10 ticks) has passed without a frame, so the sender must keep streaming
                    // frames.
                    if (current is not null && Stopwatch.GetTimestamp() - lastFrame > Stopwatch.Frequency * 9 / 10)
                    {
                        try
                        {
                            Close();
                        }
                        catch (Exception exception)
                        {
                            Console.Error.WriteLine("Wheel watchdog cleanup: " + exception);
                        }
                    }
                }
            }, null, 100, 100);
            string? line;
            while ((line = ReadLine()) is not null)
            {
                object response;
                lock (Gate)
                {
                    try
                    {
                        using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 12 });
                        response = Handle(document.RootElement, models);
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine("Wheel backend failure: " + exception);
                        // Only WheelFailure messages reach the client. Other exceptions get the
                        // generic connection reply, and a failed cleanup overrides both.
                        WheelFailure? known = exception as WheelFailure;
                        try
                        {
                            Close();
                        }
                        catch (Exception cleanup)
                        {
                            known = new WheelFailure("cleanup", "Wheel lighting release could not be confirmed. Reconnect the wheel before enabling it again.");
                            Console.Error.WriteLine(cleanup);
                        }
                        response = known is null
                            ? new { status = "error", code = "connection", message = "The wheel lighting connection failed. Close other wheel lighting software and reconnect the wheel." }
                            : new { status = "error", code = known.Code, message = known.Message };
                    }
                }
                // The reply is written outside the lock, so the watchdog is not held up by console
                // output.
                Console.WriteLine(JsonSerializer.Serialize(response, WheelModels.Json));
                Console.Out.Flush();
            }
            lock (Gate)
            {
                // End of input releases the device before the clean exit.
                Close();
            }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Wheel backend stopped: " + exception);
            lock (Gate)
            {
                try
                {
                    Close();
                }
                catch (Exception cleanup)
                {
                    // Preserve the original process-level cause while also retaining cleanup diagnostics.
                    Console.Error.WriteLine(cleanup);
                }
            }
            return 1;
        }
    }
}
