using System.Security.Cryptography;
using System.Text;
using ScreenshotCapture.App.Services;
using ScreenshotCapture.App.Updates;
using ScreenshotCapture.Core.Updates;
using Xunit;

namespace ScreenshotCapture.Tests.Updates;

public sealed class UpdateServiceTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer");
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty staging folder and
    /// key.
    /// </summary>
    private readonly string _staging = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly FakeClient _client = new();

    public void Dispose()
    {
        _key.Dispose();
        if (Directory.Exists(_staging))
        {
            Directory.Delete(_staging, true);
        }
    }

    [Fact]
    public async Task SignedNewerManifest_StagesVerifiedInstaller()
    {
        var service = Create("1.2.0");
        var downloadingSeen = false;
        // The compound OR keeps the flag true once any StatusChanged call sees IsDownloading, even
        // though the final state is not downloading.
        service.StatusChanged += () => downloadingSeen |= service.IsDownloading;

        await service.CheckForUpdateAsync();

        Assert.True(downloadingSeen);
        Assert.False(service.IsDownloading);
        Assert.True(service.IsUpdateAvailable);
        Assert.True(service.LastCheckSucceeded);
        Assert.Equal("1.2.0", service.AvailableVersion);
        Assert.Equal(Installer, File.ReadAllBytes(service.PendingUpdatePath));
    }

    [Theory]
    [InlineData("tampered", false)]
    [InlineData("unknownKey", false)]
    [InlineData("offline", false)]
    [InlineData("wrongSize", false)]
    [InlineData("wrongHash", false)]
    [InlineData("older", true)]
    [InlineData("equal", true)]
    public async Task UnverifiedOrNotNewer_StagesNothing(string fault, bool lastCheckSucceeded)
    {
        var version = fault switch { "older" => "0.9.9", "equal" => "1.0.0", _ => "1.2.0" };
        var service = Create(
            version,
            fault == "wrongSize" ? Installer.Length + 1 : Installer.Length,
            fault == "wrongHash" ? "00" + Convert.ToHexString(SHA256.HashData(Installer))[2..] : null,
            fault == "unknownKey" ? "other" : "test");
        var url = new Uri(UpdateEndpoints.StableManifestUrl).AbsoluteUri;
        // The manifest bytes are rewritten after they were signed, so the stored signature no
        // longer matches them.
        if (fault == "tampered")
        {
            _client.Responses[url] = Encoding.UTF8.GetBytes(
                Encoding.UTF8.GetString(_client.Responses[url]).Replace("1.2.0", "1.2.1"));
        }
        else if (fault == "offline")
        {
            // With no responses left, every fetch from the fake throws HttpRequestException.
            _client.Responses.Clear();
        }

        var changes = 0;
        service.StatusChanged += () => changes++;

        await service.CheckForUpdateAsync();

        Assert.True(changes > 0);
        Assert.False(service.IsUpdateAvailable);
        Assert.Empty(service.PendingUpdatePath);
        // Older or equal versions still count as a successful check; only signature, network, size
        // or hash failures make it false.
        Assert.Equal(lastCheckSucceeded, service.LastCheckSucceeded);
        // Passes when the staging folder was never created or holds no files.
        Assert.False(Directory.Exists(_staging) && Directory.EnumerateFiles(_staging).Any());
    }

    [Fact]
    public void ApplyUpdate_WithNothingStaged_DoesNothing()
    {
        var service = Create("1.2.0");
        var shutdown = false;
        service.ShutdownRequested += () => shutdown = true;

        service.ApplyUpdate();

        Assert.False(shutdown);
        Assert.False(service.IsUpdateApplied);
    }

    private UpdateService Create(string version, long? size = null, string? sha256 = null, string keyId = "test")
    {
        var manifest = Encoding.UTF8.GetBytes(
            $$"""{"version":"{{version}}","url":"https://updates.test/setup.exe","size":{{size ?? Installer.Length}},"sha256":"{{sha256 ?? Convert.ToHexString(SHA256.HashData(Installer))}}"}""");
        var signature = Convert.ToBase64String(
            _key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        _client.Responses[new Uri(UpdateEndpoints.StableManifestUrl).AbsoluteUri] = manifest;
        _client.Responses[new Uri(UpdateEndpoints.StableManifestSignatureUrl).AbsoluteUri] = Encoding.UTF8.GetBytes(
            $$"""{"schemaVersion":1,"algorithm":"ECDSA-P256-SHA256","keyId":"{{keyId}}","signature":"{{signature}}"}""");
        // Only the public key in SPKI form reaches the service, through the key ring.
        return new UpdateService(_client, new KeyRing(_key.ExportSubjectPublicKeyInfo()), _staging, "1.0.0.0");
    }

    private sealed class KeyRing(byte[] spki) : IUpdateSigningKeyRing
    {
        public bool TryGetPublicKeySpki(string keyId, out ReadOnlyMemory<byte> publicKeySpki)
        {
            // The same key is handed out for any id, but only the id test reports success.
            publicKeySpki = spki;
            return keyId == "test";
        }
    }

    /// <summary>Answers from Responses by URL; the download keeps the real client's size rule.</summary>
    private sealed class FakeClient : IHttpsUpdateClient
    {
        public Dictionary<string, byte[]> Responses { get; } = [];

        /// <summary>
        /// The throw sits in a non-async expression, so a missing URL throws directly instead of
        /// returning a faulted task.
        /// </summary>
        public Task<byte[]> GetBytesAsync(Uri url, int maxBytes, CancellationToken cancellationToken) =>
            Responses.TryGetValue(url.AbsoluteUri, out var body)
                ? Task.FromResult(body)
                : throw new HttpRequestException("unreachable");

        public async Task<string> GetStringAsync(Uri url, int maxBytes, CancellationToken cancellationToken) =>
            Encoding.UTF8.GetString(await GetBytesAsync(url, maxBytes, cancellationToken));

        public async Task<bool> TryDownloadToFileAsync(Uri url, string destinationPath, long expectedSizeBytes, CancellationToken cancellationToken)
        {
            // A declared size other than the installer length fails the download without writing a
            // file.
            if (expectedSizeBytes != Installer.Length)
            {
                return false;
            }

            await File.WriteAllBytesAsync(destinationPath, Installer, cancellationToken);
            return true;
        }
    }
}
