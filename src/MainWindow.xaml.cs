/*
 * Runs the app's main window. Radio buttons switch between pages: clips grouped by day with a
 * player that can trim, saved montages that open in an in-window editor, settings saved on every
 * change, help, and a bug or idea form. Core state arrives through StateChanged, and through
 * library Changed, which is marshalled to the UI thread; UpdateState and ReloadLibrary then redraw
 * it. The player keeps at most one renderer, and its callbacks compare against that field so
 * frames from a stopped renderer are dropped. Questions appear in an overlay and return a Task
 * holding the chosen button index.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Weltero.Editing;
using Weltero.Services;

namespace Weltero;

/// <summary>
/// La fenêtre de Weltero : « Mes clips » (avec le lecteur qui coupe), les montages, les réglages,
/// l'aide et le signalement de bug. Fermer la fenêtre la cache : Weltero reste dans la zone de
/// notification.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Core core;
    /// <summary>
    /// Hides the toast three seconds after the last ShowToast; the Tick handler stops the timer so
    /// it fires once per toast.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Used for every day title, date and decimal shown in the window.
    /// </summary>
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    // « Mes clips », dans l'ordre affiché.
    private List<ClipItem> items = [];

    // Lecteur.
    private readonly WriteableBitmap playerFrame = new(960, 540, 96, 96, PixelFormats.Bgra32, null);
    /// <summary>
    /// Clip the player is opening or showing; OpenPlayerAsync checks it after its awaits to detect
    /// that another clip was opened or the player closed meanwhile.
    /// </summary>
    private Clip? playerClip;
    private Project? playerProject;
    /// <summary>
    /// Null whenever playback is stopped or paused; Frame and Ended callbacks only act while their
    /// renderer is still this one.
    /// </summary>
    private PreviewRenderer? playerRenderer;
    /// <summary>
    /// Token of the latest still-frame request; each new request cancels the previous one.
    /// </summary>
    private CancellationTokenSource? stillCts;
    /// <summary>
    /// Set while code moves the position slider, so PlayerPosition_Changed ignores moves it did not
    /// come from the user.
    /// </summary>
    private bool settingPosition;

    /// <summary>
    /// Editor shown in EditorHost, or null; exposed to tests through TestEditor.
    /// </summary>
    private EditorView? editor;
    /// <summary>
    /// Pending in-window question, at most one at a time; EndAsk completes it with the button
    /// index.
    /// </summary>
    private TaskCompletionSource<int>? asking;
    /// <summary>
    /// loadingSettings mutes Setting_Changed while LoadSettings fills the controls; showingPage
    /// mutes Nav_Checked while ShowPage checks the nav button itself.
    /// </summary>
    private bool loadingSettings, showingPage;
    /// <summary>
    /// Tag of the hotkey button waiting for keys ("replay" means the replay hotkey, any other tag
    /// the record hotkey), or null when not capturing.
    /// </summary>
    private string? capturingHotkey;

    /// <summary>Vrai quand Weltero quitte : la fenêtre se ferme alors pour de bon.</summary>
    public bool Quitting { get; set; }

    public MainWindow(Core core)
    {
        this.core = core;
        // Named XAML elements only exist after InitializeComponent, so every assignment below must
        // follow it.
        InitializeComponent();
        PlayerImage.Source = playerFrame;
        VersionText.Text = "Version " + BugReport.Version;
        SupportVersion.Text = "Weltero " + BugReport.Version;
        SupportSystem.Text = BugReport.OsDescription;

        toastTimer.Tick += (_, _) => { toastTimer.Stop(); ToastBox.Visibility = Visibility.Collapsed; };
        core.StateChanged += UpdateState;
        // Library changes may be raised off the UI thread, so the reload is queued on the
        // dispatcher.
        core.Library.Changed += () => Dispatcher.BeginInvoke(ReloadLibrary);
        // La mise à jour prête n'a pas d'évènement : on la regarde quand la fenêtre revient.
        Activated += (_, _) => UpdateState();
        // The preview event lets OnKeys see Escape and Enter before the focused control handles
        // them.
        PreviewKeyDown += OnKeys;

        ReloadLibrary();
        UpdateState();
        ShowPage("clips");
    }

    // ---------- Pages ----------

    public void ShowPage(string key)
    {
        // Leaving the clips page closes the player so no renderer keeps decoding in the
        // background.
        if (key != "clips") ClosePlayer();
        ClipsPage.Visibility = key == "clips" ? Visibility.Visible : Visibility.Collapsed;
        MontagesPage.Visibility = key == "montages" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = key == "settings" ? Visibility.Visible : Visibility.Collapsed;
        SupportPage.Visibility = key == "support" ? Visibility.Visible : Visibility.Collapsed;
        BugPage.Visibility = key == "bug" ? Visibility.Visible : Visibility.Collapsed;
        // Any key not listed falls back to the clips nav button.
        var nav = key switch { "montages" => NavMontages, "settings" => NavSettings, "support" => NavSupport, "bug" => NavBug, _ => NavClips };
        // Checking the button raises Nav_Checked; the flag makes it return early instead of
        // calling ShowPage again.
        showingPage = true;
        nav.IsChecked = true;
        showingPage = false;
        // The montage list and settings are reloaded from disk and core each time their page is
        // shown.
        if (key == "montages") LoadProjects();
        if (key == "settings") LoadSettings();
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent applies XAML values, before the window is
        // ready, hence the IsInitialized test.
        if (IsInitialized && !showingPage && sender is RadioButton { Tag: string key }) ShowPage(key);
    }

    private void UpdateState()
    {
        var s = core.Settings;
        var engine = core.Engine;
        // Three states: replay turned off in settings, engine running with the hotkey and kept
        // length, or capture not running.
        ReplayState.Text = !s.ReplayEnabled ? "« Rejouer » est désactivé"
            : engine.Running ? $"« Rejouer » est actif : {s.HotkeyReplay} garde les {Overlay.Duration(s.ReplaySeconds)} dernières secondes"
            : "La capture n'est pas active";
        SaveReplayButton.Content = $"Garder les {Overlay.Duration(s.ReplaySeconds)} dernières secondes";
        // Saving a replay only makes sense when replay is enabled and the engine is running.
        SaveReplayButton.IsEnabled = s.ReplayEnabled && engine.Running;
        RecordButton.Content = engine.Recording ? "Arrêter l'enregistrement" : "Démarrer un enregistrement";
        RecordState.Text = engine.Recording
            ? $"Enregistrement en cours : {Core.FormatLength(engine.RecordingElapsed)} · {s.HotkeyRecord} pour l'arrêter"
            : $"{s.HotkeyRecord} démarre ou arrête un enregistrement";
        ProblemText.Text = engine.Problem ?? "";
        ProblemPanel.Visibility = engine.Problem is null ? Visibility.Collapsed : Visibility.Visible;
        // Pas de relance en plein enregistrement ou pendant une sauvegarde.
        RestartButton.IsEnabled = SettingsRestartButton.IsEnabled = !core.Busy;
        HotkeyProblemText.Text = string.Join("\n", core.HotkeyProblems);
        HotkeyProblemText.Visibility = core.HotkeyProblems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePanel.Visibility = SelfUpdate.Ready is null ? Visibility.Collapsed : Visibility.Visible;
        // Only the restart buttons depend on core.Busy.
        EncoderText.Text = "Encodeur vidéo : " + Ffmpeg.Label(engine.Encoder);
    }

    private void SaveReplay_Click(object sender, RoutedEventArgs e) => _ = core.SaveReplayAsync();
    private void Record_Click(object sender, RoutedEventArgs e) => _ = core.ToggleRecordingAsync();

    private async void RestartCapture_Click(object sender, RoutedEventArgs e)
    {
        // Busy is checked again because it may have changed since the button was last enabled.
        if (core.Busy) return;
        await core.RestartCaptureAsync();
        // The toast reports whether the engine is running once the restart has finished.
        ShowToast(core.Engine.Running ? "La capture est relancée." : "La capture n'a pas pu repartir.");
    }

    private void InstallUpdate_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).InstallUpdateNow();

    // ---------- Mes clips ----------

    private void ReloadLibrary()
    {
        // Selection is kept by Clip reference, so the same clip stays selected after the list is
        // rebuilt.
        var selected = items.FirstOrDefault(i => i.Selected)?.Clip;
        items = core.Library.All.Select(c => new ClipItem(c) { Selected = c == selected }).ToList();
        // All is newest first and GroupBy keeps first-seen order, so day groups appear newest
        // first and each group stays newest first.
        Groups.ItemsSource = items.GroupBy(i => i.Clip.Created.Date)
            .Select(g => new ClipGroup(DayTitle(g.Key), g.ToList())).ToList();
        EmptyText.Text = $"Aucun clip pour l'instant. En jeu, {core.Settings.HotkeyReplay} garde les dernières secondes "
            + $"et {core.Settings.HotkeyRecord} démarre un enregistrement.";
        // The empty text names the current hotkeys, so it is rebuilt on every reload.
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Today and yesterday get words; any other day is written out in French with weekday, day,
    /// month name and year.
    /// </summary>
    private static string DayTitle(DateTime day) =>
        day == DateTime.Today ? "Aujourd'hui"
        : day == DateTime.Today.AddDays(-1) ? "Hier"
        : day.ToString("dddd d MMMM yyyy", French);

    /// <summary>
    /// Tiles and their buttons are bound to a ClipItem, which is their DataContext.
    /// </summary>
    private static ClipItem? ItemOf(object sender) => (sender as FrameworkElement)?.DataContext as ClipItem;

    private void Tile_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // A double click opens the player; the first click of it has already selected the tile.
        if (e.ClickCount == 2) { _ = OpenPlayerAsync(item.Clip); return; }
        // Exactly one tile ends up selected.
        foreach (var i in items) i.Selected = i == item;
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        item.Clip.Favorite = !item.Clip.Favorite;
        // Update saves the index and raises Changed, which rebuilds the tiles through
        // ReloadLibrary.
        core.Library.Update(item.Clip);
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // The dialog input starts with the current title; index 1 is the "Renommer" button, Escape
        // gives 0.
        if (await AskCore("Renommer le clip", "", item.Clip.Title, ["Annuler", "Renommer"]) != 1) return;
        var name = AskInput.Text.Trim();
        if (name.Length == 0 || name == item.Clip.Title) return;
        // Titles are capped at 120 characters: a 150-character name keeps its first 120.
        item.Clip.Title = name.Length > 120 ? name[..120] : name;
        core.Library.Update(item.Clip);
    }

    private void ShowInFolder_Click(object sender, RoutedEventArgs e)
    {
        // The /select switch opens Explorer with the clip's file highlighted.
        if (ItemOf(sender) is { } item)
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.Clip.File}\"") { UseShellExecute = true });
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        if (await Ask("Supprimer ce clip ?", $"« {item.Clip.Title} » sera effacé de votre PC.", "Annuler", "Supprimer") == 1)
            core.Library.Remove(item.Clip);
    }

    // ---------- Lecteur ----------

    private async Task OpenPlayerAsync(Clip clip)
    {
        // Any playing clip is stopped before the new one is set.
        ClosePlayer();
        playerClip = clip;
        // Un clip trouvé dans le dossier n'a pas encore de durée : elle est mesurée d'abord.
        if (clip.Duration <= 0)
        {
            // A measured duration is saved to the index only when it is positive, so a failed
            // measure is tried again next time.
            clip.Duration = await Ffmpeg.DurationAsync(clip.File);
            if (clip.Duration > 0) core.Library.Update(clip);
        }
        if (clip.Duration <= 0)
        {
            playerClip = null;
            ShowToast("Ce clip ne peut pas être lu.");
            return;
        }
        // The clip is wrapped in a one-item project so the same PreviewRenderer used by montages
        // can play it.
        var project = Project.CreateDefault(clip.Title);
        project.MainVideo.Items.Add(new Item
        {
            File = clip.File, Name = clip.Title, Length = clip.Duration, SourceLength = clip.Duration,
            AudioStreams = await EditorView.AudioStreamsAsync(clip.File),
        });
        // During the awaits the user may have opened another clip or closed the player; this
        // result is then dropped.
        if (playerClip != clip) return;
        PlayerTitle.Text = clip.Title;
        // Position and both trim sliders span the whole clip, and the trim starts as the full
        // clip.
        PlayerPosition.Maximum = TrimStart.Maximum = TrimEnd.Maximum = clip.Duration;
        TrimStart.Value = 0;
        TrimEnd.Value = clip.Duration;
        ReplaceOriginal.IsChecked = false;
        playerProject = project;
        // SetPosition moves the slider under the settingPosition guard, so it does not trigger a
        // still render.
        SetPosition(0);
        PlayerLayer.Visibility = Visibility.Visible;
        Play(0);
    }

    private void Play(double from)
    {
        if (playerProject is null) return;
        StopPlayer();
        // Playing from the very end restarts at zero: on a 30 s clip, a start at 29.97 s becomes
        // 0.
        if (from >= playerProject.Duration - 0.05) from = 0;
        try
        {
            // 960×540 matches playerFrame, so every frame can be written to it directly.
            var r = PreviewRenderer.Play(playerProject, from, 960, 540, 30);
            playerRenderer = r;
            // Frames arrive off the UI thread; the identity check drops frames queued before this
            // renderer was stopped.
            r.Frame += (data, at) => Dispatcher.BeginInvoke(() =>
            {
                if (playerRenderer != r) return;
                ShowFrame(data);
                SetPosition(at);
            });
            r.Ended += () => Dispatcher.BeginInvoke(() =>
            {
                if (playerRenderer != r) return;
                StopPlayer();
                // Parking at the end makes the next Play restart from zero through the rule above.
                SetPosition(playerProject?.Duration ?? 0);
            });
            PlayerPlay.Content = "Pause";
        }
        catch (Exception ex)
        {
            Paths.Log("Lecture du clip : " + ex);
            ShowToast("La lecture n'a pas pu démarrer : " + ex.Message);
            // When playback fails, the exact image at the start point is shown instead.
            ShowStill(from);
        }
    }

    /// <summary>Arrête la lecture ; la tâche rendue s'achève quand FFmpeg et le son sont fermés.</summary>
    private Task StopPlayer()
    {
        PlayerPlay.Content = "Lecture";
        var r = playerRenderer;
        // The field is cleared first so callbacks still queued from r see a different renderer and
        // do nothing.
        playerRenderer = null;
        // Disposal runs on the thread pool so the UI thread does not wait for FFmpeg and audio to
        // close.
        return r is null ? Task.CompletedTask : Task.Run(r.Dispose);
    }

    private void Pause()
    {
        if (playerRenderer is null) return;
        _ = StopPlayer();
        // After pausing, the slider position gets an exact frame, which may differ from the last
        // streamed frame.
        ShowStill(PlayerPosition.Value);
    }

    /// <summary>L'image exacte d'un instant du clip, quand la lecture est arrêtée.</summary>
    private async void ShowStill(double at)
    {
        if (playerProject is null) return;
        stillCts?.Cancel();
        // Each request has a 15-second timeout on top of being cancelled by the next request.
        var cts = stillCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var px = await PreviewRenderer.RenderFrameAsync(playerProject, at, 960, 540, cts.Token);
            // The frame is shown only if playback has not restarted and no newer still was
            // requested while rendering.
            if (px != null && playerRenderer is null && stillCts == cts)
                ShowFrame(px);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Paths.Log("Image du clip : " + ex.Message); }
    }

    /// <summary>
    /// Expects 960×540 BGRA pixels, so 3840 bytes per row.
    /// </summary>
    private void ShowFrame(byte[] bgra) => playerFrame.WritePixels(new Int32Rect(0, 0, 960, 540), bgra, 960 * 4, 0);

    private void SetPosition(double at)
    {
        settingPosition = true;
        PlayerPosition.Value = at;
        settingPosition = false;
        // Also refreshes the "position / duration" text.
        PlayerTime.Text = $"{Clock(at)} / {Clock(playerProject?.Duration ?? 0)}";
    }

    /// <summary>
    /// Negative values show as zero; 75.3 gives "1:15.3", and from one hour on the hours are shown
    /// too.
    /// </summary>
    private static string Clock(double s) => TimeSpan.FromSeconds(Math.Max(0, s)).ToString(s >= 3600 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");

    private void PlayerPlay_Click(object sender, RoutedEventArgs e)
    {
        if (playerRenderer is null) Play(PlayerPosition.Value);
        else Pause();
    }

    private void PlayerPosition_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Moves made by SetPosition are ignored; a user drag stops playback and shows the still at
        // the new place.
        if (settingPosition || playerProject is null) return;
        _ = StopPlayer();
        SetPosition(e.NewValue);
        ShowStill(e.NewValue);
    }

    private void Trim_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Trim_Changed can fire while XAML sets initial values, before TrimEnd exists.
        if (!IsInitialized || TrimEnd is null) return;
        // Les deux bornes ne se croisent pas : celle qu'on pousse emmène l'autre.
        if (sender == TrimStart && TrimStart.Value > TrimEnd.Value) TrimEnd.Value = TrimStart.Value;
        if (sender == TrimEnd && TrimEnd.Value < TrimStart.Value) TrimStart.Value = TrimEnd.Value;
        double len = TrimEnd.Value - TrimStart.Value;
        TrimText.Text = $"De {Clock(TrimStart.Value)} à {Clock(TrimEnd.Value)} · {len.ToString("0.0", French)} s";
        // 0.1 s is also the shortest passage TrimAsync accepts.
        KeepButton.IsEnabled = len >= 0.1;
        // While paused, the preview jumps to the bound that was moved, so the user sees the cut
        // point.
        if (playerProject is not null && playerRenderer is null)
        {
            SetPosition(e.NewValue);
            ShowStill(e.NewValue);
        }
    }

    private async void Keep_Click(object sender, RoutedEventArgs e) => await KeepAsync();

    /// <summary>« Garder ce passage » : la coupe précise, en nouveau clip ou à la place de l'original.</summary>
    private async Task KeepAsync()
    {
        if (playerClip is not { } clip) return;
        // Bounds and option are read before any await, so later UI changes do not affect this
        // trim.
        double from = TrimStart.Value, to = TrimEnd.Value;
        bool replace = ReplaceOriginal.IsChecked == true;
        // Le fichier ne doit plus être ouvert par la lecture quand l'original est remplacé.
        stillCts?.Cancel();
        // Awaiting the stop ensures the renderer is disposed before TrimAsync starts.
        await StopPlayer();
        KeepButton.IsEnabled = false;
        KeepButton.Content = "Découpe en cours…";
        try
        {
            await core.Library.TrimAsync(clip, from, to, replace);
            // On success the player closes; the library Changed event shows the new or replaced
            // clip.
            ClosePlayer();
            ShowToast(replace ? "Le clip ne garde plus que ce passage." : "Le passage est gardé dans un nouveau clip.");
        }
        catch (Exception ex)
        {
            Paths.Log("Découpe : " + ex);
            ShowToast("La découpe a échoué : " + ex.Message);
        }
        finally
        {
            // The button is restored whether the trim worked or failed.
            KeepButton.IsEnabled = true;
            KeepButton.Content = "Garder ce passage";
        }
    }

    private void ClosePlayer_Click(object sender, RoutedEventArgs e) => ClosePlayer();

    private void ClosePlayer()
    {
        // Pending stills are cancelled and the renderer stopped without waiting for its disposal.
        stillCts?.Cancel();
        _ = StopPlayer();
        playerClip = null;
        playerProject = null;
        PlayerLayer.Visibility = Visibility.Collapsed;
    }

    // ---------- Montages ----------

    private void LoadProjects()
    {
        // Cards are rebuilt from Project.LoadAll each time, so deleted or newly saved projects
        // appear.
        ProjectList.Children.Clear();
        var projects = Project.LoadAll();
        NoProjects.Visibility = projects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var p in projects)
        {
            var open = new Button { Content = "Ouvrir", Style = (Style)FindResource("BtnPrimary") };
            // Each foreach iteration has its own p, so each card's buttons act on their own
            // project.
            open.Click += (_, _) => OpenEditor(p);
            var delete = new Button { Content = "Supprimer", Style = (Style)FindResource("BtnGhost"), Margin = new Thickness(10, 0, 0, 0) };
            delete.Click += async (_, _) =>
            {
                if (await Ask("Supprimer ce montage ?", $"« {p.Name} » sera effacé. Les clips et les vidéos exportées restent.",
                        "Annuler", "Supprimer") != 1) return;
                p.Delete();
                // The list is rebuilt after deleting so the removed card disappears.
                LoadProjects();
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(open);
            actions.Children.Add(delete);
            // The buttons are docked right and added before the text, so the text takes the
            // remaining width.
            DockPanel.SetDock(actions, Dock.Right);

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = p.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock
            {
                Text = $"Modifié le {p.Modified.ToString("d MMMM yyyy à HH:mm", French)} · "
                    + (p.Duration > 0 ? Core.FormatLength(TimeSpan.FromSeconds(p.Duration)) : "vide"),
                Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 4, 0, 0)
            });
            var row = new DockPanel();
            row.Children.Add(actions);
            row.Children.Add(text);
            ProjectList.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = row });
        }
    }

    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        // The new project is named after today's day and month and saved before the editor opens.
        var project = Project.CreateDefault($"Montage du {DateTime.Now.ToString("d MMMM", French)}");
        project.Save();
        OpenEditor(project);
    }

    private void OpenEditor(Project project)
    {
        ClosePlayer();
        // The editor's close callback brings the user back to the montage list.
        editor = new EditorView(core, project, _ => CloseEditor());
        EditorHost.Child = editor;
        EditorHost.Visibility = Visibility.Visible;
    }

    private void CloseEditor()
    {
        EditorHost.Child = null;
        EditorHost.Visibility = Visibility.Collapsed;
        editor = null;
        // Showing the montages page reloads the list, so edits made in the editor appear.
        ShowPage("montages");
    }

    // ---------- Réglages ----------

    private static readonly int[] ReplayLengths = [15, 30, 60, 120, 300, 600];

    private void LoadSettings()
    {
        loadingSettings = true;
        var s = core.Settings;
        ReplayEnabledBox.IsChecked = s.ReplayEnabled;
        // The current length joins the presets before sorting, so a value like 45 still appears
        // (15, 30, 45, 60…) and is selected.
        Fill(ReplaySecondsBox, ReplayLengths.Append(s.ReplaySeconds).Distinct().Order().Select(v => ((object)v, Overlay.Duration(v))), s.ReplaySeconds);
        Fill(FpsBox, new[] { 30, 60 }.Select(v => ((object)v, $"{v} images/s")), s.Fps);
        Fill(QualityBox, Settings.Qualities.Select(q => ((object)q, q)), s.Quality);
        // Each screen's index in AllScreens is the value saved as the monitor setting.
        var screens = System.Windows.Forms.Screen.AllScreens;
        Fill(MonitorBox, screens.Select((sc, i) => ((object)i,
            $"Écran {i + 1} · {sc.Bounds.Width} × {sc.Bounds.Height}" + (sc.Primary ? " · principal" : ""))), s.Monitor);
        GameAudioBox.IsChecked = s.GameAudio;
        MicrophoneBox.IsChecked = s.Microphone;
        HotkeyReplayButton.Content = s.HotkeyReplay;
        HotkeyRecordButton.Content = s.HotkeyRecord;
        HotkeyHint.Text = core.HotkeyProblems.Count > 0 ? string.Join("\n", core.HotkeyProblems)
            : "Cliquez sur un raccourci, puis appuyez sur les touches voulues (Échap pour annuler).";
        ShowOverlayBox.IsChecked = s.ShowOverlay;
        // "Libre" is offered only when it is already the stored corner, so it is kept visible but
        // cannot be picked otherwise.
        var corners = s.OverlayCorner == "Libre" ? [.. Overlay.Corners, "Libre"] : Overlay.Corners;
        Fill(CornerBox, corners.Select(c => ((object)c, c == "Libre" ? "Placée à la main" : c)), s.OverlayCorner);
        ClipsFolderText.Text = s.ClipsFolderOrDefault;
        StartupBox.IsChecked = Startup.Enabled;
        // UpdateState also refreshes the encoder and hotkey warnings shown on this page.
        UpdateState();
        loadingSettings = false;
    }

    /// <summary>
    /// Selects the option whose value Equals the current one; if none matches, the box has no
    /// selection.
    /// </summary>
    private static void Fill(ComboBox box, IEnumerable<(object Value, string Label)> options, object current)
    {
        box.Items.Clear();
        foreach (var (value, label) in options)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            box.Items.Add(item);
            if (value.Equals(current)) box.SelectedItem = item;
        }
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private static object? Picked(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag;

    /// <summary>Chaque changement est enregistré ; la capture suit « Rejouer », la pastille suit ses réglages.</summary>
    private async void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (loadingSettings) return;
        var s = core.Settings;
        // Starting with Windows is stored by Startup, not in settings, so it skips saving and
        // refreshing.
        if (sender == StartupBox) { Startup.Enabled = StartupBox.IsChecked == true; return; }
        if (sender == ReplayEnabledBox) s.ReplayEnabled = ReplayEnabledBox.IsChecked == true;
        else if (sender == ReplaySecondsBox && Picked(ReplaySecondsBox) is int seconds) s.ReplaySeconds = seconds;
        else if (sender == FpsBox && Picked(FpsBox) is int fps) s.Fps = fps;
        else if (sender == QualityBox && Picked(QualityBox) is string quality) s.Quality = quality;
        else if (sender == MonitorBox && Picked(MonitorBox) is int monitor) s.Monitor = monitor;
        else if (sender == GameAudioBox) s.GameAudio = GameAudioBox.IsChecked == true;
        else if (sender == MicrophoneBox) s.Microphone = MicrophoneBox.IsChecked == true;
        else if (sender == ShowOverlayBox) s.ShowOverlay = ShowOverlayBox.IsChecked == true;
        else if (sender == CornerBox && Picked(CornerBox) is string corner) s.OverlayCorner = corner;
        // Saved even when the picked value was null and nothing changed.
        SaveSettings();

        if (sender == ShowOverlayBox || sender == CornerBox)
        {
            core.Refresh();
            core.Overlay.Reposition();
        }
        else if (sender == ReplayEnabledBox)
        {
            // Disabling replay stops the engine only when no recording is running.
            if (s.ReplayEnabled) await core.Engine.StartAsync();
            else if (!core.Engine.Recording) core.Engine.Stop();
            core.Refresh();
        }
        else core.Refresh();
    }

    private void SaveSettings()
    {
        // A failed save is only logged; the change stays in memory.
        try { core.Settings.Save(); }
        catch (Exception ex) { Paths.Log("Enregistrement des réglages : " + ex.Message); }
    }

    private void Hotkey_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag tells which hotkey is being captured.
        if (sender is not Button { Tag: string which } b) return;
        capturingHotkey = which;
        b.Content = "Appuyez sur les touches…";
        // Focus routes the next key presses to Hotkey_KeyDown and lets Hotkey_LostFocus cancel the
        // capture.
        b.Focus();
    }

    private void Hotkey_KeyDown(object sender, KeyEventArgs e)
    {
        if (capturingHotkey is null) return;
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Escape cancels, and LoadSettings puts back the saved hotkey text.
        if (key == Key.Escape) { capturingHotkey = null; LoadSettings(); return; }
        // On attend la touche qui suit Ctrl, Alt, Maj ou Win.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        // The pressed modifiers and key are formatted, then checked by parsing them back.
        var text = Hotkeys.Format(Keyboard.Modifiers, key);
        if (!Hotkeys.TryParse(text, out _, out _)) { HotkeyHint.Text = $"« {text} » ne peut pas servir de raccourci."; return; }
        if (capturingHotkey == "replay") core.Settings.HotkeyReplay = text;
        else core.Settings.HotkeyRecord = text;
        capturingHotkey = null;
        SaveSettings();
        // Hotkeys are registered again with the new values; LoadSettings then shows them and any
        // registration problem.
        core.RegisterHotkeys();
        LoadSettings();
        core.Refresh();
    }

    private void Hotkey_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (capturingHotkey is null) return;
        // Clicking elsewhere cancels the capture and restores the saved text.
        capturingHotkey = null;
        LoadSettings();
    }

    private void PlaceOverlay_Click(object sender, RoutedEventArgs e) => PlaceOverlay();

    /// <summary>La pastille passe en mode déplacement ; un message dit ce qui a été gardé.</summary>
    public void PlaceOverlay() => core.Overlay.StartMove(kept =>
    {
        ShowToast(kept ? "La pastille est à sa nouvelle place." : "La pastille n'a pas bougé.");
        // Reloaded only when visible, so the corner list shows the stored value after the move.
        if (SettingsPage.Visibility == Visibility.Visible) LoadSettings();
    });

    private void ClipsFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Dossier où ranger les clips",
            InitialDirectory = core.Settings.ClipsFolderOrDefault
        };
        if (dlg.ShowDialog(this) != true) return;
        // Only the setting changes here; LoadSettings then shows the new folder.
        core.Settings.ClipsFolder = dlg.FolderName;
        SaveSettings();
        LoadSettings();
    }

    // ---------- Aide et signalement ----------

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Paths.AppData}\"") { UseShellExecute = true });

    /// <summary>
    /// The kind radio button is set before the page is shown so the form opens on the right choice.
    /// </summary>
    private void ReportBug_Click(object sender, RoutedEventArgs e) { KindBug.IsChecked = true; ShowPage("bug"); }
    private void ProposeIdea_Click(object sender, RoutedEventArgs e) { KindIdea.IsChecked = true; ShowPage("bug"); }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        bool idea = KindIdea.IsChecked == true;
        SendButton.IsEnabled = false;
        BugResult.Text = "";
        try
        {
            var error = await BugReport.SendAsync(BugMessage.Text, BugContact.Text,
                AttachLog.IsChecked == true ? BugReport.ReadLog() : null, idea);
            // On error the message is shown and the fields are kept, so the text can be sent
            // again.
            if (error is not null) { BugResult.Text = error; return; }
            BugMessage.Text = "";
            BugContact.Text = "";
            ShowToast(idea ? "Merci pour votre idée !" : "Merci ! Votre signalement est bien arrivé.");
        }
        finally { SendButton.IsEnabled = true; }
    }

    // ---------- Questions et messages ----------

    /// <summary>Une question posée dans la fenêtre ; rend l'indice du bouton choisi (Échap = 0).</summary>
    public Task<int> Ask(string title, string text, params string[] buttons) => AskCore(title, text, null, buttons);

    private Task<int> AskCore(string title, string text, string? input, string[] buttons)
    {
        // A question still pending is answered 0, as if Escape had been pressed, before this one
        // replaces it.
        asking?.TrySetResult(0);
        var question = asking = new TaskCompletionSource<int>();
        AskTitle.Text = title;
        AskText.Text = text;
        AskText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AskInput.Text = input ?? "";
        AskInput.Visibility = input is null ? Visibility.Collapsed : Visibility.Visible;
        AskButtons.Children.Clear();
        for (int i = 0; i < buttons.Length; i++)
        {
            // A copy per iteration, because the for variable is shared by all the click lambdas.
            int index = i;
            var b = new Button
            {
                Content = buttons[i],
                Style = (Style)FindResource(i == buttons.Length - 1 ? "BtnPrimary" : "BtnGhost"),
                Margin = new Thickness(10, 0, 0, 0)
            };
            b.Click += (_, _) => EndAsk(index);
            AskButtons.Children.Add(b);
        }
        AskLayer.Visibility = Visibility.Visible;
        // The input gets focus with its text selected, so typing replaces the old value.
        if (input is not null) { AskInput.Focus(); AskInput.SelectAll(); }
        return question.Task;
    }

    private void EndAsk(int index)
    {
        AskLayer.Visibility = Visibility.Collapsed;
        var question = asking;
        // The field is cleared before completing, so code resuming after the await can ask a new
        // question without losing it.
        asking = null;
        question?.TrySetResult(index);
    }

    private void OnKeys(object sender, KeyEventArgs e)
    {
        if (AskLayer.Visibility == Visibility.Visible)
        {
            // Escape answers 0; Enter answers with the last button, only for questions with an
            // input.
            if (e.Key == Key.Escape) { EndAsk(0); e.Handled = true; }
            else if (e.Key == Key.Enter && AskInput.IsVisible) { EndAsk(AskButtons.Children.Count - 1); e.Handled = true; }
        }
        else if (PlayerLayer.Visibility == Visibility.Visible && e.Key == Key.Escape) { ClosePlayer(); e.Handled = true; }
    }

    public void ShowToast(string text)
    {
        ToastText.Text = text;
        ToastBox.Visibility = Visibility.Visible;
        // Restarting the timer gives each new toast its full three seconds.
        toastTimer.Stop();
        toastTimer.Start();
    }

    /// <summary>Fermer cache la fenêtre : Weltero continue dans la zone de notification.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Without Quitting, closing is cancelled and the window is only hidden.
        if (!Quitting)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // On a real close, the player is stopped before the window goes away.
        ClosePlayer();
        base.OnClosing(e);
    }

    // ---------- Accès pour les essais ----------

    public void TestOpenPlayer(int index) => _ = OpenPlayerAsync(items[index].Clip);
    /// <summary>
    /// The hooks below drive the same paths as the UI, without clicks.
    /// </summary>
    public void TestOpenPlayerClip(Clip clip) => _ = OpenPlayerAsync(clip);
    public void TestPause() => Pause();
    public void TestShowTrim(double from, double to) { TrimStart.Value = from; TrimEnd.Value = to; }
    /// <summary>
    /// Sets the bounds and replace option, then runs the same trim as the Keep button.
    /// </summary>
    public Task TestTrimAsync(double from, double to, bool replace)
    {
        TestShowTrim(from, to);
        ReplaceOriginal.IsChecked = replace;
        return KeepAsync();
    }
    public void TestOpenEditor(Project project) => OpenEditor(project);
    /// <summary>
    /// Only valid after an editor has been opened.
    /// </summary>
    public EditorView TestEditor => editor!;
}
