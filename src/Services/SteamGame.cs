/*
 * Holds one installed Steam game as the library scan finds it: its app id, its name and the
 * picture or program the shelf takes its icon from.
 */
namespace NestDock.Services;

/// <summary>
/// An installed Steam game with the path of its library artwork, or of its executable when it has
/// none; null when neither is found.
/// </summary>
public sealed record SteamGame(string AppId, string Name, string? IconPath);
