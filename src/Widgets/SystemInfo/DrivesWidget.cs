/*
 * Lists the drives from the shared DrivesService snapshot as cards with a usage bar. The cards are
 * filtered by the chosen letters and tinted by how full each drive is, and clicking a card opens
 * that drive's root in Explorer. OnUpdated runs on Start, on every service update and on every
 * settings change, and each time it rebuilds all cards from scratch. Until the service has a first
 * snapshot, the "Reading drives..." note stays up and the list stays hidden.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NestDock.Sdk;
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

/// <summary>
/// How much room is left on each drive.
/// </summary>
[Widget("drives", "Drives", "System",
    Description = "Used and free space of your drives.",
    Glyph = Glyph.Drive, Width = 300, Height = 200, MinWidth = 200, MinHeight = 90,
    Order = 3)]
public sealed class DrivesWidget : Widget
{
    private readonly StackPanel _list = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _note = Ui.Placeholder("Reading drives...");
    private readonly Grid _host = new();

    public DrivesWidget()
    {
        _scroll = Ui.Scroll(_list);
        // The list stays hidden until OnUpdated has a snapshot with at least one drive.
        _scroll.Visibility = Visibility.Collapsed;
        _host.Children.Add(_scroll);
        _host.Children.Add(_note);
        Content = _host;
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("letters", "Drives to show", FieldKind.Text, "") { Hint = "Letters such as C D E. Leave empty to show every drive." },
        new("warn", "Warn above (% used)", FieldKind.Number, "85") { Min = 50, Max = 99, Hint = "The bar turns amber here and red above 95%." },
        new("freeSpace", "Show free space as", FieldKind.Choice, "Free of total") { Choices = ["Free of total", "Used of total", "Hidden"] },
    ];

    public override void SettingsChanged() => OnUpdated();
    public override void Start() { DrivesService.Shared.Updated += OnUpdated; OnUpdated(); }
    public override void Stop() => DrivesService.Shared.Updated -= OnUpdated;

    private void OnUpdated()
    {
        var drives = DrivesService.Shared.Latest;
        // A null snapshot means the service has not read the drives yet. Whatever is on screen is
        // left alone.
        if (drives is null) return;

        _list.Children.Clear();

        // Any non-letter text is ignored, so "c, d: e" yields C, D and E. Duplicate letters
        // collapse in the set.
        var wanted = Context.Get("letters", "").Where(char.IsLetter).Select(char.ToUpperInvariant).ToHashSet();
        // When none of the chosen letters is present, every drive is shown.
        if (wanted.Count > 0 && !drives.Any(d => Matches(d, wanted))) wanted.Clear();

        // The setting is a percentage: the default 85 becomes a threshold of 0.85 used fraction.
        var warn = Context.GetNumber("warn", 85) / 100.0;
        var mode = Context.Get("freeSpace", "Free of total");
        // Filtering produces a new array, and drives.Length below counts only the drives that are
        // shown.
        drives = [.. drives.Where(d => wanted.Count == 0 || Matches(d, wanted))];

        foreach (var d in drives) _list.Children.Add(Card(d, warn, mode));

        // Replaces the "Reading drives..." text once a snapshot exists. It only becomes visible
        // when the filtered list is empty.
        _note.Text = "No drives found";
        _note.Visibility = drives.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = drives.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only the first character of Letter is compared, ignoring case. A drive with an empty Letter
    /// never matches a filter.
    /// </summary>
    private static bool Matches(DriveEntry d, HashSet<char> letters) => d.Letter.Length > 0 && letters.Contains(char.ToUpperInvariant(d.Letter[0]));

    private static UIElement Card(DriveEntry d, double warn, string mode)
    {
        var fill = d.UsedFraction;
        // With the warn threshold at 0.85, a fill of 0.90 is "Warn" and 0.96 is "Bad". Above 0.95
        // always means "Bad", even when the threshold is set as high as 99%.
        var tone = fill > 0.95 ? "Bad" : fill >= warn ? "Warn" : "Accent";

        var name = Ui.Text(string.IsNullOrWhiteSpace(d.Label) ? "Local Disk" : d.Label, "FontBody", "Text", FontWeights.SemiBold);
        var letter = Ui.Text(d.Letter, "FontBody", "SubText");
        letter.Margin = new Thickness(6, 0, 0, 0);
        // The percentage keeps the muted "SubText" brush while the drive is normal. In the warn
        // and bad states it uses the tone name itself as the brush key.
        var pct = Ui.Text(SysFormat.Percent(fill * 100), "FontSmall", tone == "Accent" ? "SubText" : tone, FontWeights.SemiBold);

        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(letter, 1);
        Grid.SetColumn(pct, 2);
        pct.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(name);
        header.Children.Add(letter);
        header.Children.Add(pct);

        var bar = Ui.Bar(fill, 6, tone);
        bar.Margin = new Thickness(0, 6, 0, 5);

        // Every mode except "Used of total" formats free space, "Hidden" included. That text is
        // then simply not added below.
        var info = Ui.Text(mode == "Used of total"
            ? SysFormat.Size(d.Used) + " used of " + SysFormat.Size(d.Total)
            : SysFormat.Size(d.Free) + " free of " + SysFormat.Size(d.Total),
            "FontSmall", "SubText");

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(bar);
        if (mode != "Hidden") stack.Children.Add(info);

        var card = Ui.Tile(stack, 10, new Thickness(11, 8, 11, 8), hover: true);
        card.Margin = new Thickness(0, 0, 0, 6);
        card.Cursor = Cursors.Hand;
        card.ToolTip = "Open " + d.Letter + " in Explorer";
        // The handler captures this card's own entry, so each card opens its own root.
        card.MouseLeftButtonUp += (_, _) => Open(d.Root);
        return card;
    }

    private static void Open(string root)
    {
        // If Explorer cannot be started, the click does nothing. Dispose only releases the Process
        // handle and leaves Explorer running.
        try
        {
            // FileName plus a quoted argument, not "explorer.exe \"path\"": shell-executing a
            // combined "explorer.exe <arg>" string raises ERROR_INVALID_PARAMETER ("Parameter
            // is incorrect") for some drives.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{root}\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }
}
