namespace Zalsalio.WheelLeds
{
    /// <summary>
    /// Places one light on the wheel: the report channel it is sent in, such as "revRgb", and its
    /// hardware index there.
    /// </summary>
    internal sealed record LedEntry(string Channel, int HwIndex);
}
