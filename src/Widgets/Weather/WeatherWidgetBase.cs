/*
 * The part every weather widget shares. The constructor lays a message about the missing place in
 * the widget's one cell, and SetBody puts the subclass's own body beside it. Start subscribes to
 * WeatherService.Shared and runs Apply, which shows the body or the message and hands the service
 * the place and units from the app settings. Each Updated, and each settings change, passes the
 * service's latest data to Render when it Matches those settings; Offline tells Render that the
 * last fetch failed, so what it shows is the last good answer. Stop unsubscribes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NestDock.Services;

namespace NestDock.Widgets.Weather;

/// <summary>A widget that shows the weather at the place chosen in the app settings.</summary>
public abstract class WeatherWidgetBase : Widget
{
    /// <summary>
    /// The body and the no-place message share this grid's one cell; Apply shows one of them.
    /// </summary>
    private readonly Grid _root = new();
    private readonly StackPanel _noPlace = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private UIElement? _body;

    protected WeatherWidgetBase()
    {
        _noPlace.Children.Add(Ui.Placeholder("No place is set. Choose yours in NestDock's settings."));
        // Context is read only when the button is clicked, which is always after Attach.
        var open = Ui.PillButton("Choose a place", () => Context.OpenAppSettings(), "\uE707");
        open.HorizontalAlignment = HorizontalAlignment.Center;
        open.Margin = new Thickness(0, 8, 0, 0);
        _noPlace.Children.Add(open);
        _root.Children.Add(_noPlace);
        Content = _root;
    }

    /// <summary>Sets the subclass's own content, shown in place of the message while a place is set.</summary>
    protected void SetBody(UIElement body) => _root.Children.Insert(0, _body = body);

    /// <summary>Draws the weather; called only with data for the current place and units.</summary>
    protected abstract void Render(WeatherData data);

    /// <summary>True while the last fetch failed, so the data shown is the last good one.</summary>
    protected bool Offline => WeatherService.Shared.LastError is not null;

    /// <summary>A temperature in whole degrees, such as "21°" or "-3°", in the units it came in.</summary>
    public static string Deg(double value) =>
        ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.CurrentCulture) + "°";

    public override void Start()
    {
        WeatherService.Shared.Updated += Update;
        Apply();
    }

    public override void Stop() => WeatherService.Shared.Updated -= Update;

    /// <summary>The place or the units may have changed.</summary>
    public override void AppSettingsChanged() => Apply();

    /// <summary>The widget's own options may change how the same data is drawn.</summary>
    public override void SettingsChanged() => Update();

    private void Apply()
    {
        var s = Context.App;
        var hasPlace = s.Latitude is not null && s.Longitude is not null;
        _noPlace.Visibility = hasPlace ? Visibility.Collapsed : Visibility.Visible;
        if (_body is not null) _body.Visibility = hasPlace ? Visibility.Visible : Visibility.Collapsed;
        if (s.Latitude is double lat && s.Longitude is double lon)
        {
            // The service fetches at once only when the place or the units changed.
            WeatherService.Shared.SetPlace(lat, lon, s.Fahrenheit);
            Update();
        }
    }

    private void Update()
    {
        var s = Context.App;
        // An answer for another place or in other units is left alone until the new one comes.
        if (s.Latitude is double lat && s.Longitude is double lon
            && WeatherService.Shared.Latest is { } data && data.Matches(lat, lon, s.Fahrenheit))
            Render(data);
    }
}
