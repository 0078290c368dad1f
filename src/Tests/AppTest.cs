/*
 * Runs an end-to-end check inside the app against a throwaway data folder, counting each assertion
 * as a pass or a failure and writing a UTF-8 report with the app log appended. It starts the core
 * with a 6 s replay buffer and shows two magenta windows: an overlay panel and an ordinary topmost
 * window. It then saves a replay, extracts its last frame to BMP through ffmpeg, and samples
 * pixels at both windows' positions; the ordinary window must show up in the frame and the overlay
 * must not. Next it records for about 3.5 s, waits for thumbnails, and reloads the library from
 * disk expecting two clips.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Weltero.Services;

namespace Weltero.Tests;

/// <summary>
/// Essai complet du produit, exécuté à l'intérieur de l'application. Il valide ce que personne
/// ne peut vérifier à la main : que l'overlay n'apparaît pas dans le clip, que le tampon capture,
/// que l'enregistrement démarre et se termine, que les vignettes sont faites, que la bibliothèque
/// survit à un redémarrage.
/// </summary>
public static class AppTest
{
    /// <summary>
    /// Returns the number of failed checks. An exception counts as one failure and skips every
    /// check after it.
    /// </summary>
    public static async Task<int> RunAsync(string reportPath)
    {
        // The folder name ends in the first 8 hex characters of a fresh GUID. It also holds the
        // extracted frame and is deleted recursively at the end, with errors ignored.
        string data = Path.Combine(Path.GetTempPath(),
            "weltero-apptest-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        var sb = new StringBuilder($"Weltero {BugReport.Version} — essai complet du {DateTime.Now:yyyy-MM-dd HH:mm}\n");
        int failures = 0, passed = 0;
        Core? core = null;
        Window? overlay = null, marker = null;
        try
        {
            core = new Core();
            core.Settings.ReplaySeconds = 6;
            await core.StartAsync();
            Ok(core.Engine.Running, "capture démarrée au lancement (« rejouer » actif)");
            Ok(core.HotkeyProblems.Count == 0,
                "raccourcis Alt+F9 et Alt+F10 enregistrés" +
                (core.HotkeyProblems.Count > 0 ? " : " + string.Join(" ; ", core.HotkeyProblems) : ""));

            // Un overlay de l'application + une fenêtre « normale » avec un marqueur violet.
            var violet = new SolidColorBrush(Color.FromRgb(255, 0, 255));
            overlay = Overlay.TestPanel(violet);
            marker = new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                Width = 200, Height = 120, Background = violet,
                Left = (SystemParameters.PrimaryScreenWidth - 200) / 2,
                Top = 24,
            };
            marker.Show();

            // Waiting 9 s is longer than the 6 s buffer, so the buffer is full before the replay
            // is saved.
            await Task.Delay(9000);                       // + un clip « rejouer » de ~6 s

            await core.SaveReplayAsync();
            var replay = core.Library.All.FirstOrDefault(c => c.Kind == "Rejouer");
            Ok(replay is not null && File.Exists(replay.File),
                "« rejouer » : clip ajouté à la bibliothèque" + (replay is not null ? " (" + Path.GetFileName(replay.File) + ")" : ""));
            // Allows a tolerance of 0.5 s below and 1.5 s above the 6 s setting.
            Ok(replay?.Duration is >= 5.5 and <= 7.5, $"durée du clip : {replay?.Duration:0.0} s (réglée à 6 s)");

            // Le test visuel : la couleur au milieu du panneau doit être violette dans la
            // capture d'écran, et pas à sa place dans le clip.
            if (replay is not null)
            {
                string img = Path.Combine(data, "image.bmp");
                // -sseof -0.5 seeks half a second before the end of the file, so the single frame
                // is written while both windows are still shown; -y overwrites any existing file.
                await Ffmpeg.RunAsync(["-v", "error", "-sseof", "-0.5", "-i", replay.File,
                    "-frames:v", "1", "-y", img]);
                byte[] px = ReadBmp(img, out int w, out int h);
                var dpi = VisualTreeHelper.GetDpi(marker);
                // WPF sizes are in device-independent units, so they are scaled to pixels. For
                // example, 1536 units at a scale of 1.25 give 1920 pixels.
                int iw = (int)(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX);
                // Samples the marker's centre: Left + 100 is half its 200 width, and 84 is Top 24
                // plus half its 120 height.
                int ix = (int)((marker.Left + 100) * dpi.DpiScaleX), iy = (int)(84 * dpi.DpiScaleY);
                int ox = (int)((overlay.Left + 100) * dpi.DpiScaleX), oy = (int)((overlay.Top + 60) * dpi.DpiScaleY);
                // Clamping to the last column and row keeps a smaller frame from indexing outside
                // the buffer.
                var inMarker = Pixel(px, w, Math.Min(ix, w - 1), Math.Min(iy, h - 1));
                var inOverlay = Pixel(px, w, Math.Min(ox, w - 1), Math.Min(oy, h - 1));
                // Only the width is compared with the screen.
                Ok(w == iw, $"clip à la définition de l'écran ({w}×{h})");
                Ok(IsViolet(inMarker), $"fenêtre normale bien visible dans le clip (couleur {inMarker})");
                Ok(!IsViolet(inOverlay), $"overlay ABSENT du clip (couleur à sa place : {inOverlay})");
            }

            // Cycle d'un enregistrement complet, sans jamais arrêter « rejouer ».
            await core.ToggleRecordingAsync();
            Ok(core.Engine.Recording, "enregistrement démarré");
            await Task.Delay(3500);
            await core.ToggleRecordingAsync();
            var rec = core.Library.All.FirstOrDefault(c => c.Kind == "Enregistrement");
            Ok(!core.Engine.Recording && rec is not null
                && rec.Duration >= 3 && rec.Duration <= 4.5, $"enregistrement sauvé ({rec?.Duration:0.0} s)");
            Ok(core.Engine.Running, "« rejouer » toujours actif après l'enregistrement");

            await Task.Delay(2500);   // laisser les vignettes se faire
            int thumbs = core.Library.All.Count(c => File.Exists(ClipLibrary.ThumbPath(c)));
            Ok(thumbs == core.Library.All.Count, $"vignettes fabriquées : {thumbs}/{core.Library.All.Count}");

            var reloaded = ClipLibrary.Load(core.Settings.ClipsFolderOrDefault);
            // Exactly two clips are expected: the replay and the recording.
            Ok(reloaded.All.Count == 2, "bibliothèque relue après « redémarrage » : 2 clips");
        }
        catch (Exception ex)
        {
            failures++;
            sb.AppendLine("  ÉCHEC exception : " + ex);
        }
        finally
        {
            // The windows are closed before the core is disposed, and close errors are ignored.
            try { overlay?.Close(); marker?.Close(); } catch { }
            core?.Dispose();
        }

        sb.AppendLine($"\n{passed} réussi(s), {failures} échec(s)");
        sb.AppendLine("\n--- journal ---\n" + (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : ""));
        // The report is written as UTF-8 without a byte-order mark.
        File.WriteAllText(reportPath, sb.ToString(), new UTF8Encoding(false));
        try { Directory.Delete(data, true); } catch { }
        return failures;

        void Ok(bool ok, string what)
        {
            // This local function updates the counters and the report of the enclosing method.
            if (ok) passed++; else failures++;
            sb.AppendLine((ok ? "  OK    " : "  ÉCHEC ") + what);
        }
    }

    /// <summary>BMP 24/32 bits lu sans bibliothèque d'image — le test n'a besoin de rien d'autre.</summary>
    private static byte[] ReadBmp(string file, out int w, out int h)
    {
        byte[] d = File.ReadAllBytes(file);
        // Header fields: pixel data starts at the offset stored at byte 10, width is at 18, height
        // at 22, and bits per pixel at 28.
        int offset = BitConverter.ToInt32(d, 10);
        w = BitConverter.ToInt32(d, 18);
        h = BitConverter.ToInt32(d, 22);
        // Each row is padded to a multiple of 4 bytes. For example, w=1366 at 3 bytes per pixel
        // gives 4098 bytes, rounded up to 4100.
        int bpp = BitConverter.ToInt16(d, 28) / 8, stride = ((w * bpp) + 3) & ~3;
        byte[] rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // BMP rows are stored bottom-up, so output row y comes from stored row h-1-y. The
                // BGR byte order is kept and any fourth byte is dropped.
                int s = offset + (h - 1 - y) * stride + x * bpp, dst = (y * w + x) * 3;
                rgb[dst] = d[s]; rgb[dst + 1] = d[s + 1]; rgb[dst + 2] = d[s + 2];
            }
        return rgb;
    }

    private static (byte R, byte G, byte B) Pixel(byte[] rgb, int w, int x, int y)
    {
        int i = (y * w + x) * 3;
        // The buffer is in BGR order, so bytes are swapped to return R, G, B.
        return (rgb[i + 2], rgb[i + 1], rgb[i]);
    }

    /// <summary>
    /// The thresholds leave room around 255,0,255; for example, (230,40,240) still counts as
    /// violet.
    /// </summary>
    internal static bool IsViolet((byte R, byte G, byte B) c) => c.R > 200 && c.G < 60 && c.B > 200;
}
