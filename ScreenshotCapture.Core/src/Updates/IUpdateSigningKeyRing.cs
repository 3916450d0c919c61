namespace ScreenshotCapture.Core.Updates;

/// <summary>
/// The public keys that may sign an update manifest, by key id.
/// </summary>
public interface IUpdateSigningKeyRing
{
    bool TryGetPublicKeySpki(string keyId, out ReadOnlyMemory<byte> publicKeySpki);
}
