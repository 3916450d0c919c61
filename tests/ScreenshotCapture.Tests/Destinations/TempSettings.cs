/*
 * CreateAsync saves the settings file before any handler is built, so handlers read their settings
 * through the store as they would in the app. The configure callback runs after OutputDirectory is
 * set, so a test could still change it. Png supplies a small image. Dispose closes the store
 * before the folder is deleted.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ScreenshotCapture.Core.Configuration;
using ScreenshotCapture.Core.Models;

namespace ScreenshotCapture.Tests.Destinations;

/// <summary>
/// A temp folder holding a real settings file (JsonConfigStore) whose output directory is Out.
/// </summary>
internal sealed class TempSettings : IDisposable
{
    private TempSettings(string root)
    {
        Root = root;
        Store = new JsonConfigStore(Path.Combine(root, "settings.json"));
    }

    public string Root { get; }
    public string Out => Path.Combine(Root, "out");
    public JsonConfigStore Store { get; }

    public static async Task<TempSettings> CreateAsync(Action<AppSettings> configure)
    {
        var temp = new TempSettings(Directory.CreateTempSubdirectory("dest-tests").FullName);
        // Out is only named here; nothing in this class creates the directory.
        var settings = new AppSettings { OutputDirectory = temp.Out };
        configure(settings);
        await temp.Store.SaveAsync(settings);
        return temp;
    }

    public static byte[] Png()
    {
        // The tests call Png more than once and compare the results by value, so each call must
        // encode the same 3×2 bitmap with one red pixel to the same bytes.
        using var bitmap = new Bitmap(3, 2);
        bitmap.SetPixel(1, 1, Color.Red);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    public void Dispose()
    {
        // The store is disposed first so that its settings file is released before the folder is
        // deleted recursively.
        Store.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
