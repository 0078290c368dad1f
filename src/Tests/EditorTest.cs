/*
 * Three self-tests of the app sit here, each started by its own RunAsync. EditorTest drives the
 * real editing window through its test hooks on clips it generates, EditTest exercises export,
 * still preview rendering and looks with no window, and OverlayTest checks where the overlay lands
 * and how its place survives a reload. Each run points WELTERO_DATA at a fresh temp folder and
 * counts passed and failed checks into a StringBuilder. At the end it writes the report as UTF-8
 * without a BOM, deletes the folder and returns the number of failures, so zero means every check
 * passed.
 */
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
    /// <summary>
    /// Returns the failure count; when shot is not null, a PNG of the window is saved there once
    /// the checks have run.
    /// </summary>
    public static async Task<int> RunAsync(string reportPath, string? shot)
    {
        // The first 8 hex characters of a GUID give a short folder name unique to this run, such
        // as weltero-editor-3f2a9c1b.
        var data = Path.Combine(Path.GetTempPath(), "weltero-editor-" + Guid.NewGuid().ToString("N")[..8]);
        // Set before the library, core and window exist, so everything they store lands in the
        // throwaway folder.
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        var sb = new StringBuilder($"Weltero {BugReport.Version} — essai de l'atelier de montage du {DateTime.Now:yyyy-MM-dd HH:mm}\n");
        int passed = 0, failed = 0;

        // Declared outside the try so the finally can close the window and dispose the core even
        // when a step throws.
        Core? core = null;
        MainWindow? window = null;
        try
        {
            // Trois clips de 8 s dans la bibliothèque, avec leur vraie image de couverture.
            var folder = Path.Combine(data, "Clips");
            var library = ClipLibrary.Load(folder);
            // Each tuple holds a title, an FFmpeg lavfi test pattern and a number that the loop
            // below discards.
            var sources = new[] { ("Triple élimination", "testsrc2", 0x2E5A3F), ("Sauvetage in extremis", "smptebars", 0x4A3B66), ("Victoire finale", "rgbtestsrc", 0x66502C) };
            for (int i = 0; i < sources.Length; i++)
            {
                var (title, source, _) = sources[i];
                // Creation times one minute apart (−30, −29, −28 min) fix the order in which the
                // clips are later added, sorted by Created.
                var when = DateTime.Now.AddMinutes(-30 + i);
                var file = ClipLibrary.NewPath(folder, "Apex Legends", when);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // An 8 s, 1280×720, 60 fps clip with three separate sine tracks (440, 660, 880
                // Hz); those three streams are what the AudioStreams == 3 check expects. The exit
                // code is not read, so a failed build only shows up in later checks.
                await Ffmpeg.RunAsync([
                    "-v", "error",
                    "-f", "lavfi", "-i", source + "=s=1280x720:r=60:d=8",
                    "-f", "lavfi", "-i", "sine=f=440:d=8",
                    "-f", "lavfi", "-i", "sine=f=660:d=8",
                    "-f", "lavfi", "-i", "sine=f=880:d=8",
                    "-map", "0", "-map", "1", "-map", "2", "-map", "3",
                    "-c:v", "mpeg4", "-q:v", "3", "-c:a", "aac",
                    file], default, false);
                // Duration is set to the known 8 s rather than probed from the file.
                var clip = new Clip { File = file, Title = title, Game = "Apex Legends", Kind = "Rejouer", Created = when, Duration = 8 };
                library.Add(clip);
                await ClipLibrary.ThumbnailAsync(clip);
            }

            core = new Core();
            // Placed far off-screen, not activated and kept off the taskbar, so the window lays
            // out and renders without showing or taking focus; the manual startup location makes
            // Left and Top apply.
            window = new MainWindow(core) { Left = -32000, Top = -32000, Width = 1440, Height = 900, ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
            window.Show();
            // These fixed delays give the window and then the editor time to load before the test
            // hooks are used.
            await Task.Delay(500);

            var project = Project.CreateDefault("Best-of Apex · semaine 47");
            project.Save();
            window.TestOpenEditor(project);
            await Task.Delay(800);
            var editor = window.TestEditor;

            // Added oldest first, so the clips follow in creation order; three 8 s clips make the
            // 24 s the next check expects.
            foreach (var clip in core.Library.All.OrderBy(c => c.Created))
                await editor.TestAddClipAsync(clip);
            var p = editor.Project;
            var clips = p.MainVideo.Items.OrderBy(i => i.Start).ToList();
            Check(clips.Count == 3 && Math.Abs(p.Duration - 24) < 0.01, $"3 clips ajoutés à la suite ({p.Duration} s)");
            Check(clips.All(i => i.AudioStreams == 3), "les 3 pistes son des clips sont reconnues");

            // A crossfade pulls the second clip 0.5 s back over the first: 8 → 7.5, and the third
            // follows it: 16 → 15.5.
            editor.TestTransition(clips[1], "Fondu enchaîné");
            Check(Math.Abs(clips[1].Start - 7.5) < 0.01 && Math.Abs(clips[2].Start - 15.5) < 0.01,
                $"fondu enchaîné : le 2e clip chevauche le 1er de 0,5 s, la suite recule aussi ({clips[1].Start} / {clips[2].Start})");
            // The Flash transition has no check of its own; it simply stays in the project that is
            // saved and reloaded at the end.
            editor.TestTransition(clips[2], "Flash");

            // Expected result: one text item starting at 1 s and lasting 3 s.
            editor.TestAddText("Bandeau", 1);
            var text = p.Tracks.First(t => t.Kind == TrackKind.Text).Items.FirstOrDefault();
            Check(text != null && text.Start == 1 && text.Length == 3, "bandeau texte ajouté à 1 s");

            // Split at 4 s inside the selected first clip must give four items; the count is taken
            // before the undo, which must bring back three.
            editor.TestSelect(clips[0]);
            editor.TestSeek(4);
            editor.TestSplit();
            var apresCoupe = editor.Project.MainVideo.Items.Count;
            editor.TestUndo();
            Check(apresCoupe == 4 && editor.Project.MainVideo.Items.Count == 3,
                $"couper en deux ({apresCoupe} éléments) puis annuler (3 éléments)");

            // L'aperçu : une image réelle doit remonter du moteur dans la fenêtre.
            editor.TestSeek(2);
            // TestWaitFrameAsync makes sure a rendered frame has reached the preview before its
            // pixels are read.
            await Task.Delay(300);
            await editor.TestWaitFrameAsync();
            var image = (BitmapSource)editor.PreviewImage.Source;
            // Four bytes per pixel with a stride of width × 4, a 32-bit layout; a 640×360 image
            // would need 921,600 bytes.
            var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
            image.CopyPixels(pixels, image.PixelWidth * 4, 0);
            // BGRA: any colour byte above zero means the rendered frame reached the bitmap.
            Check(pixels.Where((b, i) => i % 4 != 3).Any(b => b > 0), "image d'aperçu rendue");

            // Et il doit bien prendre la main quand on lance la lecture, même pendant qu'il rend.
            editor.TestSeek(5);
            await editor.TestWaitFrameAsync();
            // TestPlay toggles: this call starts playback and the one after the reading stops it.
            // Starting at 5 s, 3 s of real time should reach about 8 s; the 6.5–8.6 window allows
            // for start-up delay.
            editor.TestPlay();
            await Task.Delay(3000);
            var enLecture = editor.TestPlaying;
            var apres = editor.TestTime;
            editor.TestPlay();
            Check(enLecture && apres > 6.5 && apres < 8.6,
                $"lecture de l'aperçu : la tête de lecture avance (5 s → {apres:0.00} s en 3 s)");
            // The project is expected on disk as its Id plus .json in Project.Folder.
            Check(File.Exists(Path.Combine(Project.Folder, editor.Project.Id + ".json")), "montage enregistré");

            // Optional screenshot: seek to 2 s and select the second clip so a selection is
            // visible, with short waits around the frame wait.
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
            // Reloaded through LoadAll: three main clips (the split was undone) and the single
            // text item must be there.
            var reloaded = Project.LoadAll().FirstOrDefault(x => x.Id == editor.Project.Id);
            Check(reloaded != null && reloaded.MainVideo.Items.Count == 3 && reloaded.Tracks.First(t => t.Kind == TrackKind.Text).Items.Count == 1,
                "montage relu depuis le disque : 3 clips et 1 texte");
        }
        catch (Exception exc) { failed++; sb.AppendLine("  ÉCHEC exception : " + exc); }
        finally
        {
            if (window != null)
            {
                window.Quitting = true;
                window.Close();
            }
            core?.Dispose();
        }

        // Summary and log are appended even after an exception, since the catch above keeps the
        // method going.
        sb.AppendLine($"\n{passed} réussi(s), {failed} échec(s)");
        sb.AppendLine("\n--- journal ---\n" + (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : ""));
        // The report is written only here, in one piece, after the window is closed.
        File.WriteAllText(reportPath, sb.ToString(), new UTF8Encoding(false));
        // A deletion failure, for instance a file still locked, is ignored so it cannot change the
        // result.
        try { Directory.Delete(data, true); } catch { }
        return failed;

        // Local function sharing passed, failed and sb with RunAsync.
        void Check(bool ok, string what)
        {
            if (ok) passed++; else failed++;
            sb.AppendLine((ok ? "  OK    " : "  ÉCHEC ") + what);
        }
    }

    /// <summary>Enregistre une capture de la fenêtre au format PNG.</summary>
    private static void Save(Window w, string output)
    {
        // UpdateLayout refreshes ActualWidth and ActualHeight before the bitmap is sized.
        w.UpdateLayout();
        var content = (FrameworkElement)w.Content;
        var dpi = VisualTreeHelper.GetDpi(w);
        // Size in device pixels, with DPI scaled to match: 1440 units at DpiScaleX 1.5 gives 2160
        // pixels at 144 dpi, which maps back to 1440 units.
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

/// <summary>
/// --selftest-edit : vérifie le moteur de montage sans interface :
///
/// 1. des clips MP4 (MPEG-4 + 3 pistes audio) sont construits avec FFmpeg ;
/// 2. un montage est exporté (clips à passer, transitions, texte, musique) :
///    durée = somme des rushs, surface de sortie respectée ;
/// 3. le résultat se relit sans erreur ;
/// 4. une image de l'aperçu est rendue à un instant du montage ;
/// 5. les 4 looks passent dans FFmpeg et changent bien ce qu'on garde (la
///    saturation moyenne de l'image bouge dans le bon sens).
/// </summary>
public static class EditTest
{
    /// <summary>
    /// Returns the failure count; when framesDir is not null, a few PNG stills of the export are
    /// written there.
    /// </summary>
    public static async Task<int> RunAsync(string reportPath, string? framesDir)
    {
        // Each run gets its own throwaway data folder under the temp directory, and WELTERO_DATA is
        // set before anything reads Paths, so settings, logs and sources never touch a real
        // install.
        string data = Path.Combine(Path.GetTempPath(), "weltero-edit-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);

        var sb = new System.Text.StringBuilder($"Weltero {BugReport.Version} — essai du moteur de montage du " +
                      $"{DateTime.Now:yyyy-MM-dd HH:mm}\n");
        int failures = 0, passed = 0;

        try
        {
            // ---- 1. des clips de test ---------------------------------------
            string dir = Paths.Dir(Path.Combine(data, "sources"));
            // MakeClip is the local function defined further down; it writes into dir, so dir must
            // be set first.
            string a = await MakeClip("a", pattern: "testsrc2");
            string b = await MakeClip("b", pattern: "smptebars");
            string c = await MakeClip("c", pattern: "rgbtestsrc");
            string music = Path.Combine(dir, "musique.m4a");
            // A 30 s sine track used as music; its exit code is not read.
            await Ffmpeg.RunAsync(new[] { "-v", "error", "-f", "lavfi", "-i", "sine=f=220:d=30",
                                          "-c:a", "aac", music });

            // ---- 2. le montage : 3 clips, une transition, un fondu au noir,
            //         une rampe, du texte, de la musique
            Project project = Project.CreateDefault("Essai");
            Track v = project.MainVideo;
            // Timeline: a from 0 to 6 s starting 1 s into its source, b from 5.5 s starting 2 s
            // in, c from 11.5 s to 15.5 s, which is where the duration check puts the end.
            v.Items.Add(Swatch(a, start: 0, len: 6, inp: 1));
            var second = Swatch(b, start: 5.5, len: 6, inp: 2);     // chevauche le premier de 0,5 s
            second.Transition = "Fondu enchaîné";
            second.Look = "Couleurs vives";
            v.Items.Add(second);
            var third = Swatch(c, start: 11.5, len: 4, inp: 0);
            third.Transition = "Fondu au noir";
            third.Speed = 2;                                        // accéléré
            third.Zoom = 1.3;
            third.AudioStream = 1;
            v.Items.Add(third);

            // Tracks[0] of the default project is used here as the text track.
            project.Tracks[0].Items.Add(new Item { Start = 0.5, Length = 3.5, Text = "Triple élimination", TextStyle = "Bandeau" });
            project.Tracks[0].Items.Add(new Item { Start = 12, Length = 3, Text = "Merci d'avoir regardé !", TextStyle = "Titre" });
            // Quotes, a colon, a percent sign and an apostrophe, so the export has to carry these
            // characters through to the picture.
            project.Tracks[0].Items.Add(new Item { Start = 7, Length = 3, Text = "Sous-titre « avec guillemets » : 100 % l'été", TextStyle = "Sous-titre" });

            // Music fills the whole 15.5 s from a 30 s source, at 0.3 volume with a 2 s fade-out.
            project.Tracks.First(t => t.Kind == TrackKind.Audio).Items.Add(new Item
            {
                File = music, Name = "musique", Start = 0, Length = 15.5, SourceLength = 30,
                Volume = 0.3, FadeOut = 2, AudioStreams = 1
            });

            // 15.5 s is the end of the third clip: 11.5 + 4.
            Check(Math.Abs(project.Duration - 15.5) < 0.01, $"durée du montage : {project.Duration} s", ref passed, ref failures, sb);

            // ---- 3. export ---------------------------------------------------
            var preset = new Exporter.Preset("Essai", "", 1280, 720, 30, "Haute", false);
            string output = Path.Combine(data, "montage.mp4");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            await Exporter.ExportAsync(project, preset, output, new Progress<double>(f => last = f), default);
            bool exists = File.Exists(output);
            Check(exists, $"export terminé en {sw.Elapsed.TotalSeconds:0.0} s", ref passed, ref failures, sb);
            double duration = await Ffmpeg.DurationAsync(output);
            // A 0.15 s tolerance on the probed length of the exported file.
            Check(Math.Abs(duration - 15.5) < 0.15, $"durée exportée {duration:0.00} s", ref passed, ref failures, sb);

            // The third tuple member is not used; the output text holds the stream descriptions
            // that the next check searches.
            var (_, probe, _) = await Ffmpeg.RunAsync(new[] {
                "-v", "error", "-show_entries", "stream=codec_type,codec_name,width,height,avg_frame_rate",
                "-of", "compact=p=0", output }, default, true);
            sb.AppendLine("        " + probe.Trim().Replace("\n", "\n        "));
            Check(probe.Contains("width=1280") && probe.Contains("height=720")
                  && probe.Contains("codec_name=h264") && probe.Contains("codec_name=aac"),
                "1280×720, H.264 + AAC", ref passed, ref failures, sb);

            // ---- 4. le résultat se relit en entier --------------------------
            var (readCode, _, readErrors) = await Ffmpeg.RunAsync(new[] { "-v", "error", "-i", output, "-f", "null", "-" });
            // Decoding to the null muxer must end with exit code 0 and print nothing at error
            // level.
            Check(readCode == 0 && readErrors.Trim().Length == 0, "la vidéo se relit sans erreur", ref passed, ref failures, sb);

            // ---- 5. quelques images, pour regarder un montage vrai ----------
            if (framesDir != null)
            {
                Directory.CreateDirectory(framesDir);
                // Stills inside clip a, mid-crossfade (5.75), inside clip b, at the start of clip
                // c and inside c. The invariant culture keeps 5.75 from becoming 5,75 on a French
                // system.
                foreach (double f in new[] { 2.0, 5.75, 8.0, 11.5, 13.5 })
                    await Ffmpeg.RunAsync(new[] { "-v", "error", "-ss", f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "-i", output, "-frames:v", "1", "-vf", "scale=640:-2", "-y",
                        Path.Combine(framesDir, $"t{f:00.00}.png") });
            }

            // ---- 6. l'aperçu : image unitaire à un instant du montage ------
            sw.Restart();
            // Raw 4 bytes per pixel are expected: 640 × 360 × 4 = 921,600.
            byte[]? still = await PreviewRenderer.RenderFrameAsync(project, 8, 640, 360);
            Check(still != null && still.Length == 640 * 360 * 4,
                $"image d'aperçu à 8 s rendue en {sw.ElapsedMilliseconds} ms", ref passed, ref failures, sb);

            // les 4 looks passent dans FFmpeg ET changent bien ce qu'on garde :
            // la saturation moyenne d'une même image vient du look, pas du hasard
            static async Task<double> SaturationAsync(string look)
            {
                // One 320×180 frame goes through the look, then signalstats, and metadata=print
                // writes the stats to stdout. The concatenation needs LookFilter to return either
                // an empty string or a filter ending in a comma.
                var (_, outText, err) = await Ffmpeg.RunAsync(new[] { "-hide_banner", "-f", "lavfi",
                    "-i", "testsrc2=size=320x180:rate=1:duration=1", "-vf",
                    "format=yuv420p," + GraphBuilder.LookFilter(look) + "signalstats,metadata=print:file=-",
                    "-f", "null", "-" });
                // stdout and stderr are searched together; -1 stands for "no SATAVG found", which
                // the next check rejects.
                var m = System.Text.RegularExpressions.Regex.Match(outText + err, @"SATAVG=([\d.]+)");
                return m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : -1;
            }
            double plain = await SaturationAsync("");
            var sat = new Dictionary<string, double>();
            // Every look in GraphBuilder.Looks is measured; if one of the four names read below
            // were missing, the lookup would throw and count as one failure.
            foreach (string look in GraphBuilder.Looks) sat[look] = await SaturationAsync(look);
            Check(plain > 0 && sat.Values.All(s => s >= 0),
                  "les 4 looks passent dans FFmpeg : " + string.Join(", ", sat.Select(kv => $"{kv.Key} {kv.Value:0}")) +
                  $" (sans look {plain:0})", ref passed, ref failures, sb);
            // Thresholds: vivid above 115 % of plain, black and white near 0, cinema below plain,
            // retro under 40 %. With plain at 60, vivid must exceed 69 and retro stay under 24.
            Check(sat["Couleurs vives"] > plain * 1.15 && sat["Noir et blanc"] < 1
                  && sat["Cinéma"] < plain && sat["Rétro"] < plain * 0.4,
                "chaque look change la couleur dans le bon sens", ref passed, ref failures, sb);

            // un clip de test coloré de 12 s, avec 3 pistes audio
            async Task<string> MakeClip(string name, string pattern)
            {
                // Same recipe as the editor clips but 12 s long, which matches the SourceLength of
                // 12 in Swatch.
                string intermediate = Path.Combine(dir, name + ".mp4");
                await Ffmpeg.RunAsync(new[] {
                    "-v", "error", "-f", "lavfi", "-i", $"{pattern}=s=1280x720:r=60:d=12",
                    "-f", "lavfi", "-i", "sine=f=440:d=12", "-f", "lavfi", "-i", "sine=f=660:d=12",
                    "-f", "lavfi", "-i", "sine=f=880:d=12",
                    "-map", "0", "-map", "1", "-map", "2", "-map", "3",
                    "-c:v", "mpeg4", "-q:v", "3", "-c:a", "aac", intermediate });
                return intermediate;
            }
        }
        catch (Exception ex)
        {
            // Any exception counts as a single failure, and the checks after it are skipped.
            failures++;
            sb.AppendLine("  ÉCHEC exception : " + ex);
        }

        sb.AppendLine($"\n{passed} réussi(s), {failures} échec(s)");
        sb.AppendLine("\n--- journal ---\n" + (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : ""));
        File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));

        try { Directory.Delete(data, true); } catch { }
        return failures;
    }

    /// <summary>
    /// Counters are passed by ref because RunAsync keeps them as locals.
    /// </summary>
    private static void Check(bool ok, string what, ref int passed, ref int failures, System.Text.StringBuilder sb)
    {
        if (ok) { passed++; sb.AppendLine("  OK    " + what); }
        else { failures++; sb.AppendLine("  ÉCHEC " + what); }
    }

    /// <summary>
    /// SourceLength 12 and AudioStreams 3 are fixed to match what MakeClip produces; inp becomes
    /// the In point in the source.
    /// </summary>
    internal static Item Swatch(string f, double start, double len, double inp) => new()
    {
        File = f, Name = Path.GetFileName(f), Start = start, Length = len,
        In = inp, SourceLength = 12, AudioStreams = 3
    };
}

/// <summary>--selftest-overlay : où l'overlay se place, et ce qu'on en garde à la fermeture.</summary>
public static class OverlayTest
{
    /// <summary>
    /// Returns the failure count.
    /// </summary>
    public static async Task<int> RunAsync(string reportPath)
    {
        string data = Path.Combine(Path.GetTempPath(), "weltero-overlay-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);

        var sb = new System.Text.StringBuilder($"Weltero {BugReport.Version} — essai de la place de l'overlay du " +
                      $"{DateTime.Now:yyyy-MM-dd HH:mm}\n");
        int failures = 0, passed = 0;
        // SystemParameters gives device-independent units, the same units the overlay positions
        // are compared in.
        double W = SystemParameters.PrimaryScreenWidth, H = SystemParameters.PrimaryScreenHeight;
        sb.AppendLine($"écran : {W} × {H} (unités Windows)");

        try
        {
            var settings = new Settings();
            // The overlay keeps this settings object, so later changes to OverlayCorner apply to
            // TestPositions without a new overlay; the toast gives a confirmation position to
            // measure.
            var ov = new Overlay(settings);
            ov.Toast("Clip sauvé", "Les 30 dernières secondes sont dans Weltero.", "ok");

            foreach (string corner in Overlay.Corners)
            {
                settings.OverlayCorner = corner;
                var (dot, toast) = ov.TestPositions();
                // Corner names are read as words: droite or gauche sets the side, Haut sets the
                // top; any other side must be centred within a quarter of the width.
                bool right = corner.Contains("droite"), left = corner.Contains("gauche"), top = corner.StartsWith("Haut");
                bool sideOk = right ? dot.X > W / 2 : left ? dot.X < W / 2 : Math.Abs(dot.X - W / 2) < W / 4;
                bool vertOk = top ? dot.Y < H / 2 : dot.Y > H / 2;
                // At the top the confirmation sits below the dot, within 120 units; at the bottom
                // it sits above it, within 240.
                bool sep = top ? toast.Y > dot.Y && toast.Y - dot.Y < 120 : toast.Y < dot.Y && dot.Y - toast.Y < 240;
                // Only the top-left points of the dot and the toast are tested against the screen.
                bool onScreen = dot.X >= 0 && dot.Y >= 0 && toast.X >= 0 && toast.Y >= 0
                                && toast.X < W && toast.Y < H;
                Check(sideOk && vertOk && sep && onScreen, $"{corner} : pastille ({dot.X:0}, {dot.Y:0}), confirmation ({toast.X:0}, {toast.Y:0})",
                      ref passed, ref failures, sb);
                await Task.Delay(50);
            }

            // glissée à la main : enregistrée proportionnellement, puis retrouvée au même endroit
            settings.OverlayCorner = "Libre"; settings.OverlayX = 0.4; settings.OverlayY = 0.7;
            var (moved, movedToast) = ov.TestPositions();
            Check(Math.Abs(moved.X - 0.4 * W) < 2 && Math.Abs(moved.Y - 0.7 * H) < 2,
                  $"placée à la main (40 %, 70 %) : ({moved.X:0}, {moved.Y:0})", ref passed, ref failures, sb);
            // en bas de l'écran, la confirmation passe au-dessus de la pastille
            Check(movedToast.Y < moved.Y, "en bas de l'écran : la confirmation s'affiche au-dessus de la pastille",
                  ref passed, ref failures, sb);
            // tout au bord, elle reste dans l'écran
            settings.OverlayX = 0.999; settings.OverlayY = 0.999;
            // At 0.999 the position must be pulled back inside: at least 50 units from the right
            // edge and 20 from the bottom.
            var atEdge = ov.TestPositions().Status;
            Check(atEdge.X < W - 50 && atEdge.Y < H - 20, $"placée tout au bord : elle reste entièrement visible ({atEdge.X:0}, {atEdge.Y:0})",
                  ref passed, ref failures, sb);
            // Closed before the checks that reload settings from disk.
            ov.Close();

            // retour aux positions d'avant : libre sans place enregistrée, ou place hors de l'écran
            settings.OverlayCorner = "Libre"; settings.OverlayX = -1; settings.OverlayY = -1;
            settings.Save();
            Check(Settings.Load().OverlayCorner == "Haut droite", "« libre » sans position enregistrée : retour en haut à droite",
                  ref passed, ref failures, sb);
            // Raw JSON with an unknown corner and an OverlayX of 5 must load as Haut droite, with
            // OverlayX reset to -1.
            System.IO.File.WriteAllText(Paths.SettingsFile, "{\"OverlayCorner\": \"Au milieu du jeu\", \"OverlayX\": 5}");
            var weird = Settings.Load();
            Check(weird.OverlayCorner == "Haut droite" && weird.OverlayX == -1,
                  "place inconnue ou hors de l'écran : retour en haut à droite", ref passed, ref failures, sb);
            // A valid corner must survive a save and a reload.
            settings.OverlayCorner = "Bas gauche"; settings.Save();
            Check(Settings.Load().OverlayCorner == "Bas gauche", "la place choisie est gardée après redémarrage",
                  ref passed, ref failures, sb);
        }
        catch (Exception ex)
        {
            failures++;
            sb.AppendLine("  ÉCHEC exception : " + ex);
        }

        sb.AppendLine($"\n{passed} réussi(s), {failures} échec(s)");
        // Unlike the other two tests, no log is appended to this report.
        File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        try { Directory.Delete(data, true); } catch { }
        return failures;
    }

    private static void Check(bool ok, string what, ref int passed, ref int failures, System.Text.StringBuilder sb)
    {
        if (ok) { passed++; sb.AppendLine("  OK    " + what); }
        else { failures++; sb.AppendLine("  ÉCHEC " + what); }
    }
}
