/*
 * The rules of where widgets go, in physical pixels: which display a saved key names, which
 * display is under a point, how a dragged or resized rectangle snaps to the work area, the grid
 * and the other widgets, and where a new widget finds room. NestDockApp feeds these from the
 * displays Desktop.Monitors reads and the rectangles of the open widget windows.
 */
namespace NestDock.Core;

/// <summary>Monitor lookup, snapping and free spots.</summary>
public static class Placement
{
    /// <summary>How close, in logical pixels, an edge has to come to a target before it snaps.</summary>
    private const int Reach = 12;

    /// <summary>
    /// The display a widget's saved key names: by its key, or by the device name older layouts
    /// saved. An empty key means the main display; an unknown one gives null.
    /// </summary>
    public static MonitorInfo? Find(IReadOnlyList<MonitorInfo> monitors, string? saved)
    {
        if (string.IsNullOrEmpty(saved))
            return monitors.Count > 0 ? Main(monitors) : null;
        return monitors.FirstOrDefault(m => string.Equals(m.Key, saved, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(m => m.Id.Length > 0 && string.Equals(m.Id, saved, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The main display, or the first one when none says it is.</summary>
    public static MonitorInfo Main(IReadOnlyList<MonitorInfo> monitors) => monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];

    /// <summary>The display under a point, or the nearest one when the point is on none.</summary>
    public static MonitorInfo MonitorAt(IReadOnlyList<MonitorInfo> monitors, int x, int y) =>
        monitors.FirstOrDefault(m => m.Bounds.Contains(x, y))
        ?? monitors.OrderBy(m => Distance(m.Bounds, x, y)).FirstOrDefault()
        ?? Main(monitors);

    /// <summary>
    /// Snaps a rectangle that is being dragged (or, with <paramref name="resizing"/>, sized by its
    /// right and bottom edges): an edge that comes within reach of the work area's edge, less the
    /// gap, or of another widget's edge (in line with it, or a gap away from it) goes there;
    /// otherwise the edge goes to the nearest grid line of the work area. A resized rectangle
    /// keeps at least the minimum size.
    /// </summary>
    public static PixelRect Snap(PixelRect r, bool resizing, MonitorInfo monitor, List<PixelRect> others,
        int gap, int grid, int minW, int minH)
    {
        var area = monitor.WorkArea;
        int g = (int)Math.Round(gap * monitor.Scale);
        int step = Math.Max(1, (int)Math.Round(grid * monitor.Scale));
        int reach = (int)Math.Round(Reach * monitor.Scale);

        // Where a left (top) edge and a right (bottom) edge may come to rest.
        List<int> lefts = [area.X + g], rights = [area.Right - g], tops = [area.Y + g], bottoms = [area.Bottom - g];
        foreach (var o in others)
        {
            lefts.AddRange([o.Right + g, o.X]);
            rights.AddRange([o.X - g, o.Right]);
            tops.AddRange([o.Bottom + g, o.Y]);
            bottoms.AddRange([o.Y - g, o.Bottom]);
        }

        if (resizing)
        {
            int right = Edge(r.Right, rights, reach, area.X, step);
            int bottom = Edge(r.Bottom, bottoms, reach, area.Y, step);
            return r with { Width = Math.Max(minW, right - r.X), Height = Math.Max(minH, bottom - r.Y) };
        }
        int dx = Shift(r.X, r.Right, lefts, rights, reach) ?? Edge(r.X, [], 0, area.X, step) - r.X;
        int dy = Shift(r.Y, r.Bottom, tops, bottoms, reach) ?? Edge(r.Y, [], 0, area.Y, step) - r.Y;
        return r.Offset(dx, dy);
    }

    /// <summary>
    /// Where a new widget of <paramref name="width"/> × <paramref name="height"/> widget units fits
    /// on a display without touching the taken rectangles (kept <paramref name="gap"/> apart): the
    /// free spot nearest <paramref name="near"/> (a screen point the widget is centred on), or
    /// else the first one from the top left of the work area. Returned in widget units from the
    /// display's top left corner, as a widget's model stores it. With no room anywhere, the
    /// widget goes at <paramref name="near"/> or the work area's corner.
    /// </summary>
    public static (double X, double Y) FreeSpot(MonitorInfo monitor, double width, double height,
        List<PixelRect> taken, int gap, (int X, int Y)? near)
    {
        var area = monitor.WorkArea;
        double s = monitor.Scale;
        int w = (int)Math.Round(width * s), h = (int)Math.Round(height * s);
        int g = (int)Math.Round(gap * s);
        int step = Math.Max(1, (int)Math.Round(Math.Max(gap, 8) * s));
        // A spot is tried with its gap around it, so it never comes closer than that to another.
        bool Free(int x, int y) => !taken.Any(t => x - g < t.Right && t.X < x + w + g && y - g < t.Bottom && t.Y < y + h + g);

        int minX = area.X + g, minY = area.Y + g;
        int maxX = Math.Max(minX, area.Right - g - w), maxY = Math.Max(minY, area.Bottom - g - h);
        (int X, int Y)? best = null;
        long bestDistance = long.MaxValue;
        for (int y = minY; y <= maxY; y += step)
            for (int x = minX; x <= maxX; x += step)
            {
                if (!Free(x, y)) continue;
                if (near is not { } p) { best = (x, y); goto found; }
                long dx = x + w / 2 - p.X, dy = y + h / 2 - p.Y;
                if (dx * dx + dy * dy < bestDistance) { bestDistance = dx * dx + dy * dy; best = (x, y); }
            }
        found:
        var (px, py) = best
            ?? (near is { } n ? (Math.Clamp(n.X - w / 2, minX, maxX), Math.Clamp(n.Y - h / 2, minY, maxY)) : (minX, minY));
        return ((px - monitor.Bounds.X) / s, (py - monitor.Bounds.Y) / s);
    }

    /// <summary>
    /// The move that brings the nearest of a rectangle's two edges onto one of its targets, or
    /// null when none is within reach.
    /// </summary>
    private static int? Shift(int start, int end, List<int> starts, List<int> ends, int reach)
    {
        int? best = null;
        foreach (var d in starts.Select(t => t - start).Concat(ends.Select(t => t - end)))
            if (Math.Abs(d) <= reach && (best is null || Math.Abs(d) < Math.Abs(best.Value)))
                best = d;
        return best;
    }

    /// <summary>An edge moved onto the nearest target within reach, or else onto the grid.</summary>
    private static int Edge(int edge, List<int> targets, int reach, int origin, int step)
    {
        var near = targets.Where(t => Math.Abs(t - edge) <= reach).OrderBy(t => Math.Abs(t - edge)).ToList();
        if (near.Count > 0) return near[0];
        return origin + (int)Math.Round((edge - origin) / (double)step) * step;
    }

    private static long Distance(PixelRect r, int x, int y)
    {
        long dx = Math.Max(Math.Max(r.X - x, 0), x - r.Right);
        long dy = Math.Max(Math.Max(r.Y - y, 0), y - r.Bottom);
        return dx * dx + dy * dy;
    }
}
