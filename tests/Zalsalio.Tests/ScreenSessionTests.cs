using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Zalsalio.Screens;

namespace Zalsalio.Tests;

/// <summary>
/// Runs --start on the stand-in screen as the parent does: the setup and the pixel block on standard
/// input, then 8-byte runtime messages. Frames are filled with one byte value each.
/// </summary>
[Collection(ScreenService.Name)]
public sealed class ScreenSessionTests : IDisposable
{
    /// <summary>
    /// One 800 × 480 frame at two bytes per pixel: 768,000 bytes.
    /// </summary>
    private const int FrameBytes = 800 * 480 * 2;
    /// <summary>
    /// Each test instance gets its own folder, so frame and backlight files never carry over
    /// between tests.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("screen-session-").FullName;
    private Process? service;

    private string FramePath => Path.Combine(folder, "frame.bin");
    private string BacklightPath => Path.Combine(folder, "backlight.txt");

    private void Start(string setup, params byte[] frames)
    {
        service = ScreenService.Start(["--start", ScreenService.StandInId, "sim-lab"], environment: new Dictionary<string, string>
        {
            ["ZALSALIO_STUB_SCREEN_FRAME"] = FramePath,
            ["ZALSALIO_STUB_SCREEN_BACKLIGHT"] = BacklightPath
        });
        byte[] state = Encoding.UTF8.GetBytes(setup);
        byte[] length = new byte[8];
        Stream input = service.StandardInput.BaseStream;
        BinaryPrimitives.WriteUInt64LittleEndian(length, (ulong)state.Length);
        input.Write(length);
        input.Write(state);
        // The pixel block holds one whole frame per byte value given; for example, two values give
        // a 1,536,000-byte block.
        BinaryPrimitives.WriteUInt64LittleEndian(length, (ulong)(frames.Length * FrameBytes));
        input.Write(length);
        foreach (byte value in frames) input.Write(Enumerable.Repeat(value, FrameBytes).ToArray());
        input.Flush();
    }

    private void Send(string message)
    {
        // The message is padded with spaces to 8 bytes but never cut, so it must be eight
        // characters or fewer; the quoted turbo1 and output messages are exactly eight.
        service!.StandardInput.BaseStream.Write(Encoding.UTF8.GetBytes(message.PadRight(8)));
        service.StandardInput.BaseStream.Flush();
    }

    private JsonElement Next()
    {
        // A reply missing for twenty seconds throws, and end of output throws EndOfStreamException
        // instead of parsing null.
        string? line = service!.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).Result;
        return JsonDocument.Parse(line ?? throw new EndOfStreamException()).RootElement;
    }

    private void Expect(params string[] types)
    {
        foreach (string type in types) Assert.Equal(type, Next().GetProperty("type").GetString());
    }

    private void ExpectError(string message)
    {
        JsonElement reply = Next();
        Assert.Equal(("error", message), (reply.GetProperty("type").GetString(), reply.GetProperty("message").GetString()));
    }

    private int Exit()
    {
        // Closing input ends the session; the exit code is read once the process exits within
        // twenty seconds.
        service!.StandardInput.Close();
        Assert.True(service.WaitForExit(20_000));
        return service.ExitCode;
    }

    /// <summary>
    /// True only when the file holds exactly one frame with every byte equal to value, so a missing
    /// or partly written file gives false.
    /// </summary>
    private bool Shows(byte value) => File.Exists(FramePath) && File.ReadAllBytes(FramePath) is { Length: FrameBytes } frame &&
        frame.All(b => b == value);

    private void WaitUntilShown(byte value)
    {
        // Polls up to 100 times at 50 ms, about five seconds.
        for (int waited = 0; waited < 100 && !Shows(value); waited++) Thread.Sleep(50);
        Assert.True(Shows(value));
    }

    private (int ModeId, ulong Revision) Updated()
    {
        JsonElement reply = Next();
        Assert.Equal("updated", reply.GetProperty("type").GetString());
        return (reply.GetProperty("modeId").GetInt32(), reply.GetProperty("revision").GetUInt64());
    }

    [Fact]
    public void ModesAreShownByNumberAndASilentParentEndsTheSession()
    {
        // Two modes: mode 0 shows the frame of 1s and mode 1 the frame of 2s.
        Start("""{"modes":2}""", 1, 2);
        Expect("started", "running");
        Assert.True(Shows(1));
        Assert.Equal("96", File.ReadAllText(BacklightPath).Trim());
        // With no background or process, nothing but the input wakes the session: it does not spin.
        Thread.Sleep(300);
        // Processor time over a one-second idle spell must stay under half a second.
        TimeSpan busy = service!.TotalProcessorTime;
        Thread.Sleep(1000);
        Assert.True(service.TotalProcessorTime - busy < TimeSpan.FromMilliseconds(500));
        Send("1");
        Assert.Equal((1, 1UL), Updated());
        Assert.True(Shows(2));
        // Mode 7 does not exist: the reply repeats the mode shown and nothing is drawn.
        DateTime drawn = File.GetLastWriteTimeUtc(FramePath);
        Send("7");
        Assert.Equal((1, 1UL), Updated());
        Assert.Equal(drawn, File.GetLastWriteTimeUtc(FramePath));
        // Five seconds without a message: the timed-out read is no message, and the session ends.
        ExpectError("The app stopped talking to the screen.");
        Assert.True(service.WaitForExit(20_000));
        // The session leaves the screen cleared to zeros when it ends.
        Assert.True(Shows(0));
    }

    [Fact]
    public void SigtermRepliesTheStopAndClearsTheScreen()
    {
        Start("{}", 1);
        Expect("started", "running");
        // A SIGTERM from outside gets the same stop reply and clearing as a silent parent.
        Process.Start("kill", ["-TERM", service!.Id.ToString()])!.WaitForExit();
        ExpectError("The app stopped talking to the screen.");
        Assert.True(service.WaitForExit(20_000));
        Assert.True(Shows(0));
    }

    [Fact]
    public void TurboOneWritesTheMarkerAndTurboTwoIsRefused()
    {
        string mark = Path.Combine(folder, "turbo.mark");
        Start(JsonSerializer.Serialize(new { turboMark = mark }), 1);
        Expect("started", "running");
        // turbo1 raises the revision to 1 while keeping mode 0, and creates the marker file named
        // in the setup.
        Send("\"turbo1\"");
        Assert.Equal((0, 1UL), Updated());
        Assert.True(File.Exists(mark));
        Send("\"turbo2\"");
        ExpectError("The Turbo middle-screen setting is unsupported.");
        Assert.Equal(1, Exit());
    }

    [Fact]
    public void WatchedRulesAndDevicesAreSentAsTelemetryAtStartAndOnOutputUntilTheInputCloses()
    {
        Start("""{"rules":["pit-limiter"],"inputDevices":["/dev/hidraw-absent"]}""", 1);
        Expect("started");
        string Telemetry()
        {
            JsonElement reply = Next();
            Assert.Equal("telemetry", reply.GetProperty("type").GetString());
            return Encoding.UTF8.GetString(Convert.FromBase64String(reply.GetProperty("data").GetString()!));
        }
        // The first sample arrives between started and running, and an absent device is listed
        // with present set to false.
        string sample = Telemetry();
        Assert.Equal("""{"rules":["pit-limiter"],"inputDevices":[{"path":"/dev/hidraw-absent","present":false}]}""", sample);
        Expect("running");
        Send("\"output\"");
        // An output message makes the service resend the same sample.
        Assert.Equal(sample, Telemetry());
        Assert.Equal(1, Exit());
        // The error reply stays buffered on standard output after the exit, so it can still be
        // read.
        ExpectError("The app stopped talking to the screen.");
        Assert.True(Shows(0));
    }

    [Fact]
    public void ABackgroundFrameIsShownUntilItsAppExitsThenTheForegroundIsRestoredOrTheRestoreFails()
    {
        string source = Path.Combine(folder, "source.bin"), file = Path.Combine(folder, "background.bin");
        File.WriteAllBytes(source, Enumerable.Repeat((byte)9, FrameBytes).ToArray());
        string setup = JsonSerializer.Serialize(new
        {
            modes = 2,
            background = new
            {
                procedure = "dashboard()",
                mode = 0,
                // The app writes its whole frame at once (a rename), keeps running a moment and exits.
                command = new[] { "sh", "-c", $"sleep 0.3; cp {source} {file}.new && mv {file}.new {file}; sleep 1" },
                file
            }
        });
        Start(setup, 1, 2);
        Expect("started", "running");
        // The background app's frame of 9s replaces mode 0's frame.
        WaitUntilShown(9);
        // The background's polling wakes the session several times while one message is awaited.
        Send("1");
        Assert.Equal(1, Updated().ModeId);
        Assert.True(Shows(2));
        // When the background app exits, a restored reply names mode 1, the mode chosen last.
        JsonElement restored = Next();
        Assert.Equal(("restored", 1), (restored.GetProperty("type").GetString(), restored.GetProperty("modeId").GetInt32()));
        Send("0");
        Assert.Equal(0, Updated().ModeId);
        Assert.True(Shows(1));
        Assert.Equal(1, Exit());

        // Deleting the file makes WaitUntilShown wait for this run's app to write it again. This
        // session has no pixel block, which only a background allows.
        File.Delete(file);
        Start(setup);
        Expect("started", "running");
        WaitUntilShown(9);
        Expect("restoreFailed");
        Assert.Equal(0, Exit());
    }

    [Fact]
    public void ABackgroundFrameHeldBackWhileAMessageIsPendingIsDrawnByTheNextPoll()
    {
        string file = Path.Combine(folder, "background.bin");
        // An in-process session with a two-byte pixel block and a background app that exits at
        // once.
        ScreenSession session = Run(JsonSerializer.Serialize(new
        {
            background = new { procedure = "dashboard()", mode = 0, command = new[] { "true" }, file }
        }), new byte[2]);
        File.WriteAllBytes(file, [9, 9]);
        // With skipPhysical true the ready frame is not returned; the next ordinary poll returns
        // it.
        Assert.Null(ScreenSource.Poll(session, skipPhysical: true));
        Assert.Equal([9, 9], ScreenSource.Poll(session)?.Pixels);
    }

    [Fact]
    public void TheDurableIntentClearsTheScreenAndSwitchesItOff()
    {
        // An off intent makes the session exit 0 on its own, with the screen cleared and the
        // backlight at 0.
        Start("""{"off":true}""", 1);
        Expect("started", "running");
        Assert.True(service!.WaitForExit(20_000));
        Assert.Equal(0, service.ExitCode);
        Assert.True(Shows(0));
        Assert.Equal("0", File.ReadAllText(BacklightPath).Trim());
    }

    [Fact]
    public void SetupsOutsideTheFormatAreRefused()
    {
        // A setup with zero modes is refused, though started is still sent before the error.
        Start("""{"modes":0}""", 1);
        Expect("started");
        ExpectError("The screen setup is invalid.");
        Assert.Equal(1, Exit());
        // An empty setup means the defaults: one mode.
        Assert.Single(Run("", new byte[2]).Pixels);
        // Refused: text that is not a JSON object or does not parse, a wrong-case or unknown
        // property, 17 modes, top-level mode 1, turbo 2, a procedure other than dashboard(), a
        // background mode past the only mode, an empty command and a missing file.
        string[] refused =
        [
            "[]", "null", "{", """{"Modes":1}""", """{"extra":1}""", """{"modes":17}""", """{"mode":1}""", """{"turbo":2}""",
            """{"background":{"procedure":"dashboard","mode":0,"command":["app"],"file":"f"}}""",
            """{"background":{"procedure":"dashboard()","mode":1,"command":["app"],"file":"f"}}""",
            """{"background":{"procedure":"dashboard()","mode":0,"command":[],"file":"f"}}""",
            """{"background":{"procedure":"dashboard()","mode":0,"command":["app"]}}"""
        ];
        foreach (string setup in refused)
            Assert.Equal("The screen setup is invalid.", Assert.Throws<InvalidDataException>(() => Run(setup, new byte[2])).Message);
        // Two modes need a pixel block that splits evenly; only a background may leave it empty.
        Assert.Throws<InvalidDataException>(() => Run("""{"modes":2}""", new byte[3]));
        Assert.Throws<InvalidDataException>(() => Run("{}", []));
    }

    /// <summary>
    /// Runs a session in process with no-op callbacks and discards the out values.
    /// </summary>
    private static ScreenSession Run(string setup, byte[] pixels) =>
        ScreenWork.Run(Encoding.UTF8.GetBytes(setup), new byte[8], pixels, out _, () => { }, out _, () => { }, () => { }, () => { });

    [Fact]
    public void TheRuntimeMessageConverterRefusesWhatItDoesNotKnow()
    {
        // 256, -1 and 1.5 are refused as numbers, turbo, turboX and outputs as strings, and an
        // object and a boolean outright.
        foreach (string message in new[] { "256", "-1", "1.5", "\"turbo\"", "\"turboX\"", "\"outputs\"", "{}", "true" })
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ScreenRuntimeMessage>(message.PadRight(8)));
    }

    public void Dispose()
    {
        // A test that failed midway may leave the service running, so it is killed before the
        // folder is deleted.
        if (service is { HasExited: false }) service.Kill();
        service?.Dispose();
        Directory.Delete(folder, true);
    }
}
