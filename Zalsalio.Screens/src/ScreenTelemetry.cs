using System.Text;
using System.Text.Json;

namespace Zalsalio.Screens;

/// <summary>
/// Samples what the session watches and replies it to the parent as
/// {"type":"telemetry","data":"&lt;base64 JSON&gt;"}.
/// </summary>
internal static class ScreenTelemetry
{
    /// <summary>
    /// The pause between the delayed frames; it matches the loop's background polling.
    /// </summary>
    private const int FrameInterval = 250;

    private static string? sample;

    /// <summary>
    /// Background frames that ScreenSource held back while a stop or a message was pending.
    /// </summary>
    internal static readonly List<byte[]> HeldFrames = [];

    internal static bool Sample(out string? json, string[] rules, string[] inputDevices)
    {
        sample = json = rules.Length + inputDevices.Length == 0 ? null : JsonSerializer.Serialize(new
        {
            rules,
            inputDevices = inputDevices.Select(path => new { path, present = File.Exists(path) })
        });
        return json != null;
    }

    /// <summary>
    /// Replies the given telemetry, or the last sample when given none; with no sample nothing is
    /// sent.
    /// </summary>
    internal static void Send(IScreenOutput output, string? base64)
    {
        base64 ??= sample == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(sample));
        if (base64 != null) Program.Reply(new { type = "telemetry", data = base64 });
    }

    internal static bool Unsupported(string procedure, out string? reason)
    {
        reason = sample == null ? procedure + " has no telemetry: the setup watches no rules or input devices." : null;
        return reason != null;
    }

    /// <summary>
    /// The held-back frames, which the output shows before the telemetry goes out.
    /// </summary>
    internal static IEnumerable<byte[]> DelayFrames()
    {
        byte[][] frames = [.. HeldFrames];
        HeldFrames.Clear();
        return frames;
    }

    internal static void Delay() => Thread.Sleep(FrameInterval);
}
