using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zalsalio.WheelLeds;

/// <summary>
/// Tells whether this process's Windows session may drive the wheel: it must be the console
/// session, connected, with the Default input desktop (any other desktop means Windows is locked).
/// </summary>
internal static class WindowsSession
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
    /// Other systems have no such lock, so they always answer true.
    /// </summary>
    internal static bool IsActive()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        using var process = Process.GetCurrentProcess();
        var session = process.SessionId;
        if (WTSGetActiveConsoleSessionId() != session
            || !WTSQuerySessionInformation(nint.Zero, session, ConnectState, out var value, out var size))
        {
            return false;
        }
        bool active;
        // A value shorter than four bytes counts as not active; the buffer is freed either way.
        try
        {
            active = size >= sizeof(int) && Marshal.ReadInt32(value) == Active;
        }
        finally
        {
            WTSFreeMemory(value);
        }
        if (!active)
        {
            return false;
        }
        var desktop = OpenInputDesktop(0, false, ReadObjects);
        if (desktop == nint.Zero)
        {
            return false;
        }
        try
        {
            // 512 is the buffer's size in bytes, 256 chars of two bytes each.
            var name = new char[256];
            return GetUserObjectInformation(desktop, UserObjectName, name, 512, out _)
                && new string(name).TrimEnd('\0') == "Default";
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }
}
