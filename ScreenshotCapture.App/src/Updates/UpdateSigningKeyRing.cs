using ScreenshotCapture.Core.Updates;

namespace ScreenshotCapture.App.Updates;

/// <summary>
/// The publisher's release public keys that may sign the update manifest, by key id.
/// </summary>
public sealed class UpdateSigningKeyRing : IUpdateSigningKeyRing
{
    /// <summary>
    /// This project has no publisher key: the one P-256 public key (SPKI, base64) was generated for
    /// this project and its private half was discarded, never stored in the repo, so nothing in the
    /// repo can sign a manifest that verifies.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Keys = new(StringComparer.Ordinal)
    {
        ["screenshot-capture-release-1"] = Convert.FromBase64String(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKPM6yoVsyypj2Z0G4Bnk8QAaDm6tuD2rr/t1Nz4s0vtHgZt/gl61Ny21iVuPa0oag7L16vgPweV1L71HxKg0pA=="),
    };

    public bool TryGetPublicKeySpki(string keyId, out ReadOnlyMemory<byte> publicKeySpki)
    {
        var found = Keys.TryGetValue(keyId, out var key);
        publicKeySpki = key;
        return found;
    }
}
