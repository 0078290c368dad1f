using System.IO;
using Weltero.Services;

namespace Weltero.Editing;

/// <summary>Polices intégrées, extraites dans le dossier de données de l'appli avant
/// un rendu, pour que drawtext dispose d'un fichier de police. Titre = Space Grotesk
/// Bold, reste = Inter.</summary>
public static class Fonts
{
    private static string Dir => Paths.Dir(Path.Combine(Paths.AppData, "polices"));

    public static string Bold => Ensure("SpaceGrotesk-Bold.ttf");
    public static string SemiBold => Ensure("Inter-SemiBold.ttf");
    public static string Medium => Ensure("Inter-Medium.ttf");

    /// <summary>
    /// The font is extracted only when the file is missing, and an existing file is reused
    /// unchanged.
    /// </summary>
    private static string Ensure(string name)
    {
        string path = Path.Combine(Dir, name);
        if (!File.Exists(path))
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri($"pack://application:,,,/Assets/Fonts/{name}"));
            using var f = File.Create(path);
            // The resource is taken to exist; a null result throws here, after the empty file was
            // already created.
            info!.Stream.CopyTo(f);
        }
        return path;
    }
}
