/*
 * Immutable records pairing a screen model's size and pixel order with the native fields used to
 * match it.
 */
namespace Zalsalio.Screens;

internal sealed record NativeMatch(
  string Driver,
  string Protocol,
  int VendorId,
  int ProductId,
  int Width,
  int Height,
  string[] SerialPrefixes,
  int UsagePage,
  int ReportBytes);

internal sealed record ScreenModel(
    string ModelId,
    string Name,
    int Width,
    int Height,
    string PixelOrder,
    NativeMatch Match)
{
  /// <summary>
  /// Two bytes per pixel, checked so that overflow throws; 800 × 480 gives 768,000.
  /// </summary>
  internal int FrameBytes => checked(Width * Height * 2);
}
