namespace Zalsalio.WheelLeds
{
    /// <summary>
    /// Identifies a HID wheel by its USB identity, the usage and output report that carry its
    /// lights and, when set, its USB release number; OwnershipReports says whether it takes claim
    /// and release reports.
    /// </summary>
    internal sealed record HidMatch(int VendorId, int ProductId, int UsagePage, int Usage, int ReportId, int ReportBytes, int? DeviceRevision = null, bool OwnershipReports = false);
}
