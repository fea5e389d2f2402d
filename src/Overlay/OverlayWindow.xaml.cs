/*
 * A full-screen, click-through WPF window draws translated text panels and a spinning loader over
 * whatever lies beneath it. Render takes OCR-style items whose bounds are in captured-frame pixels
 * and scales them to window units. It sizes each panel's font from the source line height and the
 * user's font setting, then pushes panels down until they stop overlapping ones already placed.
 * Once the native handle exists, extended window styles make the window pass mouse input through,
 * and it is asked to be left out of screen capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using JalroVex.Client.Models;

namespace JalroVex.Client.Overlay;

// Прозоре click-through вікно поверх гри: панелі перекладу + лоадер. Ніколи не приймає фокус.
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Base font size chosen by the user; 18 is the reference value at which Render's userScale is
    /// exactly 1.
    /// </summary>
    private double _fontSize;

    /// <summary>
    /// The setter only stores the value, so panels already on screen keep their size until the next
    /// Render call.
    /// </summary>
    public double OverlayFontSize
    {
        get { return _fontSize; }
        set { _fontSize = value; }
    }

    /// <summary>
    /// Places the window at 0,0 with the primary screen's width and height as WPF reports them, so
    /// Render's scale factors map frame pixels onto that screen.
    /// </summary>
    public OverlayWindow(double fontSize)
    {
        _fontSize = fontSize;
        InitializeComponent();
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    /// <summary>
    /// The HWND exists only from this point on; before it, WindowInteropHelper would return no
    /// handle for MakeClickThrough to change.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        MakeClickThrough();
    }

    public void Clear()
    {
        Root.Children.Clear();
    }

    /// <summary>
    /// Rotates the spinner one full turn every 0.9 seconds, repeating until HideLoader replaces the
    /// animation.
    /// </summary>
    public void ShowLoader()
    {
        Loader.Visibility = Visibility.Visible;
        var spin = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)));
        spin.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
        SpinRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
    }

    public void HideLoader()
    {
        // Passing null removes the running animation, so the spinner stops turning while it is
        // collapsed.
        SpinRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        Loader.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Every call rebuilds all panels from scratch, so nothing placed by an earlier call survives.
    /// </summary>
    public void Render(IReadOnlyList<OverlayItem> items, System.Drawing.Size frameSizePx, BitmapSource frame)
    {
        Root.Children.Clear();
        // A zero-sized frame would make both scale factors divide by zero, so the overlay is left
        // empty instead.
        if (frameSizePx.Width == 0 || frameSizePx.Height == 0)
        {
            return;
        }

        // Example: a 1920x1080 frame on a 2560x1440 window gives scaleX = scaleY ≈ 1.333.
        double scaleX = Width / frameSizePx.Width;
        double scaleY = Height / frameSizePx.Height;
        double userScale = _fontSize / 18.0;

        var placed = new List<Rect>();

        // Items are placed top to bottom, then left to right, so earlier lines keep their spot and
        // later overlapping ones get pushed down.
        foreach (OverlayItem item in items.OrderBy(i => i.SourceBounds.Y).ThenBy(i => i.SourceBounds.X))
        {
            System.Drawing.Rectangle b = item.SourceBounds;
            double x = b.X * scaleX;
            double y = b.Y * scaleY;
            double minWidth = Math.Max(20, b.Width * scaleX);

            // Example: LineHeightPx 20, scaleY 1.333 and a font setting of 18 give 20 × 1.333 ×
            // 0.82 ≈ 21.9, kept within 9 to 72.
            double fontSize = Math.Clamp(item.LineHeightPx * scaleY * 0.82 * userScale, 9, 72);
            double padX = Math.Max(6, fontSize * 0.35);
            double padY = Math.Max(2, fontSize * 0.14);

            var textBlock = new TextBlock
            {
                Text = item.Text,
                Foreground = Theme.TextBrush(),
                FontSize = fontSize,
                TextWrapping = TextWrapping.Wrap,
                Effect = Theme.TextShadow()
            };

            var panel = new Border
            {
                Background = Theme.PanelBrush(),
                CornerRadius = new CornerRadius(Math.Min(fontSize * 0.4, 8)),
                Padding = new Thickness(padX, padY, padX, padY),
                Child = textBlock
            };

            // The panel may grow to 1.4 times its source width, but is never narrower than eight
            // font sizes or wider than half the window.
            double maxWidth = Math.Clamp(minWidth * 1.4, fontSize * 8, Width * 0.5);
            panel.MaxWidth = maxWidth;
            // Measuring with unlimited height yields the wrapped height, which the clamping and
            // overlap checks below need.
            panel.Measure(new Size(maxWidth, double.PositiveInfinity));
            Size size = panel.DesiredSize;

            // Keeps the panel 2 units inside the window edges; Math.Max stops the upper bound from
            // falling below 2 when the panel is larger than the window.
            double anchorX = Math.Clamp(x, 2, Math.Max(2, Width - size.Width - 2));
            double anchorY = Math.Clamp(y, 2, Math.Max(2, Height - size.Height - 2));
            var rect = new Rect(anchorX, anchorY, size.Width, size.Height);

            // Each step moves the panel down by 60% of its height, at least 6; a 40-high panel
            // moves 24 per step. After 200 steps, or when the next step would pass the bottom
            // edge, it stays where it is even if it still overlaps.
            int guard = 0;
            while (guard++ < 200 && placed.Any(p => p.IntersectsWith(rect)))
            {
                anchorY += Math.Max(6, size.Height * 0.6);
                if (anchorY + size.Height > Height - 2)
                {
                    break;
                }

                rect = new Rect(anchorX, anchorY, size.Width, size.Height);
            }

            placed.Add(rect);
            Canvas.SetLeft(panel, rect.X);
            Canvas.SetTop(panel, rect.Y);
            Root.Children.Add(panel);
        }
    }

    private void MakeClickThrough()
    {
        // Transparent plus layered lets mouse input fall through to the window below; toolwindow
        // keeps the overlay off the taskbar and Alt+Tab.
        IntPtr handle = new WindowInteropHelper(this).Handle;
        int exStyle = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
        // Exclude the overlay from screen capture so the screenshot we OCR doesn't include
        // our own panels or loader. WDA_EXCLUDEFROMCAPTURE requires Windows 10 20H1+;
        // on older builds this returns false and the overlay stays visible to capture.
        SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
}
