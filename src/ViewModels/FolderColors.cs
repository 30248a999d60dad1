using System.Globalization;
using System.Windows.Media;

namespace RdpMAN.ViewModels;

/// <summary>
/// Oturum klasörü renkleri (<see cref="TreeNodeVM.FolderColor"/>): sabit ürün paleti,
/// <c>#RRGGBB</c> normalizasyonu ve donmuş çizim fırçaları.
/// </summary>
public static class FolderColors
{
    /// <summary>Klasör bağlam menüsü renk dilimleri için sabit palet (Türkçe ad, hex).</summary>
    public static readonly (string Name, string Hex)[] Palette =
    {
        ("Mavi", "#3B82F6"),
        ("Turkuaz", "#14B8A6"),
        ("Yeşil", "#16A34A"),
        ("Sarı", "#CA8A04"),
        ("Turuncu", "#EA580C"),
        ("Kırmızı", "#DC2626"),
        ("Pembe", "#DB2777"),
        ("Mor", "#7C3AED"),
    };

    /// <summary>Geçerli <c>#RRGGBB</c> → büyük harf; boş / geçersiz değer → <c>null</c>; <c>#RGB</c> / <c>#AARRGGBB</c> reddedilir.</summary>
    public static string? Normalize(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return null;
        }

        return TryParse(hex, out _) ? hex.Trim().ToUpperInvariant() : null;
    }

    /// <summary>Donmuş renk fırçası; <c>null</c> / parse edilemez değer için <c>null</c>.</summary>
    public static SolidColorBrush? Brush(string? hex)
    {
        if (hex == null || !TryParse(hex, out var color))
        {
            return null;
        }

        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and can be shared across threads, so the session tree can
        // draw it without change tracking.
        brush.Freeze();
        return brush;
    }

    private static bool TryParse(string hex, out Color color)
    {
        color = default;
        var s = hex.Trim();
        // Only "#" plus six digits passes: "#RGB" and "#AARRGGBB" fail here on length alone, after
        // surrounding whitespace is trimmed.
        if (s.Length != 7 || s[0] != '#')
        {
            return false;
        }

        // Each channel is read as two hex digits with the invariant culture. For example,
        // "#3B82F6" gives r=59, g=130 and b=246.
        if (!byte.TryParse(s.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ||
            !byte.TryParse(s.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) ||
            !byte.TryParse(s.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return false;
        }

        // FromRgb always sets alpha to 255, so folder colors are never translucent.
        color = Color.FromRgb(r, g, b);
        return true;
    }
}
