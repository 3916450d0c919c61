/*
 * Checks HttpsUpdateClient through a stub handler that counts its calls and returns a zero-filled
 * body of fixed length. Plain http URLs are refused before any request is sent. A body over the
 * byte limit fails. A download reaches its final path only when its length equals the expected
 * size, and no .part file is left behind in either case.
 */
using ScreenshotCapture.App.Updates;
using Xunit;

namespace ScreenshotCapture.Tests.Updates;

public sealed class HttpsUpdateClientTests
{
    private static readonly Uri Https = new("https://updates.test/file");

    [Fact]
    public async Task HttpUrl_IsRefusedWithoutARequest()
    {
        var handler = new Handler(10);
        var client = new HttpsUpdateClient(handler);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var http = new Uri("http://updates.test/file");

        // GetBytesAsync throws for an http URL while TryDownloadToFileAsync returns false. Calls
        // staying at 0 shows that neither one reached the handler.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetBytesAsync(http, 100, default));
        Assert.False(await client.TryDownloadToFileAsync(http, path, 10, default));
        Assert.Equal(0, handler.Calls);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task BodyPastMaxBytes_IsCut()
    {
        var client = new HttpsUpdateClient(new Handler(10));

        Assert.Equal(10, (await client.GetBytesAsync(Https, 10, default)).Length);
        // A body exactly at the limit is accepted whole. One byte over makes the whole call fail
        // instead of returning a partial array.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetBytesAsync(Https, 9, default));
    }

    [Theory]
    [InlineData(10, true)]
    [InlineData(9, false)]
    [InlineData(11, false)]
    public async Task Download_WritesFileOnlyAtExpectedSize(long expectedSize, bool written)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // The stub body is 10 bytes, so an expected size of 9 or 11 is refused whether the body is
        // too long or too short.
        var result = await new HttpsUpdateClient(new Handler(10)).TryDownloadToFileAsync(Https, path, expectedSize, default);

        Assert.Equal(written, result);
        Assert.Equal(written, File.Exists(path));
        // A .part file beside the target must not remain, whether the download succeeded or was
        // refused.
        Assert.False(File.Exists(path + ".part"));
        File.Delete(path);
    }

    /// <summary>
    /// Every response has the default 200 status and a body of bodyLength zero bytes, whatever the
    /// request.
    /// </summary>
    private sealed class Handler(int bodyLength) : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage { Content = new ByteArrayContent(new byte[bodyLength]) });
        }
    }
}
