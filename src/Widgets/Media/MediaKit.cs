/*
 * Small pieces that the media and reminder widgets share: the empty state, a rounded clip, and
 * the texts of a track clock and a countdown.
 */
namespace NestDock.Widgets.Media;

/// <summary>Shared helpers of the media and reminder widgets.</summary>
public static class MediaKit
{
}
