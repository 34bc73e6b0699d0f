/*
 * The host side of the widget contract: what a WidgetContext reaches through (NestDockApp
 * implements it), and the kinds of option a widget's settings page shows.
 */
using NestDock.Core;

namespace NestDock.Widgets;

/// <summary>What a widget's context asks of the program that hosts it.</summary>
public interface IWidgetHost
{
    AppSettings Settings { get; }
    bool EditMode { get; }
    /// <summary>Where widgets keep their data files.</summary>
    ConfigStore Store { get; }
    /// <summary>Saves the layout and every widget's options, shortly after the last change.</summary>
    void SaveConfig();
    void Notify(string title, string text, string glyph);
    void OpenWidgetSettings(string id);
    void OpenSettings();
}

/// <summary>How a <see cref="SettingField"/> is edited on the settings page.</summary>
public enum FieldKind
{
    Text,
    MultiLine,
    Number,
    Toggle,
    Choice,
    /// <summary>A time of day written as "HH:mm".</summary>
    Time,
}
