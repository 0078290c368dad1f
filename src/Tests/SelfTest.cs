/*
 * Runs an in-process check of settings, hotkey parsing, game-name cleaning, the clip library,
 * duration formatting, bug-report log masking and FFmpeg discovery, and writes one OK or ÉCHEC
 * line per check to a UTF-8 report. RunAsync first points WELTERO_DATA at a fresh temporary
 * folder, then opens the report that Line and Check write through the shared static fields. The
 * checks run in order, and later ones build on earlier steps; for example, the library checks
 * reuse the clip file written just before them. The returned failure count is zero only when every
 * check passed and nothing threw.
 */
using Weltero.Services;

namespace Weltero.Tests;

/// <summary>Tests internes, utilisés en développement.</summary>
public static class SelfTest
{
    /// <summary>
    /// Shared by Line and Check. While it is null, Line writes nothing.
    /// </summary>
    static StreamWriter? report;
    static int failures;
    static int passed;

    static void Line(string s) => report?.WriteLine(s);
    /// <summary>
    /// Records the result instead of throwing, so one failing check does not stop the checks after
    /// it.
    /// </summary>
    static void Check(bool ok, string what)
    {
        if (ok) { passed++; Line("  OK    " + what); }
        else { failures++; Line("  ÉCHEC " + what); }
    }

    public static async Task<int> RunAsync(string reportPath)
    {
        // dossier isolé : ni les vrais réglages ni la vraie bibliothèque ne sont touchés
        var data = Path.Combine(Path.GetTempPath(), "weltero-selftest-" + Guid.NewGuid().ToString("N")[..8]);
        // This is set before the first Settings.Load, so every read and write below happens under
        // the temporary folder and never under the real data.
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        // AutoFlush puts each line on disk as soon as it is written, so the report keeps every
        // result up to an unexpected exit. UTF8Encoding(false) writes no byte-order mark.
        report = new StreamWriter(reportPath, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        Line($"Weltero {BugReport.Version} — tests du {System.DateTime.Now:yyyy-MM-dd HH:mm}");

        try
        {
            // --- Réglages
            Line("\n== Réglages");
            var s = Settings.Load();
            // The folder is new and holds no settings file yet, so this reads the defaults that
            // Load falls back to.
            Check(s.ReplaySeconds == 30 && s.Fps == 60 && s.HotkeyReplay == "Alt+F9" && s.HotkeyRecord == "Alt+F10" && !s.Microphone, "valeurs par défaut (30 s, 60 i/s, Alt+F9 / Alt+F10, micro coupé)");
            // Changes two values and saves them. The next Load reads them back from disk into a
            // new object.
            s.ReplaySeconds = 60; s.Quality = "Maximale"; s.Save();
            var relu = Settings.Load();
            Check(relu.ReplaySeconds == 60 && relu.Quality == "Maximale", "réglages relus après enregistrement");

            // fichier de réglages altéré : ni plantage ni valeurs hors limites
            File.WriteAllText(Paths.SettingsFile, "{ abîmé");
            // The file holds truncated JSON. The check expects Load to return the default 30
            // instead of throwing.
            Check(Settings.Load().ReplaySeconds == 30, "fichier de réglages abîmé : valeurs par défaut, pas de plantage");
            File.WriteAllText(Paths.SettingsFile, "{\"ReplaySeconds\": 99999, \"Fps\": 144, \"Quality\": \"Ultra\"}");
            var limites = Settings.Load();
            // The check expects 99999 to be capped at 600, the unsupported 144 to become 60, and
            // the unknown quality to become "Haute".
            Check(limites.ReplaySeconds == 600 && limites.Fps == 60 && limites.Quality == "Haute",
                "valeurs farfelues ramenées dans les limites");

            // --- Raccourcis
            Line("\n== Raccourcis");
            // mods is compared with raw numeric flag values returned by TryParse. The same out
            // variables are reused by the next check.
            Check(Hotkeys.TryParse("Alt+F9", out var mods, out var key) && mods == 1u && key == System.Windows.Input.Key.F9, "« Alt+F9 » compris");
            Check(Hotkeys.TryParse("Ctrl+Maj+R", out mods, out key) && mods == 6u && key == System.Windows.Input.Key.R, "« Ctrl+Maj+R » compris");
            // Covers two cases: a modifier with no key after the separator, and an unknown
            // modifier name.
            Check(!Hotkeys.TryParse("Alt+", out _, out _) && !Hotkeys.TryParse("Banane+F9", out _, out _), "raccourcis invalides refusés");
            // Format uses the French label "Maj" for Shift, the same word TryParse accepts above.
            Check(Hotkeys.Format(System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Shift, System.Windows.Input.Key.F10) == "Alt+Maj+F10", "raccourci affiché « Alt+Maj+F10 »");

            // --- Noms de jeu et bibliothèque
            // un vrai nom de jeu, avec les caractères que Windows refuse dans un nom de fichier
            Line("\n== Noms et bibliothèque");
            // The expected value has the characters Windows forbids dropped or turned into spaces,
            // and the ® is kept. The label shows the actual result, so a mismatch is visible in
            // the report.
            Check(GameDetector.SafeName("Call of Duty®: Modern/Warfare*") == "Call of Duty® Modern Warfare",
                "nom de jeu nettoyé pour un dossier : " + GameDetector.SafeName("Call of Duty®: Modern/Warfare*"));
            // A reserved device name and a name made only of spaces both fall back to "Jeu".
            Check(GameDetector.SafeName("CON") == "Jeu" && GameDetector.SafeName("   ") == "Jeu",
                "noms réservés de Windows évités");

            // un clip rangé à la main dans le dossier du jeu doit être reconnu au prochain démarrage
            var folder = Path.Combine(data, "Clips");
            // A fixed timestamp makes the file name predictable. As the EndsWith check shows, the
            // time parts are joined with hyphens.
            var attendu = new DateTime(2026, 11, 17, 21, 42, 7);
            var chemin = ClipLibrary.NewPath(folder, "Apex Legends", attendu);
            Check(chemin.EndsWith(Path.Combine("Apex Legends", "Apex Legends 2026-11-17 21-42-07.mp4")), "chemin du clip : " + Path.GetRelativePath(folder, chemin));
            Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
            // Writes a placeholder file at that exact path, so the next NewPath call finds the
            // name already taken.
            File.WriteAllText(chemin, "x");
            // With the name taken, NewPath is expected to add " (2)" before the extension rather
            // than reuse the path.
            Check(ClipLibrary.NewPath(folder, "Apex Legends", attendu).EndsWith("(2).mp4"), "deux clips à la même seconde : pas d'écrasement");

            // No index has been saved yet, so Load has to find the clip by scanning the folder.
            // The game is taken from the name of the clip's parent folder.
            var lib = ClipLibrary.Load(folder);
            Check(lib.All.Count == 1 && lib.All[0].Game == "Apex Legends", "clip trouvé dans le dossier et ajouté à la bibliothèque (jeu = nom du dossier)");
            // Update writes the changed favorite flag and title. The fresh Load below proves they
            // were persisted.
            lib.All[0].Favorite = true; lib.All[0].Title = "Triple élimination"; lib.Update(lib.All[0]);
            var relibrary = ClipLibrary.Load(folder);
            Check(relibrary.All[0].Favorite && relibrary.All[0].Title == "Triple élimination", "titre et favori gardés après redémarrage");

            File.Delete(chemin);
            // The index still lists the clip, but its file is gone. Load is expected to drop the
            // entry.
            Check(ClipLibrary.Load(folder).All.Count == 0, "fichier supprimé hors de Weltero : retiré de la bibliothèque");

            // index altéré : copie gardée, bibliothèque reconstruite depuis le dossier
            File.WriteAllText(Paths.LibraryFile, "[{ abîmé");
            // Expects exactly one copy of the broken index, named clips.json.abîmé-*, in AppData.
            // The library is rebuilt from the folder, which is empty since the delete above.
            Check(ClipLibrary.Load(folder).All.Count == 0 && Directory.GetFiles(Paths.AppData, "clips.json.abîmé-*").Length == 1, "index abîmé : copie gardée, pas de plantage");

            // un fichier en cours d'assemblage ne compte pas pour un clip
            File.WriteAllText(Path.Combine(folder, "vidéo.partiel.mp4"), "x");
            // A file ending in .partiel.mp4 is a half-written clip and must not be counted.
            Check(ClipLibrary.Load(folder).All.Count == 0, "assemblage interrompu (.partiel.mp4) ignoré");

            // --- Durées affichées
            Line("\n== Durées affichées");
            // Whole minutes drop the seconds: 120 gives "2 min", while 90 gives "1 min 30" with no
            // "s".
            Check(Overlay.Duration(30) == "30 s" && Overlay.Duration(120) == "2 min" && Overlay.Duration(90) == "1 min 30",
                "30 s · 2 min · 1 min 30");
            // 754 s is 12 min 34 s. 75 minutes is shown as "1 h 15 min".
            Check(Core.FormatLength(System.TimeSpan.FromSeconds(754)) == "12 min 34 s"
                && Core.FormatLength(System.TimeSpan.FromMinutes(75)) == "1 h 15 min",
                "12 min 34 s · 1 h 15 min");

            // --- Signalement de bug : le journal est joint, mais le nom d'utilisateur
            //     Windows (dans le chemin du dossier) est masqué avant l'envoi
            Line("\n== Signalement de bug");
            // Logs a profile-style path containing the real user name, so ReadLog has something to
            // mask.
            Paths.Log("essai : C:\\Users\\" + Environment.UserName + "\\Videos\\Weltero");
            var journal = BugReport.ReadLog();
            // The comparison ignores case, so a masked form that differs only in letter case still
            // counts as a failure.
            Check(journal.Contains("essai") && !journal.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase), "journal joint : le nom d'utilisateur Windows est masqué");
            // un message trop court est refusé avant tout envoi (rien n'est envoyé ici)
            Check((await BugReport.SendAsync("court")) is not null, "message trop court refusé avant tout envoi");

            // --- FFmpeg
            Line("\n== FFmpeg");
            // Only checks that both executables were located. The label reports the path found for
            // ffmpeg.
            Check(Ffmpeg.Exe != null && Ffmpeg.Probe != null, "FFmpeg et ffprobe trouvés : " + Ffmpeg.Exe);
        }
        catch (Exception e)
        {
            // An exception counts as a single failure and ends the run. The checks after it are
            // neither run nor counted.
            failures++;
            Line("  ÉCHEC exception : " + e);
        }

        Line($"\n{passed} réussi(s), {failures} échec(s)");
        // Closes the report. reportPath comes from the caller, so the report is not removed with
        // the temporary folder below.
        report.Dispose();
        // Cleanup errors are ignored, so they never change the returned count.
        try { Directory.Delete(data, true); } catch { }
        return failures;
    }
}
