/*
 * Holds the app's whole persisted configuration: a version number, the shared settings and the
 * widget list, which a backup carries whole as its Config.
 */
using System.Collections.Generic;

namespace NestDock.Core;

public sealed class AppConfig
{
    public int Version { get; set; } = 1;
    public AppSettings Settings { get; set; } = new();
    public List<WidgetModel> Widgets { get; set; } = new();
}

public sealed class AppSettings
{
    public WidgetTheme Theme { get; set; } = WidgetTheme.Auto;
    public string? Accent { get; set; }   // hex, null = theme default
    /// <summary>
    /// These shared values apply to every widget unless that widget's WidgetStyle sets the matching
    /// field.
    /// </summary>
    public double CardOpacity { get; set; } = 0.55;
    public double Corner { get; set; } = 16;
    public double TextScale { get; set; } = 1;

    public bool Fahrenheit { get; set; }
    public bool Use24Hour { get; set; } = true;
    public bool WeekStartsMonday { get; set; } = true;

    public bool HideDesktopIcons { get; set; }
    /// <summary>The one-click desktop toggle, remembered between sessions.</summary>
    public bool AllHidden { get; set; }
    public bool WelcomeDone { get; set; }
    public string? Place { get; set; }
    /// <summary>Where the weather is for. None until it's been set.</summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public bool StartWithWindows { get; set; } = true;

    public int GridSize { get; set; } = 8;
    public int Gap { get; set; } = 8;

    public string EditHotkey { get; set; } = "Ctrl+Alt+W";
    public string PeekHotkey { get; set; } = "Ctrl+Alt+Q";

    /// <summary>Where the widget config gets mirrored to (see Backups).</summary>
    public string? BackupFolder { get; set; }
    /// <summary>Whether the right-click menu on the desktop itself appears.</summary>
    public bool DesktopMenu { get; set; } = true;
    /// <summary>
    /// Both are null until the first backup or update check records one.
    /// </summary>
    public DateTime? LastBackup { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public bool AutoUpdateCheck { get; set; } = true;
}
