namespace ScreenshotCapture.App.Updates;

/// <summary>
/// Minimal HTTPS GET contract used by the update service.
/// </summary>
public interface IHttpsUpdateClient
{
    /// <summary>
    /// maxBytes caps the response body so an oversized reply is not read in full.
    /// </summary>
    Task<byte[]> GetBytesAsync(Uri url, int maxBytes, CancellationToken cancellationToken);

    Task<string> GetStringAsync(Uri url, int maxBytes, CancellationToken cancellationToken);

    /// <summary>
    /// The expected size lets the download be checked against the manifest; false reports failure
    /// instead of throwing.
    /// </summary>
    Task<bool> TryDownloadToFileAsync(Uri url, string destinationPath, long expectedSizeBytes, CancellationToken cancellationToken);
}
