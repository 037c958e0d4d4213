using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalsalio.Screens;

/// <summary>
/// A frame the session shows, with its mode and display state. ScreenWork.Remember gives it the
/// session's next revision when it is published.
/// </summary>
internal sealed record ScreenUpdate(byte[] Pixels, int ModeId, ScreenDisplay Display)
{
    internal ulong Revision { get; init; }
}

/// <summary>
/// The display state an update carries: its mode and the Turbo middle-screen setting.
/// </summary>
internal sealed record ScreenDisplay(int ModeId, byte Turbo = 0)
{
    internal static ScreenDisplay State(int modeId, byte turbo) => new(modeId, turbo);
}

/// <summary>
/// A runtime message: 8 bytes of UTF-8 JSON padded with spaces. A number N shows mode N, "turboN"
/// saves Turbo setting N and "output" asks for the telemetry output.
/// </summary>
[JsonConverter(typeof(ScreenRuntimeMessageConverter))]
internal sealed record ScreenRuntimeMessage(string Type, byte Byte, string? Base64);

internal sealed class ScreenRuntimeMessageConverter : JsonConverter<ScreenRuntimeMessage>
{
    public override ScreenRuntimeMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetByte(out byte mode)) return new("navigate", mode, null);
        string? text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        if (text == "output") return new("output", 0, null);
        // Any digit is taken here; Main refuses the settings it does not support.
        if (text is { Length: 6 } && text.StartsWith("turbo") && char.IsAsciiDigit(text[5]))
            return new("saveTurbo", (byte)(text[5] - '0'), null);
        throw new JsonException("The screen message is unsupported.");
    }

    public override void Write(Utf8JsonWriter writer, ScreenRuntimeMessage value, JsonSerializerOptions options) =>
        throw new NotSupportedException("The screen service only reads runtime messages.");
}
