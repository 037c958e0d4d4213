using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using HidSharp;

namespace Zalsalio.Screens;

/// <summary>
/// The screen session that --start runs: its setup, its modes, its background app and what it
/// publishes to the parent.
/// </summary>
internal static class ScreenWork
{
    private static readonly JsonSerializerOptions SetupOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// The setup: a camelCase JSON object whose fields are all optional; an empty setup means the
    /// defaults.
    /// </summary>
    private sealed record Setup(int Modes = 1, int Mode = 0, bool Remote = false, bool Off = false,
        bool SignalLost = false, byte Turbo = 0, string? TurboMark = null, ScreenBackground? Background = null,
        string[]? Rules = null, string[]? InputDevices = null);

    /// <summary>
    /// Parses the setup, splits the pixel block into one frame a mode and starts the background app.
    /// </summary>
    internal static ScreenSession Run(byte[] state, byte[] message, byte[] pixels, out bool signalWasLost,
        Action restored, out bool durableIntent, Action check, Action clear, Action off)
    {
        Setup? setup;
        try { setup = state.Length == 0 ? new() : JsonSerializer.Deserialize<Setup>(state, SetupOptions); }
        catch (JsonException) { setup = null; }
        ScreenBackground? background = setup?.Background;
        // The pixel block holds Modes frames of equal size, and may be empty only when a background
        // app draws.
        if (setup == null || setup.Modes is < 1 or > 16 || setup.Mode < 0 || setup.Mode >= setup.Modes ||
            setup.Turbo > 1 || pixels.Length % setup.Modes != 0 || (pixels.Length == 0 && background == null) ||
            (background != null && (background.Procedure is not { Length: > 2 } || !background.Procedure.EndsWith("()") ||
                background.Mode < 0 || background.Mode >= setup.Modes || background.Command is not [{ Length: > 0 }, ..] ||
                string.IsNullOrEmpty(background.File))))
        {
            throw new InvalidDataException("The screen setup is invalid.");
        }
        int size = pixels.Length / setup.Modes;
        byte[][] frames = [.. Enumerable.Range(0, setup.Modes).Select(index => pixels[(index * size)..((index + 1) * size)])];
        var session = new ScreenSession(setup.Remote)
        {
            Pixels = [.. frames],
            ForegroundPixels = frames,
            CurrentMode = setup.Mode,
            Background = background,
            BackgroundMode = background?.Mode ?? -1,
            TurboMode = setup.Turbo,
            TurboMarkPath = setup.TurboMark,
            TurboStored = setup.TurboMark != null && File.Exists(setup.TurboMark),
            DurableIntent = setup.Off,
            Rules = setup.Rules ?? [],
            InputDevices = setup.InputDevices ?? []
        };
        if (background != null) session.ActiveProcess = ScreenProcess.Start(background.Command);
        signalWasLost = setup.SignalLost;
        durableIntent = setup.Off;
        return session;
    }

    /// <summary>
    /// Numbers a published update with the session's next revision.
    /// </summary>
    internal static ScreenUpdate Remember(ScreenSession session, ScreenUpdate update) =>
        update with { Revision = ++session.Revision };

    /// <summary>
    /// The update of the mode shown, with its frame as the session holds it.
    /// </summary>
    internal static ScreenUpdate Current(ScreenSession session) => new(session.Pixels[session.CurrentMode],
        session.CurrentMode, ScreenDisplay.State(session.CurrentMode, session.TurboMode));

    /// <summary>
    /// Begins the output if needed and draws the current mode, with the background's frame taken
    /// fresh where it owns the mode. A mode with no frame yet is not drawn.
    /// </summary>
    internal static void WriteWithFreshPixels(IScreenOutput output, ScreenSession session, Action check)
    {
        if (!output.Started) output.Begin();
        if (session.RefreshRequired) ScreenSource.Poll(session);
        if (session.Pixels[session.CurrentMode].Length == 0) return;
        check();
        output.Frame(session.Pixels[session.CurrentMode]);
    }

    /// <summary>
    /// Shows another mode. False for the current mode or one without a frame; 255, the null message,
    /// ends the session.
    /// </summary>
    internal static bool Navigate(ScreenSession session, byte mode, Func<ScreenUpdate?> poll)
    {
        if (mode == byte.MaxValue) throw new ScreenFailure("The app stopped talking to the screen.");
        if (mode == session.CurrentMode || mode >= session.Pixels.Length || session.Pixels[mode].Length == 0) return false;
        session.CurrentMode = mode;
        poll();
        return true;
    }

    /// <summary>
    /// Applies and records a Turbo setting, and returns the revision that will carry it.
    /// </summary>
    internal static uint StoreTurbo(ScreenSession session, byte turbo, ulong? revision)
    {
        session.TurboMode = turbo;
        session.TurboStored = true;
        return (uint)(revision ?? 0) + 1;
    }

    /// <summary>
    /// Takes back a Turbo setting whose marker could not be written. Only a change between 0 and 1
    /// is stored, so the setting before it is the other one.
    /// </summary>
    internal static void RevertTurbo(ScreenSession session, byte turbo, int modeId, bool hadTurbo, byte? previous)
    {
        session.TurboMode = (byte)(turbo ^ 1);
        session.TurboStored = hadTurbo;
    }

    /// <summary>
    /// Answers whether the background's mode has a foreground frame to go back to, and goes back
    /// to it.
    /// </summary>
    internal static bool FinishRestore(ScreenSession session, ulong revision)
    {
        int mode = session.BackgroundMode;
        session.RestoreFailed = session.ForegroundPixels[mode].Length == 0;
        if (session.RestoreFailed) return false;
        session.Pixels[mode] = session.ForegroundPixels[mode];
        session.BackgroundMode = -1;
        return true;
    }

    internal static ScreenUpdate PublishRestore(ScreenSession session)
    {
        session.RestoreSequence = 0;
        return Remember(session, Current(session));
    }

    /// <summary>
    /// Hands the screen back after a telemetry output: the update of the mode shown.
    /// </summary>
    internal static ScreenUpdate Restore(ScreenSession session) => Current(session);

    internal static bool HasRestorableWork(ScreenSession? session) => session?.RestoreSequence > 0;

    internal static bool RestoreFailedUnpublished(ScreenSession? session) => session?.RestoreFailed == true;

    /// <summary>
    /// Checks the Windows session once a pass. While it is locked or disconnected the screen is
    /// paused; the first pass after that returns the current frame to redraw.
    /// </summary>
    internal static ScreenUpdate? Tick(ScreenSession session)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { session.Check(); }
        catch (ScreenFailure)
        {
            session.Paused = true;
            return null;
        }
        if (!session.Paused) return null;
        session.Paused = false;
        return Current(session);
    }

    /// <summary>
    /// Answers whether a watched input device now answers as another USB function than it first
    /// did. Interfaces of one multi-function device share its ids and differ in report descriptor.
    /// </summary>
    internal static bool CheckDeviceType(ScreenSession session, bool distinguishMultifunction)
    {
        if (session.InputDevices.Length == 0) return false;
        HidDevice[] devices = [.. DeviceList.Local.GetHidDevices()];
        foreach (string path in session.InputDevices)
        {
            if (devices.FirstOrDefault(d => d.DevicePath == path) is not { } device) continue;
            string function = $"{device.VendorID:X4}:{device.ProductID:X4}" +
                (distinguishMultifunction ? ":" + Convert.ToHexString(device.GetRawReportDescriptor()) : "");
            if (!session.DeviceFunctions.TryAdd(path, function) && session.DeviceFunctions[path] != function) return true;
        }
        return false;
    }

    internal static bool? ClosingDecision(ScreenSession session) => session.DurableIntent ? true : null;

    internal static void Shutdown(ScreenSession session) => session.ActiveProcess?.Cancel();

    /// <summary>
    /// Pushes out what the session has written to the parent, then checks for a stop.
    /// </summary>
    internal static async Task FlushAsync(Action check)
    {
        await Console.Out.FlushAsync();
        check();
    }

    internal static string[] WatchedRules(ScreenSession session) => session.Rules;

    internal static string[] WatchedInputDevices(ScreenSession session) => session.InputDevices;
}

/// <summary>
/// The running background app. Its own standard input and output are kept apart from the
/// parent's pipe; Task ends when it exits.
/// </summary>
internal sealed class ScreenProcess
{
    private readonly Process process;

    private ScreenProcess(Process process)
    {
        this.process = process;
        Task = process.WaitForExitAsync();
    }

    internal Task Task { get; }

    internal static ScreenProcess Start(string[] command)
    {
        Process process = Process.Start(new ProcessStartInfo(command[0], command[1..])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        return new(process);
    }

    internal void Cancel() => process.Kill(entireProcessTree: true);
}
