/*
 * The geometry that placement works in: PixelRect, a rectangle in physical screen pixels, and
 * MonitorInfo, one display as Desktop.Monitors reads it. A widget's model names its display by
 * MonitorInfo.Key, which prefers the display's hardware path, so a widget finds its display again
 * after Windows renumbers the displays; Placement.Find still matches the older device names.
 */
namespace NestDock.Core;

/// <summary>A rectangle in physical screen pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public int CenterX => X + Width / 2;
    public int CenterY => Y + Height / 2;

    public static PixelRect FromEdges(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);

    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>Whether the point lies inside; the right and bottom edges are outside.</summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

/// <summary>
/// One display: its GDI device name (empty when mirrored displays share one), its bounds and work
/// area in pixels, its scale (1.5 at 144 DPI), whether it is the main display, and the device
/// interface path of the screen attached to it (empty when the driver reports none).
/// </summary>
public sealed record MonitorInfo(string Id, PixelRect Bounds, PixelRect WorkArea, double Scale, bool Primary, string HardwarePath)
{
    /// <summary>What a widget's model stores to name this display.</summary>
    public string Key => HardwarePath.Length > 0 ? HardwarePath : Id;
}
