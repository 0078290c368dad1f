/*
 * Saves one montage with out-of-range values and unusable items, then drops in a broken file and a
 * copy with no video track. It checks that LoadAll skips the broken file and repairs the rest, and
 * that Delete removes a montage from the listing. A second test checks History's undo and redo on
 * whole montages and its cap.
 */
using Weltero.Editing;
using Xunit;

namespace Weltero.UnitTests;

/// <summary>Montages as the montages page keeps them: saved, listed, repaired, undone.</summary>
public sealed class ProjectTests : DataFolder
{
    [Fact]
    public void SavedMontagesAreListedAndRepaired()
    {
        var p = Project.CreateDefault("Best-of");
        // Speed 10, Volume -1 and Zoom 0.5 are out of range. The next two items have no length or
        // no file, and only this one survives loading.
        p.MainVideo.Items.Add(new Item { File = "a.mp4", Length = 5, Speed = 10, Volume = -1, Zoom = 0.5 });
        p.MainVideo.Items.Add(new Item { File = "b.mp4", Length = 0 });
        p.MainVideo.Items.Add(new Item { File = "", Length = 3 });
        p.Fps = 144;
        p.Save();
        File.WriteAllText(Path.Combine(Project.Folder, "abîmé.json"), "{ pas du json");
        var copy = Path.Combine(Project.Folder, "copie.json");
        // Renaming the kind turns the only video track into an audio one.
        File.WriteAllText(copy, Project.CreateDefault("Sans vidéo").ToJson().Replace("\"Video\"", "\"Audio\""));

        var all = Project.LoadAll();
        // The unparsable file is skipped, leaving two montages.
        Assert.Equal(2, all.Count);
        var loaded = all.Single(x => x.Name == "Best-of");
        var item = Assert.Single(loaded.MainVideo.Items);
        // After repair, speed is held to 4, negative volume becomes 0, zoom below 1 becomes 1, and
        // 144 fps becomes 60.
        Assert.Equal((4.0, 0.0, 1.0, 60), (item.Speed, item.Volume, item.Zoom, loaded.Fps));
        // The file name wins over the id inside, and a montage without a video track gets one.
        var other = all.Single(x => x.Name == "Sans vidéo");
        Assert.Equal("copie", other.Id);
        Assert.Equal("Vidéo", other.MainVideo.Name);

        loaded.Delete();
        Assert.Single(Project.LoadAll());
    }

    [Fact]
    public void HistoryUndoesAndRedoesWholeMontages()
    {
        var p = Project.CreateDefault("Essai");
        var history = new History();
        history.Push(p);
        p.Name = "Renommé";
        var undone = history.Undo(p)!;
        Assert.Equal(("Essai", p.Id), (undone.Name, undone.Id));
        Assert.Equal("Renommé", history.Redo(undone)!.Name);
        history.Push(p);
        // A fresh push clears the redo side.
        Assert.False(history.CanRedo);
        for (int i = 0; i < 150; i++) history.Push(p);
        int steps = 0;
        for (var q = p; history.Undo(q) is { } back; q = back) steps++;
        // After more than a hundred pushes, only 100 undo steps remain.
        Assert.Equal(100, steps);
    }
}
