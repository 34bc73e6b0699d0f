namespace NestDock.Services;

/// <summary>An installed Steam game with the path of its library artwork.</summary>
public sealed record SteamGame(string AppId, string Name, string? IconPath);
