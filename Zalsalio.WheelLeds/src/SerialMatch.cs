namespace Zalsalio.WheelLeds
{
    /// <summary>
    /// Identifies a serial wheel by its USB identity, the baud rate and protocol it speaks, and the
    /// name it reports; an empty name is not compared.
    /// </summary>
    internal sealed record SerialMatch(int VendorId, int ProductId, int BaudRate, string Protocol, string ExpectedName = "");
}
