namespace Zalsalio.Screens;

/// <summary>
/// Takes the frames that the background app keeps in its file, and notices when the app exits.
/// </summary>
internal static class ScreenSource
{
    /// <summary>
    /// Stores a new frame from the background's file for its mode and returns it while that mode is
    /// shown. With skipPhysical a frame for the shown mode is held back for ScreenTelemetry.DelayFrames
    /// instead, and left unstored until a poll without skipPhysical returns it.
    /// </summary>
    internal static ScreenUpdate? Poll(ScreenSession session, bool skipPhysical = false)
    {
        // Frames held back while a stop or a message was pending are stale once polling resumes.
        if (!skipPhysical) ScreenTelemetry.HeldFrames.Clear();
        int mode = session.BackgroundMode;
        if (session.Background == null || mode < 0) return null;
        byte[] frame;
        // A file that is missing or being replaced holds no new frame yet.
        try { frame = File.ReadAllBytes(session.Background.File); }
        catch (IOException) { return null; }
        if (frame.Length == 0 || frame.AsSpan().SequenceEqual(session.Pixels[mode])) return null;
        // A frame held back for the shown mode is not stored as drawn, so the next poll draws it.
        if (skipPhysical && session.CurrentMode == mode) { ScreenTelemetry.HeldFrames.Add(frame); return null; }
        session.Pixels[mode] = frame;
        return session.CurrentMode == mode ? ScreenWork.Current(session) : null;
    }

    /// <summary>
    /// Once the background app has exited, the session owes a restore of its mode.
    /// </summary>
    internal static void ProcessCompleted(ScreenSession session)
    {
        if (session.ActiveProcess?.Task.IsCompleted != true) return;
        session.ActiveProcess = null;
        session.RestoreSequence++;
    }
}
