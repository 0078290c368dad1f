namespace Weltero.Services;

/// <summary>
/// Dossiers et fichiers de Weltero, et le journal. WELTERO_DATA, relu à chaque usage, remplace le
/// dossier de données : les essais le posent en cours de route pour travailler dans un dossier jetable.
/// </summary>
public static class Paths
{
    private static readonly object logGate = new();

    public static string AppData => Dir(Environment.GetEnvironmentVariable("WELTERO_DATA") is { Length: > 0 } data
        ? data
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Weltero"));

    public static string Buffer => Dir(Path.Combine(AppData, "tampon"));
    public static string Cache => Dir(Path.Combine(AppData, "cache"));
    public static string LogFile => Path.Combine(AppData, "weltero.log");
    public static string SettingsFile => Path.Combine(AppData, "reglages.json");
    public static string LibraryFile => Path.Combine(AppData, "clips.json");

    /// <summary>Crée le dossier s'il manque et rend son chemin.</summary>
    public static string Dir(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Une ligne datée dans le journal. Ne lève jamais : un journal impossible à écrire ne doit rien
    /// arrêter. Le partage en lecture-écriture laisse BugReport le lire pendant ce temps.
    /// </summary>
    public static void Log(string text)
    {
        try
        {
            lock (logGate)
            {
                using var fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var w = new StreamWriter(fs);
                w.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}");
            }
        }
        catch { }
    }
}
