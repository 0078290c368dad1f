/*
 * Exercises ClipLibrary on real files under the throwaway data folder: path naming per game and
 * time, an index that follows the files on disk and keeps edits, a damaged index set aside,
 * thumbnails, and trimming into a copy or in place. Clips are made by FFmpeg from lavfi test
 * sources, and their streams are read back with the probe. GameDetector.SafeName is checked here
 * too, since it supplies the game folder names.
 */
using Weltero.Services;
using Xunit;

namespace Weltero.UnitTests;

public sealed class ClipLibraryTests : DataFolder
{
    private string Folder => Path.Combine(Data, "Clips");

    /// <summary>A 10 s clip made by FFmpeg, with two sound tracks like a game-and-micro recording.</summary>
    private static async Task<string> MakeClipAsync(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Three inputs are mapped in order: a 10 s test pattern as mpeg4 video and two 10 s sine
        // tones as separate AAC tracks. The file therefore measures about 10 s and has two audio
        // streams.
        var (code, _, error) = await Ffmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "testsrc2=s=640x360:r=30:d=10",
            "-f", "lavfi", "-i", "sine=f=440:d=10", "-f", "lavfi", "-i", "sine=f=880:d=10",
            "-map", "0", "-map", "1", "-map", "2", "-c:v", "mpeg4", "-q:v", "5", "-c:a", "aac", path]);
        Assert.True(code == 0, error);
        return path;
    }

    private static async Task<int> AudioTracksAsync(string file)
    {
        var (_, output, _) = await Ffmpeg.RunAsync(["-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", file], probe: true);
        // The probe prints one codec_type per line, and Trim removes any trailing carriage return
        // before the comparison.
        return output.Split('\n').Count(l => l.Trim() == "audio");
    }

    [Fact]
    public void NewPathNamesByGameAndTimeWithoutOverwriting()
    {
        var when = new DateTime(2026, 11, 17, 21, 42, 7);
        var path = ClipLibrary.NewPath(Folder, "Apex Legends", when);
        // The layout is one folder per game, with the name "game yyyy-MM-dd HH-mm-ss.mp4", so
        // 21:42:07 becomes 21-42-07.
        Assert.Equal(Path.Combine(Folder, "Apex Legends", "Apex Legends 2026-11-17 21-42-07.mp4"), path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        // Once the first name exists on disk, NewPath adds " (2)" instead of returning the same
        // path.
        Assert.EndsWith("Apex Legends 2026-11-17 21-42-07 (2).mp4", ClipLibrary.NewPath(Folder, "Apex Legends", when));
    }

    [Fact]
    public void LoadFollowsTheFolderAndKeepsEdits()
    {
        var path = ClipLibrary.NewPath(Folder, "Rocket League", DateTime.Now);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        // Single passes only if this ".partiel.mp4" file in the same game folder is left out of
        // the listing.
        File.WriteAllText(Path.Combine(Folder, "Rocket League", "vidéo.partiel.mp4"), "x");

        var library = ClipLibrary.Load(Folder);
        var clip = Assert.Single(library.All);
        Assert.Equal(("Rocket League", path), (clip.Game, clip.File));

        clip.Title = "But en lucarne";
        clip.Favorite = true;
        library.Update(clip);
        var again = Assert.Single(ClipLibrary.Load(Folder).All);
        // A fresh Load reads Title and Favorite back, so Update wrote them to the index, not only
        // to the object in memory.
        Assert.True(again.Favorite && again.Title == "But en lucarne");

        File.Delete(path);
        // When the video file is gone, Load drops its entry.
        Assert.Empty(ClipLibrary.Load(Folder).All);
    }

    [Fact]
    public void DamagedIndexIsKeptAsideOnce()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Paths.LibraryFile, "[{ abîmé");
        Assert.Empty(ClipLibrary.Load(Folder).All);
        Assert.Empty(ClipLibrary.Load(Folder).All);
        // Two loads leave exactly one "clips.json.abîmé-*" file: after the first load, the second
        // finds nothing to set aside.
        Assert.Single(Directory.GetFiles(Paths.AppData, "clips.json.abîmé-*"));
    }

    [Fact]
    public async Task ThumbnailIsMadeFromTheClip()
    {
        // The clip is built by hand with its Duration and is not in any library; ThumbnailAsync
        // needs only the file.
        var clip = new Clip { File = await MakeClipAsync(Path.Combine(Folder, "Jeu", "a.mp4")), Duration = 10 };
        var thumb = await ClipLibrary.ThumbnailAsync(clip);
        Assert.Equal(ClipLibrary.ThumbPath(clip), thumb);
        Assert.True(new FileInfo(thumb!).Length > 1000);
        // A missing source gives null rather than an exception.
        Assert.Null(await ClipLibrary.ThumbnailAsync(new Clip { File = Path.Combine(Folder, "absent.mp4") }));
    }

    [Fact]
    public async Task TrimKeepsAPreciseCopyOrReplacesTheOriginal()
    {
        var original = await MakeClipAsync(ClipLibrary.NewPath(Folder, "Apex Legends", DateTime.Now));
        var library = ClipLibrary.Load(Folder);
        var clip = library.All[0];
        clip.Title = "Triple élimination";

        // Cutting from 2 to 5 gives 5 − 2 = 3 s, checked both in the returned Clip and in the
        // file. Both audio tracks survive, and the 10 s original is untouched.
        var cut = await library.TrimAsync(clip, 2, 5, replace: false);
        Assert.Equal("Triple élimination (coupé)", cut.Title);
        Assert.InRange(cut.Duration, 2.9, 3.1);
        Assert.InRange(await Ffmpeg.DurationAsync(cut.File), 2.9, 3.1);
        Assert.Equal(2, await AudioTracksAsync(cut.File));
        Assert.InRange(await Ffmpeg.DurationAsync(original), 9.9, 10.1);

        var replaced = await library.TrimAsync(clip, 1, 4, replace: true);
        // With replace set, a new Clip object is returned. The old object keeps the old path,
        // whose file is deleted, and the library holds the new object under a new file name.
        Assert.NotSame(clip, replaced);
        Assert.Equal(original, clip.File);
        Assert.False(File.Exists(original));
        var kept = Assert.Single(library.All, c => c.Title == "Triple élimination");
        Assert.Same(replaced, kept);
        Assert.NotEqual(original, kept.File);
        Assert.InRange(kept.Duration, 2.9, 3.1);
        // Two entries: the copy from the first cut and the replaced clip. No ".partiel.mp4" file
        // is left behind.
        Assert.Equal(2, ClipLibrary.Load(Folder).All.Count);
        Assert.Empty(Directory.GetFiles(Folder, "*.partiel.mp4", SearchOption.AllDirectories));
    }

    [Fact]
    public void SafeNameGivesAUsableFolderName()
    {
        // ® is kept, while ':', '/' and '*' are removed, leaving single spaces between the words.
        Assert.Equal("Call of Duty® Modern Warfare", GameDetector.SafeName("Call of Duty®: Modern/Warfare*"));
        // A reserved device name, a blank name and a lowercase reserved name with a trailing dot
        // all fall back to "Jeu".
        Assert.Equal("Jeu", GameDetector.SafeName("CON"));
        Assert.Equal("Jeu", GameDetector.SafeName("   "));
        Assert.Equal("Jeu", GameDetector.SafeName("lpt3."));
    }
}
