using System.Drawing;

namespace JalroVex.Client.Services;

/// <summary>
/// Implementations return a new bitmap on each call; the caller disposes it.
/// </summary>
public interface IScreenCapture
{
    /// <summary>
    /// Full-screen BMP в PixelFormat.Format32bppArgb — основной экран.
    /// </summary>
    Bitmap Capture();

    /// <summary>
    /// Размер снимка (совпадает с Capture().Width / .Height).
    /// </summary>
    Size FrameSize { get; }

    /// <summary>
    /// Capture for previews (Settings) — without overlay hiding. Backends whose Capture()
    /// hides our window (OverlayAwareCapture) override this; others are identical.
    /// </summary>
    Bitmap CaptureRaw() => Capture();
}
