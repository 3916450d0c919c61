namespace ScreenshotCapture.Core.Updates;

public enum UpdateManifestTrustFailureKind
{
    MissingSignatureEnvelope,
    MalformedSignatureEnvelope,
    UnknownKeyId,
    SignatureMismatch
}
