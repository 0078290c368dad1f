/*
 * Renders the main window off-screen into a PNG, so its look can be checked by eye, after
 * optionally seeding a temporary clip library. Data lives in a fresh temp folder named in
 * WELTERO_DATA. Unless state is "vide", five sample clips are encoded with FFmpeg and added to the
 * library before Core and the window are built. The state string then selects a page, the idea
 * form or an open, paused player. After a fixed wait, the window content is drawn at the screen
 * DPI and saved, returning 0; on failure, output plus ".erreur.txt" receives the exception and 1
 * is returned.
 */
using System.Windows;
using System.Windows.Media;
using Weltero.Services;

namespace Weltero.Tests;

/// <summary>
/// Capture de l'aspect visuel du panneau, pour vérifier à l'œil que les styles
/// s'appliquent bien. La fenêtre est rendue hors écran.
/// </summary>
public static class Screenshot
{
    public static async Task<int> RunAsync(string output, string state)
    {
        string data = Path.Combine(Path.GetTempPath(), "weltero-shot-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        Core? core = null;
        MainWindow? w = null;
        try
        {
            string folder = System.IO.Path.Combine(data, "Clips");
            if (state != "vide")
            {
                // ago is in minutes, so the last two clips date from about a day earlier (1450 min
                // is 24 h 10 min); hue is a colour laid at 35% opacity over the test pattern.
                var samples = new (string game, string title, string kind, int seconds, string hue, int ago)[]
                {
                    ("Apex Legends",    "Triple élimination",        "Rejouer",       30, "0x2E5A3F", 5),
                    ("Apex Legends",    "Sauvetage in extremis",     "Rejouer",       30, "0x4A3B66", 30),
                    ("Apex Legends",    "Partie complète",           "Enregistrement", 8, "0x2C4A66", 70),
                    ("Rocket League",   "But en lucarne",            "Rejouer",       30, "0x66502C", 1450),
                    ("Rocket League",   "Arrêt du gardien",          "Rejouer",       15, "0x2E5A3F", 1480),
                };
                var lib = ClipLibrary.Load(folder);
                foreach (var (game, title, kind, seconds, hue, ago) in samples)
                {
                    var when = DateTime.Now.AddMinutes(-ago);
                    string file = ClipLibrary.NewPath(folder, game, when);
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    await Ffmpeg.RunAsync(new[] {
                        "-v", "error", "-f", "lavfi",
                        "-i", "testsrc2=s=1280x720:d=4,colorbalance=rs=0.1,drawbox=x=0:y=0:w=1280:h=720:color=" + hue + "@0.35:t=fill",
                        "-c:v", "mpeg4", "-q:v", "4", file });
                    // Recordings are listed at 24*60+8 = 1448 s, not the 8 in the table nor the 4
                    // s actually encoded; only the title starting with "Triple" becomes a
                    // favourite.
                    lib.Add(new Clip { File = file, Game = game, Title = title, Kind = kind,
                        Created = when, Duration = kind == "Enregistrement" ? 24 * 60 + 8 : seconds,
                        Favorite = title.StartsWith("Triple") });
                }
            }

            core = new Core();
            // At -32000 the window sits off-screen, and without activation or a taskbar entry it
            // takes no focus.
            w = new MainWindow(core)
            {
                Left = -32000, Top = -32000, Width = 1360, Height = 860,
                ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual,
            };
            w.Show();
            // "reglages" maps to settings, "soutien" to support, and both "bug" and "idee" to the
            // bug page, which "idee" then switches to the idea kind.
            if (state is "reglages" or "bug" or "idee" or "soutien")
                w.ShowPage(state == "reglages" ? "settings" : state == "soutien" ? "support" : "bug");
            if (state == "idee")
                w.KindIdea.IsChecked = true;   // formulaire idée
            // Forty 100 ms waits give about 4 s for thumbnails to load.
            for (int i = 0; i < 40; i++) await Task.Delay(100);   // chargement des images
            if (state == "lecteur")
            {
                w.TestOpenPlayer(0);
                await Task.Delay(1200);   // l'image venue de FFmpeg
                w.TestPause();
                await Task.Delay(400);
            }

            w.UpdateLayout();
            var visual = (FrameworkElement)w.Content;
            var dpi = VisualTreeHelper.GetDpi(w);
            // At a 1.5 scale, content 1344 units wide gives a 2016-pixel bitmap at 144 DPI,
            // keeping the same logical size.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(visual.ActualWidth * dpi.DpiScaleX), (int)(visual.ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(output)) enc.Save(fs);
            w.Quitting = true; w.Close();
            core.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            // The window and Core are released as after a capture, before the report is written.
            if (w is not null) { w.Quitting = true; w.Close(); }
            core?.Dispose();
            File.WriteAllText(output + ".erreur.txt", ex.ToString());
            return 1;
        }
        finally
        {
            // Deletion errors are swallowed so that cleanup cannot change the returned code.
            try { Directory.Delete(data, true); } catch { }
        }
    }
}
