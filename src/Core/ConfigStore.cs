/*
 * Keeps the configuration on disk. The layout (settings and widget list) is layout.json in the
 * data folder; each widget's own data is "<widget id>.<name>.json" in its widgets subfolder, the
 * names Backups.IsDataFileName accepts and the folder NestDockApp.Exit sweeps for files of removed
 * widgets, which is why the layout does not live there. Every write goes through a temp file and a
 * move, so a crash mid-write leaves the previous file whole. A restore swaps a staged copy of the
 * widgets folder in whole with ReplaceDataFolder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NestDock.Core;

/// <summary>The layout file and the widgets' data files in one data folder.</summary>
public sealed class ConfigStore(string folder)
{
    /// <summary>The serializer settings of every file NestDock writes: indented, enums by name.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The data folder.</summary>
    public string Folder { get; } = folder;

    /// <summary>Where the widgets' data files are.</summary>
    public string DataFolder => Path.Combine(Folder, "widgets");

    private string LayoutPath => Path.Combine(Folder, "layout.json");

    /// <summary>Whether a layout has been saved here before; false on a first run.</summary>
    public bool Exists => File.Exists(LayoutPath);

    /// <summary>The saved layout, or a fresh one when there is none or it can't be read.</summary>
    public AppConfig Load()
    {
        try
        {
            if (Exists && JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(LayoutPath), Json) is { } config)
                return config;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Write("load config", ex);
        }
        return new AppConfig();
    }

    /// <summary>Writes the layout; the first save also creates the widgets folder beside it.</summary>
    public void Save(AppConfig config)
    {
        Directory.CreateDirectory(DataFolder);
        WriteFile(LayoutPath, config);
    }

    /// <summary>A widget's data file, or null when it is missing or unreadable.</summary>
    public T? LoadData<T>(string id, string name) where T : class
    {
        var path = DataPath(id, name);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Write("load " + Path.GetFileName(path), ex);
            return null;
        }
    }

    public void SaveData<T>(string id, string name, T value) => WriteFile(DataPath(id, name), value);

    /// <summary>Deletes every data file of one widget.</summary>
    public void DeleteData(string id)
    {
        if (!Directory.Exists(DataFolder)) return;
        foreach (var file in Directory.EnumerateFiles(DataFolder, id + ".*.json"))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("delete " + Path.GetFileName(file), ex); }
        }
    }

    /// <summary>
    /// Puts the staged folder in the place of the widgets folder. The old folder is moved aside
    /// first, so while Windows still holds one of its files the move throws and the old data
    /// stays where it was.
    /// </summary>
    public void ReplaceDataFolder(string staged)
    {
        var old = DataFolder + ".old";
        if (Directory.Exists(old)) Directory.Delete(old, true);
        if (Directory.Exists(DataFolder)) Directory.Move(DataFolder, old);
        try { Directory.Move(staged, DataFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The staged copy couldn't be moved in: the old data goes back.
            if (Directory.Exists(old)) Directory.Move(old, DataFolder);
            throw;
        }
        try { if (Directory.Exists(old)) Directory.Delete(old, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("remove old widget data", ex); }
    }

    private string DataPath(string id, string name) => Path.Combine(DataFolder, $"{id}.{name}.json");

    private static void WriteFile<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, true);
    }
}
