namespace Zalsalio.Screens;

/// <summary>
/// The state of one screen session: the frames of its modes, its background app, its Turbo
/// middle-screen setting and what it has published to the parent.
/// </summary>
internal sealed partial class ScreenSession
{
    /// <summary>
    /// The frame shown for each mode. A background's new frames replace its mode's entry.
    /// </summary>
    internal byte[][] Pixels { get; init; } = [];

    /// <summary>
    /// The setup's own frames, kept so a mode can go back to its frame once its background app exits.
    /// </summary>
    internal byte[][] ForegroundPixels { get; init; } = [];

    internal int CurrentMode { get; set; }
    internal ScreenBackground? Background { get; init; }

    /// <summary>
    /// The mode the background app owns; -1 once the screen is restored from it.
    /// </summary>
    internal int BackgroundMode { get; set; } = -1;

    internal ScreenProcess? ActiveProcess { get; set; }

    /// <summary>
    /// True while the background owns the mode shown, so its frame must be taken fresh.
    /// </summary>
    internal bool RefreshRequired => Background != null && BackgroundMode == CurrentMode;

    internal bool Foreground => !RefreshRequired;

    /// <summary>
    /// Above zero while a restore from an exited background app is owed.
    /// </summary>
    internal int RestoreSequence { get; set; }

    internal bool RestoreFailed { get; set; }
    internal byte TurboMode { get; set; }
    internal bool TurboStored { get; set; }
    internal string? TurboMarkPath { get; set; }
    internal bool DurableIntent { get; init; }
    internal string[] Rules { get; init; } = [];
    internal string[] InputDevices { get; init; } = [];

    /// <summary>
    /// The USB function each watched input device first answered as.
    /// </summary>
    internal Dictionary<string, string> DeviceFunctions { get; } = [];

    /// <summary>
    /// The revision of the last update remembered.
    /// </summary>
    internal ulong Revision { get; set; }

    /// <summary>
    /// Set while Windows is locked or the session is disconnected.
    /// </summary>
    internal bool Paused { get; set; }
}

/// <summary>
/// A background app from the setup: it owns one mode and keeps its latest whole frame in File.
/// </summary>
internal sealed record ScreenBackground(string Procedure, int Mode, string[] Command, string File);
