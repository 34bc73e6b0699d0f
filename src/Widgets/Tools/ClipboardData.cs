/*
 * Holds the clipboard widget's pinned clips, saved under "data" and loaded back into the shared
 * clipboard service at Start. A clip carries either text or a base64 PNG, with the time it was
 * copied.
 */
namespace NestDock.Widgets.Tools;

/// <summary>One pinned clip as it is written to disk.</summary>
public sealed class PinnedClip
{
    /// <summary>Empty for an image clip.</summary>
    public string Text { get; set; } = "";
    /// <summary>The full PNG of an image clip; null for a text clip.</summary>
    public string? ImageBase64 { get; set; }
    public DateTime Time { get; set; }
}

/// <summary>The saved pins, in the service's order.</summary>
public sealed class ClipboardData
{
    public List<PinnedClip> Items { get; set; } = [];
}
