using System.Runtime.InteropServices;

namespace Zalsalio.Screens;

/// <summary>
/// Turns SIGINT and SIGTERM into a stop that the outputs' check reports before their next write.
/// </summary>
internal static class StopChecker
{
    private static PosixSignalRegistration[] registrations = [];
    private static int stopped;
    private static bool disabled;

    internal static Action Start(Stream input, Action onStop)
    {
        void Stop(PosixSignalContext context)
        {
            // The process stays up, so the session can still clear the screen before it ends.
            context.Cancel = true;
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            onStop();
            // Disposing the input ends a read that is still waiting for the parent.
            input.Dispose();
        }
        registrations = [PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop),
            PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop)];
        return () =>
        {
            if (Volatile.Read(ref stopped) != 0 && !disabled) throw new ScreenFailure("The app stopped talking to the screen.");
        };
    }

    /// <summary>
    /// Stops both the signal handling and the check's throw.
    /// </summary>
    internal static void Disable()
    {
        disabled = true;
        foreach (PosixSignalRegistration registration in registrations) registration.Dispose();
    }
}
