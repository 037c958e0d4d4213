/*
 * Decides whether the current process's Windows session can show a screen right now. The session
 * ID is read once at construction. Check then tests it in order: console ownership unless remote,
 * an active connect state, and an input desktop named Default. The first test that fails throws
 * ScreenFailure with a pause message.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zalsalio.Screens;

/// <summary>
/// Checks the Windows session that a screen belongs to.
/// </summary>
internal sealed partial class ScreenSession
{
    private const int ConnectState = 8;
    private const int Active = 0;
    private const uint ReadObjects = 1;
    private const int UserObjectName = 2;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint server, int session, int info, out nint value, out int size);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint value);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(
        nint handle, int index, [Out] char[] name, uint size, out uint needed);

    /// <summary>
    /// Fixed at construction, so Check keeps testing the session the process started in.
    /// </summary>
    private readonly int session;
    private bool remote;

    public ScreenSession(bool remote)
    {
        this.remote = remote;
        session = ReadSession();
    }

    private static int ReadSession()
    {
        using Process process = Process.GetCurrentProcess();
        return process.SessionId;
    }

    internal void Check()
    {
        // Remote sessions skip this test, because only a local session can be the active console.
        if (!remote && WTSGetActiveConsoleSessionId() != session)
            throw new ScreenFailure(
                "The screen paused because its Windows session is disconnected.");
        if (!WTSQuerySessionInformation(
            nint.Zero, session, ConnectState, out nint value, out int size))
            throw new ScreenFailure(
                "The screen could not check its Windows session.");
        bool active;
        // The size test guards the read, so a short or empty result counts as inactive instead of
        // reading past the buffer; the buffer is freed either way.
        try { active = size >= sizeof(int) && Marshal.ReadInt32(value) == Active; }
        finally { WTSFreeMemory(value); }
        if (!active) throw new ScreenFailure(
            "The screen paused because its Windows session is disconnected.");
        // Failing to open the input desktop is reported as a locked screen.
        nint desktop = OpenInputDesktop(0, false, ReadObjects);
        if (desktop == nint.Zero) throw new ScreenFailure(
            "The screen paused because Windows is locked.");
        try
        {
            // The buffer holds 256 chars, which is the 512 bytes passed as its size; anything but
            // Default, such as a secure desktop, counts as locked.
            char[] name = new char[256];
            if (!GetUserObjectInformation(
                desktop, UserObjectName, name, 512, out _) ||
                new string(name).TrimEnd('\0') != "Default")
                throw new ScreenFailure(
                    "The screen paused because Windows is locked.");
        }
        finally
        {
            // Runs after the name check, so a failed close can replace the locked error.
            if (!CloseDesktop(desktop)) throw new ScreenFailure(
                "The screen could not release its Windows session details.");
        }
    }
}
