using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalsalio.WheelLeds;

/// <summary>
/// A failure whose code and message reach the parent; codes are busy, selection, connection,
/// protocol and cleanup.
/// </summary>
internal sealed class WheelFailure(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

internal static class WheelModels
{
    /// <summary>
    /// Replies and model files alike use camel-case names; model files are read case-insensitively.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads one model per JSON file of the models directory (by default "models" beside the
    /// executable), in file-name order, then the array of models in the catalogue file when one is
    /// given. One invalid model refuses the whole set.
    /// </summary>
    internal static BackendModel[] Load(string? modelsDirectory, string? catalogModels)
    {
        var directory = modelsDirectory ?? Path.Combine(AppContext.BaseDirectory, "models");
        var models = Directory.GetFiles(directory, "*.json").Order(StringComparer.Ordinal)
            .Select(file => JsonSerializer.Deserialize<BackendModel>(File.ReadAllText(file), Json)!)
            .Concat(catalogModels is null ? [] : JsonSerializer.Deserialize<BackendModel[]>(File.ReadAllText(catalogModels), Json)!)
            .ToArray();
        foreach (var model in models)
        {
            PremiumWheelModels.ValidateModel(model);
            AsetekRaceHubOutput.ValidateModel(model);
        }
        return models;
    }

    /// <summary>
    /// The identity (a device path, port instance or map name) is hashed with the model id, so the
    /// id holds only hex digits whatever the path holds, and fits the output mutex name.
    /// </summary>
    internal static string DeviceId(BackendModel model, string identity) => "wheel-" + Hash(model.ModelId + "|" + identity);

    /// <summary>
    /// The first 32 lower-case hex characters of the text's SHA-256, stable across runs.
    /// </summary>
    internal static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32];

    /// <summary>
    /// A frame holds exactly one RGB triple for each of the model's lights.
    /// </summary>
    internal static void CheckFrame(BackendModel model, byte[] pixels)
    {
        if (pixels.Length != model.ChannelCount * 3)
        {
            throw new WheelFailure("protocol", "The wheel lighting frame does not match the wheel's light count.");
        }
    }
}
