/*
 * Turns the JSON signature envelope into a typed record, accepting only one shape: an object with
 * exactly the four known properties, schema version 1, the one supported algorithm name, a
 * non-blank key id and a base64 signature that decodes to at least one byte. TryParse runs these
 * checks in order and returns false at the first failure, leaving the envelope null. The helpers
 * report a missing or wrongly typed property as false rather than throwing, so no malformed input
 * escapes as an exception from the JSON or base64 steps.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenshotCapture.Core.Updates;

/// <summary>Raw signature envelope fields.</summary>
public sealed record UpdateManifestSignatureEnvelope(
    int SchemaVersion,
    string Algorithm,
    string KeyId,
    byte[] SignatureBytes);

/// <summary>
/// Parses the signature envelope JSON that accompanies an update manifest.
/// </summary>
public static class UpdateManifestSignatureParser
{
    /// <summary>
    /// Array.IndexOf compares these names ordinally and case-sensitively, so a property spelled
    /// "KeyId" is rejected.
    /// </summary>
    private static readonly string[] AllowedPropertyNames =
    [
        "schemaVersion",
        "algorithm",
        "keyId",
        "signature",
    ];

    /// <summary>
    /// Parses <paramref name="json"/> into an envelope when valid; otherwise <c>false</c>
    /// with <paramref name="envelope"/> null.
    /// </summary>
    public static bool TryParse(string? json, out UpdateManifestSignatureEnvelope? envelope)
    {
        envelope = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        JsonDocument document;
        try
        {
            // Malformed JSON throws JsonException, which becomes a plain false. The document
            // exists only after a successful parse, so only that path needs disposing.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!HasExactPropertySet(document.RootElement))
            {
                return false;
            }

            if (!TryReadInt(document.RootElement, "schemaVersion", out var schemaVersion) ||
                schemaVersion != 1)
            {
                return false;
            }

            if (!TryReadString(document.RootElement, "algorithm", out var algorithm) ||
                !algorithm.Equals("ECDSA-P256-SHA256", StringComparison.Ordinal))
            {
                return false;
            }

            if (!TryReadString(document.RootElement, "keyId", out var keyId))
            {
                return false;
            }

            if (!TryReadString(document.RootElement, "signature", out var signatureBase64))
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            if (signatureBytes.Length == 0)
            {
                return false;
            }

            envelope = new UpdateManifestSignatureEnvelope(
                schemaVersion,
                algorithm,
                keyId,
                signatureBytes);
            return true;
        }
    }

    /// <summary>
    /// Unknown names fail at once, and missing names fail on the count. For example, an object with
    /// three allowed names gives 3, not 4. A name that appears more than once in the JSON is
    /// counted each time it is enumerated.
    /// </summary>
    private static bool HasExactPropertySet(JsonElement root)
    {
        var count = 0;
        foreach (var property in root.EnumerateObject())
        {
            count++;
            if (Array.IndexOf(AllowedPropertyNames, property.Name) < 0)
            {
                return false;
            }
        }

        return count == AllowedPropertyNames.Length;
    }

    private static bool TryReadString(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // A String element gives a non-null value, and whitespace-only text such as " " still
        // counts as missing.
        value = element.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryReadInt(JsonElement root, string propertyName, out int value)
    {
        value = 0;
        if (!root.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        // The ValueKind check rejects a number written as a string, such as "1". TryGetInt32 also
        // rejects 1.5 and values beyond int range.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
    }
}
