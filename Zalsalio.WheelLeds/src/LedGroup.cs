namespace Zalsalio.WheelLeds
{
    /// <summary>
    /// A named set of a model's light channels with its role on the wheel, such as "rev" or
    /// "flag-left".
    /// </summary>
    internal sealed record LedGroup(string Id, string Name, string Role, int[] Channels);
}
