/*
 * The readings CoreAudio hands to the volume mixer and mic mute widgets: a default endpoint's
 * name, volume and mute, and one audio session's program, state, volume and mute.
 */
namespace NestDock.Services;

/// <summary>One endpoint's volume + mute.</summary>
internal sealed record EndpointState(string Name, float Volume, bool Muted);

/// <summary>One mixer-session row: a program's name and its master volume + mute.</summary>
internal sealed record AudioSession(uint Pid, bool IsSystemSounds, string SessionName, bool Active, float Volume, bool Muted);
