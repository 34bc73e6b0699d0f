using System.Text.Json;
using NestDock.Core;

namespace NestDock.Tests;

public class BackupTests
{
    [Fact]
    public void BackUpAndRestore_KeepsTenOfThisComputer_LeavesPrivateDataOut_SwapsTheDataIn()
    {
        using var data = new TempFolder();
        using var target = new TempFolder();
        var store = new ConfigStore(data.Path);
        var config = new AppConfig();
        config.Widgets.Add(new WidgetModel { Id = "notes1", Kind = "water" });
        config.Widgets.Add(new WidgetModel { Id = "clip1", Kind = "clipboard" });
        store.Save(config);
        store.SaveData("notes1", "data", new { Count = 3 });
        store.SaveData("clip1", "data", new { Secret = "x" });
        store.SaveData("gone1", "data", new { Old = 1 });

        // Ten older backups of this computer and one of another, in the same folder.
        for (int i = 0; i < 10; i++)
            WriteOld(target.File($"old{i}{Backups.Extension}"), Environment.MachineName, DateTime.Now.AddDays(-1 - i));
        WriteOld(target.File("other" + Backups.Extension), "OTHER-PC", DateTime.Now.AddYears(-1));

        var info = Backups.Write(target.Path, config, store, "1.0.0");

        var list = Backups.List(target.Path);
        Assert.Equal(info.FilePath, list[0].FilePath);
        Assert.Equal(10, list.Count(b => b.Computer == Environment.MachineName));
        Assert.Contains(list, b => b.Computer == "OTHER-PC");
        Assert.DoesNotContain(list, b => b.FilePath.EndsWith("old9" + Backups.Extension));

        var backup = Backups.Load(info.FilePath)!;
        Assert.Equal(["notes1.data.json"], backup.Data.Keys);
        Assert.Equal(2, backup.Config!.Widgets.Count);

        // The stored data changes, then the backup's is staged and swapped in.
        store.SaveData("notes1", "data", new { Count = 9 });
        backup.Data["../evil.json"] = "{}";
        var staged = Backups.StageData(backup, store);
        Assert.Single(Directory.GetFiles(staged));
        store.ReplaceDataFolder(staged);
        Assert.False(Directory.Exists(staged));
        Assert.Equal(3, store.LoadData<Dictionary<string, int>>("notes1", "data")!["Count"]);
        Assert.Null(store.LoadData<object>("clip1", "data"));
    }

    private static void WriteOld(string path, string computer, DateTime created) =>
        File.WriteAllText(path, JsonSerializer.Serialize(new Backup
        {
            Info = new BackupInfo { Computer = computer, Created = created },
            Config = new AppConfig(),
        }, ConfigStore.Json));

    [Theory]
    [InlineData("abc123.notes.json", true)]
    [InlineData("abc123.json", false)]
    [InlineData("a.b.c.json", false)]
    [InlineData("ab-c.notes.json", false)]
    [InlineData("abc.notes.JSON", false)]
    public void DataFileNames(string name, bool expected) => Assert.Equal(expected, Backups.IsDataFileName(name));

    [Fact]
    public void Load_RefusesAFileWithoutALayout()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder.File("x.json"), """{"Info":{"Computer":"A"}}""");
        File.WriteAllText(folder.File("y.json"), "not json");
        Assert.Null(Backups.Load(folder.File("x.json")));
        Assert.Null(Backups.Load(folder.File("y.json")));
    }
}

public class ConfigStoreTests
{
    [Fact]
    public void Load_GivesAFreshLayoutForAMissingOrBrokenFile_AndReadsASavedOne()
    {
        using var folder = new TempFolder();
        var store = new ConfigStore(folder.Path);
        Assert.False(store.Exists);
        Assert.Empty(store.Load().Widgets);

        var config = new AppConfig();
        config.Settings.Theme = WidgetTheme.Light;
        config.Widgets.Add(new WidgetModel { Kind = "drives" });
        store.Save(config);
        Assert.True(store.Exists);
        var loaded = store.Load();
        Assert.Equal(WidgetTheme.Light, loaded.Settings.Theme);
        Assert.Equal("drives", loaded.Widgets.Single().Kind);

        // The layout isn't among the files Exit sweeps from the data folder.
        Assert.Empty(Directory.GetFiles(store.DataFolder, "*.json"));

        File.WriteAllText(Directory.GetFiles(folder.Path, "*.json").Single(), "{ broken");
        Assert.Empty(store.Load().Widgets);
    }

    [Fact]
    public void DeleteData_RemovesOnlyThatWidgetsFiles()
    {
        using var folder = new TempFolder();
        var store = new ConfigStore(folder.Path);
        store.SaveData("aaa", "data", new { A = 1 });
        store.SaveData("aaa", "pins", new { A = 1 });
        store.SaveData("bbb", "data", new { B = 1 });
        store.DeleteData("aaa");
        Assert.Equal(["bbb.data.json"], Directory.GetFiles(store.DataFolder).Select(Path.GetFileName));
    }
}

public class PlacementTests
{
    private static readonly MonitorInfo Left = new(@"\\.\DISPLAY2", new(-1920, 0, 1920, 1080), new(-1920, 0, 1920, 1040), 1, false, "");
    private static readonly MonitorInfo Main = new(@"\\.\DISPLAY1", new(0, 0, 2560, 1440), new(0, 0, 2560, 1400), 1.5, true, @"\\?\DISPLAY#ABC#1");
    private static readonly List<MonitorInfo> Monitors = [Left, Main];

    [Fact]
    public void Find_MatchesKeyOrOldDeviceName_EmptyMeansMain_UnknownIsNull()
    {
        Assert.Same(Main, Placement.Find(Monitors, @"\\?\DISPLAY#ABC#1"));
        Assert.Same(Main, Placement.Find(Monitors, @"\\.\DISPLAY1"));
        Assert.Same(Left, Placement.Find(Monitors, @"\\.\DISPLAY2"));
        Assert.Same(Main, Placement.Find(Monitors, ""));
        Assert.Null(Placement.Find(Monitors, @"\\.\DISPLAY7"));
        Assert.Same(Main, Placement.Main(Monitors));
    }

    [Theory]
    [InlineData(-100, 500, "left")]
    [InlineData(100, 500, "main")]
    [InlineData(5000, 100, "main")]
    [InlineData(-5000, 100, "left")]
    public void MonitorAt_GivesTheDisplayUnderOrNearestThePoint(int x, int y, string expected) =>
        Assert.Same(expected == "left" ? Left : Main, Placement.MonitorAt(Monitors, x, y));

    [Fact]
    public void Snap_MovesToTheWorkAreaEdgeAndBesideAnotherWidget_ElseToTheGrid()
    {
        // Scale 1.5: gap 8 is 12 pixels, grid 8 is 12 pixels, reach 18 pixels.
        var other = new PixelRect(1000, 300, 300, 200);
        var nearEdge = Placement.Snap(new PixelRect(20, 25, 200, 100), false, Main, [other], 8, 8, 100, 100);
        Assert.Equal((12, 12), (nearEdge.X, nearEdge.Y));
        var besideOther = Placement.Snap(new PixelRect(1305, 700, 200, 100), false, Main, [other], 8, 8, 100, 100);
        Assert.Equal((1312, 696), (besideOther.X, besideOther.Y));
        var free = Placement.Snap(new PixelRect(605, 707, 200, 100), false, Main, [other], 8, 8, 100, 100);
        Assert.Equal((0, 0), (free.X % 12, free.Y % 12));
        Assert.Equal((200, 100), (free.Width, free.Height));
    }

    [Fact]
    public void Snap_ResizingMovesOnlyTheFarEdges_AndKeepsTheMinimum()
    {
        var grown = Placement.Snap(new PixelRect(100, 100, 2450, 403), true, Main, [], 8, 8, 150, 150);
        Assert.Equal((100, 100), (grown.X, grown.Y));
        Assert.Equal(2560 - 12, grown.Right);
        Assert.Equal(0, grown.Bottom % 12);
        var small = Placement.Snap(new PixelRect(100, 100, 20, 20), true, Main, [], 8, 8, 150, 160);
        Assert.Equal((150, 160), (small.Width, small.Height));
    }

    [Fact]
    public void FreeSpot_AvoidsTakenRectangles_NearestTheDropPoint()
    {
        var taken = new List<PixelRect> { new(12, 12, 600, 400) };
        var (x, y) = Placement.FreeSpot(Main, 200, 100, taken, 8, null);
        var spot = new PixelRect((int)(x * 1.5), (int)(y * 1.5), 300, 150);
        Assert.True(spot.X >= 612 + 12 || spot.Y >= 412 + 12);

        (x, y) = Placement.FreeSpot(Left, 200, 100, [], 8, (-1000, 600));
        // Widget units from the display's own corner, centred on the drop point.
        Assert.InRange(x, 820 - 8, 820 + 8);
        Assert.InRange(y, 550 - 8, 550 + 8);

        // No room at all: the widget still gets a place on the work area.
        (x, y) = Placement.FreeSpot(Left, 200, 100, [Left.WorkArea], 8, null);
        Assert.Equal((8, 8), (x, y));
    }
}

public class HotkeyTests
{
    [Theory]
    [InlineData("Ctrl+Alt+W", true, true, false, false, 0x57)]
    [InlineData("shift + win + F12", false, false, true, true, 0x7B)]
    [InlineData("Ctrl+Alt+Space", true, true, false, false, 0x20)]
    [InlineData("Ctrl+;", true, false, false, false, 0xBA)]
    [InlineData("Ctrl+Alt", false, false, false, false, 0)]
    [InlineData("Hyper+W", false, false, false, false, 0)]
    [InlineData("", false, false, false, false, 0)]
    public void Parse(string text, bool ctrl, bool alt, bool shift, bool win, int vk) =>
        Assert.Equal(new Hotkey(ctrl, alt, shift, win, vk), Hotkey.Parse(text));

    [Fact]
    public void KeyName_ParsesBackToTheSameKey()
    {
        for (int vk = 1; vk < 0x100; vk++)
            Assert.Equal(vk, Hotkey.Parse("Ctrl+" + Hotkey.KeyName(vk)).VirtualKey);
    }
}
