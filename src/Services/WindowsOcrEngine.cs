/*
 * Runs Windows OCR on a System.Drawing bitmap and returns one line per recognised text line, each
 * with a pixel bounding box. The bitmap is encoded to PNG in memory and decoded as a
 * SoftwareBitmap that the WinRT engine can read. A single engine is created in the constructor and
 * reused for every recognition call.
 */
using System.Drawing;
using JalroVex.Client.Models;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using OcrLine = JalroVex.Client.Models.OcrLine;

namespace JalroVex.Client.Services;

public sealed class WindowsOcrEngine : IOcrEngine
{
    private readonly OcrEngine _engine;

    /// <summary>
    /// If the requested language has no installed OCR pack, the user's profile languages are tried;
    /// the constructor throws only when both attempts return null.
    /// </summary>
    public WindowsOcrEngine(string languageTag)
    {
        var language = new Language(languageTag);
        _engine = OcrEngine.TryCreateFromLanguage(language)
                  ?? OcrEngine.TryCreateFromUserProfileLanguages()
                  ?? throw new InvalidOperationException($"Немає OCR-пакета для '{languageTag}'. Встанови мовний пакет у Windows.");
    }

    public async Task<IReadOnlyList<OcrLine>> RecognizeAsync(Bitmap frame, CancellationToken ct)
    {
        using SoftwareBitmap soft = await ToSoftwareBitmapAsync(frame);
        // AsTask(ct) connects the cancellation token to the WinRT operation, so cancelling ends
        // the await with an exception.
        OcrResult result = await _engine.RecognizeAsync(soft).AsTask(ct);

        var lines = new List<OcrLine>(result.Lines.Count);
        foreach (Windows.Media.Ocr.OcrLine line in result.Lines)
        {
            // A line without words cannot yield a bounding box, so it is skipped.
            if (line.Words.Count == 0)
            {
                continue;
            }

            // The line box is the union of its word boxes; words at (10,5,30,12) and (50,6,20,14)
            // give (10,5,60,15).
            double minX = double.MaxValue, minY = double.MaxValue, maxX = 0, maxY = 0;
            foreach (OcrWord word in line.Words)
            {
                var r = word.BoundingRect;
                minX = Math.Min(minX, r.X);
                minY = Math.Min(minY, r.Y);
                maxX = Math.Max(maxX, r.X + r.Width);
                maxY = Math.Max(maxY, r.Y + r.Height);
            }

            // Casting to int truncates fractional coordinates.
            var bounds = new Rectangle((int)minX, (int)minY, (int)(maxX - minX), (int)(maxY - minY));
            lines.Add(new OcrLine(line.Text, bounds));
        }

        return lines;
    }

    /// <summary>
    /// DetachStream keeps the stream open after the writer is disposed, and Seek(0) rewinds it so
    /// the decoder reads the PNG from its first byte.
    /// </summary>
    private static async Task<SoftwareBitmap> ToSoftwareBitmapAsync(Bitmap bitmap)
    {
        // Use PNG as the bridge format.
        using var ms = new System.IO.MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        byte[] bytes = ms.ToArray();

        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }

        stream.Seek(0);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }
}
