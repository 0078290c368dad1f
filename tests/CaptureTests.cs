using System.Diagnostics;
using System.Globalization;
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
            await Task.Delay(6000);

            var replay = await engine.SaveReplayAsync(Path.Combine(Data, "Clips", "rejouer.mp4"), 2);
            await AssertH264(replay, 2);

            engine.StartRecording();
            await Task.Delay(3000);
            var recording = await engine.StopRecordingAsync(Path.Combine(Data, "Clips", "enregistrement.mp4"));
            await AssertH264(recording, 3);

            // After a stop and a fresh start, the next recording is spilled to a file that still
            // exists, not to the previous run's.
            engine.Stop();
            Assert.True(await engine.StartAsync(), engine.Problem);
            await Task.Delay(2000);
            engine.StartRecording();
            await Task.Delay(3000);
            await AssertH264(await engine.StopRecordingAsync(Path.Combine(Data, "Clips", "apres-relance.mp4")), 3);
        }
        finally { engine.Stop(); }

        Assert.DoesNotContain(Process.GetProcessesByName("ffmpeg"), p => { try { return p.StartTime >= started; } catch { return false; } });
    }

    /// <summary>
    /// Without re-encoding, a clip begins on the key frame at or before the asked start: the asked
    /// length ends inside the clip's first key-frame interval. The buffer cuts its chunks when a
    /// key frame arrives, so on a busy machine that interval can last up to a second longer on the
    /// clock than in the images' timestamps.
    /// </summary>
    private static async Task AssertH264(string file, double seconds)
    {
        var (_, streams, _) = await Ffmpeg.RunAsync(["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", file], probe: true);
        Assert.Equal("h264", streams.Trim());
        double duration = await Ffmpeg.DurationAsync(file);
        var (_, packets, _) = await Ffmpeg.RunAsync(["-v", "error", "-select_streams", "v:0", "-show_entries", "packet=pts_time,flags",
            "-of", "csv=p=0", file], probe: true);
        var keys = packets.Split('\n').Where(l => l.Contains(",K")).Select(l => double.Parse(l.Split(',')[0], CultureInfo.InvariantCulture)).ToList();
        double firstInterval = keys.Count > 1 ? keys[1] - keys[0] : duration;
        Assert.InRange(seconds, duration - firstInterval - 1, duration + 0.25);
    }
}
