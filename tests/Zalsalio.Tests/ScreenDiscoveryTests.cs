/*
 * Starts the built screen service out of process and checks its command-line replies, and calls
 * the USB topology reader in process. ScreenService.Start launches the service through dotnet exec
 * with the USB library path in its environment. Run feeds it an empty setup and collects its
 * standard output once it exits, and Reply parses the first output line as JSON. Tests in the
 * collection run one at a time because a second running copy only replies busy.
 */
using System.Diagnostics;
using System.Text.Json;
using Zalsalio.Screens;

namespace Zalsalio.Tests;

/// <summary>
/// Runs the built screen service as its parent does, against the stand-in USB screen
/// (stubs/usb-screen) that the build places beside it. One service runs per session, so every
/// class that starts it joins this collection and none runs in parallel with another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ScreenService
{
    public const string Name = "screen service";
    public const string StandInId = "native-281B5A1E3B38E138B923D712D2FFBD94";

    public static Process Start(string[] args, string? library = null, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in (string[])["exec", Path.Combine(AppContext.BaseDirectory, "Zalsalio.Screens.dll"), .. args]) start.ArgumentList.Add(argument);
        start.Environment["ZALSALIO_SCREEN_LIBUSB_PATH"] = library ?? Path.Combine(AppContext.BaseDirectory, "usb-screen.so");
        start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        // Extra variables are applied last, so they override the two set above.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        var process = Process.Start(start)!;
        // Standard error is read and discarded in the background so a full pipe cannot stall the
        // child.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Sends an empty setup and no pixels, then returns the exit code and the replies.
    /// </summary>
    public static (int Exit, string Output) Run(params string[] args) => Run(args, null);

    public static (int Exit, string Output) Run(string[] args, string? library)
    {
        using var process = Start(args, library);
        // Sixteen zero bytes are two 8-byte length prefixes of zero: the empty setup and the empty
        // pixel block. The write can throw IOException when the service has already exited and
        // closed its input.
        try { process.StandardInput.BaseStream.Write(new byte[16]); process.StandardInput.Close(); }
        catch (IOException) { }
        // Output is read to its end before waiting, so the child never blocks on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30_000));
        return (process.ExitCode, output);
    }

    public static JsonElement Reply(string output) => JsonDocument.Parse(output.Split('\n')[0]).RootElement;
}

[Collection(ScreenService.Name)]
public sealed class ScreenDiscoveryTests
{
    [Fact]
    public void SelfTestPassesEveryProtocolCheck()
    {
        var (exit, output) = ScreenService.Run("--self-test");
        Assert.Equal(0, exit);
        // The output must be exactly that one line, ending in a newline.
        Assert.Matches(@"^Passed \d+ native screen protocol checks\.\n$", output);
    }

    [Fact]
    public void EnumerateListsTheStandInScreenAndOffersModelsForAnUnknownId()
    {
        var devices = ScreenService.Reply(ScreenService.Run("--enumerate", ScreenService.StandInId).Output);
        Assert.Equal("devices", devices.GetProperty("type").GetString());
        var screen = Assert.Single(devices.GetProperty("devices").EnumerateArray());
        Assert.Equal((ScreenService.StandInId, "sim-lab", 800, 480), (screen.GetProperty("DeviceId").GetString(),
            screen.GetProperty("ModelId").GetString(), screen.GetProperty("Width").GetInt32(), screen.GetProperty("Height").GetInt32()));
        // An id the service does not recognise gets model choices instead of a device list, and
        // omitting the id exits with code 2.
        Assert.Equal("modelChoices", ScreenService.Reply(ScreenService.Run("--enumerate", "native-unknown").Output).GetProperty("type").GetString());
        Assert.Equal(2, ScreenService.Run("--enumerate").Exit);
    }

    [Fact]
    public void ARelativeUsbLibraryPathIsRefusedAndItsScreensAreNotListed()
    {
        // Given a relative library path, the run still exits 0 but replies with model choices,
        // just as it does for an unknown id.
        var (exit, output) = ScreenService.Run(["--enumerate", ScreenService.StandInId], "usb-screen.so");
        Assert.Equal((0, "modelChoices"), (exit, ScreenService.Reply(output).GetProperty("type").GetString()));
    }

    [Fact]
    public void ASecondCopyWhileOneRunsRepliesBusy()
    {
        // The first copy waits for its setup, holding the service's marker until its input closes.
        using var first = ScreenService.Start(["--enumerate", ScreenService.StandInId]);
        Mutex? marker = null;
        // Polls up to 300 times at 100 ms, about thirty seconds, for the first copy's named mutex;
        // the handle is dropped at once because only its existence matters.
        for (var waited = 0; waited < 300 && !Mutex.TryOpenExisting(@"Local\io.github.screenowner.zalsalio.screen-service", out marker); waited++) Thread.Sleep(100);
        marker?.Dispose();
        var (exit, output) = ScreenService.Run("--enumerate", ScreenService.StandInId);
        // Closing the first copy's input lets it finish before the assertion runs.
        first.StandardInput.Close();
        first.WaitForExit(30_000);
        Assert.Equal((0, "busy"), (exit, ScreenService.Reply(output).GetProperty("type").GetString()));
    }

    [Fact]
    public void HardwareListAndReportReplyAnErrorOffWindows()
    {
        foreach (string[] args in new[] { new[] { "--hardware-list" }, ["--hardware-report", "hardware-0"] })
        {
            var (exit, output) = ScreenService.Run(args);
            Assert.Equal((1, "error"), (exit, ScreenService.Reply(output).GetProperty("type").GetString()));
        }
    }

    [Fact]
    public void UsbTopologyReportsTheParentHubAndAtMostSixteenSiblings()
    {
        static string Json(object value) => JsonSerializer.Serialize(value);
        // Nineteen devices of vendor 0x1234 with product ids 0 to 18, plus one device of another
        // vendor.
        var devices = Enumerable.Range(0, 19).Select(i => new DeviceUsbTopology.Device($@"USB\VID_1234&PID_{i:X4}\{i}", 0x1234, i, "", "usb")).ToList();
        devices.Add(new(@"USB\VID_2222&PID_0001\ELSEWHERE", 0x2222, 1, "", "usb"));
        // Device 0 has no parent hub, the other vendor's device sits on a root hub, and all the
        // rest share one hub whose id carries VID 05E3 and PID 0610.
        string? Hub(string instance) => instance switch
        {
            @"USB\VID_1234&PID_0000\0" => null,
            @"USB\VID_2222&PID_0001\ELSEWHERE" => @"USB\ROOT_HUB30\1",
            _ => @"USB\VID_05E3&PID_0610\HUB",
        };
        Assert.Equal("""{"parentHubState":"unavailable"}""", Json(DeviceUsbTopology.Read(@"USB\VID_1234&PID_0000\0", devices, Hub, false)));
        Assert.Equal("""{"parentHubState":"unavailable"}""", Json(DeviceUsbTopology.Read(@"USB\VID_2222&PID_0001\ELSEWHERE", devices, Hub, false)));
        // The selected instance is written in lower case yet still matches, and the hub's vendor
        // and product come from its instance id.
        var topology = JsonDocument.Parse(Json(DeviceUsbTopology.Read(@"usb\vid_1234&pid_0001\1", devices, Hub, false))).RootElement;
        Assert.Equal(("included", 0x05E3, 0x0610), (topology.GetProperty("parentHubState").GetString(),
            topology.GetProperty("parentHub").GetProperty("vendorId").GetInt32(), topology.GetProperty("parentHub").GetProperty("productId").GetInt32()));
        // Seventeen devices share the hub besides the selected one (matched in any case): sixteen are listed.
        var siblings = topology.GetProperty("siblingDevices").EnumerateArray().Select(d => d.GetProperty("productId").GetInt32()).ToArray();
        // Siblings are products 2 to 18, seventeen in all; the first sixteen are kept in order and
        // product 18 is dropped.
        Assert.Equal(Enumerable.Range(2, 16), siblings);
        Assert.True(topology.GetProperty("truncated").GetBoolean());
        // With only devices 0 to 3, the siblings are products 2 and 3, so nothing is cut.
        var few = JsonDocument.Parse(Json(DeviceUsbTopology.Read(@"USB\VID_1234&PID_0001\1", devices.Take(4).ToList(), Hub, false))).RootElement;
        Assert.False(few.GetProperty("truncated").GetBoolean());
        // Passing true as the last argument marks the result truncated even for the short list.
        Assert.True(JsonDocument.Parse(Json(DeviceUsbTopology.Read(@"USB\VID_1234&PID_0001\1", devices.Take(4).ToList(), Hub, true))).RootElement.GetProperty("truncated").GetBoolean());
    }
}
