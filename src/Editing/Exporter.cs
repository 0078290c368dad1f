using System.Diagnostics;
using System.Globalization;
using System.IO;
using Weltero.Services;

namespace Weltero.Editing;

/// <summary>
/// Exports the montage through an FFmpeg encoding graph.
///
/// The montage is composed once, at the target resolution, and encoded once.
/// </summary>
public static class Exporter
{
    public sealed record Preset(string Name, string Detail, int Width, int Height, int Fps,
                                string Quality, bool Vertical = false);

    public static readonly Preset[] Presets =
    [
        new("YouTube 1080p",  "1920 × 1080 · 60 images/s · MP4",     1920, 1080, 60, "Haute"),
        new("YouTube 1440p",  "2560 × 1440 · 60 images/s · plus lourd",   2560, 1440, 60, "Haute"),
        new("Shorts / TikTok","1080 × 1920 · vertical, recadré au centre",  1080, 1920, 60, "Haute", Vertical: true),
        new("Fichier léger",  "1280 × 720 · 30 images/s · pour Discord", 1280,  720, 30, "Économe"),
    ];

    /// <summary>Rough size estimate shown before committing to an export.</summary>
    public static double EstimateMb(Preset p, double seconds)
    {
        // Bitrate in Mb/s: 24 only when the pixel count reaches 1920×1920 (the 1440p preset,
        // 3,686,400 px); 1080p and vertical get 12.
        double mbps = p.Quality == "Économe" ? 4 : p.Width * p.Height >= 1920 * 1920 ? 24 : 12;
        if (p.Fps == 30) mbps *= 0.65;
        // Mb/s × seconds gives megabits, /8 gives MB. Example: 1080p60 for 60 s → (12×60 +
        // 0.192×60)/8 ≈ 91.4 MB.
        return (mbps * seconds + 192 * seconds * 0.001) / 8; // + AAC 192 kb/s
    }

    public static async Task ExportAsync(Project project, Preset preset, string output,
                                         IProgress<double>? progress, CancellationToken ct)
    {
        // Anything under 0.1 s is treated as an empty montage.
        if (project.Duration < .1) throw new InvalidOperationException("Le montage est vide.");

        // Falls back to the MediaFoundation H.264 encoder.
        string encoder = await Ffmpeg.DetectEncoderAsync(ct: ct) ?? "h264_mf";

        // Vertical export = zoom each clip until it fills 9:16, instead of showing black bars.
        Project working = preset.Vertical ? VerticalCopy(project) : project;

        var graph   = new GraphBuilder(working, preset.Width, preset.Height, preset.Fps).Build();
        // Progress goes to stdout as key=value lines; stderr is kept for errors only.
        var args    = new List<string> { "-hide_banner", "-loglevel", "error", "-nostats", "-y", "-progress", "pipe:1" };
        args.AddRange(graph.InputArgs);
        args.AddRange(["-/filter_complex", graph.FilterFile,
                       "-map", "[vout]", "-pix_fmt", "nv12"]);
        args.AddRange(Ffmpeg.EncoderArgs(encoder, preset.Quality, preset.Fps));
        args.AddRange(["-map", "[aout]",
                       "-c:a", "aac", "-b:a", "192k", "-ar", "48000",
                       "-movflags", "+faststart",
                       "-t", graph.Duration.ToString("0.###", CultureInfo.InvariantCulture)]);

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        string tmp = output + ".partiel.mp4";
        args.Add(tmp);

        var psi = Ffmpeg.StartInfo(Ffmpeg.Exe ?? throw new InvalidOperationException("FFmpeg est introuvable."), args);
        using var proc = Process.Start(psi)!;
        // Drain stderr concurrently — two buffered pipes read one after the other deadlock.
        var err = proc.StandardError.ReadToEndAsync(ct);

        try
        {
            string? line;
            while ((line = await proc.StandardOutput.ReadLineAsync(ct)) != null)
            {
                // Only positive out_time_us values move the bar; the ratio is clamped because
                // encoded time can slightly exceed the graph duration.
                if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us) && us > 0)
                    progress?.Report(Math.Clamp(us / 1_000_000d / graph.Duration, 0, 1));
            }
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kill the whole tree so no encoder child keeps writing to the temp file; the short
            // wait lets the handle close before the delete.
            try { proc.Kill(entireProcessTree: true); } catch { }
            // Never leave a half-written file behind for the user to wonder about.
            try { proc.WaitForExit(2000); File.Delete(tmp); } catch { }
            throw;
        }
        finally { try { File.Delete(graph.FilterFile); } catch { } }

        string stderr = await err;
        // A nonzero exit or a missing temp file both count as failure; the temp file is removed so
        // only a complete export ever reaches the final name.
        if (proc.ExitCode != 0 || !File.Exists(tmp))
        {
            try { File.Delete(tmp); } catch { }
            Paths.Log("Export : " + stderr);
            throw new InvalidOperationException("l'export a échoué : " + Ffmpeg.Last(stderr));
        }

        // Rendering goes to a side file and is moved into place only after success, so an existing
        // file at the output path is replaced only by a finished export.
        File.Move(tmp, output, overwrite: true);
        progress?.Report(1);
        Paths.Log($"Montage exporté : {output}");
    }

    /// <summary>
    /// A copy of the project where every video clip is zoomed in enough to cover the frame — for vertical
    /// delivery.
    /// </summary>
    private static Project VerticalCopy(Project p)
    {
        var copy = Project.FromJson(p.ToJson());
        foreach (var clip in copy.Tracks.Where(t => t.Kind == TrackKind.Video).SelectMany(t => t.Items))
            clip.Zoom = Math.Max(clip.Zoom, (16.0 / 9.0) * (16.0 / 9.0)); // ≈3.16×, enough to go 16:9 → 9:16
        return copy;
    }
}
