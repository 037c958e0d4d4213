/*
 * Builds a list of connected USB devices from Windows SetupAPI and, for one chosen device, a
 * read-only hardware report. Find walks the USB device set and reads registry text properties for
 * each device. When a HID collection with the same VID/PID descends from that USB node, its
 * product and manufacturer strings replace the registry text. Each device gets an id hashed from
 * its instance id. List and Inspect each run a fresh Find. Inspect matches the id again, reads HID
 * descriptors for that device, and passes the whole inventory plus ParentInstance to
 * DeviceUsbTopology.Read.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using HidSharp;
using HidSharp.Reports;
namespace Zalsalio.Screens;
internal static class DeviceHardwareInventory {
    [DllImport("setupapi.dll", CharSet=CharSet.Unicode)] static extern nint SetupDiGetClassDevs(nint guid,string enumerator,nint owner,uint flags);
    [DllImport("setupapi.dll", SetLastError=true)] static extern bool SetupDiEnumDeviceInfo(nint set,uint index,ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet=CharSet.Unicode)] static extern bool SetupDiGetDeviceInstanceId(nint set,ref DeviceInfo info,System.Text.StringBuilder id,uint size,out uint needed);
    [DllImport("setupapi.dll", CharSet=CharSet.Unicode)] static extern bool SetupDiGetDeviceRegistryProperty(nint set,ref DeviceInfo info,uint property,out uint type,byte[] data,uint size,out uint needed);
    [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("cfgmgr32.dll", CharSet=CharSet.Unicode)] static extern uint CM_Locate_DevNode(out uint instance,string id,uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_Parent(out uint parent,uint child,uint flags);
    [DllImport("cfgmgr32.dll", CharSet=CharSet.Unicode)] static extern uint CM_Get_Device_ID(uint instance,System.Text.StringBuilder id,uint size,uint flags);
    [StructLayout(LayoutKind.Sequential)] struct DeviceInfo { internal uint Size; internal Guid Class; internal uint Instance; internal nuint Reserved; }
    /// <summary>
    /// Rebuilds a HID instance id from the second and third '#' segments of the path, so parts "A"
    /// and "B" become "HID\A\B". It then walks up to eight ancestor nodes and compares each id to
    /// the USB instance, ignoring case. Any cfgmgr error, or no match within eight steps, returns
    /// false.
    /// </summary>
    static bool BelongsTo(string path, string usbInstance) {
        var parts=path.ToUpperInvariant().Split('#');if(parts.Length<3||CM_Locate_DevNode(out var node,@"HID\"+parts[1]+@"\"+parts[2],0)!=0)return false;
        for(var i=0;i<8;i++){var id=new System.Text.StringBuilder(512);if(CM_Get_Device_ID(node,id,512,0)!=0)return false;
            if(string.Equals(id.ToString(),usbInstance,StringComparison.OrdinalIgnoreCase))return true;if(CM_Get_Parent(out var parent,node,0)!=0)return false;node=parent;}return false;}
    /// <summary>
    /// Returns the id of the USB node's parent, or null when locating the node, getting its parent
    /// or reading the parent's id fails.
    /// </summary>
    static string? ParentInstance(string usbInstance) {
        if(CM_Locate_DevNode(out var usb,usbInstance,0)!=0||CM_Get_Parent(out var hub,usb,0)!=0)return null;
        var id=new System.Text.StringBuilder(512);return CM_Get_Device_ID(hub,id,512,0)==0?id.ToString():null;
    }
    /// <summary>
    /// Drops control characters and caps the result at 128 characters, so device-supplied text
    /// stays single-line and bounded.
    /// </summary>
    static string Text(string value)=>new([.. value.Where(c=>!char.IsControl(c)).Take(128)]);
    /// <summary>
    /// Uses a fixed 1024-byte buffer and decodes it as UTF-16, keeping only the text before the
    /// first NUL, so a multi-string value yields its first entry. A failed call, or a size of one
    /// byte or less, or over 1024, gives "".
    /// </summary>
    static string Property(nint set,ref DeviceInfo info,uint property){var data=new byte[1024];return SetupDiGetDeviceRegistryProperty(set,ref info,property,out _,data,1024,out var needed)&&needed>1&&needed<=1024?Text(System.Text.Encoding.Unicode.GetString(data,0,(int)needed).Split('\0')[0]):"";}
    static Found[] Find(out bool truncated) {
        if(!OperatingSystem.IsWindows())throw new ScreenFailure("Checking connected USB devices requires Windows.");
        // A handle of -1 signals failure.
        nint set = SetupDiGetClassDevs(nint.Zero,"USB",nint.Zero,6);if(set==new nint(-1))throw new ScreenFailure("Connected USB devices could not be checked. Try again.");
        var found=new List<Found>();var complete=false;
        // Reads at most 256 entries. Only error 259 counts as a normal end and sets complete, so
        // stopping at the 256 cap leaves the result marked truncated. Any other error throws.
        try{for(uint i=0;i<256;i++){var info=new DeviceInfo{Size=(uint)Marshal.SizeOf<DeviceInfo>()};if(!SetupDiEnumDeviceInfo(set,i,ref info)){if(Marshal.GetLastWin32Error()!=259)throw new ScreenFailure("Connected USB device details could not be read. Try again.");complete=true;break;}
            // Entries whose instance id cannot be read are skipped. Uppercasing keeps the regex
            // and the hash independent of case.
            var instanceBuffer=new System.Text.StringBuilder(512);if(!SetupDiGetDeviceInstanceId(set,ref info,instanceBuffer,512,out _))continue;var instance=instanceBuffer.ToString().ToUpperInvariant();
            // Only ids starting USB\VID_xxxx&PID_xxxx\ are kept. For example,
            // "USB\VID_046D&PID_C52B\1" gives vendor 1133 and product 50475.
            var match=Regex.Match(instance,@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\");if(!match.Success)continue;var vendor=Convert.ToInt32(match.Groups[1].Value,16);var product=Convert.ToInt32(match.Groups[2].Value,16);
            // Keeps the first REV_ token with four hex digits from property 1, or "" when there is
            // none.
            var revision=Regex.Match(Property(set,ref info,1)??"",@"REV_[0-9A-Fa-f]{4}").Value;
            // When property 12 is empty, the name falls back to property 0.
            var friendly=Property(set,ref info,12);var driver=Property(set,ref info,4);if(friendly.Length==0)friendly=Property(set,ref info,0);var maker=Property(set,ref info,11);
            // Checks up to 32 HID devices with the same VID/PID and uses the first one that
            // belongs to this instance. HID strings replace registry values only when non-empty.
            // I/O, access and unsupported errors keep the registry values.
            try{var device=DeviceList.Local.GetHidDevices(vendor,product).Take(32).FirstOrDefault(h=>BelongsTo(h.DevicePath,instance));if(device!=null){var name=Text(device.GetProductName());if(name.Length>0)friendly=name;var brand=Text(device.GetManufacturer());if(brand.Length>0)maker=brand;}}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or NotSupportedException){}
            // Takes the first 32 hex characters (128 bits) of a SHA-256 hash of the uppercased
            // instance id, so the same instance id always yields the same deviceId.
            var deviceId="hardware-"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(instance)))[..32];
            // Without any name, falls back to the form "USB 046D:C52B".
            found.Add(new(new(deviceId,friendly.Length>0?friendly:$"USB {vendor:X4}:{product:X4}",maker,vendor,product,revision,driver),instance));
        }}finally{if(!SetupDiDestroyDeviceInfoList(set))throw new ScreenFailure("USB device details could not be released. Try again.");}
        // Marks the result truncated when enumeration did not finish or more than 64 devices were
        // found. Only the first 64 are returned.
        truncated=!complete||found.Count>64;return [.. found.Take(64)];
    }
    /// <summary>
    /// Returns only the public Device fields. Instance ids and the truncation flag are dropped.
    /// </summary>
    internal static object List()=>new{type="hardware-list",devices=Find(out _).Select(d=>d.Device)};
    internal static object Inspect(string deviceId){
        // Runs a fresh enumeration. Zero matches and duplicate matches both throw the same "no
        // longer available" failure.
        var inventory=Find(out var truncated);var matches=inventory.Where(d=>d.Device.deviceId==deviceId).ToArray();if(matches.Length!=1)throw new ScreenFailure("This device is no longer available. Check devices again.");var selected=matches[0];
        var interfaces=new List<object>();
        // Reports at most four interfaces that belong to the selected instance, with at most 32
        // distinct usages each.
        foreach(var hid in DeviceList.Local.GetHidDevices(selected.Device.vendorId,selected.Device.productId).Take(32)){if(!BelongsTo(hid.DevicePath,selected.Instance))continue;if(interfaces.Count==4)break;try{var raw=hid.GetRawReportDescriptor();var usages=hid.GetReportDescriptor().DeviceItems.SelectMany(i=>i.Usages.GetAllValues()).Distinct().Take(32).ToArray();
            // The descriptor hex is included only up to 4096 bytes. An interface that fails to
            // read still gets an entry, with zero lengths and state "unavailable".
            interfaces.Add(new{inputReportLength=hid.GetMaxInputReportLength(),outputReportLength=hid.GetMaxOutputReportLength(),featureReportLength=hid.GetMaxFeatureReportLength(),usages,reportDescriptor=raw.Length<=4096?Convert.ToHexString(raw):"",reportDescriptorState=raw.Length<=4096?"included":"too-large"});}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or NotSupportedException){interfaces.Add(new{inputReportLength=0,outputReportLength=0,featureReportLength=0,usages=Array.Empty<uint>(),reportDescriptor="",reportDescriptorState="unavailable"});}}
        return new{type="hardware-report",
            deviceId,
            report=new{version=1,createdAt=DateTimeOffset.UtcNow.ToString("O"),
                device=new{selected.Device.name,selected.Device.manufacturer,selected.Device.vendorId,selected.Device.productId,selected.Device.revision,selected.Device.driver},
                interfaces,
                topology=DeviceUsbTopology.Read(selected.Instance,
                    [.. inventory.Select(found=>new DeviceUsbTopology.Device(found.Instance,found.Device.vendorId,found.Device.productId,found.Device.revision,found.Device.driver))],
                    ParentInstance,
                    truncated),
                notes=new[]{"Read-only descriptor inventory. No input captures, feature reads, output commands or firmware changes.",
                    "Windows HID descriptors may be reconstructed from preparsed data and may omit vendor details.",
                    "USB revision is the device-reported bcdDevice value, not a verified firmware version.",
                    "Descriptors alone cannot establish the LED or screen command protocol. Additional hardware testing may be needed."}}};
    }
    /// <summary>
    /// Lowercase member names become the field names in the returned objects.
    /// </summary>
    internal sealed record Device(string deviceId,string name,string manufacturer,int vendorId,int productId,string revision,string driver);
    /// <summary>
    /// Pairs the public Device with its uppercased instance id, which topology and HID matching
    /// need but List never exposes.
    /// </summary>
    sealed record Found(Device Device,string Instance);
}
