/*
 * Tests the wheel LED service in two ways. Most tests start its built assembly with `dotnet exec`,
 * write requests to its standard input and read its output lines. One test runs Program.Main in
 * this process, with Console rewired to anonymous pipes and a recording transport standing in for
 * the wheel. Each test writes model files into its own temporary folder, which Dispose deletes.
 * Where a reply carries a "code" property, the tests compare that code instead of its "status".
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Zalsalio.WheelLeds;

namespace Zalsalio.Tests;

/// <summary>
/// Drives the built wheel LED service as its parent does: requests on standard input, one JSON
/// reply a line on standard output.
/// </summary>
public sealed class WheelLedServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so every test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("wheel-models-").FullName;

    /// <summary>
    /// All of the input is written and then standard input is closed, so the service reaches end of
    /// input and exits. Standard error is drained in the background before standard output is read
    /// to the end, so a full error pipe cannot stall the child. The method returns the exit code
    /// and the non-empty output lines.
    /// </summary>
    private static (int Exit, string[] Lines) Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("exec");
        // The service runs from the assembly that defines WheelModels, which is the same build
        // this test project references.
        start.ArgumentList.Add(typeof(WheelModels).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        errors.Wait();
        return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    private string Write(string name, string json)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// FLAGS is replaced per test. A value of 1 makes the model invalid at start-up, while 2 loads.
    /// </summary>
    private const string RaceHubModel = """{"modelId":"catalog-hub","name":"Hub","backend":"asetek-racehub","channelCount":3,"groups":[],"rpmCount":1,"flagCount":FLAGS,"raceHub":{"deviceClass":1,"manufacturer":2,"wheelType":0}}""";

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var (exit, lines) = Run("", "--self-test");
        Assert.Equal(0, exit);
        // The self-test must print exactly one line that names a positive number of checks.
        Assert.Matches(@"^Passed [1-9]\d* wheel protocol checks\.$", Assert.Single(lines));
    }

    [Fact]
    public void RequestsAreAnsweredOneLineEachUntilEndOfInput()
    {
        var (exit, lines) = Run(string.Join('\n',
            """{"kind":"discover"}""",
            """{"kind":"open","deviceId":"wheel-unknown"}""",
            """{"kind":"frame","pixels":"AAAA"}""",
            """{"kind":"close"}""",
            """{"kind":"dance"}""",
            "not json") + "\n");
        Assert.Equal(0, exit);
        var replies = lines.Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal(6, replies.Length);
        // No wheel is attached here, so discovery finds none and the open rediscovers in vain.
        Assert.Equal("ok", replies[0].GetProperty("status").GetString());
        Assert.Equal(0, replies[0].GetProperty("candidates").GetArrayLength());
        // The five replies after discover answer open, frame, close, the unknown kind "dance" and
        // the unparsable line, in that order. A close with nothing open still answers "ok".
        string[] codes = [.. replies[1..].Select(reply => (reply.TryGetProperty("code", out var code) ? code : reply.GetProperty("status")).GetString()!)];
        Assert.Equal(["selection", "connection", "ok", "protocol", "connection"], codes);
    }

    /// <summary>Records the reports a wheel session writes, in place of the wheel's HID device.</summary>
    private sealed class RecordingTransport : IWheelReportTransport
    {
        internal readonly List<byte[]> Reports = [];
        internal bool Disposed;
        /// <summary>
        /// Each report is cloned, so a writer that reuses its buffer cannot change what was
        /// recorded.
        /// </summary>
        public void WriteReport(byte[] report) => Reports.Add((byte[])report.Clone());
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task AnOpenedWheelIsLitByFramesAndBlankedOnCloseOrWhenFramesStop()
    {
        var model = WheelModels.Load(null, null).Single(model => model.ModelId == "precision-sim-engineering-gpx-plus");
        var wheels = new List<RecordingTransport>();
        // The candidate stands where discover puts a GPX+ found on a HID device path.
        var deviceId = WheelModels.DeviceId(model, "/dev/hidraw-test");
        // Registering the candidate directly lets open find it without discovery. Each open calls
        // the factory, so wheels[n] is the transport of the (n+1)th open.
        Program.Candidates[deviceId] = new WheelCandidate(deviceId, model, () =>
        {
            wheels.Add(new RecordingTransport());
            return new PremiumHidWheelOutput(model, wheels[^1]);
        });
        var (standardIn, standardOut) = (Console.In, Console.Out);
        using var input = new AnonymousPipeServerStream(PipeDirection.Out);
        using var output = new AnonymousPipeServerStream(PipeDirection.In);
        // The console is swapped before Main starts, so the service reads and writes only these
        // pipes.
        Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
        Console.SetOut(new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, output.ClientSafePipeHandle)));
        try
        {
            var main = Task.Run(() => Program.Main([]));
            var (requests, replies) = (new StreamWriter(input) { AutoFlush = true }, new StreamReader(output));
            string Code(object request)
            {
                requests.WriteLine(JsonSerializer.Serialize(request));
                var reply = JsonDocument.Parse(replies.ReadLine()!).RootElement;
                return (reply.TryGetProperty("code", out var code) ? code : reply.GetProperty("status")).GetString()!;
            }
            object open = new { kind = "open", deviceId }, close = new { kind = "close" };
            object Frame(byte[] pixels) => new { kind = "frame", pixels = Convert.ToBase64String(pixels) };
            // 63 bytes gives three per light for the GPX+'s 21 lights. The lit frame holds the
            // values 1 to 63.
            byte[] black = new byte[63], lit = [.. Enumerable.Range(1, 63).Select(value => (byte)value)];
            // After close no wheel is open, so the last frame is answered "connection".
            Assert.Equal(["ok", "ok", "ok", "connection"], new[] { open, Frame(lit), close, Frame(lit) }.Select(Code));
            var blank = PremiumWheelPackets.EncodeHidReports(model, black);
            // Opening writes a blank frame, the frame request writes the lit one, and close blanks
            // the wheel again.
            byte[][] written = [.. blank, .. PremiumWheelPackets.EncodeHidReports(model, lit), .. blank];
            Assert.Equal(written, wheels[0].Reports);
            Assert.True(wheels[0].Disposed);
            // A 6-byte frame is the wrong length and is refused as "protocol". The second open
            // takes the third transport, wheels[2].
            Assert.Equal(["ok", "protocol", "ok"], new[] { open, Frame(lit[..6]), open }.Select(Code));
            // With no frame for the watchdog's 0.9 s, the wheel is blanked and released.
            for (var waited = 0; waited < 50 && !wheels[2].Disposed; waited++) Thread.Sleep(100);
            // The third wheel sees only the blank written on open and the blank written when the
            // watchdog fires.
            Assert.Equal([.. blank, .. blank], wheels[2].Reports);
            Assert.True(wheels[2].Disposed);
            Assert.Equal("connection", Code(Frame(lit)));
            // Closing the request pipe gives Main end of input, so it returns 0.
            input.Dispose();
            Assert.Equal(0, await main);
        }
        finally
        {
            // This runs again in finally, so Main is not left waiting on input when an assertion
            // fails.
            input.Dispose();
            Console.SetIn(standardIn);
            Console.SetOut(standardOut);
        }
    }

    [Fact]
    public void ArgumentsAndModelPlacesAreCheckedAtStart()
    {
        // A missing option value, an unknown option and a repeated option each exit with code 2.
        Assert.Equal(2, Run("", "--models-dir").Exit);
        Assert.Equal(2, Run("", "--colour", "red").Exit);
        Assert.Equal(2, Run("", "--models-dir", folder, "--models-dir", folder).Exit);
        // A model with an odd flag count is refused before any request is read.
        var catalog = Write("catalog.txt", "[" + RaceHubModel.Replace("FLAGS", "1") + "]");
        var refused = Run("""{"kind":"discover"}""" + "\n", "--models-dir", folder, "--catalog-models", catalog);
        // The refusal exits with code 1 and writes no reply, even though a discover request was
        // sent.
        Assert.Equal((1, 0), (refused.Exit, refused.Lines.Length));
    }

    [Fact]
    public void LoaderReadsBothPlacesAndRefusesAnInvalidModel()
    {
        Write("dir.json", """{"modelId":"dir-model","name":"Dir","backend":"pse-gpx","channelCount":21,"groups":[],"vendorId":1,"productId":2}""");
        var catalog = Write("catalog.txt", "[" + RaceHubModel.Replace("FLAGS", "2") + "]");
        var models = WheelModels.Load(folder, catalog);
        // Directory models come first, followed by the catalog's models.
        Assert.Equal(["dir-model", "catalog-hub"], models.Select(model => model.ModelId));
        Assert.Equal(new RaceHubMatch(1, 2, 0), models[1].RaceHub);
        // The premium validator refuses a GPX+ model file without its 21 lights (the RaceHub one
        // refuses at the program's start, above).
        Write("dir.json", """{"modelId":"dir-model","name":"Dir","backend":"pse-gpx","channelCount":24,"groups":[],"vendorId":1,"productId":2}""");
        // An invalid directory model makes Load throw a WheelFailure with the code "selection".
        Assert.Equal("selection", Assert.Throws<WheelFailure>(() => WheelModels.Load(folder, null)).Code);
    }

    /// <summary>
    /// The delete is recursive, so the model files and the catalog go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);
}
