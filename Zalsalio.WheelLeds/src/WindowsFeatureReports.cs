/*
 * Opens one wheel's HID device once and keeps the handle until Dispose; each WriteReport hands an
 * already-encoded report to HidD_SetFeature, and a refused open or write becomes an IOException
 * carrying the Windows error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zalsalio.WheelLeds;

/// <summary>
/// The transport for HID wheels whose report format uses feature reports: it opens the device path
/// and sends each report as a HID feature report through the Windows HID API.
/// </summary>
internal sealed class WindowsFeatureReports : IWheelReportTransport
{
    /// <summary>
    /// GENERIC_READ together with GENERIC_WRITE.
    /// </summary>
    private const uint ReadWrite = 0xC000_0000;
    /// <summary>
    /// Read and write sharing, so other handles to the device can stay open.
    /// </summary>
    private const uint ShareReadWrite = 3;
    /// <summary>
    /// Fails instead of creating a file when the device path does not exist.
    /// </summary>
    private const uint OpenExisting = 3;
    private readonly SafeFileHandle device;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_SetFeature(SafeFileHandle device, byte[] report, int length);

    internal WindowsFeatureReports(string devicePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new WheelFailure("connection", "Feature report wheel lighting requires Windows.");
        }
        device = CreateFile(devicePath, ReadWrite, ShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
        if (device.IsInvalid)
        {
            // The error is captured before Dispose, which could replace the thread's last error.
            var error = new Win32Exception();
            device.Dispose();
            throw new IOException("The wheel's HID device could not be opened: " + error.Message, error);
        }
    }

    public void WriteReport(byte[] report)
    {
        // The array's full length is sent, so the caller's encoding fixes the report's size.
        if (!HidD_SetFeature(device, report, report.Length))
        {
            throw new IOException("The wheel refused a lighting feature report.", new Win32Exception());
        }
    }

    public void Dispose() => device.Dispose();
}
