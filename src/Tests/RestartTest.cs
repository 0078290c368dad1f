using Weltero.Services;

namespace Weltero.Tests;

/// <summary>
/// --selftest-restart : relance de la capture, de bout en bout.
///
/// FFmpeg est tué en plein milieu de l'enregistrement, pour deux pannes :
/// 1. le processus de capture meurt (la capture se relance d'elle-même) ;
/// 2. la capture se fige sans s'arrêter (le chien de garde doit la repérer
///    et la relancer).
///
/// Ensuite : un enregistrement continu est sauvé malgré les coupures,
/// « rejouer » fonctionne toujours, et le fichier se relit jusqu'au bout.
/// </summary>
public static class RestartTest
{
    public static async Task<int> RunAsync(string reportPath)
    {
        string data = Path.Combine(Path.GetTempPath(), "weltero-relance-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("WELTERO_DATA", data);

        var sb = new System.Text.StringBuilder($"Weltero {BugReport.Version} — essai de relance de la capture du " +
                      $"{DateTime.Now:yyyy-MM-dd HH:mm}\n");
        int failures = 0, passed = 0;
        void Check(bool ok, string what)
        {
            if (ok) { passed++; sb.AppendLine("  OK    " + what); }
            else { failures++; sb.AppendLine("  ÉCHEC " + what); }
        }

        try
        {
            var settings = new Settings { ReplaySeconds = 5, GameAudio = true, Microphone = false };
            using var engine = new CaptureEngine(settings);

            Check(await engine.StartAsync(), "capture démarrée");
            // Capture runs for a few seconds before recording starts so the buffer already holds
            // data before the first failure.
            await Task.Delay(3000);
            engine.StartRecording();
            await Task.Delay(3000);

            // --- panne n° 1 : le processus de capture est tué -----------------
            engine.TestKill();
            await Task.Delay(1000);
            Check(!engine.Running, "FFmpeg tué : la capture le voit");
            Check(await WaitForRunningAsync(engine, 15), "… et se relance toute seule");
            Check(engine.Recording, "l'enregistrement continue après la relance");
            await Task.Delay(3000);

            // --- panne n° 2 : la capture se fige, personne ne la relance -------
            engine.TestStall();
            // Timing starts when the stall is triggered, so the measured downtime includes the
            // watchdog's detection delay.
            var stalled = DateTime.Now;                       // ← le trou commence ici
            while (engine.Running && DateTime.Now - stalled < TimeSpan.FromSeconds(15))
                await Task.Delay(100);                        // … jusqu'à ce qu'on le voie
            var downtime = DateTime.Now - stalled;            //   (observé, pas calculé)
            // Accepting 6–11 s means the watchdog must neither fire too early on a short stall nor
            // wait too long.
            Check(downtime.TotalSeconds > 6 && downtime.TotalSeconds < 11,
                  $"capture bloquée : repérée en {downtime.TotalSeconds:0.0} s");
            Check(await WaitForRunningAsync(engine, 15), "… et relancée par le chien de garde");
            Check(engine.Recording, "l'enregistrement continue toujours");
            await Task.Delay(3000);

            // --- l'enregistrement complet sort de deux coupures ---------------
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string rec = await engine.StopRecordingAsync(Path.Combine(data, "Clips", "enregistrement.mp4"), default);
            double recDuration = await Ffmpeg.DurationAsync(rec);
            var (_, probe, _) = await Ffmpeg.RunAsync(new[] {
                "-v", "error", "-show_entries", "stream=codec_type,start_time,duration,nb_frames",
                "-of", "compact=p=0", rec }, default, true);
            sb.AppendLine("        " + probe.Trim().Replace("\n", "\n        "));
            // More than 6 s of recording is expected from roughly 9 s of wall clock time, so
            // segments from before and after both restarts must have been joined.
            Check(File.Exists(rec) && recDuration > 6,
                $"enregistrement sauvé malgré deux relances : {recDuration:0.0} s (assemblé en {sw.ElapsedMilliseconds} ms)");
            var (readCode, _, readErrors) = await Ffmpeg.RunAsync(new[] { "-v", "error", "-i", rec, "-f", "null", "-" });
            Check(readCode == 0, "le fichier se relit en entier"
                  + (readErrors.Trim().Length > 0 ? " (remarques : " + Ffmpeg.Last(readErrors) + ")" : ""));

            // --- « rejouer » fonctionne après les pannes ----------------------
            await Task.Delay(2000);
            string clip = await engine.SaveReplayAsync(Path.Combine(data, "Clips", "rejouer.mp4"), 5);
            Check(File.Exists(clip) && await Ffmpeg.DurationAsync(clip) >= 4, "« rejouer » fonctionne après les relances");

            // --- plusieurs pannes de suite ne sautent pas (elles s'espacent) ---
            for (int i = 0; i < 4; i++)
            {
                await Task.Delay(2500);
                engine.TestKill();
                await Task.Delay(500);
                await WaitForRunningAsync(engine, 15);
            }
            Check(engine.Running, "4 coupures espacées : la capture repart à chaque fois");

            // --- à la fermeture de Weltero, plus rien ne traîne ----------------
            engine.Dispose();
            // TestSessions must be read after Dispose; a non-zero value means some capture buffer
            // was left behind.
            Check(engine.TestSessions == 0, "à la fermeture, tous les tampons sont effacés");
        }
        catch (Exception ex)
        {
            failures++;
            sb.AppendLine("  ÉCHEC exception : " + ex);
        }

        sb.AppendLine($"\n{passed} réussi(s), {failures} échec(s)");
        sb.AppendLine("\n--- journal ---\n" + (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : ""));
        File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));

        try { Directory.Delete(data, true); } catch { }
        return failures;
    }

    internal static async Task<bool> WaitForRunningAsync(CaptureEngine e, int seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end) { if (e.Running) return true; await Task.Delay(200); }
        return e.Running;
    }
}
