/*
 * Finds COM ports whose device sits under a USB device, on Windows only. The work is done in one
 * pass inside List. It enumerates the present devices of a setup class, reads each port's name
 * from the registry under the device's instance ID, and walks the device tree upward looking for
 * an ID that starts with USB\VID_. The device list handle is opened before the loop and released
 * in finally on every path.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalsalio.Screens;

/// <summary>
/// Lists only the serial COM ports that Windows shows as hardware.
/// </summary>
internal static class ScreenSerialPorts
{
    private const uint PresentDevices = 0x2;
    private const uint DeviceInterfaces = 0x10;

    /// <summary>
    /// Mirrors the setupapi device info record; Size must hold the struct size before each
    /// enumeration call, and Instance is the device node later passed to the cfgmgr32 lookups.
    /// </summary>
    private struct DeviceInfo
    {
        internal uint Size;
        internal Guid Class;
        internal uint Instance;
        internal nuint Reserved;
    }

    /// <summary>
    /// Name is the COM name from the registry; UsbInstance is the upper-cased ID of the USB
    /// ancestor that matched.
    /// </summary>
    internal sealed record Port(string Name, string UsbInstance);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(
        ref Guid guid, string enumerator, nint owner, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        nint set, uint index, ref DeviceInfo info);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(
        nint set, ref DeviceInfo info, StringBuilder id, uint size, out uint needed);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Parent(out uint parent, uint child, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID(
        uint instance, StringBuilder id, uint size, uint flags);

    internal static IEnumerable<Port> List()
    {
        // Other platforms get an empty list rather than an error.
        if (!OperatingSystem.IsWindows()) return [];
        Guid ports = new("86e0d1e0-8089-11d0-9ce4-08003e301f73");
        nint set = SetupDiGetClassDevs(ref ports, null, nint.Zero, PresentDevices | DeviceInterfaces);
        // A handle of -1 is setupapi's failure value, so nothing was opened and nothing needs
        // releasing.
        if (set == new nint(-1)) throw new ScreenFailure(
            "Windows serial screen ports could not be listed.");
        List<Port> found = [];
        try
        {
            // Enumeration stops at 128 devices even if more exist.
            for (uint index = 0; index < 128; index++)
            {
                DeviceInfo device = new()
                {
                    Size = (uint)Marshal.SizeOf<DeviceInfo>(),
                };
                if (!SetupDiEnumDeviceInfo(set, index, ref device))
                {
                    // The code treats 259 as the normal end of the list; any other failure aborts
                    // the whole listing.
                    if (Marshal.GetLastWin32Error() == 259) break;
                    throw new ScreenFailure("Windows serial screen details could not be read.");
                }
                StringBuilder instance = new(512);
                // A device whose instance ID cannot be read is skipped, not treated as an error.
                if (!SetupDiGetDeviceInstanceId(
                    set, ref device, instance, (uint)instance.Capacity,
                    out uint needed)) continue;
                using RegistryKey? values = Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Enum\\" + instance +
                    "\\Device Parameters");
                // Only names like COM3 or com12 pass: a nonzero first digit and at most five
                // digits in all, so COM0 or LPT1 are skipped.
                if (values?.GetValue("PortName") is not string name ||
                    !Regex.IsMatch(name, "^COM[1-9]\\d{0,4}$",
                        RegexOptions.IgnoreCase)) continue;
                uint node = device.Instance;
                // Checks the device itself first, then up to seven ancestors, stopping early when
                // an ID or parent lookup fails.
                for (int depth = 0; depth < 8; depth++)
                {
                    StringBuilder deviceId = new(512);
                    if (CM_Get_Device_ID(node, deviceId, (uint)deviceId.Capacity, 0) != 0) break;
                    string value = deviceId.ToString().ToUpperInvariant();
                    if (value.StartsWith("USB\\VID_", StringComparison.Ordinal)) found.Add(
                        new(name, value));
                    if (CM_Get_Parent(out node, node, 0) != 0) break;
                }
            }
        }
        finally
        {
            // A failed release raises its own error, even after a successful listing.
            if (!SetupDiDestroyDeviceInfoList(set)) throw new ScreenFailure(
                "Windows serial screen details could not be released.");
        }
        return found;
    }
}
