/*
 * Holds the settings, clip library, capture engine and overlay, and routes user actions between
 * them. Hotkeys call SaveReplayAsync and ToggleRecordingAsync, which have the engine write a video
 * file, add a Clip to the library and report through overlay toasts. A one-second dispatcher timer
 * refreshes the overlay status, shows a hint the first time each game appears, and raises
 * StateChanged while recording. Engine state changes are posted to Refresh on the UI thread.
 * RestartCaptureAsync replaces Engine, so callers must read Engine anew rather than keep a
 * reference.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Weltero.Services;

namespace Weltero;

/// <summary>
/// Le cerveau de Weltero : réglages, bibliothèque, capture, raccourcis, incrustation.
/// Tout est public pour que les écrans et les tests de bout en bout s'en servent.
/// </summary>
public sealed class Core : IDisposable
{
    readonly Hotkeys hotkeys = new();
    readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Case-insensitive, so game names differing only by case get a single hint.
    /// </summary>
    readonly HashSet<string> hintedGames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as "Bureau", so no hint appears until the detector reports something else.
    /// </summary>
    string lastGame = "Bureau";
    /// <summary>
    /// Number of replay saves in progress; changed with Interlocked and read by Busy.
    /// </summary>
    int saving;
    public List<string> HotkeyProblems { get; } = new();

    public Settings Settings { get; }
    public ClipLibrary Library { get; }
    public CaptureEngine Engine { get; private set; }
    public Overlay Overlay { get; }
    public event Action? StateChanged;

    public static Core? Current { get; private set; }

    public Core()
    {
        // Current points to the most recently constructed Core.
        Current = this;
        // Settings must load first: Library, Engine and Overlay all take values from it.
        Settings = Settings.Load();
        Library = ClipLibrary.Load(Settings.ClipsFolderOrDefault);
        Engine = new CaptureEngine(Settings);
        // The engine may raise this from any thread, so Refresh is posted to the dispatcher. If
        // there is no Application, nothing runs.
        Engine.StateChanged += () => Application.Current?.Dispatcher.BeginInvoke(Refresh);
        Overlay = new Overlay(Settings);
        RegisterHotkeys();
        tick.Tick += (_, _) => OnTick();
        tick.Start();
    }

    public async Task StartAsync()
    {
        // The engine starts here only when replay is enabled; otherwise ToggleRecordingAsync
        // starts it when a recording begins.
        if (Settings.ReplayEnabled) await Engine.StartAsync();
        Refresh();
    }

    public void RegisterHotkeys()
    {
        // Unregistering first lets a second call after a settings change replace the bindings
        // instead of adding to them. HotkeyProblems is rebuilt on each call.
        hotkeys.UnregisterAll();
        HotkeyProblems.Clear();
        if (!hotkeys.Register(Settings.HotkeyReplay, () => _ = SaveReplayAsync(), out string msg1))
            HotkeyProblems.Add("Rejouer : " + msg1);
        if (!hotkeys.Register(Settings.HotkeyRecord, () => _ = ToggleRecordingAsync(), out string msg2))
            HotkeyProblems.Add("Enregistrer : " + msg2);
        foreach (var p in HotkeyProblems) Paths.Log("Raccourci : " + p);
    }

    /// <summary>
    /// Arrête et relance la capture. Demandé explicitement, jamais automatique :
    /// c'est médicament, à ne donner qu'à un utilisateur qui s'en plaint.
    /// Refuse pendant un enregistrement, le pipeline ne doit pas changer en plein clip.
    /// </summary>
    public async Task RestartCaptureAsync()
    {
        // A new engine is built from current Settings. The old engine's subscription goes with it,
        // which is why the handler is attached again below.
        if (Engine.Recording) return;
        Engine.Stop();
        Engine.Dispose();
        Engine = new CaptureEngine(Settings);
        Engine.StateChanged += () => Application.Current?.Dispatcher.BeginInvoke(Refresh);
        if (Settings.ReplayEnabled) await Engine.StartAsync();
        Refresh();
    }

    // ---- Actions --------------------------------------------------------------

    public async Task SaveReplayAsync()
    {
        if (!Settings.ReplayEnabled)
        {
            Overlay.Toast("« Rejouer » est désactivé", "Activez-le dans les réglages de Weltero pour garder les dernières secondes.", "erreur");
            return;
        }
        if (!Engine.Running)
        {
            Overlay.Toast("La capture n'est pas active", Engine.Problem ?? "Ouvrez Weltero pour voir ce qui se passe.", "erreur");
            return;
        }
        // Game and time are taken before any await, so the clip's name and date reflect the moment
        // of the request.
        var game = GameDetector.Current();
        var when = DateTime.Now;
        // The counter stays raised for the whole save; finally lowers it even when the save fails.
        Interlocked.Increment(ref saving);
        try
        {
            var path = ClipLibrary.NewPath(Settings.ClipsFolderOrDefault, game, when);
            var rel = await Engine.SaveReplayAsync(path, Settings.ReplaySeconds);
            await AddClipAsync(rel, game, "Rejouer", when);
            // The game name is appended only when it is not "Bureau".
            Overlay.Toast("Clip sauvé", "Les " + Overlay.Duration(Settings.ReplaySeconds) + " dernières secondes sont dans Weltero."
                + (game != "Bureau" ? " (" + game + ")" : ""), "ok");
        }
        catch (Exception ex)
        {
            Paths.Log("Rejouer : " + ex);
            Overlay.Toast("Le clip n'a pas pu être sauvé", ex.Message, "erreur");
        }
        finally { Interlocked.Decrement(ref saving); }
    }

    public async Task ToggleRecordingAsync()
    {
        if (Engine.Recording)
        {
            var game = GameDetector.Current();
            var when = Engine.RecordStart;
            var length = Engine.RecordingElapsed;
            Overlay.Toast("Enregistrement arrêté", "Assemblage de la vidéo…", "rec");
            try
            {
                // The game captured when recording started takes precedence; the current game is
                // used only if none was stored.
                var path = ClipLibrary.NewPath(Settings.ClipsFolderOrDefault, recordGame ?? game, when);
                var rel = await Engine.StopRecordingAsync(path);
                await AddClipAsync(rel, recordGame ?? game, "Enregistrement", when);
                Overlay.Toast("Enregistrement sauvé", FormatLength(length) + " dans Weltero.", "ok");
            }
            catch (Exception ex)
            {
                Paths.Log("Enregistrement : " + ex);
                Overlay.Toast("L'enregistrement n'a pas pu être sauvé", ex.Message, "erreur");
            }
            // Reached even after a failed save. Without replay, the engine ran only for this
            // recording, so it is stopped.
            if (!Settings.ReplayEnabled) Engine.Stop();
        }
        else
        {
            // Recording can begin while replay is off: a stopped engine is started first, and a
            // failed start shows the engine's problem and aborts.
            if (!Engine.Running && !await Engine.StartAsync())
            {
                Overlay.Toast("L'enregistrement n'a pas pu démarrer", Engine.Problem ?? "", "erreur");
                return;
            }
            // On vise le jeu qui tourne, pas l'onglet où l'utilisateur a cliqué.
            recordGame = GameDetector.Current();
            Engine.StartRecording();
            Overlay.Toast("Enregistrement démarré", "Appuyez sur " + Settings.HotkeyRecord + " pour l'arrêter.", "rec");
        }
        Refresh();
    }

    async Task AddClipAsync(string file, string game, string kind, DateTime when)
    {
        var clip = new Clip
        {
            File = file,
            Game = game,
            Kind = kind,
            Created = when,
            Title = kind == "Rejouer" ? $"Clip du {when:d MMMM à HH:mm}" : $"Enregistrement du {when:d MMMM à HH:mm}",
            Duration = await Ffmpeg.DurationAsync(file),
        };
        Library.Add(clip);
        // The thumbnail is built in the background without awaiting. Its continuation runs whether
        // or not it succeeded and posts Library.Update to the UI thread.
        _ = ClipLibrary.ThumbnailAsync(clip).ContinueWith(_ =>
            Application.Current?.Dispatcher.BeginInvoke(() => Library.Update(clip)));
    }

    string? recordGame;

    /// <summary>
    /// Examples: 3725 s gives "1 h 02 min", 75 s gives "1 min 15 s", and 0.4 s gives "1 s", because
    /// the seconds branch has a floor of 1.
    /// </summary>
    public static string FormatLength(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min {t.Seconds:00} s"
        : $"{Math.Max(1, (int)t.TotalSeconds)} s";

    // ---- Surveillance ---------------------------------------------------------

    void OnTick()
    {
        Overlay.SetStatus(Settings.ReplayEnabled && Engine.Running, Settings.ReplaySeconds,
            Engine.Recording, Engine.RecordingElapsed, Engine.Running);
        var game = GameDetector.Current();
        // The hint check runs only on a change of detected game, and only while the engine is
        // running.
        if (game != lastGame)
        {
            lastGame = game;
            // Une seule fois par jeu et par session.
            if (game != "Bureau" && Engine.Running && hintedGames.Add(game))
                Overlay.ShowHint(Settings.HotkeyReplay, Settings.HotkeyRecord, Settings.ReplayEnabled);
        }
        // Raised every second while recording so displays of the elapsed time keep advancing.
        if (Engine.Recording) StateChanged?.Invoke();
    }

    public void Refresh()
    {
        Overlay.Enabled = Settings.ShowOverlay;
        Overlay.SetStatus(Settings.ReplayEnabled && Engine.Running, Settings.ReplaySeconds,
            Engine.Recording, Engine.RecordingElapsed, Engine.Running);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// True while recording or while any replay save is still pending.
    /// </summary>
    public bool Busy => Engine.Recording || saving > 0;

    public void Dispose()
    {
        // The timer is stopped first so OnTick cannot run against a closed overlay or a disposed
        // engine.
        tick.Stop();
        hotkeys.Dispose();
        Overlay.Close();
        Engine.Dispose();
    }
}
