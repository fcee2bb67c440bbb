using System.Text.Json;
using TenkaPass.Core.Models;

namespace TenkaPass.Core.Serialization;

/// <summary>The one JSON shape for files and the account server: camelCase.</summary>
public static class TenkaPassJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string? text) where T : class
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(text, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Null for empty text or text that is not an envelope.</summary>
    public static VaultEnvelope? DeserializeEnvelope(string? text)
    {
        var envelope = Deserialize<VaultEnvelope>(text);
        return envelope is { VaultId.Length: > 0, WrappedKey.Length: > 0, Payload.Length: > 0 } ? envelope : null;
    }
}
