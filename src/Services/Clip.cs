namespace Weltero.Services;

/// <summary>Un clip de la bibliothèque « Mes clips ».</summary>
public sealed class Clip
{
    public string File { get; set; } = "";
    public string Title { get; set; } = "";
    public string Game { get; set; } = "";
    /// <summary>"Rejouer", "Enregistrement" ou "Montage".</summary>
    public string Kind { get; set; } = "Enregistrement";
    public DateTime Created { get; set; }
    /// <summary>Secondes ; 0 quand elle n'a pas encore été mesurée.</summary>
    public double Duration { get; set; }
    public bool Favorite { get; set; }
}
