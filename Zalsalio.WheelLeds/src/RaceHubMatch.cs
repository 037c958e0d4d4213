/*
 * Identifying numbers for a RaceHub device; the display flag defaults to false.
 */
namespace Zalsalio.WheelLeds
{
    internal sealed record RaceHubMatch(int DeviceClass, int Manufacturer, int WheelType, bool HasDisplay = false);
}
