/*
 * Settings round-trips through the file in the throwaway data folder, and damaged or out-of-range
 * values load as usable defaults. The overlay corner rules are checked as well. The assembly
 * attribute below stops all test classes from running in parallel, which these classes need
 * because they set process-wide environment variables for their data folder and site addresses.
 */
using Weltero.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weltero.UnitTests;

public sealed class SettingsTests : DataFolder
{
    [Fact]
    public void DefaultsThenSavedValuesAreReadBack()
    {
        var s = Settings.Load();
        // These are the defaults when no settings file exists yet.
        Assert.True(s.ReplayEnabled && s.ReplaySeconds == 30 && s.Fps == 60 && s.Quality == "Haute");
        Assert.Equal(("Alt+F9", "Alt+F10", "Haut droite"), (s.HotkeyReplay, s.HotkeyRecord, s.OverlayCorner));
        s.ReplaySeconds = 60;
        s.Quality = "Maximale";
        s.Save();
        var again = Settings.Load();
        Assert.Equal(60, again.ReplaySeconds);
        Assert.Equal("Maximale", again.Quality);
    }

    [Fact]
    public void DamagedOrOutOfRangeFilesGiveUsableValues()
    {
        File.WriteAllText(Paths.SettingsFile, "{ abîmé");
        // A file that is not valid JSON loads as defaults rather than throwing.
        Assert.Equal(30, Settings.Load().ReplaySeconds);

        File.WriteAllText(Paths.SettingsFile, "{\"ReplaySeconds\": 99999, \"Fps\": 144, \"Quality\": \"Ultra\"}");
        var s = Settings.Load();
        // 99999 s is held to 600, an unsupported 144 fps goes back to 60, and an unknown quality
        // goes back to "Haute".
        Assert.Equal((600, 60, "Haute"), (s.ReplaySeconds, s.Fps, s.Quality));
        File.WriteAllText(Paths.SettingsFile, "{\"ReplaySeconds\": 1}");
        // Below the range, 1 s is raised to 5.
        Assert.Equal(5, Settings.Load().ReplaySeconds);
    }

    [Fact]
    public void OverlayPlaceFollowsTheCornerRules()
    {
        // « Libre » needs both fractions; an unknown corner or a place off the screen goes back to the top right.
        new Settings { OverlayCorner = "Libre", OverlayX = -1, OverlayY = -1 }.Save();
        // "Libre" saved with both fractions at -1 loads as the top-right corner.
        Assert.Equal("Haut droite", Settings.Load().OverlayCorner);
        File.WriteAllText(Paths.SettingsFile, "{\"OverlayCorner\": \"Au milieu du jeu\", \"OverlayX\": 5}");
        var weird = Settings.Load();
        // An unknown corner resets, and the off-screen fraction 5 is reset to -1 as well.
        Assert.Equal(("Haut droite", -1.0), (weird.OverlayCorner, weird.OverlayX));
        new Settings { OverlayCorner = "Libre", OverlayX = 0.4, OverlayY = 0.7 }.Save();
        var free = Settings.Load();
        // Fractions inside 0..1 are kept as saved with "Libre".
        Assert.Equal(("Libre", 0.4, 0.7), (free.OverlayCorner, free.OverlayX, free.OverlayY));
        new Settings { OverlayCorner = "Bas gauche" }.Save();
        Assert.Equal("Bas gauche", Settings.Load().OverlayCorner);
    }
}
