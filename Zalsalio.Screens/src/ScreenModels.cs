/*
 * Loads the screen model catalogue from a JSON resource embedded in this assembly, checks every
 * entry, and caches the array behind Models. Entries whose driver is native are kept as written.
 * Entries for one other driver get a generated native USB match. Entries with any other driver are
 * dropped. Failures surface as ScreenFailure, which is an IOException.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalsalio.Screens;

internal sealed record ScreenCandidate(string DeviceId, ScreenModel Model, Func<Action, IScreenOutput> Open);
/// <summary>
/// Because this derives from IOException, code that catches IOException also catches these
/// failures; the self tests catch ScreenFailure itself where a specific refusal is expected.
/// </summary>
internal sealed class ScreenFailure(string message) : IOException(message) { }

internal static class ScreenModels
{
    /// <summary>
    /// Only Models fills this field; Load declares a local with the same name, so calling Load
    /// directly reads and checks the resource again each time.
    /// </summary>
    static ScreenModel[]? models;

    /// <summary>
    /// The catalogue, loaded once on first use; a failed load is retried on the next use.
    /// </summary>
    internal static ScreenModel[] Models => models ??= Load();

    internal static ScreenModel[] Load()
    {
        // Single throws unless exactly one resource name ends with the catalogue name. GetProperty
        // throws for an entry that lacks match.driver.
        Assembly assembly = Assembly.GetExecutingAssembly();
        using Stream? stream = assembly.GetManifestResourceStream(assembly
            .GetManifestResourceNames().Single(n => n.EndsWith("screen-model-catalog.json")));
        
        using var document = JsonDocument.Parse(stream!);
        var models = document.RootElement.EnumerateArray().Where(v =>
            v.GetProperty("match").GetProperty("driver").GetString() == "native")
            .Select(v => JsonSerializer.Deserialize<ScreenModel>(v.GetRawText(), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            })!)
            .Concat(document.RootElement.EnumerateArray().Where(v =>
                v.GetProperty("match").GetProperty("driver").GetString() == "usbd480")
                .Select(v =>
                {
                    var model = JsonSerializer.Deserialize<ScreenModel>(v.GetRawText(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                    // The new match takes the model's own width and height, so the width and
                    // height equality check below does not reject it.
                    return model with { Match = new NativeMatch("native", "usbd480-libusb",
                        0x16c0, 0x08ad, model.Width, model.Height, [], 0, 0) };
                }))
            .ToArray();

        foreach (var model in models)
        {
            // An entry is rejected when its frame size is outside 2 bytes to 2 MiB, either
            // dimension is outside 1 to 1920 or differs from the match, an ID exceeds 16 bits, or
            // its pixel order is wrong for its protocol. One protocol needs both IDs zero and
            // every other needs both non-zero. Six protocols pin an exact resolution, and some
            // also pin IDs, serial prefixes or report settings. The protocol must be one of eight
            // names.
            bool invalid = model.FrameBytes is < 2 or > 2 * 1024 * 1024
                || model.Width is < 1 or > 1920
                || model.Height is < 1 or > 1920
                || model.PixelOrder != (model.Match.Protocol == "conspit" ? "clockwise" : "rows")
                || model.Match.VendorId is < 0 or > 65535
                || model.Match.ProductId is < 0 or > 65535
                || model.Width != model.Match.Width
                || model.Height != model.Match.Height
                || (model.Match.Protocol == "asetek-racehub"
                    ? model.Match.VendorId != 0 || model.Match.ProductId != 0
                    : model.Match.VendorId == 0 || model.Match.ProductId == 0)
                || (model.Match.Protocol == "corsair-nexus"
                    && (model.Width != 640 || model.Height != 48 || model.Match.ReportBytes != 1024
                        || model.Match.UsagePage != 0x0c))
                || (model.Match.Protocol == "turing-rev-a"
                    && (model.Width != 480 || model.Height != 320 || model.Match.SerialPrefixes.Length == 0))
                || (model.Match.Protocol == "sim-lab"
                    && (model.Width != 800 || model.Height != 480
                        || model.Match.ProductId != 0x1005
                        || model.Match.VendorId is not (0x2ADD or 0xC873)))
                || (model.Match.Protocol == "asetek-racehub" && (model.Width != 800 || model.Height != 480))
                || (model.Match.Protocol == "conspit"
                    && (model.Width != 854 || model.Height != 480
                        || model.Match.VendorId != 0x3514
                        || model.Match.ProductId != 0x0012))
                || (model.Match.Protocol == "simagic-dash4"
                    && (model.Width != 800 || model.Height != 480
                        || model.Match.VendorId != 0x3670
                        || model.Match.ProductId is not (0x0607 or 0x0608)))
                || model.Match.Protocol is not ("turing-rev-a" or "corsair-nexus" or "simagic-dash4"
                    or "ax206" or "usbd480-libusb" or "asetek-racehub" or "sim-lab" or "conspit");
            // One bad entry rejects the whole catalogue, and the throw escapes Models before its
            // assignment, so nothing partial is cached.
            if (invalid) throw new ScreenFailure("The screen model catalog is invalid. Repair RenroTia and try again.");
        }
        return models;
    }

    /// <summary>
    /// Takes the SHA-256 of the UTF-8 identity as uppercase hex and keeps 32 characters, so equal
    /// identities always give the same 39-character id.
    /// </summary>
    internal static string DeviceId(string identity) => "native-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32];

    internal static void CheckFrame(ScreenModel model, byte[] frame)
    {
        if (frame.Length != model.FrameBytes) throw new ScreenFailure("The screen image has an unsupported size.");
    }
}
