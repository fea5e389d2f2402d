/*
 * Holds the overlay's palette and supplies factory methods for brushes and drop-shadow effects
 * built from it. Translucent brushes reuse a palette colour's RGB with their own alpha. Every
 * brush is frozen before it is returned, while each effect is returned as a new, unfrozen
 * instance.
 */
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JalroVex.Client.Overlay;

internal static class Theme
{
    public static readonly Color Surface = Color.FromRgb(0x14, 0x14, 0x2E);   // #14142E
    public static readonly Color Primary = Color.FromRgb(0x7C, 0x3A, 0xED);   // #7C3AED
    public static readonly Color Primary2 = Color.FromRgb(0xA7, 0x8B, 0xFA);  // #A78BFA
    public static readonly Color Text = Color.FromRgb(0xE6, 0xE8, 0xF5);      // #E6E8F5
    public const double CornerRadius = 10;

    /// <summary>
    /// Every call creates a new brush; freezing makes it read-only, so WPF can skip change tracking
    /// for it and other threads can use it.
    /// </summary>
    public static SolidColorBrush PanelBrush() => Freeze(new SolidColorBrush(Color.FromArgb(0xD6, Surface.R, Surface.G, Surface.B)));
    public static SolidColorBrush BorderBrush() => Freeze(new SolidColorBrush(Color.FromArgb(0x99, Primary.R, Primary.G, Primary.B)));
    public static SolidColorBrush TextBrush() => Freeze(new SolidColorBrush(Text));
    public static SolidColorBrush LeaderBrush() => Freeze(new SolidColorBrush(Color.FromArgb(0xE6, Primary2.R, Primary2.G, Primary2.B)));
    public static SolidColorBrush ScrimBrush() => Freeze(new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)));

    /// <summary>
    /// A new effect is created on each call, so each text block gets its own mutable instance.
    /// </summary>
    public static DropShadowEffect TextShadow() => new()
    {
        Color = Colors.Black,
        BlurRadius = 4,
        ShadowDepth = 1,
        Opacity = 0.9
    };

    public static DropShadowEffect Glow() => new()
    {
        Color = Primary,
        BlurRadius = 16,
        ShadowDepth = 0,
        Opacity = 0.55
    };

    private static SolidColorBrush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }
}
