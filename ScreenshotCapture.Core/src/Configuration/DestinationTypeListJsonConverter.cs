/*
 * Reads and writes the destination list as a JSON array of names, keeping only known, distinct
 * values and skipping anything else.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenshotCapture.Core.Enums;

namespace ScreenshotCapture.Core.Configuration;

/// <summary>
/// Writes destinations by name and drops a name it does not know, so a file from an older or
/// newer version still loads.
/// </summary>
public sealed class DestinationTypeListJsonConverter : JsonConverter<List<DestinationType>>
{
    public override List<DestinationType> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException("Expected a list of destinations.");
        }

        var list = new List<DestinationType>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // Matching ignores case and a repeat is dropped: ["file","Email","FILE","Fax",3] reads
            // as [File, Email], since the number token and the unknown name are skipped.
            if (reader.TokenType == JsonTokenType.String &&
                Enum.TryParse<DestinationType>(reader.GetString(), ignoreCase: true, out var type) &&
                Enum.IsDefined(type) && !list.Contains(type))
            {
                list.Add(type);
            }
            else
            {
                // For a nested object or array, Skip passes over the whole value so the loop
                // resumes at the next element.
                reader.Skip();
            }
        }

        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<DestinationType> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var type in value)
        {
            writer.WriteStringValue(type.ToString());
        }

        writer.WriteEndArray();
    }
}
