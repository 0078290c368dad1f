using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Weltero.Services;

/// <summary>
/// La bibliothèque « Mes clips » : un index JSON (Paths.LibraryFile) tenu à jour avec le dossier des
/// clips, où chaque jeu a son sous-dossier.
/// </summary>
public sealed class ClipLibrary
{
    private readonly object gate = new();
    private readonly List<Clip> clips;

    /// <summary>Ajouts et modifications, pour que la page des clips suive.</summary>
    public event Action? Changed;

    private ClipLibrary(List<Clip> clips) => this.clips = clips;

    /// <summary>Les clips, du plus récent au plus ancien.</summary>
    public IReadOnlyList<Clip> All
    {
        get { lock (gate) return clips.OrderByDescending(c => c.Created).ToList(); }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static ClipLibrary Load(string folder)
    {
        var list = new List<Clip>();
        bool changed = false;
        if (File.Exists(Paths.LibraryFile))
        {
            try
            {
                list = JsonSerializer.Deserialize<List<Clip>>(File.ReadAllText(Paths.LibraryFile), Json) ?? [];
                list.RemoveAll(c => c is null);
            }
            catch (Exception ex)
            {
                // L'index abîmé est gardé de côté une fois, puis remplacé par celui qui est reconstruit.
                var aside = Path.Combine(Paths.AppData, $"clips.json.abîmé-{DateTime.Now:yyyyMMdd-HHmmss}");
                try { File.Copy(Paths.LibraryFile, aside, overwrite: false); } catch { }
                Paths.Log("Index des clips illisible, copie gardée : " + ex.Message);
                list = [];
                changed = true;
            }
        }

        changed |= list.RemoveAll(c => !File.Exists(c.File)) > 0;

        if (Directory.Exists(folder))
        {
            var known = new HashSet<string>(list.Select(c => Path.GetFullPath(c.File)), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(folder, "*.mp4", SearchOption.AllDirectories))
            {
                // Un .partiel.mp4 est un assemblage en cours ou interrompu.
                if (file.EndsWith(".partiel.mp4", StringComparison.OrdinalIgnoreCase) || known.Contains(Path.GetFullPath(file)))
                    continue;
                list.Add(new Clip
                {
                    File = file,
                    Title = Path.GetFileNameWithoutExtension(file),
                    Game = Path.GetFileName(Path.GetDirectoryName(file)) ?? "",
                    Created = File.GetLastWriteTime(file),
                });
                changed = true;
            }
        }

        var library = new ClipLibrary(list);
        if (changed) library.Save();
        return library;
    }

    public void Add(Clip clip)
    {
        lock (gate) clips.Add(clip);
        Save();
        Changed?.Invoke();
    }

    public void Update(Clip clip)
    {
        Save();
        Changed?.Invoke();
    }

    /// <summary>Supprime le clip, son fichier et sa vignette.</summary>
    public void Remove(Clip clip)
    {
        lock (gate) clips.Remove(clip);
        try { File.Delete(clip.File); } catch (Exception ex) { Paths.Log("Suppression du clip : " + ex.Message); }
        try { File.Delete(ThumbPath(clip)); } catch { }
        Save();
        Changed?.Invoke();
    }

    private void Save()
    {
        try
        {
            string text;
            lock (gate) text = JsonSerializer.Serialize(clips, Json);
            var tmp = Paths.LibraryFile + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, Paths.LibraryFile, overwrite: true);
        }
        catch (Exception ex) { Paths.Log("Enregistrement de l'index des clips : " + ex.Message); }
    }

    /// <summary>
    /// dossier\Jeu\Jeu 2026-11-17 21-42-07.mp4, puis « (2) », « (3) »… quand le nom est déjà pris.
    /// </summary>
    public static string NewPath(string folder, string game, DateTime when)
    {
        var safe = GameDetector.SafeName(game);
        return FreePath(Path.Combine(folder, safe, $"{safe} {when.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture)}"));
    }

    /// <summary>stem.mp4, ou « stem (2).mp4 », « stem (3).mp4 »… quand le nom est déjà pris.</summary>
    private static string FreePath(string stem)
    {
        var path = stem + ".mp4";
        for (int n = 2; File.Exists(path); n++) path = $"{stem} ({n}).mp4";
        return path;
    }

    /// <summary>La vignette d'un clip, nommée d'après le chemin de son fichier.</summary>
    public static string ThumbPath(Clip clip)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clip.File.ToLowerInvariant())))[..24];
        return Path.Combine(Paths.Dir(Path.Combine(Paths.Cache, "vignettes")), hash + ".jpg");
    }

    /// <summary>Fabrique la vignette si elle manque (une image, 480 px de large). Null en cas d'échec.</summary>
    public static async Task<string?> ThumbnailAsync(Clip clip)
    {
        var path = ThumbPath(clip);
        if (File.Exists(path)) return path;
        var tmp = Path.Combine(Path.GetDirectoryName(path)!, $"{Guid.NewGuid():N}.partiel.jpg");
        try
        {
            double at = clip.Duration > 2 ? 1 : 0;
            var (code, _, error) = await Ffmpeg.RunAsync(["-hide_banner", "-loglevel", "error", "-y",
                "-ss", at.ToString(CultureInfo.InvariantCulture), "-i", clip.File,
                "-frames:v", "1", "-vf", "scale=480:-2", "-q:v", "4", tmp], timeout: TimeSpan.FromSeconds(30));
            if (code != 0 || !File.Exists(tmp))
            {
                Paths.Log($"Vignette de {clip.File} : {Ffmpeg.Last(error)}");
                return null;
            }
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        catch (Exception ex)
        {
            Paths.Log($"Vignette de {clip.File} : {ex.Message}");
            return null;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// « Garder ce passage » : coupe précise (vidéo ré-encodée, son AAC, toutes les pistes gardées)
    /// dans « nom (coupé).mp4 » à côté de l'original. Sans replace, un nouveau clip est ajouté ; avec
    /// replace, un nouveau clip (même titre, jeu, genre, date et favori ; nouveau fichier et durée) prend
    /// sa place dans la bibliothèque, le clip donné reste tel quel, l'ancien fichier et sa vignette sont
    /// supprimés. Rend le nouveau clip.
    /// </summary>
    public async Task<Clip> TrimAsync(Clip clip, double from, double to, bool replace)
    {
        if (to - from < 0.1) throw new InvalidOperationException("Le passage choisi est trop court.");
        var encoder = await Ffmpeg.DetectEncoderAsync()
            ?? throw new InvalidOperationException("Aucun encodeur vidéo ne fonctionne sur ce PC.");
        var output = FreePath(Path.Combine(Path.GetDirectoryName(clip.File)!, Path.GetFileNameWithoutExtension(clip.File) + " (coupé)"));
        var partial = Path.ChangeExtension(output, ".partiel.mp4");

        string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y",
            "-ss", N(from), "-i", clip.File, "-t", N(to - from), "-map", "0", "-pix_fmt", "nv12" };
        args.AddRange(Ffmpeg.EncoderArgs(encoder, "Haute", 60));
        args.AddRange(["-c:a", "aac", "-b:a", "160k", "-movflags", "+faststart", partial]);
        try
        {
            var (code, _, error) = await Ffmpeg.RunAsync(args, timeout: TimeSpan.FromMinutes(30));
            if (code != 0 || !File.Exists(partial))
                throw new InvalidOperationException("la découpe a échoué : " + Ffmpeg.Last(error));
            File.Move(partial, output);
        }
        finally { try { File.Delete(partial); } catch { } }

        var duration = await Ffmpeg.DurationAsync(output);
        Paths.Log($"Clip coupé : {output} ({N(from)} s → {N(to)} s)");
        if (!replace)
        {
            var copy = new Clip
            {
                File = output, Title = clip.Title + " (coupé)", Game = clip.Game, Kind = clip.Kind,
                Created = DateTime.Now, Duration = duration,
            };
            Add(copy);
            return copy;
        }

        var replaced = new Clip
        {
            File = output, Title = clip.Title, Game = clip.Game, Kind = clip.Kind,
            Created = clip.Created, Duration = duration, Favorite = clip.Favorite,
        };
        lock (gate)
        {
            int at = clips.IndexOf(clip);
            if (at >= 0) clips[at] = replaced; else clips.Add(replaced);
        }
        try { File.Delete(ThumbPath(clip)); } catch { }
        try { File.Delete(clip.File); } catch (Exception ex) { Paths.Log("Ancienne version du clip : " + ex.Message); }
        Save();
        Changed?.Invoke();
        return replaced;
    }
}
