using System.Diagnostics;
using System.Globalization;
using System.Text;
using Weltero.Services;

namespace Weltero.Tests;

/// <summary>
/// Essai de la capture sur un vrai jeu. Lance Weltero en mode test (voir App.xaml.cs), démarre la
/// capture, attend, sauve un « rejouer », enregistre, assemble, puis relit les fichiers pour
/// mesurer la vraie vie : durée, images manquées, son, charge du processeur, mémoire.
/// </summary>
public static class CaptureTest
{
    /// <summary>
    /// Set at the start of RunAsync; Line tolerates null so any write before that is dropped rather
    /// than thrown.
    /// </summary>
    private static StreamWriter report = null!;
    private static int failures, passed;

    private static void Line(string s)
    { report?.WriteLine(s); }

    /// <summary>
    /// Every assertion goes through here, so the final tally counts each Check exactly once and an
    /// exception counts as one extra failure.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        if (ok) { passed++; Line("  OK    " + what); }
        else { failures++; Line("  ÉCHEC " + what); }
    }

    public static async Task<int> RunAsync(string reportPath)
    {
        // Dossier propre pour l'essai, pour ne pas toucher aux vrais clips.
        var data = Path.Combine(Path.GetTempPath(), "weltero-test-" + Guid.NewGuid().ToString("N")[..8]);
        // Set before anything reads Paths, so the buffer, clips and log all resolve under this
        // throwaway folder.
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);
        // AutoFlush keeps the report readable up to the last line even if the run is killed
        // mid-test.
        report = new StreamWriter(reportPath, false, new UTF8Encoding(false)) { AutoFlush = true };
        Line($"Weltero — essai de capture du {DateTime.Now:yyyy-MM-dd HH:mm}  (données : {data})");

        try
        {
            var settings = new Settings
            {
                ReplaySeconds = 5,
                GameAudio = Environment.GetEnvironmentVariable("WELTERO_NO_AUDIO") != "1",
                Microphone = false,
            };

            using var engine = new CaptureEngine(settings);
            var sw = Stopwatch.StartNew();
            var started = await engine.StartAsync();
            Check(started, $"capture démarrée en {sw.ElapsedMilliseconds} ms, encodeur {Ffmpeg.Label(engine.Encoder)}"
                + (started ? "" : " : " + engine.Problem));
            // Without a running engine none of the later steps can produce files, so the report is
            // closed here with only this failure.
            if (!started) return Fini(data);

            // Mesure du coût : FFmpeg (copie du flux) plus Weltero (lecture et mémoire vive).
            var cpu0 = Process.GetProcessesByName("ffmpeg").Sum(p => p.TotalProcessorTime.TotalMilliseconds);
            var own0 = Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds;
            // The 9000 ms wait must match the divisor below: processor milliseconds divided by
            // wall milliseconds and by cores gives a share of the whole machine, for example 7200
            // ms over 9000 ms on 8 cores is 10 %.
            await Task.Delay(9000);
            var cpu1 = Process.GetProcessesByName("ffmpeg").Sum(p => p.TotalProcessorTime.TotalMilliseconds);
            var own1 = Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds;
            var coeurs = Environment.ProcessorCount;
            Line($"        processeur utilisé par FFmpeg : {((cpu1 - cpu0) / 9000 / coeurs * 100):0.0} % du PC ({coeurs} cœurs)");
            Line($"        processeur utilisé par Weltero (lecture du flux, son) : {((own1 - own0) / 9000 / coeurs * 100):0.0} % du PC, mémoire {Process.GetCurrentProcess().PrivateMemorySize64 / 1024 / 1024} Mo");

            // La mémoire ne doit pas servir de disque : rien n'est écrit tant que tout tient.
            var disque = Directory.GetFiles(Paths.Buffer, "*", SearchOption.AllDirectories);
            // Passes only when the whole buffer fits in memory; any file under Paths.Buffer at
            // this point means data spilled to disk.
            Check(disque.Length == 0, $"tampon en mémoire : rien sur le disque ({disque.Length} fichier), {engine.MemoryBytes / 1048576d:0} Mo en mémoire");

            // 1) Rejouer les 5 dernières secondes (instantané).
            var clips = Path.Combine(data, "Clips");
            sw.Restart();
            var replay = await engine.SaveReplayAsync(Path.Combine(clips, "rejouer.mp4"), 5);
            Check(File.Exists(replay), $"« rejouer » sauvé en {sw.ElapsedMilliseconds} ms");
            // The range of 5 to 7 s leaves room for segment boundaries, since a replay can start a
            // little before the requested 5 s.
            await Describe(replay!, 5, 7, settings.GameAudio);

            // 2) Enregistrer 4 s.
            engine.StartRecording();
            await Task.Delay(4000);
            sw.Restart();
            var recorded = await engine.StopRecordingAsync(Path.Combine(clips, "enregistrement.mp4"));
            Check(File.Exists(recorded), $"enregistrement assemblé en {sw.ElapsedMilliseconds} ms");
            // The 3.8 to 5.2 s window around the 4 s wait absorbs start and stop latency on both
            // ends.
            await Describe(recorded!, 3.8, 5.2, settings.GameAudio);

            // Les fichiers du tampon se suppriment tout seuls, et uniquement sur
            // disque : un segment encore en mémoire est simplement sorti du tampon.
            await Task.Delay(17000);
            // The 17 s wait gives buffer segments time to age out before checking that none of the
            // recording's pieces remain on disk.
            var survivants = Directory.GetFiles(Paths.Buffer, "seg_*.ts", SearchOption.AllDirectories);
            var memAvant = engine.MemoryBytes;
            await Task.Delay(5000);
            var memApres = engine.MemoryBytes;
            Check(survivants.Length == 0, $"après l'enregistrement, ses morceaux sont effacés du disque ({survivants.Length} restant)");
            // Allows 50 % growth plus 8 MiB of slack, so normal jitter between two samples 5 s
            // apart does not fail; for example 40 MiB may rise to at most 68 MiB.
            Check(memApres < memAvant * 1.5 + 8 * 1048576, $"le tampon reste stable en mémoire : {memAvant / 1048576d:0} Mo puis {memApres / 1048576d:0} Mo");

            // 3) Avec un petit budget, le tampon déborde sur le disque.
            engine.Budget = Math.Max(1024L * 1024, memApres / 3);
            await Task.Delay(3000);
            // The 16 MiB margin tolerates the chunk being written when the limit is crossed.
            Check(engine.DiskChunks > 0 && engine.MemoryBytes <= engine.Budget + 16 * 1048576, $"mémoire limitée : {engine.DiskChunks} morceaux sur le disque, {engine.MemoryBytes / 1048576d:0} Mo en mémoire");
            var replay2 = await engine.SaveReplayAsync(Path.Combine(clips, "rejouer-mixte.mp4"), 5);
            await Describe(replay2!, 4.5, 6, settings.GameAudio);

            engine.Stop();
            await Task.Delay(500);
            var ffmpegAprès = Process.GetProcessesByName("ffmpeg");
            // Only ffmpeg processes started in the last two minutes count, so unrelated ffmpeg
            // instances running on the PC do not fail the check. Reading StartTime can throw for
            // exited or protected processes, so those are treated as not ours.
            Check(!ffmpegAprès.Any(p => { try { return p.StartTime > DateTime.Now.AddMinutes(-2); } catch { return false; } }), "FFmpeg arrêté proprement");
        }
        catch (Exception exc)
        {
            failures++;
            Line("  ÉCHEC exception : " + exc);
        }

        return Fini(data);
    }

    private static async Task Describe(string file, double minDur, double maxDur, bool audio)
    {
        var info = await Ffmpeg.RunAsync(["-v", "error", "-show_entries",
            "stream=codec_type,codec_name,width,height,avg_frame_rate:format=duration",
            "-of", "compact=p=0:nk=0", file], default, true);
        var output = info.output;
        Line("        " + output.Replace("\n", "\n        ").TrimEnd());

        var dur = await Ffmpeg.DurationAsync(file);
        Check(dur >= minDur && dur <= maxDur, $"durée {dur:0.00} s (attendu {minDur}–{maxDur} s)");
        Check(output.Contains("codec_type=video") && output.Contains("codec_name=h264"), "vidéo H.264 présente");
        if (audio)
            Check(output.Contains("codec_type=audio") && output.Contains("codec_name=aac"), "son AAC présent");

        // Images : l'encodeur sort à date fixe ; un trou trahit un bloc perdu dans le flux du jeu.
        var probe = await Ffmpeg.RunAsync(["-v", "error", "-select_streams", "v:0", "-show_entries",
            "packet=pts_time", "-of", "csv=p=0", file], default, true);
        // Each line is a pts_time that may carry a trailing comma. Unparsable lines become NaN and
        // are dropped, and the sort guards against packets listed out of presentation order.
        var times = probe.output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => double.TryParse(s.Trim(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : double.NaN)
            .Where(t => !double.IsNaN(t)).OrderBy(t => t).ToList();
        // At least three timestamps are needed to get a nonzero span and at least two gaps; with
        // fewer, the smoothness check is skipped entirely.
        if (times.Count > 2)
        {
            var span = times[^1] - times[0];
            // Frames per interval: 301 packets over 5.0 s gives 60 fps. Anything at 50 or above
            // passes.
            var fps = (times.Count - 1) / span;
            var gaps = times.Zip(times.Skip(1), (a, b) => b - a).ToList();
            var big = gaps.Count(g => g > 0.1);
            // Up to two gaps over 100 ms are tolerated, for example at segment joins.
            Check(fps >= 50 && big <= 2, $"image fluide : {fps:0.0} images/s, {big} trou(s) de plus de 100 ms (le plus long {gaps.Max() * 1000:0} ms)");
        }

        // Le fichier doit pouvoir être relu en entier, sans erreur (sinon le montage plantera dessus).
        var read = await Ffmpeg.RunAsync(["-v", "error", "-i", file, "-f", "null", "-"], default, false);
        // A zero exit code is not enough on its own: any text ffmpeg prints on stderr at error
        // level also counts as failure.
        Check(read.code == 0 && read.error.Trim().Length == 0, "fichier relu en entier sans erreur" + (read.error.Trim().Length > 0 ? " : " + Ffmpeg.Last(read.error) : ""));
    }

    private static int Fini(string data)
    {
        Line($"\n{passed} réussi(s), {failures} échec(s)");
        Line("\n--- journal ---\n" + (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : ""));
        // The report is closed before the data folder is deleted. Deletion errors are swallowed so
        // cleanup never changes the returned failure count.
        report.Dispose();
        try { Directory.Delete(data, true); } catch { }
        // The number of failures is the return value, so zero means everything passed.
        return failures;
    }
}
