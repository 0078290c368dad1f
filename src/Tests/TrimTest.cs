/*
 * Drives a hidden main window through trimming a clip end to end. FFmpeg generates a 10 s test
 * clip with two sine audio tracks into a temporary library, and the player opens it. A 2–5 s trim
 * into a new "(coupé)" clip is checked for duration, both audio tracks, clean decoding and an
 * untouched source. The source is then trimmed 1–4 s with replace, and the test checks that the
 * old file is gone and two clips remain. Check is a local function that updates RunAsync's
 * counters, and finally always closes the window and disposes core before the report is written. A
 * non-null shot saves a PNG of the trim view.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Weltero.Services;

namespace Weltero.Tests;

/// <summary>Tests de la découpe d'un clip.
/// Réglages et bibliothèque viennent d'un dossier temporaire.</summary>
public static class TrimTest
{
    public static async Task<int> RunAsync(string reportPath, string shot)
    {
        var data = Path.Combine(Path.GetTempPath(), "weltero-trim-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        var sb = new StringBuilder($"Weltero {BugReport.Version} — essai de découpe du {DateTime.Now:yyyy-MM-dd HH:mm}\n");
        var failures = 0;
        var passed = 0;
        // Declared before the try so the finally block can release them.
        Core? core = null;
        MainWindow? window = null;

        try
        {
            var folder = Path.Combine(data, "Clips");
            var path = ClipLibrary.NewPath(folder, "Apex Legends", DateTime.Now.AddMinutes(-3));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // lavfi generates a 1280×720, 60 fps test pattern and two tones, 440 and 880 Hz, each
            // lasting 10 s. The three maps give one video stream and two audio streams. The exit
            // code is not checked; if generation fails, lib.All[0] throws below and the catch
            // counts it.
            await Ffmpeg.RunAsync(new[]
            {
                "-v", "error", "-f", "lavfi", "-i", "testsrc2=s=1280x720:r=60:d=10",
                "-f", "lavfi", "-i", "sine=f=440:d=10", "-f", "lavfi", "-i", "sine=f=880:d=10",
                "-map", "0", "-map", "1", "-map", "2", // un clip à deux pistes son
                "-c:v", "mpeg4", "-q:v", "3", "-c:a", "aac", path
            });
            var lib = ClipLibrary.Load(folder);
            lib.All[0].Title = "Triple élimination";
            // The duration is set by hand to 10 and saved before the window reads the library.
            lib.All[0].Duration = 10;
            lib.Update(lib.All[0]);

            core = new Core();
            // At -32000 the window renders off screen without taking focus.
            window = new MainWindow(core) { Left = -32000, Top = -32000, Width = 1360, Height = 860, ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show();
            // Fixed waits give the window and player time to load. Each test step relies on these
            // timings.
            await Task.Delay(800);

            // ouverture du lecteur sur le premier clip
            window.TestOpenPlayer(0);
            await Task.Delay(1200);
            window.TestPause();

            // capture d'écran de l'intervalle, si demandée
            if (shot != null)
            {
                window.TestShowTrim(2, 5);
                await Task.Delay(500);
                Save(window, shot);
            }

            // raccourcir de 2 s à 5 s, avec l'audio des deux pistes
            var sw = Stopwatch.StartNew();
            // The last argument is false here and true in the replace step below.
            await window.TestTrimAsync(2, 5, false);
            var cut = core.Library.All.FirstOrDefault(c => c.Title == "Triple élimination (coupé)");
            Check(cut != null && File.Exists(cut.File), $"nouveau clip « (coupé) » créé en {sw.ElapsedMilliseconds} ms");
            // 5 − 2 = 3 s, allowing 0.1 s of tolerance.
            var dureeOk = cut != null && Math.Abs(cut.Duration - 3) < 0.1;
            Check(dureeOk, $"durée {cut?.Duration:0.000} s (passage 2 s → 5 s)");
            // le clip source garde sa durée
            var orig = core.Library.All.FirstOrDefault(c => c.Title == "Triple élimination");
            // The duration is measured from the file itself, not from the library entry.
            var origOk = orig != null && File.Exists(orig.File)
                && Math.Abs(await Ffmpeg.DurationAsync(orig.File) - 10) < 0.1;
            Check(origOk, "l'original est intact (10 s)");
            if (cut != null)
            {
                var (_, streams, _) = await Ffmpeg.RunAsync(new[]
                    { "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", cut.File }, default, true);
                // With csv=p=0, each stream prints one codec type per line. Exactly two "audio"
                // lines are expected.
                Check(streams.Split('\n', StringSplitOptions.RemoveEmptyEntries).Count(l => l.Trim() == "audio") == 2,
                    "les deux pistes son sont gardées");
                // le clip coupé se relit sans erreur
                var (code, _, err) = await Ffmpeg.RunAsync(new[] { "-v", "error", "-i", cut.File, "-f", "null", "-" });
                Check(code == 0 && err.Trim().Length == 0, "le clip coupé se relit sans erreur");
            }

            // même opération sur l'original, avec « Remplacer l'original » :
            // l'ancien fichier est supprimé
            window.TestOpenPlayerClip(orig!);
            await Task.Delay(1000);
            window.TestPause();
            await window.TestTrimAsync(1, 4, true);
            var remplace = core.Library.All.FirstOrDefault(c => c.Title == "Triple élimination");
            // The replacement keeps the original title but gets a new file path. Its duration
            // should be 4 − 1 = 3 s.
            var remplaceOk = remplace != null && Math.Abs(remplace.Duration - 3) < 0.1 && remplace.File != orig.File;
            Check(remplaceOk, $"original remplacé par le passage de 3 s ({remplace?.Duration:0.000} s)");
            Check(!File.Exists(orig.File), "l'ancienne version est supprimée");
            // The expected two entries are the "(coupé)" clip and the replaced original.
            Check(core.Library.All.Count == 2, $"bibliothèque : 2 clips ({core.Library.All.Count})");
            // aucun fichier temporaire abandonné dans le dossier des clips
            Check(!Directory.EnumerateFiles(folder, "*.partiel.mp4", SearchOption.AllDirectories).Any(), "aucun fichier temporaire abandonné");
        }
        catch (Exception e)
        {
            failures++;
            sb.AppendLine("  ÉCHEC exception : " + e);
        }
        finally
        {
            // Quitting is set before Close. Core is disposed after the window that uses it.
            if (window != null) { window.Quitting = true; window.Close(); }
            core?.Dispose();
        }

        sb.AppendLine($"\n{passed} réussi(s), {failures} échec(s)");
        File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        try { Directory.Delete(data, true); } catch { }
        return failures;

        // A local function that updates sb, passed and failures, which it shares with RunAsync.
        void Check(bool ok, string what)
        {
            if (ok) { passed++; sb.AppendLine("  OK    " + what); }
            else { failures++; sb.AppendLine("  ÉCHEC " + what); }
        }
    }

    /// <summary>
    /// UpdateLayout first, so ActualWidth and ActualHeight are current. The bitmap uses device
    /// pixels at 96 × scale dpi: for example, content 1000 DIPs wide at 125 % gives 1250 px at 120
    /// dpi.
    /// </summary>
    static void Save(Window w, string output)
    {
        w.UpdateLayout();
        var root = (FrameworkElement)w.Content;
        var dpi = VisualTreeHelper.GetDpi(w);
        var rtb = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        rtb.Render(root);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(output);
        enc.Save(fs);
    }
}
