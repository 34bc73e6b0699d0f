/*
 * Small pieces that the media and reminder widgets share: the empty state, a rounded clip, and
 * the texts of a track clock and a countdown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NestDock.Widgets.Media;

/// <summary>Shared helpers of the media and reminder widgets.</summary>
public static class MediaKit
{
    /// <summary>A centred glyph, title and wrapping hint, for a widget with nothing to show.</summary>
    public static FrameworkElement EmptyState(string glyph, string title, string text)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var icon = Ui.Glyph(glyph, 26, "Faint");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 6);
        var heading = Ui.Text(title, "FontBody", "Text", FontWeights.SemiBold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        var hint = Ui.Placeholder(text);
        hint.SetResourceReference(TextBlock.FontSizeProperty, "FontSmall");
        hint.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(icon);
        panel.Children.Add(heading);
        panel.Children.Add(hint);
        return panel;
    }

    /// <summary>Clips an element to a rectangle with rounded corners, following its size.</summary>
    public static void RoundClip(FrameworkElement element, double radius) =>
        element.SizeChanged += (_, e) =>
            element.Clip = new RectangleGeometry(new Rect(e.NewSize), radius, radius);

    /// <summary>A track time: 3:07 below an hour, 1:02:07 from an hour on.</summary>
    public static string Clock(TimeSpan time) =>
        time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A countdown: "45s" under a minute, "12m" under an hour, then "2h 5m". It rounds up, so a
    /// fresh 20-minute timer reads "20m"; a time already past reads "0s".
    /// </summary>
    public static string Until(TimeSpan left)
    {
        var seconds = (int)Math.Ceiling(left.TotalSeconds);
        if (seconds < 60) return Math.Max(0, seconds) + "s";
        var minutes = (int)Math.Ceiling(left.TotalMinutes);
        return minutes < 60 ? minutes + "m" : minutes / 60 + "h " + minutes % 60 + "m";
    }

    /// <summary>A time of day written "HH:mm" (or "H:mm"); anything else gives the fallback.</summary>
    public static TimeSpan ParseTime(string text, TimeSpan fallback) =>
        DateTime.TryParseExact(text, "H:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var t) ? t.TimeOfDay : fallback;
}
