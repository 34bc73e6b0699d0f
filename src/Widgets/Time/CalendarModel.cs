/*
 * Serializable model for calendar events, each tied to a day and carrying a short unique id,
 * collected in a list the flyout displays.
 */
namespace NestDock.Widgets.Time;

/// <summary>
/// One flyout event, pinned to a day.
/// </summary>
public sealed class CalendarEvent
{
    /// <summary>
    /// Stable identifier, so two events that share a title, date and time stay
    /// distinguishable.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The calendar day.
    /// </summary>
    public string Date { get; set; } = "";

    public string Time { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>
    /// Starts as "none", so a new event does not repeat.
    /// </summary>
    public string Repeat { get; set; } = "none";
}

/// <summary>
/// The events the flyout shows.
/// </summary>
public sealed class CalendarData
{
    public List<CalendarEvent> Events { get; set; } = [];
}
