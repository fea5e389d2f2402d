using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using JalroVex.Client.Overlay;

namespace JalroVex.Client.Services;

/// <summary>
/// Decorator around an IScreenCapture backend that hides the overlay window before a capture and
/// restores it after. This keeps our own rendered text out of the image OCR sees.
/// The visibility change is marshalled to the overlay's dispatcher, so Capture() may run on a background thread.
/// </summary>
public sealed class OverlayAwareCapture : IScreenCapture
{
    private readonly IScreenCapture _inner;
    private readonly OverlayWindow _overlay;

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    public OverlayAwareCapture(IScreenCapture inner, OverlayWindow overlay)
    {
        _inner = inner;
        _overlay = overlay;
    }

    public System.Drawing.Size FrameSize => _inner.FrameSize;

    public Bitmap Capture()
    {
        // The overlay is hidden before capture so its own translated text is not recognised again.
        SetOverlayVisible(false);
        try
        {
            // Capture runs on the calling thread; only the visibility changes are marshalled.
            return _inner.Capture();
        }
        finally
        {
            // In finally, so a failed capture still brings the overlay back.
            SetOverlayVisible(true);
        }
    }

    /// <summary>
    /// CaptureRaw preview in Settings doesn't hide our window.
    /// </summary>
    public Bitmap CaptureRaw() => _inner.Capture();

    private void SetOverlayVisible(bool visible)
    {
        // Invoke is synchronous, so the visibility change is applied before the capture starts. If
        // called from the dispatcher thread itself, it runs inline.
        _overlay.Dispatcher.Invoke(() => _overlay.Visibility = visible ? Visibility.Visible : Visibility.Hidden, DispatcherPriority.Render);

        // DwmFlush waits until DWM has composed the hidden overlay before the capture runs.
        if (!visible)
        {
            try
            {
                // Without this wait, the last composed frame may still show the overlay.
                DwmFlush();
            }
            catch
            {
                // Not critical if unavailable.
            }
        }
    }
}
