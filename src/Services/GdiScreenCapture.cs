using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace JalroVex.Client.Services;

/// <summary>
/// Full-screen capture with System.Drawing.Graphics.CopyFromScreen (BitBlt, runs on CPU).
/// The frame size is the primary screen's resolution as reported by GetSystemMetrics.
/// </summary>
public sealed class GdiScreenCapture : IScreenCapture
{
    /// <summary>
    /// Indices for the primary screen width and height.
    /// </summary>
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public Size FrameSize { get; }

    public GdiScreenCapture()
    {
        // Read once. A later resolution change leaves FrameSize and every capture at the old size.
        FrameSize = new Size(GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
    }

    public Bitmap Capture()
    {
        // The caller owns the returned bitmap and must dispose it.
        var bmp = new Bitmap(FrameSize.Width, FrameSize.Height, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            // Copies from the top-left of the primary screen only; other monitors are not included.
            g.CopyFromScreen(0, 0, 0, 0, FrameSize, CopyPixelOperation.SourceCopy);
            return bmp;
        }
        catch
        {
            // A failed copy (locked workstation, secure desktop) must not leak the bitmap.
            bmp.Dispose();
            throw;
        }
    }
}
