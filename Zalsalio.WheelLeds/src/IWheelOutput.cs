namespace Zalsalio.WheelLeds;

/// <summary>
/// An open wheel lighting session; Write takes one RGB triple per light of the wheel's model.
/// </summary>
internal interface IWheelOutput : IDisposable
{
    void Write(byte[] pixels);
}

/// <summary>
/// Carries whole HID reports, already encoded, to one wheel.
/// </summary>
internal interface IWheelReportTransport : IDisposable
{
    void WriteReport(byte[] report);
}
