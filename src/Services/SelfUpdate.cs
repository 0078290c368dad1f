using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Weltero.Services;

/// <summary>
/// Mises à jour : un flux JSON { "version", "url", "sha256" } (url relative au flux possible). Au
/// démarrage, une version plus récente est installée tout de suite ; ensuite, elle est téléchargée
/// en arrière-plan et installée à la fermeture, ou quand l'utilisateur le demande.
/// </summary>
public static class SelfUpdate
{
    private const string DefaultFeed = "https://updates.example/weltero/latest.json";
    private static Uri Feed => new(Environment.GetEnvironmentVariable("WELTERO_UPDATE_URL") ?? DefaultFeed);

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static Timer? timer;
    private static int checking;
    private static bool discreetRestart;

    /// <summary>L'installateur téléchargé et vérifié ; null tant qu'il n'y en a pas.</summary>
    public static string? Ready { get; private set; }

    private sealed record Release(string Version, string Url, string Sha256);

    /// <summary>
    /// Cherche une mise à jour et, si elle est plus récente, la télécharge, la vérifie et l'installe
    /// avec redémarrage. Vrai quand l'installation est lancée.
    /// </summary>
    public static async Task<bool> UpdateAtStartupAsync(Action<string, double?> report, bool discreet)
    {
        report("Recherche d'une mise à jour…", null);
        var release = await CheckAsync(TimeSpan.FromSeconds(5));
        if (release is null) return false;
        report($"Téléchargement de Weltero {release.Version}…", null);
        Ready = await DownloadAsync(release, f => report($"Téléchargement de Weltero {release.Version}…", f));
        report($"Installation de Weltero {release.Version}…", null);
        discreetRestart = discreet;
        Install(restart: true);
        return true;
    }

    /// <summary>Vérifie maintenant, puis toutes les six heures, en arrière-plan.</summary>
    public static void Start()
    {
        timer ??= new Timer(_ => _ = CheckInBackgroundAsync());
        timer.Change(TimeSpan.Zero, TimeSpan.FromHours(6));
    }

    private static async Task CheckInBackgroundAsync()
    {
        if (Ready is not null || Interlocked.Exchange(ref checking, 1) == 1) return;
        try
        {
            var release = await CheckAsync(TimeSpan.FromSeconds(30));
            if (release is null) return;
            Ready = await DownloadAsync(release, null);
            Paths.Log($"Mise à jour {release.Version} prête : {Ready}");
        }
        catch (Exception ex) { Paths.Log("Mise à jour : " + ex.Message); }
        finally { checking = 0; }
    }

    /// <summary>La version proposée par le flux quand elle est plus récente que celle-ci ; null sinon.</summary>
    private static async Task<Release?> CheckAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        var release = await Http.GetFromJsonAsync<Release>(Feed, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), cts.Token);
        if (release is null || !Version.TryParse(release.Version, out var offered)) return null;
        return offered > Version.Parse(BugReport.Version) ? release : null;
    }

    /// <summary>Télécharge l'installateur (progression null quand la taille est inconnue) et vérifie son SHA-256.</summary>
    private static async Task<string> DownloadAsync(Release release, Action<double?>? progress)
    {
        var url = new Uri(Feed, release.Url);
        var file = Path.Combine(Paths.Dir(Path.Combine(Paths.Cache, "mises-a-jour")), $"Weltero-{release.Version}-installation.exe");
        var partial = file + ".partiel";
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(partial);
            var buf = new byte[1 << 16];
            long done = 0;
            int n;
            while ((n = await input.ReadAsync(buf)) > 0)
            {
                await output.WriteAsync(buf.AsMemory(0, n));
                done += n;
                progress?.Invoke(total > 0 ? (double)done / total.Value : null);
            }
        }
        string hash;
        await using (var check = File.OpenRead(partial))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(check));
        if (!hash.Equals(release.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            throw new InvalidOperationException($"la mise à jour {release.Version} est abîmée (SHA-256 différent), elle est ignorée");
        }
        File.Move(partial, file, overwrite: true);
        return file;
    }

    /// <summary>
    /// Lance l'installateur en silence. Avec restart, Weltero est relancé quand il a fini.
    /// </summary>
    public static void Install(bool restart)
    {
        if (Ready is null) return;
        static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
        var script = $"Start-Process -Wait -FilePath {Quote(Ready)} -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART'";
        if (restart)
            script += $"; Start-Process -FilePath {Quote(Environment.ProcessPath ?? "Weltero.exe")}" + (discreetRestart ? " -ArgumentList '--discret'" : "");
        try
        {
            var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script })
                psi.ArgumentList.Add(a);
            Process.Start(psi);
            Paths.Log($"Installation de la mise à jour lancée ({Path.GetFileName(Ready)})");
        }
        catch (Exception ex) { Paths.Log("Installation de la mise à jour : " + ex.Message); }
    }
}
