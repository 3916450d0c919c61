/*
 * Prints an image on the default printer as a single page. The bytes are decoded into a Bitmap,
 * which the PrintPage handler draws scaled by ScaleToFit and centred inside the page margins.
 * SendAsync runs the blocking print call on a thread-pool thread.
 */
using System.Drawing;
using System.Drawing.Printing;
using ScreenshotCapture.Core.Enums;
using ScreenshotCapture.Core.Interfaces;

namespace ScreenshotCapture.Destinations.Handlers;

/// <summary>
/// Prints screenshots to the Windows default printer, scaled to fit the printable area.
/// </summary>
public sealed class PrinterDestination : IDestinationHandler
{
    public DestinationType Type => DestinationType.Printer;
    public string DisplayName => "Send to printer";
    /// <summary>
    /// Only checks that at least one printer is installed, not which printer is the default.
    /// </summary>
    public bool IsAvailable => PrinterSettings.InstalledPrinters.Count > 0;

    public async Task<bool> SendAsync(byte[] imageData, string suggestedFileName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        // The token can only stop the task before it starts; once printing begins, it runs to the
        // end.
        await Task.Run(() => PrintImage(imageData, suggestedFileName), ct).ConfigureAwait(false);
        return true;
    }

    private static void PrintImage(byte[] imageData, string documentName)
    {
        using var stream = new MemoryStream(imageData);
        using var image = new Bitmap(stream);
        using var doc = new PrintDocument();

        // A null suggested name falls back to "Screenshot".
        doc.DocumentName = documentName ?? "Screenshot";
        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics is null)
            {
                return;
            }

            // Example: a 2000x1000 image in 800x1000 margins scales by 0.4 to 800x400, so x stays
            // at bounds.X and y moves down (1000-400)/2 = 300.
            var bounds = e.MarginBounds;
            var size = ScaleToFit(image.Size, bounds.Size);
            var x = bounds.X + (bounds.Width - size.Width) / 2f;
            var y = bounds.Y + (bounds.Height - size.Height) / 2f;
            e.Graphics.DrawImage(image, x, y, size.Width, size.Height);
            e.HasMorePages = false;
        };

        doc.Print();
    }

    private static SizeF ScaleToFit(Size original, SizeF bounds)
    {
        if (original.Width <= 0 || original.Height <= 0)
        {
            return SizeF.Empty;
        }

        // Taking the smaller ratio keeps the aspect ratio and fits both sides; an image smaller
        // than the margins is enlarged, since the ratio can exceed 1.
        var ratio = System.Math.Min(bounds.Width / original.Width, bounds.Height / original.Height);
        return new SizeF(original.Width * ratio, original.Height * ratio);
    }
}
