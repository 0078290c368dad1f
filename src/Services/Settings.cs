using System.Text.Json;
using System.Text.Json.Serialization;

namespace Weltero.Services;

/// <summary>
/// Réglages de Weltero, gardés en JSON dans le dossier de données. Un fichier absent ou abîmé
/// donne les valeurs par défaut ; une valeur hors limites est ramenée dans ses bornes.
/// </summary>
public sealed class Settings
{
    public bool ReplayEnabled { get; set; } = true;
    public int ReplaySeconds { get; set; } = 30;
    public int Fps { get; set; } = 60;
    public string Quality { get; set; } = "Haute";
    public int Monitor { get; set; }
    public bool GameAudio { get; set; } = true;
    public bool Microphone { get; set; }
    public string HotkeyReplay { get; set; } = "Alt+F9";
    public string HotkeyRecord { get; set; } = "Alt+F10";
    public bool ShowOverlay { get; set; } = true;
    public string OverlayCorner { get; set; } = "Haut droite";
    /// <summary>Place libre de la pastille, en fraction de l'écran ; -1 = jamais placée.</summary>
    public double OverlayX { get; set; } = -1;
    public double OverlayY { get; set; } = -1;
    /// <summary>Vide = dossier par défaut.</summary>
    public string ClipsFolder { get; set; } = "";

    public static readonly string[] Qualities = ["Économe", "Haute", "Maximale"];

    /// <summary>Les places d'Overlay.Corners : Overlay est une classe WPF, que les réglages ne chargent pas.</summary>
    private static readonly string[] Corners = ["Haut droite", "Haut gauche", "Haut centre", "Bas droite", "Bas gauche"];

    /// <summary>
    /// Pendant un essai (WELTERO_DATA posé), les clips restent dans le dossier jetable.
    /// </summary>
    [JsonIgnore]
    public string ClipsFolderOrDefault =>
        ClipsFolder.Length > 0 ? ClipsFolder
        : Environment.GetEnvironmentVariable("WELTERO_DATA") is { Length: > 0 } ? Path.Combine(Paths.AppData, "Clips")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Weltero");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static Settings Load()
    {
        Settings s;
        try
        {
            s = File.Exists(Paths.SettingsFile)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.SettingsFile), Json) ?? new Settings()
                : new Settings();
        }
        catch (Exception ex)
        {
            Paths.Log("Réglages illisibles, valeurs par défaut : " + ex.Message);
            s = new Settings();
        }
        s.ReplaySeconds = Math.Clamp(s.ReplaySeconds, 5, 600);
        if (s.Fps is not (30 or 60)) s.Fps = 60;
        if (!Qualities.Contains(s.Quality)) s.Quality = "Haute";
        s.HotkeyReplay ??= "Alt+F9";
        s.HotkeyRecord ??= "Alt+F10";
        s.ClipsFolder ??= "";
        if (s.OverlayX is < 0 or > 1 || double.IsNaN(s.OverlayX)) s.OverlayX = -1;
        if (s.OverlayY is < 0 or > 1 || double.IsNaN(s.OverlayY)) s.OverlayY = -1;
        // « Libre » sans place enregistrée n'a nulle part où se mettre.
        if (!Corners.Contains(s.OverlayCorner) && s.OverlayCorner != "Libre"
            || s.OverlayCorner == "Libre" && (s.OverlayX < 0 || s.OverlayY < 0))
            s.OverlayCorner = "Haut droite";
        return s;
    }

    public void Save()
    {
        var tmp = Paths.SettingsFile + ".tmp";
        // Écrit à côté puis remplace, comme Project.Save.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, Paths.SettingsFile, overwrite: true);
    }
}
