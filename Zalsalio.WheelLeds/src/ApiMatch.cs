/*
 * Immutable record pairing manufacturer and product names with integer indices.
 */
namespace Zalsalio.WheelLeds
{
    internal sealed record ApiMatch(string Manufacturer, string Product, int[] Indices);
}
