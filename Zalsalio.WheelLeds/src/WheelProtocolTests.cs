namespace Zalsalio.WheelLeds;

/// <summary>
/// What --self-test runs: the protocol checks over the shipped models. A failed check throws, so 0
/// is returned only after every check has passed.
/// </summary>
internal static class WheelProtocolTests
{
    internal static int Run()
    {
        var models = WheelModels.Load(null, null);
        var checks = PremiumWheelProtocolTests.Run(models) + PseGpxProtocolTests.Run(models);
        Console.WriteLine($"Passed {checks} wheel protocol checks.");
        return 0;
    }
}
