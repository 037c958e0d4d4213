using System.Diagnostics;
using System.Text.Json;
using Zalsalio.WheelLeds;

namespace Zalsalio.Tests;

/// <summary>
/// Drives the built wheel LED service as its parent does: requests on standard input, one JSON
/// reply a line on standard output.
/// </summary>
public sealed class WheelLedServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("wheel-models-").FullName;

    private static (int Exit, string[] Lines) Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("exec");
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

    private const string RaceHubModel = """{"modelId":"catalog-hub","name":"Hub","backend":"asetek-racehub","channelCount":3,"groups":[],"rpmCount":1,"flagCount":FLAGS,"raceHub":{"deviceClass":1,"manufacturer":2,"wheelType":0}}""";

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var (exit, lines) = Run("", "--self-test");
        Assert.Equal(0, exit);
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
        string[] codes = [.. replies[1..].Select(reply => (reply.TryGetProperty("code", out var code) ? code : reply.GetProperty("status")).GetString()!)];
        Assert.Equal(["selection", "connection", "ok", "protocol", "connection"], codes);
    }

    [Fact]
    public void ArgumentsAndModelPlacesAreCheckedAtStart()
    {
        Assert.Equal(2, Run("", "--models-dir").Exit);
        Assert.Equal(2, Run("", "--colour", "red").Exit);
        Assert.Equal(2, Run("", "--models-dir", folder, "--models-dir", folder).Exit);
        Write("dir.json", """{"modelId":"dir-model","name":"Dir","backend":"standard-hid","channelCount":1,"groups":[]}""");
        var catalog = Write("catalog.txt", "[" + RaceHubModel.Replace("FLAGS", "2") + "]");
        var served = Run("""{"kind":"discover"}""" + "\n", "--models-dir", folder, "--catalog-models", catalog);
        Assert.Equal((0, """{"status":"ok","candidates":[]}"""), (served.Exit, Assert.Single(served.Lines)));
        // A model with an odd flag count is refused before any request is read.
        Write("catalog.txt", "[" + RaceHubModel.Replace("FLAGS", "1") + "]");
        var refused = Run("""{"kind":"discover"}""" + "\n", "--models-dir", folder, "--catalog-models", catalog);
        Assert.Equal((1, 0), (refused.Exit, refused.Lines.Length));
    }

    [Fact]
    public void LoaderReadsBothPlacesAndRefusesAnInvalidModel()
    {
        Write("dir.json", """{"modelId":"dir-model","name":"Dir","backend":"pse-gpx","channelCount":21,"groups":[],"vendorId":1,"productId":2}""");
        var catalog = Write("catalog.txt", "[" + RaceHubModel.Replace("FLAGS", "2") + "]");
        var models = WheelModels.Load(folder, catalog);
        Assert.Equal(["dir-model", "catalog-hub"], models.Select(model => model.ModelId));
        Assert.Equal(new RaceHubMatch(1, 2, 0), models[1].RaceHub);
        // The premium validator refuses a GPX+ model file without its 21 lights (the RaceHub one
        // refuses at the program's start, above).
        Write("dir.json", """{"modelId":"dir-model","name":"Dir","backend":"pse-gpx","channelCount":24,"groups":[],"vendorId":1,"productId":2}""");
        Assert.Equal("selection", Assert.Throws<WheelFailure>(() => WheelModels.Load(folder, null)).Code);
    }

    public void Dispose() => Directory.Delete(folder, true);
}
