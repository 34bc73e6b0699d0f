/*
 * The --selftest run: with the host started in a sandbox (NESTDOCK_DATA), it drives the host's own
 * layout calls the way the edit mode, the menus and the keyboard do, and checks what each one left
 * behind. While the layout is open it adds, nudges, resizes, undoes, duplicates, removes, lays out,
 * moves between displays, hides and shows, and enters and leaves edit mode. While the licence locks
 * the layout it makes the same calls and checks that each was refused, counted in Refusals, and
 * explained once in RefusalNotes. Both end by building the settings window, whose look cards lock
 * with the layout. "--selftest-locked" says the run expects the lock; any other --selftest flag
 * expects an open layout. Each check writes one line to selftest.txt in the data folder, and the
 * program ends through NestDockApp.Exit with exit code 0 when every check held, else 1.
 */
using System.Windows;
using NestDock.Core;
using NestDock.UI;
using NestDock.Widgets;

namespace NestDock;

/// <summary>Checks the host's layout calls in a sandbox, then ends the program.</summary>
internal static class SelfTest
{
    /// <summary>The report, one line per check, written to the data folder.</summary>
    private const string ReportName = "selftest.txt";

    /// <summary>Runs every check, writes the report and exits with 0 when all held, else 1.</summary>
    public static void Run(NestDockApp app, string[] args)
    {
        var lines = new List<string>();
        var failed = 0;
        void Check(string name, bool held, string detail = "")
        {
            if (!held) failed++;
            lines.Add((held ? "ok    " : "FAIL  ") + name + (detail.Length > 0 ? ": " + detail : ""));
        }

        // A self test moves and removes widgets, so it never runs on a real layout.
        if (!AppEnv.Sandbox)
            Check("sandbox", false, "the self test runs only with NESTDOCK_DATA set");
        else
        {
            var expectLocked = args.Contains("--selftest-locked");
            Check("licence", app.LayoutLocked == expectLocked,
                $"{Licence.Current}, layout {(app.LayoutLocked ? "locked" : "open")}, expected {(expectLocked ? "locked" : "open")}");
            var kind = WidgetCatalog.All.FirstOrDefault()?.Kind;
            Check("catalog", kind is not null, $"{WidgetCatalog.All.Count} kinds");
            if (kind is not null)
            {
                if (app.LayoutLocked) Locked(app, kind, Check);
                else Open(app, kind, Check);
            }
            // Built but never shown: only the page it would show is of interest.
            var settings = new SettingsWindow(app);
            Check("settings look cards", settings.AppearanceLocked == app.LayoutLocked,
                settings.AppearanceLocked ? "locked" : "open");
            settings.Close();
        }

        var path = Path.Combine(AppEnv.DataFolder, ReportName);
        try { File.WriteAllLines(path, lines); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("self test report", ex);
            failed++;
        }
        Log.Write($"self test: {lines.Count - failed} of {lines.Count} checks held, report in {path}");

        // Program returns the code that app.Run gives back, which the Exit handler sets through
        // the application's own shutdown; Environment.ExitCode holds the same code.
        var code = failed == 0 ? 0 : 1;
        Environment.ExitCode = code;
        Application.Current.Exit += (_, e) => e.ApplicationExitCode = code;
        app.Exit();
    }

    /// <summary>The layout is open: every call does what it says, and nothing is refused.</summary>
    private static void Open(NestDockApp app, string kind, Action<string, bool, string> check)
    {
        var main = Placement.Main(app.Monitors);
        (int X, int Y) centre = (main.WorkArea.CenterX, main.WorkArea.CenterY);

        // Added where the gallery would drop it.
        var first = app.Add(kind, centre);
        check("add", first is not null && app.Windows.Contains(first) && app.Config.Widgets.Contains(first.Model)
            && first.IsVisible, kind);
        if (first is null)
            return;
        var second = app.Add(kind, centre);
        check("add beside", second is not null && !Overlap(first.PlacedRect, second.PlacedRect),
            second is null ? "not added" : $"{first.PlacedRect} and {second.PlacedRect}");

        // The arrow keys: one unit right, then Ctrl to grow one unit wider. Both merge into one
        // undo step, which puts the widget back where it started.
        var before = WidgetPlace.Of(first.Model);
        var rect = first.PlacedRect;
        var step = (int)Math.Max(1, Math.Round(app.MonitorAt(rect.CenterX, rect.CenterY).Scale));
        first.Nudge(1, 0, resize: false, big: false);
        check("nudge", first.PlacedRect == rect.Offset(step, 0) && first.Model.X > before.X && app.CanUndo,
            $"{rect} to {first.PlacedRect}");
        first.Nudge(1, 0, resize: true, big: false);
        check("resize by keyboard", first.PlacedRect == rect with { X = rect.X + step, Width = rect.Width + step }
            && first.Model.Width > before.Width, $"{first.PlacedRect}");
        app.Undo();
        check("undo nudges", WidgetPlace.Of(first.Model) == before && first.PlacedRect == rect, $"{first.PlacedRect}");

        var count = app.Windows.Count;
        app.Duplicate(first);
        var copy = app.Windows[^1];
        check("duplicate", app.Windows.Count == count + 1 && copy != first && copy.Model.Kind == first.Model.Kind
            && copy.Model.Id != first.Model.Id && copy.Model.Settings != first.Model.Settings
            && app.Windows.Where(w => w != copy).All(w => !Overlap(w.PlacedRect, copy.PlacedRect)),
            $"{app.Windows.Count} widgets");

        var id = copy.Model.Id;
        app.Remove(copy);
        check("remove", app.Find(id) is null && app.Config.Widgets.All(m => m.Id != id) && app.Windows.Count == count,
            $"{app.Windows.Count} widgets");
        app.Undo();
        check("undo remove", app.Find(id) is { IsVisible: true } && app.Config.Widgets.Any(m => m.Id == id),
            $"{app.Windows.Count} widgets");

        // A layout pass, as after a display change, leaves every widget where its model says.
        var placed = app.Windows.Select(w => (Window: w, Place: WidgetPlace.Of(w.Model), Rect: w.PlacedRect)).ToList();
        app.LayOut();
        check("lay out", placed.All(p => WidgetPlace.Of(p.Window.Model) == p.Place && p.Window.PlacedRect == p.Rect),
            $"{placed.Count} widgets");

        // Another display, when there is one: there and back through undo.
        if (app.Monitors.FirstOrDefault(m => m.Key != app.MonitorOf(first).Key) is { } other)
        {
            before = WidgetPlace.Of(first.Model);
            app.MoveToMonitor([first], other);
            var r = first.PlacedRect;
            check("move to display", app.MonitorOf(first).Key == other.Key && other.Bounds.Contains(r.CenterX, r.CenterY),
                app.MonitorName(other));
            app.Undo();
            check("undo move", WidgetPlace.Of(first.Model) == before, app.MonitorName(app.MonitorOf(first)));
        }

        app.SetAllHidden(true);
        check("hide all", app.Settings.AllHidden && app.Windows.All(w => !w.IsVisible), "");
        app.SetAllHidden(false);
        check("show all", !app.Settings.AllHidden && app.Windows.All(w => w.IsVisible), "");

        app.EnterEdit();
        var editing = app.EditMode;
        app.ExitEdit();
        check("edit mode", editing && !app.EditMode, "");

        check("no refusals", app.Refusals == 0 && app.RefusalNotes == 0, $"{app.Refusals} refused, {app.RefusalNotes} notes");
    }

    /// <summary>
    /// The layout is locked: every change is refused and leaves the layout as it was, each
    /// refusal is counted, and the explanation comes up once for the whole burst. Widgets a
    /// seeded config opened are nudged, restyled, duplicated, moved and removed too.
    /// </summary>
    private static void Locked(NestDockApp app, string kind, Action<string, bool, string> check)
    {
        var refusals = app.Refusals;
        var notes = app.RefusalNotes;
        var asked = 0;
        var count = app.Windows.Count;
        var models = app.Config.Widgets.Count;
        var placed = app.Windows.Select(w => (Window: w, Place: WidgetPlace.Of(w.Model), Rect: w.PlacedRect)).ToList();

        var main = Placement.Main(app.Monitors);
        var added = app.Add(kind, (main.WorkArea.CenterX, main.WorkArea.CenterY));
        asked++;
        check("add refused", added is null && app.Windows.Count == count && app.Config.Widgets.Count == models, kind);

        app.EnterEdit();
        asked++;
        check("edit mode refused", !app.EditMode, "");

        app.Undo();
        asked++;

        if (app.Windows.FirstOrDefault() is { } w)
        {
            var theme = w.Model.Style.Theme;
            w.Nudge(1, 0, resize: false, big: false);
            w.Nudge(1, 0, resize: true, big: false);
            w.ChangeTheme(theme is null ? WidgetTheme.Dark : null);
            app.Duplicate(w);
            app.MoveToMonitor([w], app.Monitors.FirstOrDefault(m => m.Key != app.MonitorOf(w).Key) ?? main);
            app.OpenWidgetSettings(w.Model.Id);
            app.Remove(w);
            asked += 7;
            check("changes refused", app.Windows.Count == count && app.Windows.Contains(w) && w.Model.Style.Theme == theme
                && placed.All(p => WidgetPlace.Of(p.Window.Model) == p.Place && p.Window.PlacedRect == p.Rect),
                $"{count} widgets");
        }

        // A layout pass isn't a change: it still runs, and still leaves everything where it was.
        app.LayOut();
        check("lay out", placed.All(p => WidgetPlace.Of(p.Window.Model) == p.Place && p.Window.PlacedRect == p.Rect),
            $"{placed.Count} widgets");

        check("refusals counted", app.Refusals - refusals == asked, $"{app.Refusals - refusals} of {asked}");
        check("explained once", app.RefusalNotes - notes == 1, $"{app.RefusalNotes - notes} notes");
    }

    private static bool Overlap(PixelRect a, PixelRect b) =>
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;
}
