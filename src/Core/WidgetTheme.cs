/*
 * Names the looks a widget card can take. SettingsWindow indexes its list of look names by this
 * numbering, so the order is fixed: Glass, Dark, Light, Clear. Auto, the shared default, is the
 * Glass look under another name rather than a fifth look.
 */
namespace NestDock.Core;

/// <summary>The look of a widget's card.</summary>
public enum WidgetTheme
{
    /// <summary>The blurred wallpaper shows through the card.</summary>
    Glass = 0,
    Dark = 1,
    Light = 2,
    /// <summary>No card at all: the content stands on the desktop.</summary>
    Clear = 3,
    /// <summary>The default of a new configuration: the Glass look.</summary>
    Auto = Glass,
}
