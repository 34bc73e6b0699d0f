/*
 * Declares widget kinds and links each instance to its host. Widget types carry a WidgetAttribute,
 * and on first access WidgetCatalog reflects over this assembly to pair each concrete attributed
 * type with its attribute. It sorts them by the group's position in WidgetGroups.All, then Order,
 * then Name, and WidgetInfo.Create instantiates a kind. A Widget's Context must be supplied
 * through Attach before it is read. That context reads options as strings from the model's
 * Settings, saves the configuration on every write, and routes data storage, notifications and
 * settings windows to IWidgetHost.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Controls;
using NestDock.Core;

namespace NestDock.Widgets;

/// <summary>
/// Declares a <see cref="Widget"/> to the catalog: its kind, display name, gallery group,
/// and initial and minimum size.
///
/// <see cref="Order"/> is the position within <see cref="Group"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class WidgetAttribute(string kind, string name, string group) : Attribute
{
    /// <summary>Stable identifier persisted in the layout. Never changes once shipped.</summary>
    public string Kind { get; } = kind;
    public string Name { get; } = name;

    /// <summary>One of <see cref="WidgetGroups"/>; the gallery renders groups in that order.</summary>
    public string Group { get; } = group;

    /// <summary>Icon glyph shown for the widget.</summary>
    public string Glyph { get; set; } = "\uE80A";
    public string Description { get; set; } = "";

    public double Width { get; set; } = 240;
    public double Height { get; set; } = 160;
    public double MinWidth { get; set; } = 120;
    public double MinHeight { get; set; } = 80;
    /// <summary>
    /// Widgets that leave this at 100 tie with each other and fall back to alphabetical order
    /// within their group.
    /// </summary>
    public int Order { get; set; } = 100;
}

/// <summary>
/// The gallery's section headings, fixed and ordered here rather than derived from the
/// assembly.
/// </summary>
public static class WidgetGroups
{
    public const string Time = "Time & planning";
    public const string Weather = "Weather";
    public const string System = "System";
    public const string Media = "Media & reminders";
    public const string Tools = "Launch & tools";

    /// <summary>
    /// Array position is the sort key WidgetCatalog uses, so reordering these entries reorders the
    /// gallery.
    /// </summary>
    public static readonly string[] All = [Time, Weather, System, Media, Tools];
}

/// <summary>
/// A <see cref="WidgetAttribute"/> paired with the type it describes.
/// </summary>
public sealed record WidgetInfo(WidgetAttribute Meta, Type Type)
{
    /// <summary><see cref="WidgetAttribute.Kind"/>, beside <see cref="Type"/> because the pair is the unit callers want.</summary>
    public string Kind => Meta.Kind;

    /// <summary>
    /// Activator requires a public parameterless constructor and throws MissingMethodException
    /// without one.
    /// </summary>
    public Widget Create() => (Widget)Activator.CreateInstance(Type)!;
}

/// <summary>
/// Every concrete, attributed <see cref="Widget"/> type in this assembly, sorted by group,
/// order and name. Built once on first access and cached for the process's lifetime.
/// </summary>
public static class WidgetCatalog
{
    /// <summary>
    /// Null until All is first read, then reused for every later call.
    /// </summary>
    private static List<WidgetInfo>? _all;

    public static IReadOnlyList<WidgetInfo> All => _all ??=
        typeof(Widget).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(Widget).IsAssignableFrom(t))
            .Select(t => new WidgetInfo(
                t.GetCustomAttribute<WidgetAttribute>()!, t))
            .Where(i => i.Meta is not null)
            .OrderBy(i => Array.IndexOf(WidgetGroups.All, i.Meta.Group) is var g && g >= 0 ? g : 99)
            .ThenBy(i => i.Meta.Order)
            .ThenBy(i => i.Meta.Name, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// Compares kinds ordinally and returns null for an unknown kind. If two types share a kind,
    /// the one earlier in sort order wins.
    /// </summary>
    public static WidgetInfo? Find(string kind) => All.FirstOrDefault(i => i.Kind == kind);
}

/// <summary>
/// Describes one option for the settings page; Key is the name later read through
/// WidgetContext.Get, and Default is a string like every stored value.
/// </summary>
public sealed record SettingField(string Key, string Label, FieldKind Kind, string Default = "")
{
    /// <summary>Populated for <see cref="FieldKind.Choice"/>.</summary>
    public string[] Choices { get; init; } = [];
    public double Min { get; init; } = 0;
    public double Max { get; init; } = 100;
    public string? Hint { get; init; }
}

/// <summary>
/// A widget instance's link to its host: its layout entry, its options, its stored data,
/// and the host's notification and settings services.
///
/// Reachable through <see cref="Widget.Context"/>.
/// </summary>
public sealed class WidgetContext(IWidgetHost host, WidgetModel model)
{
    /// <summary>The layout entry this instance was built from.</summary>
    public WidgetModel Model { get; } = model;

    public string Id => Model.Id;
    /// <summary>
    /// Exposes the application-wide settings object held by the host.
    /// </summary>
    public AppSettings App => host.Settings;

    /// <summary>Whether the host is in edit mode.</summary>
    public bool EditMode => host.EditMode;

    // Option values are strings at rest, so the JSON stays readable and a settings window
    // writes through the same channel it reads.

    public string Get(string key, string fallback = "")
        => Model.Settings.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>
    /// A missing or unparsable value yields the fallback; bool.TryParse ignores case, so it reads
    /// the "true"/"false" written by Set.
    /// </summary>
    public bool GetBool(string key, bool fallback = false)
        => Model.Settings.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// Invariant culture keeps "1.5" meaning one and a half under locales that use a decimal comma,
    /// matching the writer below.
    /// </summary>
    public double GetNumber(string key, double fallback = 0)
        => Model.Settings.TryGetValue(key, out var v)
           && double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d
            : fallback;

    /// <summary>
    /// Writes an option and persists the configuration.
    /// </summary>
    public void Set(string key, string value)
    {
        // Writes into the model's dictionary, replacing any existing value for the key.
        Model.Settings[key] = value;
        // Each call saves the whole configuration, so setting three keys saves three times.
        host.SaveConfig();
    }

    public void Set(string key, bool value) => Set(key, value ? "true" : "false");

    public void Set(string key, double value)
        => Set(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Per-instance data, stored beside the layout rather than in it.</summary>
    public T? LoadData<T>(string name = "data") where T : class
        => host.Store.LoadData<T>(Id, name);

    public void SaveData<T>(T value, string name = "data")
    {
        try
        {
            // Only IO and access errors are caught below; any other exception propagates to the
            // caller.
            host.Store.SaveData(Id, name, value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory state stays authoritative until a write succeeds: losing a
            // window of data is acceptable, crashing a widget over a transient write is not.
            Log.Write($"save data for {Model.Kind} {Id}", ex);
        }
    }

    public void Notify(string title, string text, string glyph = "\uEA8F")
        => host.Notify(title, text, glyph);

    /// <summary>Opens this instance's settings.</summary>
    public void OpenSettings() => host.OpenWidgetSettings(Id);

    /// <summary>Opens NestDock's own settings window, for a widget that points there.</summary>
    public void OpenAppSettings() => host.OpenSettings();
}

/// <summary>
/// One instance of a widget kind, the unit placed on the desktop.
///
/// Marked with <see cref="WidgetAttribute"/> to declare the kind's name, group, and initial
/// size; it is otherwise a UserControl to author. A type without the attribute is not listed
/// in <see cref="WidgetCatalog"/>.
/// </summary>
public abstract class Widget : UserControl
{
    /// <summary>
    /// Stays null until Attach runs.
    /// </summary>
    private WidgetContext? _context;

    /// <summary>
    /// Reading Context before Attach throws instead of returning null.
    /// </summary>
    public WidgetContext Context => _context
        ?? throw new InvalidOperationException("The widget has not been started.");

    /// <summary>Supplies the context before <see cref="Start"/>.</summary>
    internal void Attach(WidgetContext context) => _context = context;

    /// <summary>
    /// Runs once when the widget is started.
    /// </summary>
    public virtual void Start() { }

    /// <summary>Runs once when this instance is unloaded.</summary>
    public virtual void Stop() { }

    /// <summary>Widget-local options shown on this instance's settings page.</summary>
    public virtual IReadOnlyList<SettingField> Fields => Array.Empty<SettingField>();

    /// <summary>Called by the host after the instance's settings change; re-read <see cref="WidgetContext.Get"/>.</summary>
    public virtual void SettingsChanged() { }

    /// <summary>Called after any change to application-wide settings, not this instance's own.</summary>
    public virtual void AppSettingsChanged() { }

    /// <summary>Extra menu entries for this widget; called on open, so it may reflect runtime state.</summary>
    public virtual IEnumerable<(string Label, Action Invoke)> MenuItems => Array.Empty<(string, Action)>();

    /// <summary>
    /// Binds an element's property to a theme resource. Returns the element so callers can
    /// keep the inline initializer style.
    /// </summary>
    protected static T Themed<T>(T element, System.Windows.DependencyProperty property, string resource)
        where T : System.Windows.FrameworkElement
    {
        // A resource reference, unlike a one-time lookup, re-resolves when the theme changes.
        element.SetResourceReference(property, resource);
        return element;
    }
}
