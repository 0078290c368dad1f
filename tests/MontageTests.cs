/*
 * Builds a three-clip montage on the main video track plus a music item on the audio track,
 * exports it at 1280x720, then checks its length, streams and clean decoding and that no partial
 * file remains. It also renders one preview frame as raw pixels. The source clips are FFmpeg test
 * patterns with three AAC tracks each, so the chosen audio stream matters.
 */
using Weltero.Editing;
using Weltero.Services;
using Xunit;

namespace Weltero.UnitTests;

/// <summary>
/// The montage of the in-app EditTest, without its text items (their fonts are WPF resources, which
/// do not load here): exported, read back, and a preview frame rendered.
/// </summary>
public sealed class MontageTests : DataFolder
{
    private async Task<string> MakeClipAsync(string name, string pattern)
    {
        string file = Path.Combine(Paths.Dir(Path.Combine(Data, "sources")), name + ".mp4");
        // Each source is 12 s with one video and three audio streams, matching Swatch's
        // SourceLength of 12 and AudioStreams of 3.
        var (code, _, error) = await Ffmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", $"{pattern}=s=640x360:r=30:d=12",
            "-f", "lavfi", "-i", "sine=f=440:d=12", "-f", "lavfi", "-i", "sine=f=660:d=12", "-f", "lavfi", "-i", "sine=f=880:d=12",
            "-map", "0", "-map", "1", "-map", "2", "-map", "3", "-c:v", "mpeg4", "-q:v", "5", "-c:a", "aac", file]);
        Assert.True(code == 0, error);
        return file;
    }

    /// <summary>
    /// Start places the item on the timeline, Length is how long it lasts there, and In is where it
    /// begins in the source.
    /// </summary>
    private static Item Swatch(string file, double start, double len, double inp) => new()
    {
        File = file, Name = Path.GetFileName(file), Start = start, Length = len, In = inp, SourceLength = 12, AudioStreams = 3
    };

    [Fact]
    public async Task MontageIsExportedAndPreviewed()
    {
        string music = Path.Combine(Paths.Dir(Path.Combine(Data, "sources")), "musique.m4a");
        await Ffmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "sine=f=220:d=30", "-c:a", "aac", music]);

        var project = Project.CreateDefault("Essai");
        var video = project.MainVideo;
        video.Items.Add(Swatch(await MakeClipAsync("a", "testsrc2"), 0, 6, 1));
        // This item starts at 5.5 while the first ends at 0 + 6, giving the crossfade 0.5 s of
        // overlap.
        var second = Swatch(await MakeClipAsync("b", "smptebars"), 5.5, 6, 2);
        second.Transition = "Fondu enchaîné";
        second.Look = "Couleurs vives";
        video.Items.Add(second);
        // This item starts where the second ends (5.5 + 6 = 11.5) and runs to 15.5, which is also
        // the music's length.
        var third = Swatch(await MakeClipAsync("c", "rgbtestsrc"), 11.5, 4, 0);
        third.Transition = "Fondu au noir";
        third.Speed = 2;
        third.Zoom = 1.3;
        third.AudioStream = 1;
        video.Items.Add(third);
        project.Tracks.First(t => t.Kind == TrackKind.Audio).Items.Add(new Item
        {
            File = music, Name = "musique", Start = 0, Length = 15.5, SourceLength = 30, Volume = 0.3, FadeOut = 2, AudioStreams = 1
        });

        string output = Path.Combine(Data, "montage.mp4");
        await Exporter.ExportAsync(project, new Exporter.Preset("Essai", "", 1280, 720, 30, "Haute"), output, null, default);

        // The expected length is the last video end, 11.5 + 4 = 15.5, within ±0.15.
        Assert.InRange(await Ffmpeg.DurationAsync(output), 15.35, 15.65);
        var (_, probe, _) = await Ffmpeg.RunAsync(["-v", "error", "-show_entries", "stream=codec_name,width,height",
            "-of", "compact=p=0", output], probe: true);
        Assert.Contains("codec_name=h264|width=1280|height=720", probe);
        Assert.Contains("codec_name=aac", probe);
        var (code, _, errors) = await Ffmpeg.RunAsync(["-v", "error", "-i", output, "-f", "null", "-"]);
        Assert.True(code == 0 && errors.Trim().Length == 0, errors);
        Assert.False(File.Exists(output + ".partiel.mp4"));

        var still = await PreviewRenderer.RenderFrameAsync(project, 8, 640, 360);
        // At 8 s the second clip is on screen, and the frame is four bytes per pixel at the
        // requested 640x360.
        Assert.Equal(640 * 360 * 4, still?.Length);
    }
}
