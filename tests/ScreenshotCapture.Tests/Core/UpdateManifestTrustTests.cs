/*
 * Checks the signed update manifest. UpdateManifestSignatureParser.TryParse accepts only the exact
 * version-1 envelope: schemaVersion 1 as an integer, the algorithm string in its exact case, a
 * non-blank keyId, a Base64 signature and no other property. UpdateManifestTrustVerifier.TryVerify
 * then looks the key id up in a key ring and verifies the signature over the manifest bytes,
 * reporting the first failure kind it meets. The tests sign with a fresh P-256 key on each run, so
 * no fixed key or signature is involved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ScreenshotCapture.Core.Updates;
using Xunit;

namespace ScreenshotCapture.Tests.Core;

public sealed class UpdateManifestTrustTests
{
    private const string Valid = """{"schemaVersion":1,"algorithm":"ECDSA-P256-SHA256","keyId":"k1","signature":"AQID"}""";

    private static readonly byte[] Manifest = """{"version":"1.2.3"}"""u8.ToArray();

    /// <summary>
    /// Each row changes one part of Valid: an empty search string keeps it unchanged; the others
    /// cut the closing brace, bump or un-integer the schema version, change the algorithm's case,
    /// blank the key id, break the Base64, remove the key id or add a property.
    /// </summary>
    [Theory]
    [InlineData("", "", true)]
    [InlineData("}", "", false)]
    [InlineData(":1,", ":2,", false)]
    [InlineData(":1,", ":1.0,", false)]
    [InlineData("ECDSA", "ecdsa", false)]
    [InlineData("\"k1\"", "\" \"", false)]
    [InlineData("AQID", "@@", false)]
    [InlineData("\"keyId\":\"k1\",", "", false)]
    [InlineData("{", "{\"extra\":0,", false)]
    public void TryParseAcceptsOnlyTheExactVersion1Envelope(string find, string replace, bool valid)
    {
        var json = find.Length == 0 ? Valid : Valid.Replace(find, replace);

        Assert.Equal(valid, UpdateManifestSignatureParser.TryParse(json, out var envelope));
        // A failed parse gives a null envelope; "AQID" decodes to the bytes 1, 2, 3, as the next
        // assertion checks.
        Assert.Equal(valid ? "k1" : null, envelope?.KeyId);
        Assert.Equal(valid ? [1, 2, 3] : null, envelope?.SignatureBytes);
    }

    [Theory]
    [InlineData("signed", null)]
    [InlineData("emptyManifest", UpdateManifestTrustFailureKind.MissingSignatureEnvelope)]
    [InlineData("noEnvelope", UpdateManifestTrustFailureKind.MissingSignatureEnvelope)]
    [InlineData("malformed", UpdateManifestTrustFailureKind.MalformedSignatureEnvelope)]
    [InlineData("otherKeyId", UpdateManifestTrustFailureKind.UnknownKeyId)]
    [InlineData("tampered", UpdateManifestTrustFailureKind.SignatureMismatch)]
    public void TryVerifyChecksTheSignatureWithTheKeyRingKey(string scenario, UpdateManifestTrustFailureKind? expected)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the manifest bytes with SHA-256 and uses the fixed-length r-then-s
        // format rather than DER.
        var signature = key.SignData(Manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The ring knows only "release-1", so any other key id is unknown.
        var ring = new KeyRing("release-1", key.ExportSubjectPublicKeyInfo());
        // An empty manifest and a whitespace envelope both count as a missing envelope;
        // "malformed" fails on schemaVersion 2 before any key lookup; "tampered" keeps the valid
        // signature over different bytes.
        var (manifest, envelope) = scenario switch
        {
            "emptyManifest" => ([], Envelope("release-1", signature)),
            "noEnvelope" => (Manifest, " "),
            "malformed" => (Manifest, Valid.Replace(":1,", ":2,")),
            "otherKeyId" => (Manifest, Envelope("release-2", signature)),
            "tampered" => ("""{"version":"9.9.9"}"""u8.ToArray(), Envelope("release-1", signature)),
            _ => (Manifest, Envelope("release-1", signature)),
        };

        // TryVerify returns true exactly when no failure is expected, and the failure out value is
        // null on success.
        Assert.Equal(expected is null, UpdateManifestTrustVerifier.TryVerify(manifest, envelope, ring, out var failure));
        Assert.Equal(expected, failure);
    }

    private static string Envelope(string keyId, byte[] signature) => JsonSerializer.Serialize(new
    {
        schemaVersion = 1,
        algorithm = "ECDSA-P256-SHA256",
        keyId,
        signature = Convert.ToBase64String(signature),
    });

    /// <summary>
    /// A ring holding one key: the SPKI bytes are returned only for the matching id, and default is
    /// returned otherwise.
    /// </summary>
    private sealed class KeyRing(string keyId, byte[] spki) : IUpdateSigningKeyRing
    {
        public bool TryGetPublicKeySpki(string id, out ReadOnlyMemory<byte> publicKeySpki)
        {
            publicKeySpki = id == keyId ? spki : default;
            return id == keyId;
        }
    }
}
