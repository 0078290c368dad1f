/*
 * Measures the audio/video offset in a recorded replay. It starts the capture engine on a
 * temporary data folder and shows a small always-on-top window. Three times it turns the window
 * white while playing a 1 kHz tone on the default output device, then it saves the last 6 s.
 * FFmpeg then extracts a per-frame brightness series and a band-passed audio envelope. Onsets
 * turns each series into rising-edge times, and StreamStart's start_time shifts them onto the
 * file's shared timeline. The mean gap from each tone to its nearest flash decides pass or fail.
 * Finish writes the report with any "Délais" log lines and deletes the temporary folder.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Weltero.Services;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Weltero.Tests;

/// <summary>Contrôle mesuré du décalage image/son. Une fenêtre est éclairée en blanc pendant
/// 120 ms au moment même où un son de 1 kHz est émis sur la sortie du poste ; le clip
/// enregistré est ensuite analysé pour comparer les instants des flashs et des bips.</summary>
public static class SyncTest
{
    public static async Task<int> RunAsync(string reportPath)
    {
        var data = Path.Combine(Path.GetTempPath(), "weltero-sync-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);

        var sb = new StringBuilder($"Weltero — essai de synchronisation image/son du {DateTime.Now:yyyy-MM-dd HH:mm}\n");
        var failures = 0;

        // initialise WPF : la fenêtre d'essai n'utilise aucun style XAML
        _ = SystemParameters.WorkArea;
        // The window is black, 300 DIPs square, and pinned at the top-left corner; the crop
        // further down relies on this position and size. ShowActivated false keeps focus where it
        // was.
        var win = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true,
            ShowInTaskbar = false, Width = 300, Height = 300, Left = 0, Top = 0, Background = Brushes.Black,
            ShowActivated = false
        };

        try
        {
            // A 10 s replay buffer with game audio enabled, so the tone played on the output is
            // captured.
            var settings = new Settings { ReplaySeconds = 10, GameAudio = true };
            using var engine = new CaptureEngine(settings);
            // On failure the report gets engine.Problem and the method returns early. The finally
            // block below still runs.
            if (!await engine.StartAsync())
            {
                sb.AppendLine("ÉCHEC démarrage : " + engine.Problem); failures++;
                return Finish(sb, reportPath, data, failures);
            }
            win.Show();
            // After these 8 s, the 500 ms pause, three 1 s cycles and 800 ms tail all fit in the
            // buffer, and also in the 6 s saved later (4.3 s of events).
            await Task.Delay(8000);

            // trois sons de 1 kHz de 120 ms, chacun au moment d'un flash blanc, une fois
            // par seconde, joués sur la sortie du poste
            var fmt = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);
            // Shared-mode WASAPI with a requested latency of 30 ms.
            using var output = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 30);
            // ReadFully makes the mixer return silence when it has no input, so playback keeps
            // running between tones.
            var mixer = new MixingSampleProvider(fmt) { ReadFully = true };
            output.Init(mixer);
            output.Play();
            // Gives the output stream time to start before the first tone.
            await Task.Delay(500);
            for (var i = 0; i < 3; i++)
            {
                // Take cuts the endless sine down to 120 ms, the same length as the white period.
                var wave = new SignalGenerator(48000, 1)
                    { Frequency = 1000, Gain = 0.15, Type = SignalGeneratorType.Sin }.Take(TimeSpan.FromMilliseconds(120));
                // The flash and the tone start back to back. What remains between them is display
                // and audio latency, which is the quantity being measured.
                win.Background = Brushes.White;
                mixer.AddMixerInput(wave);
                await Task.Delay(120);
                win.Background = Brushes.Black;
                // 120 + 880 ms puts the flashes exactly one second apart.
                await Task.Delay(880);
            }
            // Lets the last flash and tone reach the buffer before the save.
            await Task.Delay(800);

            var clip = await engine.SaveReplayAsync(Path.Combine(data, "sync.mp4"), 6);
            engine.Stop();
            win.Close();

            // --- flux vidéo : luminance du centre de la fenêtre, en niveaux de gris
            var dpi = VisualTreeHelper.GetDpi(win);
            // Converts the window size to device pixels. At 150 % scaling, px = 450, so each crop
            // side is 225 and the offset is 112.
            var px = (int)(300 * dpi.DpiScaleX);
            int sw = px / 2, sh = px / 2; // la moitié centrale, bordures de fenêtre exclues

            var (_, vstart) = await StreamStart(clip, "v:0");
            // Crops the centre, then scales it to 1×1 in gray, giving one byte per frame: the mean
            // brightness, 0 to 255.
            var gray = await RawAsync(clip, new[] { "-map", "0:v:0", "-vf", $"crop={sw}:{sh}:{px / 4}:{px / 4},scale=1:1,format=gray", "-f", "rawvideo", "-" });
            // The threshold is 128, mid-gray. The step of 1/60 s treats frame i as time i/60,
            // which assumes 60 fps.
            var flashes = Onsets(gray.Select(b => (double)b).ToArray(), 128, 1.0 / 60)
                .Select(t => t + vstart).ToList();

            // --- flux audio : bande passante étroite centrée sur 1 kHz, enveloppe au pas de 2 ms
            var (_, astart) = await StreamStart(clip, "a:0");
            // Two identical 40 Hz-wide band-pass filters in series cut off sounds away from 1 kHz
            // more steeply than one filter would.
            var raw = await RawAsync(clip, new[]
            {
                "-map", "0:a:0", "-ac", "1", "-ar", "48000",
                "-af", "bandpass=f=1000:width_type=h:w=40,bandpass=f=1000:width_type=h:w=40",
                "-f", "f32le", "-"
            });
            // f32le output is 4 bytes per sample; any trailing partial sample is dropped.
            var audio = new float[raw.Length / 4];
            Buffer.BlockCopy(raw, 0, audio, 0, audio.Length * 4);
            const int block = 96; // 96 / 48 kHz = 2 ms
            // Whole 96-sample blocks only; a final partial block is ignored.
            var env = new double[audio.Length / block];
            for (var i = 0; i < env.Length; i++)
            {
                var acc = 0.0;
                // Each envelope value is the block's mean absolute amplitude.
                for (var k = 0; k < block; k++) acc += Math.Abs(audio[i * block + k]);
                env[i] = acc / block;
            }
            // The threshold is half the loudest block, with steps of 0.002 s. An empty envelope
            // makes Max throw, and the catch records that as a failure.
            var tones = Onsets(env, env.Max() * 0.5, (double)block / 48000).Select(t => t + astart).ToList();

            sb.AppendLine($"flashs (s) : {string.Join(", ", flashes.Select(f => f.ToString("0.000")))}");
            sb.AppendLine($"bips  (s) : {string.Join(", ", tones.Select(f => f.ToString("0.000")))}");

            if (flashes.Count >= 3 && tones.Count >= 3)
            {
                // écart entre chaque bip et le flash le plus proche
                var deltas = tones.Take(3).Select(b => (b - flashes.MinBy(f => Math.Abs(f - b))) * 1000).ToList();
                sb.AppendLine($"décalage son − image : {string.Join(", ", deltas.Select(o => o.ToString("0") + " ms"))}");
                var moy = deltas.Average();
                // échec si le son précède l'image de plus de 100 ms ou la suit de plus de 45 ms
                var ok = moy >= -100 && moy <= 45;
                if (!ok) failures++;
                sb.AppendLine(($"{(ok ? "OK    " : "ÉCHEC ")}" + $"décalage moyen {moy:0} ms (acceptable : de -100 à +45 ms, le retard d'affichage de la fenêtre d'essai compris)"));
            }
            else { failures++; sb.AppendLine("ÉCHEC flashs ou bips introuvables dans le clip"); }
        }
        catch (Exception e) { failures++; sb.AppendLine("ÉCHEC exception : " + e); }
        finally { try { win.Close(); } catch { } }

        return Finish(sb, reportPath, data, failures);
    }

    /// <summary>
    /// Rising-edge detection with hysteresis: an onset is recorded when the value exceeds
    /// threshold, and a new onset is possible only after the value drops below half the threshold.
    /// Example with threshold 128 and values 20, 200, 100, 50, 210: the onsets are at indices 1 and
    /// 4, because 100 is not below 64 but 50 is. Times are index × step.
    /// </summary>
    static List<double> Onsets(double[] values, double threshold, double step)
    {
        var list = new List<double>();
        var on = false;
        for (var i = 0; i < values.Length; i++)
        {
            if (!on && values[i] > threshold) { list.Add(i * step); on = true; }
            else if (on && values[i] < threshold * 0.5) on = false;
        }
        return list;
    }

    /// <summary>
    /// Reads the stream's start_time as a bare number in invariant culture. Empty or unparsable
    /// output gives 0. The first tuple element only echoes the stream spec and callers discard it.
    /// </summary>
    static async Task<(string, double)> StreamStart(string file, string stream)
    {
        var (_, outp, _) = await Ffmpeg.RunAsync(new[]
            { "-v", "error", "-select_streams", stream, "-show_entries", "stream=start_time", "-of", "default=nw=1:nk=1", file }, default, true);
        return (stream, double.TryParse(outp.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0);
    }

    /// <summary>
    /// Runs ffmpeg writing to stdout and collects it in memory. Stderr is drained concurrently so a
    /// full error pipe cannot stall the process. The copy finishes before the exit is awaited.
    /// </summary>
    static async Task<byte[]> RawAsync(string file, string[] args)
    {
        var a = new List<string> { "-v", "error", "-i", file };
        a.AddRange(args);
        var si = Ffmpeg.StartInfo(Ffmpeg.Exe!, a, false);
        using var p = Process.Start(si)!;
        using var ms = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
        _ = p.StandardError.ReadToEndAsync();
        await copy;
        await p.WaitForExitAsync();
        return ms.ToArray();
    }

    /// <summary>
    /// Copies log lines containing "Délais" into the report and writes it without a byte-order
    /// mark. The log is read first because it sits under the temporary folder deleted next.
    /// </summary>
    static int Finish(StringBuilder sb, string reportPath, string data, int failures)
    {
        if (File.Exists(Paths.LogFile))
            foreach (var l in File.ReadAllLines(Paths.LogFile).Where(l => l.Contains("Délais")))
                sb.AppendLine(l);
        File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        try { Directory.Delete(data, true); } catch { }
        return failures;
    }
}
