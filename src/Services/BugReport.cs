/*
 * Turns a user's bug report or idea into a JSON POST and converts the outcome into null on success
 * or a French message to show. ReadLog prepares the optional log text separately, and the caller
 * passes it to SendAsync as the log argument. The log keeps only its last 120 lines, masks the
 * profile path and user name, and is then capped at 15000 characters.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Weltero.Services;

/// <summary>Envoie un signalement de bug ou une idée au site de l'éditeur. Le journal peut accompagner
/// le message, tronqué et anonymisé.</summary>
public static class BugReport
{
    /// <summary>
    /// Read on every access, so changing the environment variable takes effect without a restart;
    /// when it is unset, the fixed address is used.
    /// </summary>
    private static string Endpoint => Environment.GetEnvironmentVariable("WELTERO_BUGREPORT_URL") ?? "https://bugreports.example/api/bug";
    private const int LogLines = 120;
    private const int LogMaxChars = 15000;
    public const int MinMessageLength = 10;

    /// <summary>
    /// A single client serves every send; when the 25 s timeout expires, the request fails with
    /// TaskCanceledException, which SendAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    public static string Version
    {
        get
        {
            var v = typeof(BugReport).Assembly.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Version de Windows envoyée au site.</summary>
    public static string OsDescription =>
        RuntimeInformation.OSDescription.Replace("Microsoft ", "");

    /// <summary>Contenu du journal, dernières lignes seulement, nom d'utilisateur masqué.</summary>
    public static string ReadLog()
    {
        try
        {
            if (!File.Exists(Paths.LogFile)) return "";
            // Lecture partagée : le journal peut être ouvert en écriture pendant la session.
            string[] lines;
            using (var fs = new FileStream(Paths.LogFile, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
                lines = reader.ReadToEnd().Split('\n');
            // Lines are split on '\n' only, so any '\r' stays at the end of each line; TrimEnd
            // only strips trailing whitespace from the joined text.
            string text = string.Join('\n', lines.TakeLast(LogLines)).TrimEnd();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile path is replaced before the bare user name so that the whole path
            // collapses into one placeholder; very short paths such as a drive root are skipped.
            if (home.Length > 3)
                text = text.Replace(home, @"C:\Users\(vous)", StringComparison.OrdinalIgnoreCase);
            // Names shorter than three characters are skipped because they would match inside
            // unrelated words.
            if (Environment.UserName.Length >= 3)
                text = text.Replace(Environment.UserName, "(vous)", StringComparison.OrdinalIgnoreCase);
            // The end of the log is kept; a 20000-character text loses its first 5000 characters.
            return text.Length > LogMaxChars ? text[^LogMaxChars..] : text;
        }
        catch { return ""; }
    }

    /// <summary>Envoie le rapport. Retourne null si c'est réussi, sinon un message prêt à afficher.</summary>
    public static async Task<string?> SendAsync(string message, string? contact = null, string? log = null,
        bool idea = false, System.Threading.CancellationToken cancel = default)
    {
        message = message.Trim();
        // The minimum is checked after trimming, and the "[Idée] " prefix is added afterwards, so
        // it does not count toward the length.
        if (message.Length < MinMessageLength)
            return idea ? "Décrivez votre idée en quelques mots de plus."
                        : "Décrivez le problème en quelques mots de plus.";
        if (idea) message = "[Idée] " + message;
        contact = contact?.Trim();

        try
        {
            // An empty contact or log is sent as null rather than as an empty string.
            using var response = await Http.PostAsJsonAsync(Endpoint, new
            {
                source = "weltero",
                type = idea ? "idea" : "bug",
                version = Version,
                os = OsDescription,
                lang = "fr",
                message,
                contact = string.IsNullOrEmpty(contact) ? null : contact,
                log = string.IsNullOrEmpty(log) ? null : log
            }, cancel);

            if (response.IsSuccessStatusCode)
            {
                Paths.Log((idea ? "Idée" : "Signalement de bug") + " envoyé(e) à bugreports.example, à votre demande.");
                return null;
            }

            // The body is only read on failure, and status 429 is checked before any error marker
            // in the body is looked for.
            string detail = await response.Content.ReadAsStringAsync(cancel);
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return "Trop de signalements envoyés depuis ce PC : réessayez dans une heure.";
            if (detail.Contains("email_invalide", StringComparison.Ordinal))
                return "Cette adresse e-mail n'est pas valide.";
            if (detail.Contains("message_trop_court", StringComparison.Ordinal))
                return "Décrivez le problème en quelques mots de plus.";
            return $"Le serveur a refusé le signalement (code {(int)response.StatusCode}). Réessayez plus tard.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts end up here; any other exception propagates to
            // the caller.
            return "Envoi impossible : vérifiez votre connexion Internet, puis réessayez.";
        }
    }
}
