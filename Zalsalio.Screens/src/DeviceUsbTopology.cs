/*
 * Describes the USB hub above a selected device and other inventory devices under that same hub,
 * using a caller-supplied parent lookup.
 */
using System.Text.RegularExpressions;

namespace Zalsalio.Screens;

internal static class DeviceUsbTopology {
    /// <summary>
    /// Reports "unavailable" unless the parent id is itself a USB VID/PID id. Siblings share that
    /// parent, ignoring case. The list is capped at 16, and truncated is set when the inventory was
    /// truncated or more than 16 siblings exist.
    /// </summary>
    internal static object Read(string selected,IReadOnlyList<Device> devices,Func<string,string?> parent,bool inventoryTruncated) {
        var hub=parent(selected);var hubVidPid=Regex.Match(hub??"",@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\",RegexOptions.IgnoreCase);
        if(!hubVidPid.Success)return new{parentHubState="unavailable"};var siblings=devices.Where(device=>!device.Instance.Equals(selected,StringComparison.OrdinalIgnoreCase) && string.Equals(parent(device.Instance),hub,StringComparison.OrdinalIgnoreCase)).ToArray();
        return new{
            parentHubState="included",
            parentHub=new{vendorId=Convert.ToInt32(hubVidPid.Groups[1].Value,16),productId=Convert.ToInt32(hubVidPid.Groups[2].Value,16)},
            siblingDevices=siblings.Take(16).Select(device=>new{device.vendorId,device.productId,device.revision,device.driver}).ToArray(),
            truncated=inventoryTruncated || siblings.Length>16
        };
    }

    /// <summary>
    /// Carries the inventory fields that the topology output needs, keyed by instance id.
    /// </summary>
    internal sealed record Device(string Instance,int vendorId,int productId,string revision,string driver);
}
