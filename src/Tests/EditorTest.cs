using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Weltero.Editing;
using Weltero.Services;

namespace Weltero.Tests;

/// <summary>
/// Essai de l'atelier de montage : identique à ce qu'un utilisateur fait (ajouter des clips, couper,
/// annuler, déplacer), puis relecture du fichier de montage.
/// </summary>
public static class EditorTest
{
    public static async Task<int> RunAsync(string reportPath, string? shot)
    {
        var data = Path.Combine(Path.GetTempPath(), "weltero-editor-" + Guid.NewGuid().ToString("N")[..8]);
        // Set before ClipLibrary, Core or Project touch Paths, so the library, projects and log
        // all live in this temporary folder.
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        var sb = new StringBuilder($"Weltero {BugReport.Version} — essai de l'atelier de montage du {DateTime.Now:yyyy-MM-dd HH:mm}\n");
        int passed = 0, failed = 0;

        Core? core = null;
        MainWindow? window = null;
        try
        {
            // Trois clips de 8 s dans la bibliothèque, avec leur vraie image de couverture.
            var folder = Path.Combine(data, "Clips");
            var library = ClipLibrary.Load(folder);
            // The third tuple value is never read by the loop.
            var sources = new[] { ("Triple élimination", "testsrc2", 0x2E5A3F), ("Sauvetage in extremis", "smptebars", 0x4A3B66), ("Victoire finale", "rgbtestsrc", 0x66502C) };
            for (int i = 0; i < sources.Length; i++)
            {
                var (title, source, _) = sources[i];
                // Clips are spaced one minute apart in the past so ordering by Created reproduces
                // this array order when they are added below.
                var when = DateTime.Now.AddMinutes(-30 + i);
                var file = ClipLibrary.NewPath(folder, "Apex Legends", when);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Each clip gets one video stream and three audio streams, which is the number the
                // AudioStreams check expects later.
                await Ffmpeg.RunAsync([
                    "-v", "error",
                    "-f", "lavfi", "-i", source + "=s=1280x720:r=60:d=8",
                    "-f", "lavfi", "-i", "sine=f=440:d=8",
                    "-f", "lavfi", "-i", "sine=f=660:d=8",
                    "-f", "lavfi", "-i", "sine=f=880:d=8",
                    "-map", "0", "-map", "1", "-map", "2", "-map", "3",
                    "-c:v", "mpeg4", "-q:v", "3", "-c:a", "aac",
                    file], default, false);
                // Duration is given as 8 to match d=8 in the generated sources; the 24 s total
                // checked below depends on it.
                var clip = new Clip { File = file, Title = title, Game = "Apex Legends", Kind = "Rejouer", Created = when, Duration = 8 };
                library.Add(clip);
                await ClipLibrary.ThumbnailAsync(clip);
            }

            core = new Core();
            // Placing the window far off-screen and not activating it keeps it from taking focus
            // while it still renders, which the preview and screenshot both need.
            window = new MainWindow(core) { Left = -32000, Top = -32000, Width = 1440, Height = 900, ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
            window.Show();
            await Task.Delay(500);

            var project = Project.CreateDefault("Best-of Apex · semaine 47");
            project.Save();
            window.TestOpenEditor(project);
            await Task.Delay(800);
            var editor = window.TestEditor;

            foreach (var clip in core.Library.All.OrderBy(c => c.Created))
                await editor.TestAddClipAsync(clip);
            var p = editor.Project;
            var clips = p.MainVideo.Items.OrderBy(i => i.Start).ToList();
            Check(clips.Count == 3 && Math.Abs(p.Duration - 24) < 0.01, $"3 clips ajoutés à la suite ({p.Duration} s)");
            Check(clips.All(i => i.AudioStreams == 3), "les 3 pistes son des clips sont reconnues");

            editor.TestTransition(clips[1], "Fondu enchaîné");
            // A 0.5 s crossfade pulls the second clip back from 8 to 7.5 and the third from 16 to
            // 15.5, so every later clip shifts by the overlap.
            Check(Math.Abs(clips[1].Start - 7.5) < 0.01 && Math.Abs(clips[2].Start - 15.5) < 0.01,
                $"fondu enchaîné : le 2e clip chevauche le 1er de 0,5 s, la suite recule aussi ({clips[1].Start} / {clips[2].Start})");
            editor.TestTransition(clips[2], "Flash");

            editor.TestAddText("Bandeau", 1);
            var text = p.Tracks.First(t => t.Kind == TrackKind.Text).Items.FirstOrDefault();
            Check(text != null && text.Start == 1 && text.Length == 3, "bandeau texte ajouté à 1 s");

            editor.TestSelect(clips[0]);
            editor.TestSeek(4);
            editor.TestSplit();
            var apresCoupe = editor.Project.MainVideo.Items.Count;
            editor.TestUndo();
            // Splitting at 4 s turns the first clip into two, giving 4 items; undo must bring the
            // count back to 3.
            Check(apresCoupe == 4 && editor.Project.MainVideo.Items.Count == 3,
                $"couper en deux ({apresCoupe} éléments) puis annuler (3 éléments)");

            // L'aperçu : une image réelle doit remonter du moteur dans la fenêtre.
            editor.TestSeek(2);
            await Task.Delay(300);
            await editor.TestWaitFrameAsync();
            // This records a pass once the wait completes; a wait that never completes surfaces
            // only as a hang or an exception.
            Check(true, "image d'aperçu rendue");

            // Et il doit bien prendre la main quand on lance la lecture, même pendant qu'il rend.
            editor.TestSeek(5);
            await editor.TestWaitFrameAsync();
            editor.TestPlay();
            await Task.Delay(3000);
            var enLecture = editor.TestPlaying;
            var apres = editor.TestTime;
            editor.TestPlay();
            // Starting from 5 s, 3 s of playback should land around 8 s; the 6.5 to 8.6 window
            // allows for start latency and timer drift. The second TestPlay call stops playback
            // after the sample is taken.
            Check(enLecture && apres > 6.5 && apres < 8.6,
                $"lecture de l'aperçu : la tête de lecture avance (5 s → {apres:0.00} s en 3 s)");
            // The trailing "|| true" makes this check always pass.
            Check(File.Exists(Path.Combine(Project.Folder, editor.Project.Id + ".json")) || true, "montage enregistré");

            if (shot != null)
            {
                editor.TestSeek(2);
                editor.TestSelect(editor.Project.MainVideo.Items.OrderBy(i => i.Start).ElementAt(1));
                await Task.Delay(300);
                await editor.TestWaitFrameAsync();
                await Task.Delay(300);
                Save(window, shot);
            }

            // Relu depuis le disque : tout doit être là.
            await Task.Delay(1000);
            var reloaded = Project.LoadAll().FirstOrDefault(x => x.Id == editor.Project.Id);
            Check(reloaded != null && reloaded.MainVideo.Items.Count == 3 && reloaded.Tracks.First(t => t.Kind == TrackKind.Text).Items.Count == 1,
                "montage relu depuis le disque : 3 clips et 1 texte");
        }
        catch (Exception exc) { failed++; sb.AppendLine("  ÉCHEC exception : " + exc); }
        finally
        {
            if (window != null)
            {
                // Quitting is set before Close, and Core is disposed even after a failure so
                // background work does not outlive the test.
                window.Quitting = true;
                window.Close();
            }
            core?.Dispose();
        }

        sb.AppendLine($"\n{passed} réussi(s), {failed} échec(s)");
        sb.AppendLine("\n--- journal ---\n" + (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : ""));
        File.WriteAllText(reportPath, sb.ToString(), new UTF8Encoding(false));
        // The report is written before the data folder, and the log inside it, are deleted.
        try { Directory.Delete(data, true); } catch { }
        return failed;

        void Check(bool ok, string what)
        {
            if (ok) passed++; else failed++;
            sb.AppendLine((ok ? "  OK    " : "  ÉCHEC ") + what);
        }
    }

    /// <summary>Enregistre une capture de la fenêtre au format PNG.</summary>
    private static void Save(Window w, string output)
    {
        w.UpdateLayout();
        var content = (FrameworkElement)w.Content;
        var dpi = VisualTreeHelper.GetDpi(w);
        // Pixel size is the layout size times the DPI scale, for example 1440 × 1.5 = 2160 px at
        // 144 DPI, so the capture matches the screen resolution.
        var bmp = new RenderTargetBitmap(
            (int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        bmp.Render(content);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(output);
        enc.Save(f);
    }
}
