/*
 * Checks both ways a run that never ends is stopped, by a timeout that throws TimeoutException and
 * by a cancellation token. It then checks that a text file renamed .mp4 measures 0 s and fails
 * decoding with "Invalid data" in its last error line.
 */
using Weltero.Services;
using Xunit;

namespace Weltero.UnitTests;

public sealed class FfmpegTests : DataFolder
{
    /// <summary>
    /// The realtime filter paces the endless test pattern by the clock, so only a timeout or
    /// cancellation ends it.
    /// </summary>
    private static readonly string[] Endless = ["-v", "error", "-f", "lavfi", "-i", "testsrc2=rate=5,realtime", "-f", "null", "-"];

    [Fact]
    public async Task HangingRunsAreStoppedAndUnreadableFilesMeasureZero()
    {
        await Assert.ThrowsAsync<TimeoutException>(() => Ffmpeg.RunAsync(Endless, timeout: TimeSpan.FromSeconds(1)));
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Ffmpeg.RunAsync(Endless, cancel.Token));

        var notAVideo = Path.Combine(Paths.AppData, "texte.mp4");
        File.WriteAllText(notAVideo, "pas une vidéo");
        Assert.Equal(0, await Ffmpeg.DurationAsync(notAVideo));
        var (code, _, error) = await Ffmpeg.RunAsync(["-v", "error", "-i", notAVideo, "-f", "null", "-"]);
        Assert.NotEqual(0, code);
        Assert.Contains("Invalid data", Ffmpeg.Last(error));
    }
}
