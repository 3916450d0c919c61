/*
 * Checks the external command handler by running real Unix programs. The image path is put in
 * place of {file} in the argument string, and quoted. A non-zero exit code gives false, and a
 * command still running at its timeout is killed and also gives false. RunAsync writes the command
 * settings straight into the store's current settings, then removes the temp copy of the image
 * that the handler leaves under the given file name.
 */
using System.Diagnostics;
using ScreenshotCapture.Destinations.Handlers;
using Xunit;

namespace ScreenshotCapture.Tests.Destinations;

public sealed class ExternalCommandDestinationTests
{
    private static async Task<bool> RunAsync(TempSettings temp, string path, string arguments, string fileName = "shot.png")
    {
        temp.Store.Current.ExternalCommand.CommandPath = path;
        temp.Store.Current.ExternalCommand.Arguments = arguments;
        // A one-second limit keeps the timeout test short, and the other commands finish well
        // within it.
        temp.Store.Current.ExternalCommand.TimeoutSeconds = 1;
        try
        {
            return await new ExternalCommandDestination(temp.Store).SendAsync(TempSettings.Png(), fileName);
        }
        finally
        {
            // Runs whether the send returned or threw, so no image copy is left in the shared temp
            // folder.
            File.Delete(Path.Combine(Path.GetTempPath(), fileName));
        }
    }

    [Fact]
    public async Task Command_GetsTheQuotedImagePath()
    {
        using var temp = await TempSettings.CreateAsync(_ => { });
        var copy = Path.Combine(temp.Root, "copy.png");
        // The space in this name would split the path into two arguments for cp unless the handler
        // quotes the path it substitutes.
        var name = $"my shot {Guid.NewGuid():N}.png";

        Assert.True(await RunAsync(temp, "/bin/cp", $"{{file}} \"{copy}\"", name));

        Assert.Equal(TempSettings.Png(), File.ReadAllBytes(copy));
    }

    [Fact]
    public async Task NonZeroExit_IsFalse()
    {
        using var temp = await TempSettings.CreateAsync(_ => { });

        Assert.False(await RunAsync(temp, "/bin/sh", "-c \"exit 3\""));
    }

    [Fact]
    public async Task CommandOutlivingItsTimeout_IsKilledAndFalse()
    {
        using var temp = await TempSettings.CreateAsync(_ => { });
        var pidFile = Path.Combine(temp.Root, "pid");
        var clock = Stopwatch.StartNew();

        // In sh, $$ is the shell's own process id, and exec makes sleep take over that same
        // process. The pid file therefore names the process that the timeout must kill.
        Assert.False(await RunAsync(temp, "/bin/sh", $"-c \"echo $$ > '{pidFile}'; exec sleep 30\""));

        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
        var proc = $"/proc/{File.ReadAllText(pidFile).Trim()}";
        // Polls up to 50 times at 100 ms, giving the kill about five seconds to finish before the
        // process's /proc entry must be gone.
        for (var i = 0; i < 50 && Directory.Exists(proc); i++)
        {
            await Task.Delay(100);
        }

        Assert.False(Directory.Exists(proc));
    }
}
