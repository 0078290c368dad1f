using System.Diagnostics;
using Weltero.Services;
using Xunit;

namespace Weltero.UnitTests;

/// <summary>Weltero's replay and record job, on the screen stand-in of stubs/ffmpeg.</summary>
public sealed class CaptureTests : DataFolder
{
    [Fact]
    public async Task ReplayAndRecordingAreSavedAsH264()
    {
        var started = DateTime.Now;
        var engine = new CaptureEngine(new Settings());
        try
        {
            // The game sound cannot open here: the capture goes on without it.
            Assert.True(await engine.StartAsync(), engine.Problem);
            await Task.Delay(4000);

            var replay = await engine.SaveReplayAsync(Path.Combine(Data, "Clips", "rejouer.mp4"), 2);
            // Without re-encoding a clip begins on a key frame: the one at or before the asked start,
            // up to one second (one key-frame interval) earlier.
            await AssertH264(replay, 2);

            engine.StartRecording();
            await Task.Delay(3000);
            var recording = await engine.StopRecordingAsync(Path.Combine(Data, "Clips", "enregistrement.mp4"));
            await AssertH264(recording, 3);
        }
        finally { engine.Stop(); }

        Assert.DoesNotContain(Process.GetProcessesByName("ffmpeg"), p => { try { return p.StartTime >= started; } catch { return false; } });
    }

    private static async Task AssertH264(string file, double seconds)
    {
        var (_, streams, _) = await Ffmpeg.RunAsync(["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", file], probe: true);
        Assert.Equal("h264", streams.Trim());
        double duration = await Ffmpeg.DurationAsync(file);
        Assert.InRange(duration, seconds - 0.2, seconds + 1.2);
    }
}
