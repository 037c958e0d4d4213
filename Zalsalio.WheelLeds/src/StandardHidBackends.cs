namespace Zalsalio.WheelLeds;

// Backends whose wheels take the standard HID light reports: each is matched by its model's Hid
// entry and written by the standard HID session, under its own backend id.

internal static class SrwS1Output
{
    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models) => HidWheelOutputs.StandardCandidates(models, "srw-s1");
}

internal static class SimagicUsbWheelOutput
{
    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models) => HidWheelOutputs.StandardCandidates(models, "simagic-usb");
}

internal static class SimucubeOutput
{
    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models) => HidWheelOutputs.StandardCandidates(models, "simucube");
}
