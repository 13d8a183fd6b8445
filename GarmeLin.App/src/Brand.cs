using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarmeLin.App;

/// <summary>Знак программы, значки из шрифта Segoe и шрифт заголовков.</summary>
internal static class Brand
{
    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Шрифт крупных заголовков.</summary>
    public static FontFamily Display { get; } = new("Segoe UI Variable Display, Segoe UI");

    static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// A rounded accent square with the diagnostics glyph; mono is an outline in the muted colour,
    /// animated lets the glyph pulse (splash).
    /// </summary>
    public static FrameworkElement Logo(double size, bool mono = false, bool animated = false)
    {
        var glyph = Glyph("\uE9D9", size * 0.55, mono ? B("Muted") : Brushes.White);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        if (animated)
            glyph.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0.55, TimeSpan.FromSeconds(0.9))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28),
            Background = mono ? Brushes.Transparent : B("Accent"),
            BorderBrush = B("Muted"), BorderThickness = new Thickness(mono ? 1.5 : 0),
            Child = glyph,
        };
    }

    /// <summary>A glyph of the icon font; without a brush it takes the surrounding foreground.</summary>
    public static TextBlock Glyph(string glyph, double size, Brush? brush = null)
    {
        var tb = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        if (brush is not null) tb.Foreground = brush;
        return tb;
    }

    /// <summary>Значок пункта навигации и раздела; "gate" — он же замок у закрытых функций.</summary>
    public static string NavGlyph(string id) => id switch
    {
        "summary" => "\uE80F",
        "system" => "\uE7F8",
        "cpu" or "memory" => "\uE950",
        "disks" => "\uEDA2",
        "gpu" => "\uE7FC",
        "display" => "\uE7F4",
        "battery" => "\uE83F",
        "cooling" => "\uE9CA",
        "network" => "\uE701",
        "devices" => "\uE772",
        "events" => "\uE81C",
        "security" => "\uEA18",
        "upgrades" => "\uE74A",
        "manual" => "\uE765",
        "purchase" => "\uE7BF",
        "advice" => "\uE82F",
        "report" => "\uE8A5",
        "tech" => "\uE77B",
        "clients" => "\uE716",
        "market" => "\uE707",
        "orders" => "\uE90F",
        "cabinet" or "nolicense" => "\uE8D7",
        "gate" => "\uE72E",
        "settings" => "\uE713",
        "about" => "\uE946",
        _ => "\uE9D9",
    };
}
