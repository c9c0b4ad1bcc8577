using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class;

/// <summary>
/// Central System.Text.Json configuration.
/// </summary>
public static class Json
{
    /// <summary>
    /// Lenient reading: names match in any case, comments and trailing commas are accepted.
    /// </summary>
    private static JsonSerializerOptions BuildOptions(bool indented)
    {
        return new JsonSerializerOptions
        {
            // Public fields on the read-models are the norm here.
            IncludeFields = true,

            PropertyNameCaseInsensitive = true,

            // Numbers may arrive as quoted strings ("120").
            NumberHandling = JsonNumberHandling.AllowReadingFromString,

            ReadCommentHandling = JsonCommentHandling.Skip,

            AllowTrailingCommas = true,

            WriteIndented = indented,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,

            // Emit every property, including nulls.
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };
    }

    /// <summary>Deserializes <paramref name="json"/> into <typeparamref name="T"/>.</summary>
    public static T? Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>Serializes <paramref name="value"/> (compact).</summary>
    public static string Write<T>(T value) => JsonSerializer.Serialize(value!, Options);

    /// <summary>Serializes <paramref name="value"/> (pretty).</summary>
    public static string WriteIndented<T>(T value) => JsonSerializer.Serialize(value!, Indented);

    /// <summary>Configured options for reads and compact writes.</summary>
    public static readonly JsonSerializerOptions Options = BuildOptions(indented: false);

    /// <summary>Configured options for human-readable writes.</summary>
    public static readonly JsonSerializerOptions Indented = BuildOptions(indented: true);
}
