using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Core.Desktop.Theme;

/// <summary>
/// Core Desktop design tokens - mirror of <c>src/lib/tokens.ts</c> and the
/// Web client's variables/primitives/semantic/accent CSS layers.
///
/// Avalonia doesn't have CSS variables, so the tokens are exposed as
/// <see cref="IResourceDictionary"/> entries on the App resources. Keep this
/// file in sync with <c>tokens.ts</c> when you add or rename a value.
/// </summary>
public static class DesignTokens
{
    // ---- Spacing (rem-equivalent in device-independent pixels)
    public const double SpacingXxs = 4;
    public const double SpacingXs = 8;
    public const double SpacingSm = 12;
    public const double SpacingMd = 16;
    public const double SpacingLg = 24;
    public const double SpacingXl = 32;
    public const double SpacingXxl = 48;

    // ---- Radius
    public const double RadiusSm = 8;
    public const double RadiusMd = 12;
    public const double RadiusLg = 16;

    // ---- Motion (durations in milliseconds; easings ignored on C3)
    public const int DurationInstantMs = 100;
    public const int DurationFastMs = 180;
    public const int DurationBaseMs = 280;

    // ---- Color: explicit Avalonia brushes mirror the web primitives.
    // Helper extracted to a method to avoid Avalonia's BrushConverter pulling
    // in extra statics on each property; the literal never changes shape.
    public static SolidColorBrush Ink0 { get; } = Brush(0xFF0B0D12);
    public static SolidColorBrush Ink1 { get; } = Brush(0xFF12151D);
    public static SolidColorBrush Ink2 { get; } = Brush(0xFF1A1E29);
    public static SolidColorBrush Ink3 { get; } = Brush(0xFF232834);
    public static SolidColorBrush InkHairline { get; } = Brush(0xFF222734);
    public static SolidColorBrush InkStrong { get; } = Brush(0xFF2E3440);

    public static SolidColorBrush TextHi { get; } = Brush(0xFFF0F2F7);
    public static SolidColorBrush TextMed { get; } = Brush(0xFF9AA0AC);
    public static SolidColorBrush TextLow { get; } = Brush(0xFF60667A);

    public static SolidColorBrush AccentDefault { get; } = Brush(0xFF6E63F5);
    public static SolidColorBrush AccentHover { get; } = Brush(0xFF8179FF);

    public static SolidColorBrush IndigoBlaze { get; } = Brush(0xFF6E63F5);
    public static SolidColorBrush CyanBlaze { get; } = Brush(0xFF2BC9E0);
    public static SolidColorBrush GreenBlaze { get; } = Brush(0xFF7BF58A);

    public static SolidColorBrush Success { get; } = Brush(0xFF52C06E);
    public static SolidColorBrush Warning { get; } = Brush(0xFFD6A544);
    public static SolidColorBrush Danger { get; } = Brush(0xFFE2584B);
    public static SolidColorBrush Info { get; } = Brush(0xFF3F5BD8);

    /// <summary>
    /// Takes a packed 0xAARRGGBB value, so the leading FF is full opacity.
    /// </summary>
    private static SolidColorBrush Brush(uint argb) =>
        new SolidColorBrush(Color.FromUInt32(argb));

    /// <summary>Apply tokens to the App resource dictionary at startup.</summary>
    public static void ApplyTo(IResourceDictionary? target)
    {
        // A null dictionary is ignored so startup continues without the tokens.
        if (target is null) { return; }

        // Colors map onto Avalonia dynamic resource keys. The keys mirror
        // Avalonia's conventions where possible so the App compiled-styles can
        // reference either `DesignTokens.*` or platform defaults interchangeably.
        target["CoreInkBrush"] = Ink0;
        target["CoreInk1Brush"] = Ink1;
        target["CoreInk2Brush"] = Ink2;
        target["CoreInk3Brush"] = Ink3;
        target["CoreHairlineBrush"] = InkHairline;
        target["CoreStrongBrush"] = InkStrong;
        target["CoreInkRowBrush"] = Ink2;

        target["CoreTextHiBrush"] = TextHi;
        target["CoreTextMutedBrush"] = TextMed;
        target["CoreTextLowBrush"] = TextLow;

        target["CoreAccentBrush"] = AccentDefault;
        target["CoreGreenBrush"] = GreenBlaze;
    }
}
