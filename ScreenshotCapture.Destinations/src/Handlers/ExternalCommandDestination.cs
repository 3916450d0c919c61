using System.Diagnostics;
using System.IO;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;

namespace ScreenshotCapture.Destinations.Handlers;

/// <summary>
/// Runs the user's external command (Settings.ExternalCommand) on the image, saved to a temp file.
/// </summary>
public sealed class ExternalCommandDestination : IDestinationHandler
{
    private readonly IConfigStore _configStore;

    public ExternalCommandDestination(IConfigStore configStore)
    {
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
    }

    public DestinationType Type => DestinationType.ExternalCommand;
    public string DisplayName => "Run external command";
    public bool IsAvailable => !string.IsNullOrWhiteSpace(_configStore.Current.ExternalCommand.CommandPath);

    /// <summary>
    /// True when the command exits with 0 within its time limit; past the limit it is killed and
    /// the result is false.
    /// </summary>
    public async Task<bool> SendAsync(byte[] imageData, string suggestedFileName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        var command = _configStore.Current.ExternalCommand;
        var filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(suggestedFileName));
        await File.WriteAllBytesAsync(filePath, imageData, ct).ConfigureAwait(false);

        // {file} becomes the quoted path, so paths with spaces stay one argument.
        var arguments = command.Arguments.Replace("{file}", $"\"{filePath}\"", StringComparison.OrdinalIgnoreCase);
        using var process = Process.Start(new ProcessStartInfo(command.CommandPath, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException($"The command '{command.CommandPath}' could not be started.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(command.TimeoutSeconds));
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            ct.ThrowIfCancellationRequested();
            return false;
        }

        return process.ExitCode == 0;
    }
}
