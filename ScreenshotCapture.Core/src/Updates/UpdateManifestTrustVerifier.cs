/*
 * Decides whether manifest bytes carry a valid detached signature. It parses the envelope, looks
 * up the public key for the envelope's key id in the supplied key ring, and verifies with ECDSA
 * over SHA-256. Each failing stage sets its own reason and returns false, and a true result always
 * leaves the reason null.
 */
using System.Security.Cryptography;

namespace ScreenshotCapture.Core.Updates;

/// <summary>
/// Verifies manifest bytes against a detached signature envelope.
/// </summary>
public static class UpdateManifestTrustVerifier
{
    /// <summary>
    /// Verifies ECDSA P-256 + SHA-256 with IEEE P1363 fixed-field signatures.
    /// </summary>
    public static bool TryVerify(
        ReadOnlySpan<byte> manifestBytes,
        string? signatureEnvelopeJson,
        IUpdateSigningKeyRing keyRing,
        out UpdateManifestTrustFailureKind? failureReason)
    {
        ArgumentNullException.ThrowIfNull(keyRing);

        failureReason = null;

        // Empty manifest bytes are reported with the same reason as a missing envelope.
        if (manifestBytes.IsEmpty)
        {
            failureReason = UpdateManifestTrustFailureKind.MissingSignatureEnvelope;
            return false;
        }

        if (string.IsNullOrWhiteSpace(signatureEnvelopeJson))
        {
            failureReason = UpdateManifestTrustFailureKind.MissingSignatureEnvelope;
            return false;
        }

        // The extra null test lets the compiler treat envelope as non-null in the steps below.
        if (!UpdateManifestSignatureParser.TryParse(signatureEnvelopeJson, out var envelope) ||
            envelope is null)
        {
            failureReason = UpdateManifestTrustFailureKind.MalformedSignatureEnvelope;
            return false;
        }

        if (!keyRing.TryGetPublicKeySpki(envelope.KeyId, out var publicKeySpki))
        {
            failureReason = UpdateManifestTrustFailureKind.UnknownKeyId;
            return false;
        }

        try
        {
            using var publicKey = ECDsa.Create();
            // The key bytes are imported as DER SubjectPublicKeyInfo. A key that cannot be read
            // throws CryptographicException, which is caught below and reported as a mismatch
            // rather than as a separate reason.
            publicKey.ImportSubjectPublicKeyInfo(publicKeySpki.Span, out _);
            // P1363 format expects the raw r and s values joined, 64 bytes for P-256, so a
            // DER-encoded signature does not verify here.
            var valid = publicKey.VerifyData(
                manifestBytes,
                envelope.SignatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            if (!valid)
            {
                failureReason = UpdateManifestTrustFailureKind.SignatureMismatch;
                return false;
            }
        }
        catch (CryptographicException)
        {
            failureReason = UpdateManifestTrustFailureKind.SignatureMismatch;
            return false;
        }

        return true;
    }
}
