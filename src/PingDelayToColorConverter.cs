using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace ZalmeRa.App;

/// <summary>
/// Maps a TCP-handshake latency (ms) to a traffic-light color:
/// &lt; 150 ms green, 150–399 ms yellow, 400 ms and more orange.
/// </summary>
public class PingDelayToColorConverter : IValueConverter
{
    // Explicit, stable hex colors.
    private static readonly SolidColorBrush Good = new(Color.FromRgb(0x22, 0xC5, 0x5E));
    private static readonly SolidColorBrush Medium = new(Color.FromRgb(0xE8, 0xB9, 0x3F));
    private static readonly SolidColorBrush Bad = new(Color.FromRgb(0xE8, 0x70, 0x3F));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-long or negative values fall back to the theme's secondary brush, or green if that
        // resource is missing.
        if (value is not long ms || ms < 0) return Application.Current.TryFindResource("TextSecondaryBrush") ?? Good;
        if (ms < 150) return Good;
        // Values 150 to 399 get yellow; 400 and above fall through to orange.
        if (ms < 400) return Medium;
        return Bad;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
