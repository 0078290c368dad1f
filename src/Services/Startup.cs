using Microsoft.Win32;

namespace Weltero.Services;

/// <summary>Démarrage avec Windows, discret (dans la zone de notification), par la clé Run de l'utilisateur.</summary>
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Weltero";

    private static string Command => $"\"{Environment.ProcessPath}\" --discret";

    public static bool Enabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(Name) is string;
            }
            catch { return false; }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (value) key.SetValue(Name, Command);
                else key.DeleteValue(Name, throwOnMissingValue: false);
            }
            catch (Exception ex) { Paths.Log("Démarrage avec Windows : " + ex.Message); }
        }
    }

    /// <summary>Réécrit le chemin du programme, qui change après une mise à jour.</summary>
    public static void Refresh()
    {
        if (Enabled) Enabled = true;
    }
}
