/*
 * Fetches update-service resources over HTTPS only, either into memory with a size cap
 * (GetBytesAsync, GetStringAsync) or onto disk at an exact expected size (TryDownloadToFileAsync).
 * Both paths send through SendAsync, which rejects any non-https URL and any non-success status,
 * then stream the body through CopyAtMostAsync, which enforces the limit. One HttpClient field
 * serves every request. The in-memory methods throw on failure, while the file download logs the
 * problem and returns false instead.
 */
using System.Text;
using ScreenshotCapture.App.Logging;

namespace ScreenshotCapture.App.Updates;

/// <summary>
/// HTTPS-only GETs for the update service, with every body capped in size.
/// </summary>
public sealed class HttpsUpdateClient : IHttpsUpdateClient
{
    /// <summary>
    /// Shared by every request; the internal constructor lets a caller supply its own handler in
    /// place of the default HttpClientHandler.
    /// </summary>
    private readonly HttpClient _http;

    public HttpsUpdateClient()
        : this(new HttpClientHandler())
    {
    }

    internal HttpsUpdateClient(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler);
    }

    public async Task<byte[]> GetBytesAsync(Uri url, int maxBytes, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(url, cancellationToken).ConfigureAwait(false);
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Bytes past the cap are never written, so the buffer stays bounded; a body of exactly
        // maxBytes still succeeds.
        if (!await CopyAtMostAsync(body, buffer, maxBytes, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException($"The response from {url} is larger than {maxBytes} bytes.");
        }

        return buffer.ToArray();
    }

    public async Task<string> GetStringAsync(Uri url, int maxBytes, CancellationToken cancellationToken)
    {
        // The bytes are decoded as UTF-8 whatever charset the response declares.
        return Encoding.UTF8.GetString(await GetBytesAsync(url, maxBytes, cancellationToken).ConfigureAwait(false));
    }

    public async Task<bool> TryDownloadToFileAsync(Uri url, string destinationPath, long expectedSizeBytes, CancellationToken cancellationToken)
    {
        // The body goes to a side file first, so the destination only ever holds a download of the
        // expected size.
        var partPath = destinationPath + ".part";
        try
        {
            using var response = await SendAsync(url, cancellationToken).ConfigureAwait(false);
            bool complete;
            await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var file = File.Create(partPath))
            {
                // The first check catches a body that is too long and the length check catches one
                // that is too short: with 500 expected, a 480-byte body copies fine but fails on
                // 480 != 500.
                complete = await CopyAtMostAsync(body, file, expectedSizeBytes, cancellationToken).ConfigureAwait(false) &&
                    file.Length == expectedSizeBytes;
            }

            if (complete)
            {
                // Any file already at the destination is replaced.
                File.Move(partPath, destinationPath, overwrite: true);
                return true;
            }

            Log.Warn($"Download from {url} is not the expected {expectedSizeBytes} bytes");
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged here and ends as a false result.
            Log.Warn($"Download from {url} failed: {ex.Message}");
        }

        // A cut or wrong-size body is not kept.
        if (File.Exists(partPath))
        {
            File.Delete(partPath);
        }

        return false;
    }

    private async Task<HttpResponseMessage> SendAsync(Uri url, CancellationToken cancellationToken)
    {
        if (url.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException($"Only https URLs are allowed: {url}", nameof(url));
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed and capped
        // rather than buffered whole first.
        var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The caller never receives this response, so it is disposed here before the throw.
            response.Dispose();
            throw new HttpRequestException($"{url} answered {(int)response.StatusCode}.");
        }

        return response;
    }

    /// <summary>
    /// Stops and returns false as soon as the body passes maxBytes.
    /// </summary>
    private static async Task<bool> CopyAtMostAsync(Stream source, Stream destination, long maxBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The total is checked before writing: with maxBytes 100000, the first 81920-byte read
            // passes, the second makes 163840 and returns false without being written.
            if (total > maxBytes)
            {
                return false;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return true;
    }
}
