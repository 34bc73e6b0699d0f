/*
 * Gives a first start something to look at: a handful of widgets from the catalog near the top
 * right of the main display. Add only writes their models into the config; NestDockApp.Start
 * opens and shows them with every other model right after. Each one takes the free spot nearest
 * the work area's top right corner, at its catalog size, kept the configured gap from the ones
 * placed before it, so they gather in that corner: with the catalog's sizes the first three stack
 * down the right side and the fourth sits left of the first, along the top. A kind this build
 * doesn't have is left out.
 */
using NestDock.Core;
using NestDock.Widgets;

namespace NestDock;

/// <summary>The widgets a first start puts on the desktop.</summary>
internal static class DefaultLayout
{
    /// <summary>The kinds added, in the order they take their places: the time, the weather, the PC and the music.</summary>
    private static readonly string[] Kinds = ["world-clock", "forecast", "system-stats", "now-playing"];

    /// <summary>Adds the first-start widgets' models to the app's config, without opening them.</summary>
    public static void Add(NestDockApp app)
    {
        var monitor = Placement.Main(app.Monitors);
        var s = monitor.Scale;
        // Each widget is centred on this point as nearly as the ones already placed allow.
        (int X, int Y) corner = (monitor.WorkArea.Right, monitor.WorkArea.Y);
        // No window is open yet, so the rectangles taken are worked out from the models, the way
        // WidgetWindow.Place will put them: units from the display's top left, times its scale.
        List<PixelRect> taken = [];
        foreach (var kind in Kinds)
        {
            if (WidgetCatalog.Find(kind) is not { } info)
                continue;
            var meta = info.Meta;
            var (x, y) = Placement.FreeSpot(monitor, meta.Width, meta.Height, taken, app.Settings.Gap, corner);
            app.Config.Widgets.Add(new WidgetModel
            {
                Kind = kind, Monitor = monitor.Key, X = x, Y = y, Width = meta.Width, Height = meta.Height,
            });
            taken.Add(new PixelRect(monitor.Bounds.X + (int)Math.Round(x * s), monitor.Bounds.Y + (int)Math.Round(y * s),
                (int)Math.Round(meta.Width * s), (int)Math.Round(meta.Height * s)));
        }
        Log.Write($"first start: {taken.Count} widgets in the default layout");
    }
}
