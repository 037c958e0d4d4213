namespace Zalsalio.Screens;

/// <summary>
/// The marker file whose presence records a saved Turbo middle-screen setting. A null path does
/// nothing.
/// </summary>
internal static class TurboMark
{
    internal static void Save(string? path, bool saved)
    {
        if (path == null) return;
        if (saved) File.WriteAllBytes(path, []);
        else File.Delete(path);
    }

    internal static void Delete(string? path) => Save(path, false);
}
