/*
 * Holds titled URLs in a list that starts empty, with empty-string defaults.
 */
namespace NestDock.Widgets.Feeds;

public sealed class QuickLink
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class QuickLinksData
{
    public List<QuickLink> Links { get; set; } = [];
}
