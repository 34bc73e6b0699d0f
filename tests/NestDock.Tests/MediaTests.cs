/*
 * The now-playing panels draw their progress from MediaInfo.PositionAt, which carries the last
 * reported position forward by the time since it was stamped, at the playback rate, and keeps the
 * result inside the track. The rows below each set one snapshot and read it two seconds on.
 */
using NestDock.Services;

namespace NestDock.Tests;

public class MediaTests
{
    [Theory]
    // Playing at 1.5x from 30 s: two seconds on is 33 s.
    [InlineData(30, 60, true, 1.5, 2, 33)]
    // Past the end of a 32 s track: held at the end.
    [InlineData(30, 32, true, 1.5, 2, 32)]
    // Paused, or a rate of zero: the position stays where it was reported.
    [InlineData(30, 60, false, 1, 2, 30)]
    [InlineData(30, 60, true, 0, 2, 30)]
    // A live stream has no duration, so nothing holds the position back.
    [InlineData(30, 0, true, 1, 2, 32)]
    // A stamp in the future (the clock went back) does not run the position backwards.
    [InlineData(30, 60, true, 1, -5, 30)]
    // A negative report reads as the start.
    [InlineData(-4, 60, false, 1, 2, 0)]
    public void PositionAtAdvancesByRateAndStaysInTheTrack(
        double position, double duration, bool playing, double rate, double elapsed, double expected)
    {
        var stamp = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var info = new MediaInfo
        {
            HasSession = true, Playing = playing, Rate = rate, PositionStamp = stamp,
            Position = TimeSpan.FromSeconds(position), Duration = TimeSpan.FromSeconds(duration),
        };

        Assert.Equal(TimeSpan.FromSeconds(expected), info.PositionAt(stamp.AddSeconds(elapsed)));
    }
}
