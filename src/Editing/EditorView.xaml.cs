/*
 * Runs the editing screen for one project: a timeline control, a 960×540 preview bitmap, a left
 * bin of clips, music, text styles and effects, a right-hand inspector for the selected item, and
 * an export overlay. Every edit first pushes a snapshot of the project to history, then mutates
 * the project in place, rebuilds the timeline and calls AfterChange. AfterChange restarts a 600 ms
 * save debounce, refreshes the time and undo buttons, asks for a preview frame and rebuilds the
 * inspector. Still frames are debounced by a 90 ms timer and rendered one at a time from a JSON
 * copy of the project. During playback, frames come from a PreviewRenderer and are marshalled to
 * the dispatcher, and the renderer field doubles as the "playing" flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Weltero.Services;

namespace Weltero.Editing;

/// <summary>
/// Création d'un montage : une ligne de temps avec ses pistes, le même aperçu que l'export,
/// et l'export. Tout est restreint au strict nécessaire : on ajoute des pistes, on échange
/// un fichier, on tient le bouton pour choisir. Sans plusieurs flux audio, le choix du son
/// ne s'affiche pas.
/// </summary>
public partial class EditorView : UserControl
{
    /// <summary>
    /// Icon shapes swapped onto PlayIcon when playback starts or stops. The triangle gets a 3 px
    /// left margin in StopPlayback and the pause bars get none.
    /// </summary>
    private static readonly Geometry PlayGeo = Geometry.Parse("M1,0 L15,9 L1,18 Z");
    private static readonly Geometry PauseGeo = Geometry.Parse("M0,0 H5 V18 H0 Z M9,0 H14 V18 H9 Z");

    /// <summary>
    /// Lower-case extension lists that OnDrop uses to route dropped files. The extension is lowered
    /// before the lookup, so ".MP3" matches, and a file in neither list only gets a toast.
    /// </summary>
    private static readonly string[] AudioExt = [".mp3", ".wav", ".m4a", ".aac", ".ogg", ".flac", ".opus", ".wma"];
    private static readonly string[] VideoExt = [".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".wmv"];

    /// <summary>
    /// Source of the clip library and of the settings that give the default export folder.
    /// </summary>
    private readonly Core core;
    /// <summary>
    /// Replaced wholesale by UndoRedo, so lambdas read this field at call time rather than
    /// capturing an instance.
    /// </summary>
    private Project project;
    private readonly Action<EditorView> onClose;
    /// <summary>
    /// Receives a snapshot before every edit, whether from Change, the timeline's BeforeChange, a
    /// Bar press, or track creation in AddAudio and AddText.
    /// </summary>
    private readonly History history = new();

    // Aperçu.
    private readonly WriteableBitmap preview = new(960, 540, 96, 96, PixelFormats.Bgra32, null);
    /// <summary>
    /// Non-null while playback runs. RenderFrame, the frame callback, TogglePlay and TestPlaying
    /// all test it to tell playback apart from still preview.
    /// </summary>
    private PreviewRenderer? renderer;
    /// <summary>
    /// A new source with a 15-second timeout is created for each still-frame render pass.
    /// </summary>
    private CancellationTokenSource? frameCts;
    /// <summary>
    /// frameBusy marks a still render in flight. frameAgain records that another request arrived
    /// meanwhile, so the loop renders once more at the latest playhead.
    /// </summary>
    private bool frameBusy, frameAgain;

    // Sauvegarde automatique sur le disque.
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };

    // Recherche d'image d'aperçu : on laisse la souris s'arrêter un instant.
    private readonly DispatcherTimer frameTimer = new() { Interval = TimeSpan.FromMilliseconds(90) };

    /// <summary>
    /// Returns the current instance, which changes after undo or redo.
    /// </summary>
    public Project Project => project;

    // Contenu du casier de gauche.
    private string bin = "clips";

    // Export.
    private Exporter.Preset preset = Exporter.Presets[0];
    /// <summary>
    /// Non-null only while an export runs. Preset cards ignore clicks then, and ExportCancel_Click
    /// turns into a cancellation instead of closing the overlay.
    /// </summary>
    private CancellationTokenSource? exportCts;
    /// <summary>
    /// Empty until the export overlay first opens, when the default folder under the clips folder
    /// is filled in.
    /// </summary>
    private string exportFolder = "";
    /// <summary>
    /// Path of the last successful export, used by the open-folder button.
    /// </summary>
    private string? lastExport;

    /// <summary>
    /// Wires the timeline before anything is shown. A seek stops playback and requests a frame, and
    /// its time and scrubbing arguments are ignored because the handler reads Timeline.Time itself.
    /// BeforeChange snapshots through this.project so that an instance swapped in by undo is the
    /// one saved. Changed funnels into AfterChange.
    /// </summary>
    public EditorView(Core core, Project project, Action<EditorView> onClose)
    {
        this.core = core;
        this.project = project;
        this.onClose = onClose;

        // Named elements such as PreviewImage and Timeline only exist after this call, so it must
        // precede every use below.
        InitializeComponent();

        PreviewImage.Source = preview;
        PlayIcon.Data = PlayGeo;

        ProjectName.Text = project.Name;

        Timeline.SetProject(project);
        Timeline.SelectionChanged += _ => BuildInspector();
        Timeline.Seek += (t, scrubbing) => { StopPlayback(); UpdateTime(); RequestFrame(); };
        Timeline.BeforeChange += () => history.Push(this.project);
        Timeline.Changed += AfterChange;
        Timeline.DropRequested += OnDrop;

        // The timer is one-shot: it stops itself before saving, so a burst of edits produces a
        // single save 600 ms after the last one.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); Save(); };
        // Also one-shot; the handler awaits RenderFrame, whose busy flag handles requests that
        // arrive during the await.
        frameTimer.Tick += async (_, _) => { frameTimer.Stop(); await RenderFrame(); };
        PreviewKeyDown += OnKeys;

        // ZoomFit_Click reads Timeline.ActualWidth, which is only meaningful once the control has
        // been laid out, so the first fit and the initial panels wait for Loaded.
        Loaded += (_, _) =>
        {
            Focus();
            ZoomFit_Click(this, new RoutedEventArgs());
            BuildBin();
            BuildInspector();
            UpdateTime();
            RequestFrame();
            UpdateUndo();
        };
        // Leaving the visual tree stops any running renderer and writes the project to disk.
        Unloaded += (_, _) => { StopPlayback(); Save(); };
    }

    // ---------- Edition et enregistrements ----------

    /// <summary>Après toute modification : on sauvegarde discrètement et on recrée
    /// l'aperçu à la position actuelle.</summary>
    private void AfterChange()
    {
        // Any edit ends playback first, so the preview returns to still frames at the edited
        // state.
        StopPlayback();
        SaveState.Text = "enregistrement…";
        // Stopping before starting resets the interval. Each edit therefore pushes the save a
        // further 600 ms out, and the "saving" text stays until the Tick's Save replaces it.
        saveTimer.Stop();
        saveTimer.Start();
        UpdateTime();
        UpdateUndo();
        RequestFrame();
        BuildInspector();
    }

    /// <summary>
    /// Failures are logged and shown in the status line instead of propagating. Save also runs from
    /// a timer tick and from Unloaded, where an exception would have no caller to handle it.
    /// </summary>
    private void Save()
    {
        try
        {
            project.Save();
            SaveState.Text = "enregistré automatiquement";
        }
        catch (Exception ex)
        {
            Paths.Log("Enregistrement du montage : " + ex);
            SaveState.Text = "enregistrement impossible : " + ex.Message;
        }
    }

    /// <summary>Modifications faites hors de la ligne de temps (bandeau, colonne de droite).</summary>
    private void Change(Action edit)
    {
        // The snapshot is taken before the edit runs, so history holds the pre-edit project. The
        // edit then mutates the live project in place.
        history.Push(project);
        edit();
        Timeline.Rebuild();
        AfterChange();
    }

    /// <summary>
    /// history.Undo and Redo receive the current project and return the project to show, or null
    /// when there is nothing to do.
    /// </summary>
    private void Undo_Click(object s, RoutedEventArgs e) => UndoRedo(history.Undo(project));
    private void Redo_Click(object s, RoutedEventArgs e) => UndoRedo(history.Redo(project));

    /// <summary>
    /// Swaps in a whole new Project instance. Everything holding the old one must be refreshed: the
    /// timeline gets it along with the previous selection, and the name box is reset from it.
    /// </summary>
    private void UndoRedo(Project? p)
    {
        if (p == null) return;
        // Captured before the swap so the timeline can try to keep the same element selected in
        // the restored project.
        var sel = Timeline.Selected;
        project = p;
        Timeline.SetProject(project, sel);
        ProjectName.Text = project.Name;
        AfterChange();
    }

    private void UpdateUndo()
    {
        // Called from AfterChange, so the buttons track every edit, undo and redo.
        UndoButton.IsEnabled = history.CanUndo;
        RedoButton.IsEnabled = history.CanRedo;
        UndoButton.ToolTip = history.CanUndo ? "Annuler (Ctrl+Z)" : "Rien à annuler";
        RedoButton.ToolTip = history.CanRedo ? "Rétablir (Ctrl+Y)" : "Rien à rétablir";
    }

    /// <summary>
    /// Order matters: playback stops, a pending name edit is committed through Change, the project
    /// is saved synchronously, and only then is the view handed to onClose.
    /// </summary>
    private void Back_Click(object s, RoutedEventArgs e)
    {
        StopPlayback();
        CommitName();
        Save();
        onClose(this);
    }

    private void ProjectName_LostFocus(object s, KeyboardFocusChangedEventArgs e) => CommitName();

    private void ProjectName_KeyDown(object s, KeyEventArgs e)
    {
        // Enter commits and moves focus back to the view, so keyboard shortcuts work again; OnKeys
        // ignores keys while a TextBox has focus.
        if (e.Key == Key.Enter) { CommitName(); Focus(); e.Handled = true; }
    }

    /// <summary>
    /// A name that is empty after trimming puts the stored name back. An unchanged name returns
    /// early and leaves no history entry. Longer names are cut to 80 characters, so "  Final  "
    /// becomes "Final".
    /// </summary>
    private void CommitName()
    {
        string name = ProjectName.Text.Trim();
        if (name.Length == 0) { ProjectName.Text = project.Name; return; }
        if (name == project.Name) return;
        if (name.Length > 80) name = name[..80];
        // Goes through Change, so a rename is undoable and triggers the save debounce.
        Change(() => project.Name = name);
    }

    private void UpdateTime()
    {
        TimeText.Text = $"{Clock(Timeline.Time)}  /  {Clock(project.Duration)}";
        // The empty-preview placeholder shows whenever the project has no positive duration.
        PreviewEmpty.Visibility = project.Duration <= 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Negative input clamps to 0. Under one hour the format is m:ss.ff, so 75.5 gives "1:15.50";
    /// from one hour up it is h:mm:ss.ff, so 3725.25 gives "1:02:05.25".
    /// </summary>
    private static string Clock(double s) =>
        TimeSpan.FromSeconds(Math.Max(0, s)) is var t && t.TotalHours >= 1
            ? $"{t:h\\:mm\\:ss\\.ff}" : $"{t:m\\:ss\\.ff}";

    // ---------- Aperçu ----------

    /// <summary>
    /// Demande une image d'aperçu. On attend que la souris se pose, puis une seule image est
    /// recherchée à la fois — bouger la souris ne déclenche jamais plusieurs lectures.
    /// </summary>
    private void RequestFrame()
    {
        // Restarting the timer means the frame is only fetched 90 ms after the last request, so
        // continuous scrubbing renders nothing until it pauses.
        frameTimer.Stop();
        frameTimer.Start();
    }

    /// <summary>
    /// Runs on the dispatcher from the frame timer. Only one render is in flight at a time: a call
    /// during a render just sets frameAgain. The loop then renders again at the then-current
    /// Timeline.Time, so many seeks during one render collapse into one extra frame.
    /// </summary>
    private async Task RenderFrame()
    {
        // During playback the renderer's Frame events own the bitmap, so still renders are skipped
        // entirely.
        if (renderer != null) return;            // La lecture fournit ses propres images.

        if (frameBusy) { frameAgain = true; return; }

        // An empty project writes an all-zero buffer instead of calling the renderer.
        if (project.Duration <= 0) { ClearPreview(); return; }

        frameBusy = true;
        try
        {
            do
            {
                frameAgain = false;
                // Each pass gets a fresh timeout. When cancellation surfaces as
                // OperationCanceledException, it is swallowed below without logging.
                frameCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                // L'image se compose sur une copie du montage.
                double at = Timeline.Time;
                // The copy is taken at the moment of the request, so edits made on the UI thread
                // during the await do not alter the project being rendered. The 960×540 size
                // matches the preview bitmap.
                byte[]? px = await PreviewRenderer.RenderFrameAsync(Project.FromJson(project.ToJson()), at, 960, 540, frameCts.Token);

                // A frame is dropped if rendering returned nothing or if playback started during
                // the await, so a stale still never overwrites playback frames.
                if (px != null && renderer == null) ShowFrame(px);
            }
            while (frameAgain && renderer == null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Paths.Log("Image d'aperçu : " + ex.Message);
        }
        finally
        {
            // Cleared even after a failure or a cancellation, so the next request can render.
            frameBusy = false;
        }
    }

    /// <summary>
    /// The buffer must hold exactly 960×540 BGRA pixels, 2,073,600 bytes, with a stride of 3,840
    /// bytes per row.
    /// </summary>
    private void ShowFrame(byte[] bgra) =>
        preview.WritePixels(new Int32Rect(0, 0, 960, 540), bgra, 960 * 4, 0);

    private void ClearPreview() => preview.WritePixels(new Int32Rect(0, 0, 960, 540), new byte[960 * 540 * 4], 960 * 4, 0);

    // ---------- Lecture ----------

    private void Play_Click(object s, RoutedEventArgs e) => TogglePlay();

    /// <summary>
    /// While playing, a call stops playback and requests a still frame at the stop position.
    /// Otherwise playback starts from the playhead, rewinding to 0 when it is within 50 ms of the
    /// end; with a 10 s project and the playhead at 9.97 s, playback restarts at 0.
    /// </summary>
    private void TogglePlay()
    {
        if (renderer != null) { StopPlayback(); RequestFrame(); return; }

        if (project.Duration <= 0) return;
        if (Timeline.Time >= project.Duration - 0.05) Timeline.Time = 0;

        try
        {
            renderer = PreviewRenderer.Play(project, Timeline.Time, 960, 540, 30);
            // Both handlers post to the dispatcher. The Frame handler checks renderer there, so
            // frames already queued when StopPlayback ran are discarded instead of moving the
            // playhead.
            renderer.Frame += (data, at) => Dispatcher.BeginInvoke(() =>
            {
                if (renderer == null) return;
                ShowFrame(data);
                Timeline.Time = at;
                UpdateTime();
            });
            // At the natural end, playback is stopped and the playhead parked exactly at the
            // project duration.
            renderer.Ended += () => Dispatcher.BeginInvoke(() =>
            {
                StopPlayback();
                Timeline.Time = project.Duration;
                UpdateTime();
            });

            PlayIcon.Data = PauseGeo;
            PlayIcon.Margin = new Thickness(0);
        }
        catch (Exception ex)
        {
            Paths.Log("Lecture du montage : " + ex);
            // If Play throws, renderer is left null, so the icon and the flags stay in the stopped
            // state.
            renderer = null;
        }
    }

    /// <summary>
    /// The field is cleared before disposal so queued Frame callbacks see null at once. Dispose
    /// runs on the thread pool so the UI thread does not wait for the renderer to shut down.
    /// </summary>
    private void StopPlayback()
    {
        if (renderer == null) return;

        var r = renderer;
        renderer = null;
        Task.Run(r.Dispose);

        PlayIcon.Data = PlayGeo;
        PlayIcon.Margin = new Thickness(3, 0, 0, 0);
    }

    /// <summary>
    /// The target is clamped to [0, max(0, Duration)]. At 30 fps a frame step is 1/30 ≈ 0.033 s,
    /// and the End key passes the whole duration, which the clamp turns into a jump to the end.
    /// </summary>
    private void Step(double seconds)
    {
        StopPlayback();
        Timeline.Time = Math.Clamp(Timeline.Time + seconds, 0, Math.Max(0, project.Duration));
        UpdateTime();
        RequestFrame();
    }

    private void ToStart_Click(object s, RoutedEventArgs e) { StopPlayback(); Timeline.Time = 0; UpdateTime(); RequestFrame(); }
    private void FrameBack_Click(object s, RoutedEventArgs e) => Step(-1.0 / project.Fps);
    private void FrameForward_Click(object s, RoutedEventArgs e) => Step(1.0 / project.Fps);

    /// <summary>
    /// Shortcuts are ignored while a TextBox has focus or the export overlay is visible, so typing
    /// never edits the timeline. Backspace deletes like Delete. S splits only without Ctrl, while
    /// D, Z and Y need Ctrl. Only recognised keys are marked handled, because the default case
    /// returns before that.
    /// </summary>
    private void OnKeys(object s, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox || ExportLayer.Visibility == Visibility.Visible) return;

        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        switch (e.Key)
        {
            case Key.Space: TogglePlay(); break;
            case Key.Delete: case Key.Back: Delete_Click(this, e); break;
            case Key.S: if (ctrl) return; Split_Click(this, e); break;
            case Key.D: if (!ctrl) return; Duplicate_Click(this, e); break;
            case Key.Z: if (!ctrl) return; Undo_Click(this, e); break;
            case Key.Y: if (!ctrl) return; Redo_Click(this, e); break;
            // Shift+arrow moves by one second; a plain arrow moves by one frame of the project's
            // rate.
            case Key.Left: Step(Keyboard.Modifiers == ModifierKeys.Shift ? -1.0 : -1.0 / project.Fps); break;
            case Key.Right: Step(Keyboard.Modifiers == ModifierKeys.Shift ? 1.0 : 1.0 / project.Fps); break;
            case Key.Home: ToStart_Click(this, e); break;
            case Key.End: Step(project.Duration); break;
            default: return;
        }
        e.Handled = true;
    }

    // ---------- Découper, dupliquer, supprimer ----------

    private Track? TrackOf(Item it) => project.Tracks.FirstOrDefault(t => t.Items.Contains(it));

    /// <summary>
    /// Splits the selection, or the video item under the playhead when nothing is selected. A cut
    /// within 50 ms of either edge is refused. The tail's In advances by elapsed timeline time
    /// times Speed: Start 10, In 2, Speed 2 and a cut at 13 give a tail In of 2 + 3×2 = 8, and a
    /// tail length of End − 13.
    /// </summary>
    private void Split_Click(object s, RoutedEventArgs e)
    {
        Item? it = Timeline.Selected ?? ItemUnderPlayhead();
        double at = Timeline.Time;

        if (it == null || at <= it.Start + 0.05 || at >= it.End - 0.05)
        {
            Toast("Placez la tête de lecture sur un élément pour le couper en deux.");
            return;
        }

        Track track = TrackOf(it)!;
        Change(() =>
        {
            var tail = it.Copy();
            tail.Start = at;
            tail.Length = it.End - at;
            tail.In = it.In + (at - it.Start) * it.Speed;
            // The tail starts where the head ends, so it loses the entrance transition and
            // fade-in, and the head loses its fade-out.
            tail.Transition = "";
            tail.FadeIn = 0;

            it.Length = at - it.Start;
            it.FadeOut = 0;

            // The tail is appended after the track's existing items rather than inserted next to
            // the head.
            track.Items.Add(tail);
        });
    }

    /// <summary>
    /// Only video tracks are searched, and the first match in track order wins. The strict
    /// comparisons mean a playhead exactly on an item's edge matches nothing.
    /// </summary>
    private Item? ItemUnderPlayhead() =>
        project.Tracks.Where(t => t.Kind == TrackKind.Video).SelectMany(t => t.Items)
              .FirstOrDefault(i => Timeline.Time > i.Start && Timeline.Time < i.End);

    /// <summary>
    /// The copy starts at the original's End on the same track; other items keep their positions.
    /// </summary>
    private void Duplicate_Click(object s, RoutedEventArgs e)
    {
        var it = Timeline.Selected;
        if (it == null) { Toast("Choisissez d'abord un élément sur la ligne de temps."); return; }

        Track track = TrackOf(it)!;
        Item? copy = null;
        Change(() =>
        {
            copy = it.Copy();
            copy.Start = it.End;
            track.Items.Add(copy);
        });
        // copy is assigned inside the lambda, which Change runs synchronously, so it is set by the
        // time it is selected.
        Timeline.Select(copy);
    }

    private void Delete_Click(object s, RoutedEventArgs e)
    {
        var it = Timeline.Selected;
        if (it == null) { Toast("Choisissez d'abord un élément sur la ligne de temps."); return; }

        // TrackOf is looked up inside the edit, so an item no longer in any track is simply
        // skipped.
        Change(() => TrackOf(it)?.Items.Remove(it));
        Timeline.Select(null);
    }

    // ---------- Pistes ----------

    private void AddVideoTrack_Click(object s, RoutedEventArgs e)
    {
        // n only names the new track. FindIndex returns −1 when there is no video track, which
        // Math.Max turns into index 0.
        int n = project.Tracks.Count(t => t.Kind == TrackKind.Video) + 1;
        // The new video layer sits just above the main clips.
        int at = project.Tracks.FindIndex(t => t.Kind == TrackKind.Video);
        Change(() => project.Tracks.Insert(Math.Max(0, at),
            new Track { Kind = TrackKind.Video, Name = $"Vidéo {n}" }));
    }

    private void AddAudioTrack_Click(object s, RoutedEventArgs e)
    {
        // The first audio track is named "Musique" and later ones "Son n". Each is appended after
        // all existing tracks.
        int n = project.Tracks.Count(t => t.Kind == TrackKind.Audio) + 1;
        Change(() => project.Tracks.Add(new Track
        {
            Kind = TrackKind.Audio,
            Name = n == 1 ? "Musique" : $"Son {n}"
        }));
    }

    // ---------- Zoom de la ligne de temps ----------

    private void ZoomIn_Click(object s, RoutedEventArgs e) => Timeline.Zoom *= 1.4;
    /// <summary>
    /// Each zoom step scales pixels per second by 1.4 in either direction.
    /// </summary>
    private void ZoomOut_Click(object s, RoutedEventArgs e) => Timeline.Zoom /= 1.4;

    /// <summary>
    /// Fits the whole project into the timeline width minus the track header and a 60 px margin;
    /// 1200 px left for a 60 s project gives 20 px per second. An empty project falls back to 40.
    /// </summary>
    private void ZoomFit_Click(object s, RoutedEventArgs e) =>
        Timeline.Zoom = project.Duration > 0
            ? (Timeline.ActualWidth - TimelineControl.HeaderW - 60) / project.Duration : 40;

    // ---------- Casier ----------

    private async Task AddVideo(string file, string name, double sourceLength, Track? track, double? at)
    {
        // The stream count is always probed. A non-positive caller length, as file drops pass 0,
        // triggers a duration probe, and a result that is still not positive rejects the file with
        // a toast before anything changes.
        int streams = await AudioStreamsAsync(file);
        if (sourceLength <= 0) sourceLength = await Ffmpeg.DurationAsync(file);
        if (sourceLength <= 0) { Toast("Cette vidéo ne peut pas être lue."); return; }

        // Without a target track, the clip goes on the main video track. Without a drop time, it
        // starts at the latest End on that track, or at 0 when the track is empty.
        track ??= project.MainVideo;
        Track t = track;

        var item = new Item
        {
            File = file,
            Name = name,
            Start = at ?? t.Items.Select(i => i.End).DefaultIfEmpty(0).Max(),
            Length = sourceLength,
            SourceLength = sourceLength,
            AudioStreams = streams
        };

        // Change records the snapshot, and the new item becomes the selection.
        Change(() => t.Items.Add(item));
        Timeline.Select(item);

        // Refits when the whole project would span under 200 px; at 2 px/s a 60 s project covers
        // 120 px, so the zoom is refitted.
        if (project.Duration > 0 && Timeline.Zoom * project.Duration < 200) ZoomFit_Click(this, new RoutedEventArgs());
    }

    private async Task AddAudio(string file, Track? track, double? at)
    {
        // A file whose duration cannot be probed is rejected with a toast before any track or
        // history change.
        double len = await Ffmpeg.DurationAsync(file);
        if (len <= 0) { Toast("Ce fichier son ne peut pas être lu."); return; }

        track ??= project.Tracks.FirstOrDefault(d => d.Kind == TrackKind.Audio);
        if (track == null)
        {
            track = new Track { Kind = TrackKind.Audio, Name = "Musique" };
            // The new track is added outside Change, so it gets its own snapshot first; Change
            // below then takes another one after the track exists.
            history.Push(project);
            project.Tracks.Add(track);
        }
        Track t = track;

        double start = at ?? Timeline.Time;
        // Audio is trimmed to end with the project only when the project runs more than one second
        // past the start. With a 60 s project, a 180 s file at 10 s gets 50 s, while at 59.5 s it
        // keeps its full 180 s.
        double length = project.Duration > start + 1 ? Math.Min(len, project.Duration - start) : len;

        // Music starts at half volume with a fade-out of a third of its length, capped at 2 s; a 3
        // s item fades over 1 s.
        var item = new Item
        {
            File = file,
            Name = Path.GetFileNameWithoutExtension(file),
            Start = start,
            Length = length,
            SourceLength = len,
            AudioStreams = 1,
            Volume = 0.5,
            FadeOut = Math.Min(2, length / 3)
        };

        Change(() => t.Items.Add(item));
        Timeline.Select(item);
    }

    private void AddText(string style, Track? track, double? at)
    {
        // Without a target, the first text track is used, or a "Textes" track is created at index
        // 0 with its own snapshot.
        track ??= project.Tracks.FirstOrDefault(a => a.Kind == TrackKind.Text);
        if (track == null)
        {
            history.Push(project);
            track = new Track { Kind = TrackKind.Text, Name = "Textes" };
            project.Tracks.Insert(0, track);
        }
        Track t = track;

        // Placeholder text per style; any other style, including "Bandeau", takes the last text.
        string text = style switch
        {
            "Titre" => "Mon titre",
            "Sous-titre" => "Votre texte ici",
            "Légende" => "Légende",
            _ => "Triple élimination"
        };

        // Text items always last 3 seconds, starting at the drop time or the playhead.
        var item = new Item
        {
            Start = at ?? Timeline.Time,
            Length = 3,
            Text = text,
            TextStyle = style
        };

        Change(() => t.Items.Add(item));
        Timeline.Select(item);
    }

    /// <summary>
    /// Requests one line per audio stream and counts the non-empty lines, so an output of "1\n2\n"
    /// gives 2. Any exception, whether from the process or the 15-second limit, yields 0.
    /// </summary>
    internal static async Task<int> AudioStreamsAsync(string file)
    {
        try
        {
            string[] args = ["-v", "error", "-select_streams", "a",
                "-show_entries", "stream=index", "-of", "csv=p=0", file];
            var (_, output, _) = await Ffmpeg.RunAsync(args, CancellationToken.None, true, TimeSpan.FromSeconds(15));
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Checks the formats in order: library clip, text style, then dropped files. A drop on a track
    /// of the wrong kind falls back to the default track for that content.
    /// </summary>
    private async void OnDrop(IDataObject data, Track track, double at)
    {
        // From the "My clips" library.
        if (data.GetData("weltero-clip") is Clip clip)
        {
            await AddVideo(clip.File, clip.Title, clip.Duration,
                track?.Kind == TrackKind.Video ? track : null, at);
            return;
        }

        if (data.GetData("weltero-text") is string style)
        {
            AddText(style, track?.Kind == TrackKind.Text ? track : null, at);
            return;
        }

        // Files are awaited one by one, in the order they were dropped.
        if (data.GetData(DataFormats.FileDrop) is string[] files)
        {
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (AudioExt.Contains(ext))
                    await AddAudio(file, track?.Kind == TrackKind.Audio ? track : null, at);
                else if (VideoExt.Contains(ext))
                    await AddVideo(file, Path.GetFileNameWithoutExtension(file), 0,
                        track?.Kind == TrackKind.Video ? track : null, at);
                else
                    Toast($"« {Path.GetFileName(file)} » n'est ni une vidéo ni un son.");

                // After each file, the next drop time becomes the project's end, so later files in
                // the same drop go after everything already placed.
                at = project.Duration;
            }
        }
    }

    private void Bin_Checked(object s, RoutedEventArgs e)
    {
        // Each radio button's Tag holds the bin key. Before Loaded the key is only stored, since
        // the Loaded handler builds the bin.
        if (s is RadioButton r) bin = (string)r.Tag;
        if (IsLoaded) BuildBin();
    }

    /// <summary>
    /// Looks up an application-level resource by key; FindResource throws when the key does not
    /// exist.
    /// </summary>
    private static Brush R(string k) => (Brush)System.Windows.Application.Current.FindResource(k);

    /// <summary>
    /// Clears and rebuilds the whole left panel for the current bin key; an unknown key leaves it
    /// empty.
    /// </summary>
    private void BuildBin()
    {
        BinPanel.Children.Clear();

        switch (bin)
        {
            // --- Mes clips ---
            case "clips":
                BinHint.Text = "Glissez un clip sur la ligne de temps, ou double-cliquez pour l'ajouter à la fin.";
                var clips = core.Library.All;
                // An empty library shows a single hint line instead of tiles.
                if (clips.Count == 0)
                    BinPanel.Children.Add(new TextBlock
                    { Text = "Aucun clip pour l'instant.", Foreground = R("TextDim"), FontSize = 13 });
                foreach (var c in clips)
                    BinPanel.Children.Add(ClipTile(c));
                break;

            // --- Musique ---
            case "music":
                BinHint.Text = "Utilisez une musique libre de droits : YouTube bloque ou démonétise les vidéos avec une musique protégée.";

                var addMusic = new Button
                {
                    Style = (Style)FindResource("BtnPrimary"),
                    Content = "Ajouter un fichier son…",
                    Width = 244,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                // Selected files are added one after another, each at the playhead on the first
                // audio track.
                addMusic.Click += async (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "Choisir une musique ou un son",
                        Filter = "Sons|*.mp3;*.wav;*.m4a;*.aac;*.ogg;*.flac;*.opus;*.wma|Tous les fichiers|*.*",
                        Multiselect = true
                    };
                    if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
                    foreach (string f in dlg.FileNames) await AddAudio(f, null, null);
                };
                // Below the button, each distinct file already used on an audio track, and still
                // present on disk, gets a tile that adds it again at the playhead.
                BinPanel.Children.Add(addMusic);

                // Sons déjà utilisés dans ce montage, repris d'un clic.
                foreach (string file in project.Tracks.Where(t => t.Kind == TrackKind.Audio).SelectMany(t => t.Items).Select(i => i.File).Distinct().Where(File.Exists))
                    BinPanel.Children.Add(Tile(Path.GetFileNameWithoutExtension(file), "Déjà dans le montage · double-clic pour l'ajouter encore", "GlaceSoft", async () => await AddAudio(file, null, null), null));
                break;

            // --- Textes ---
            case "text":
                BinHint.Text = "Cliquez sur un style pour l'ajouter à la tête de lecture, puis changez le texte à droite.";
                // Text tiles can be clicked to add at the playhead or dragged, carrying the style
                // name in the format that OnDrop reads.
                var texts = new (string Style, string Desc)[]
                {
                    ("Bandeau", "Gros texte en bas à gauche, souligné"),
                    ("Titre", "Au centre de l'image"),
                    ("Sous-titre", "En bas, sur fond sombre"),
                    ("Légende", "Petit, en haut à gauche")
                };
                foreach (var (style, desc) in texts)
                    BinPanel.Children.Add(Tile(style, desc, "BraiseSoft",
                        () => AddText(style, null, null),
                        new DataObject("weltero-text", style)));
                break;

            // --- Effets et transitions ---
            case "fx":
                BinHint.Text = "Choisissez un clip sur la ligne de temps, puis cliquez sur un effet ou une transition.";

                BinPanel.Children.Add(new TextBlock
                {
                    Text = "COULEURS",
                    Style = (Style)FindResource("Caps"),
                    Margin = new Thickness(0, 0, 0, 8),
                    Width = 244
                });
                // Each look tile calls ApplyToClip, which refuses when the selection is not on a
                // video track.
                foreach (var look in Project.Looks)
                    BinPanel.Children.Add(Tile(look.Length == 0 ? "Aucun" : look,
                        LookDesc(look), "Text",
                        () => ApplyToClip(i => i.Look = look, "effet"), null));

                BinPanel.Children.Add(new TextBlock
                {
                    Text = "TRANSITIONS D'ENTRÉE",
                    Style = (Style)FindResource("Caps"),
                    Margin = new Thickness(0, 12, 0, 8),
                    Width = 244
                });
                // Transition tiles go through ApplyTransition, which can shift the selected clip
                // and the clips after it.
                foreach (var tr in Project.Transitions)
                    BinPanel.Children.Add(Tile(tr.Length == 0 ? "Aucune" : tr,
                        TransitionDesc(tr), "Text",
                        () => ApplyTransition(tr), null));
                break;
        }
    }

    /// <summary>
    /// Any value not listed, including a look name added elsewhere, falls back to the last
    /// description.
    /// </summary>
    private static string LookDesc(string l) => l switch
    {
        "Couleurs vives" => "Plus de couleur et de contraste",
        "Noir et blanc" => "Ambiance dramatique",
        "Cinéma" => "Contraste doux et bords assombris",
        "Rétro" => "Teinte sépia et grain",
        _ => "Couleurs d'origine"
    };

    private static string TransitionDesc(string t) => t switch
    {
        "Fondu enchaîné" => "Le clip apparaît par-dessus le précédent",
        "Fondu au noir" => "Passage par un écran noir",
        "Glissement" => "Le clip arrive par la droite",
        "Flash" => "Éclair blanc, idéal pour l'action",
        _ => "Coupe nette"
    };

    /// <summary>
    /// Only a selection on a video track is accepted; what is inserted into the toast to name the
    /// kind of change.
    /// </summary>
    private void ApplyToClip(Action<Item> apply, string what)
    {
        Item? it = Timeline.Selected;
        if (it == null || TrackOf(it)?.Kind != TrackKind.Video)
        {
            Toast($"Choisissez d'abord un clip vidéo sur la ligne de temps pour lui appliquer cet {what}.");
            return;
        }
        Change(() => apply(it));
    }

    /// <summary>
    /// Same video-only check as ApplyToClip, but the change goes through SetTransition so the clip
    /// positions follow the new transition.
    /// </summary>
    private void ApplyTransition(string tr)
    {
        Item? it = Timeline.Selected;
        Track? track = it != null ? TrackOf(it) : null;
        if (it == null || track?.Kind != TrackKind.Video)
        {
            Toast("Choisissez d'abord un clip vidéo sur la ligne de temps.");
            return;
        }
        Change(() => SetTransition(track, it, tr));
    }

    /// <summary>
    /// prev is the earlier-starting item that ends latest. "Fondu enchaîné" and "Glissement"
    /// overlap prev by TransitionLength; the others butt against its end. Switching from none to a
    /// crossfade with prev ending at 10, a length of 0.5 and the item at 10 gives a target of 9.5
    /// and a delta of −0.5, so the item and the items after it move 0.5 s earlier.
    /// </summary>
    private static void SetTransition(Track track, Item it, string tr)
    {
        Item? prev = track.Items.Where(i => i != it && i.Start < it.Start).OrderByDescending(i => i.End).FirstOrDefault();

        bool overlap(string t) => t == "Fondu enchaîné" || t == "Glissement";
        bool was = overlap(it.Transition), now = overlap(tr);

        double delta = 0;
        if (prev != null)
        {
            double target = now ? prev.End - it.TransitionLength : prev.End;
            // The item is moved only when the kind flips between overlapping and butting, or when
            // it already sits within TransitionLength + 0.05 of the target. An item placed
            // deliberately further away keeps its position.
            if (was != now || Math.Abs(it.Start - target) < it.TransitionLength + 0.05)
                delta = target - it.Start;
        }

        it.Transition = tr;
        // Deltas under 0.0001 are ignored. The shifted set is listed before any Start changes, its
        // tolerance keeps the item itself in it, and each start is clamped at 0.
        if (Math.Abs(delta) > 0.0001)
            foreach (var i in track.Items.Where(i => i.Start >= it.Start - 0.0001).ToList())
                i.Start = Math.Max(0, i.Start + delta);
    }

    /// <summary>Une miniature du casier, en image réelle du clip.</summary>
    private FrameworkElement ClipTile(Clip c)
    {
        // A missing or unreadable thumbnail leaves the image empty over the tile's background.
        var thumb = new Image { Stretch = Stretch.UniformToFill };
        string path = ClipLibrary.ThumbPath(c);
        if (File.Exists(path))
        {
            try
            {
                var bmp = new BitmapImage();
                using var stream = File.OpenRead(path);
                bmp.BeginInit();
                // OnLoad makes EndInit read the whole stream, which the using declaration later
                // disposes. Freeze makes the bitmap immutable once decoded.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 240;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
                thumb.Source = bmp;
            }
            catch { }
        }

        var picture = new Grid { Height = 66 };
        picture.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = R("Surface2"),
            ClipToBounds = true,
            Child = thumb
        });
        // The duration badge drops hours below an hour: 75 s shows "1:15", and 3725 s shows
        // "1:02:05".
        picture.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(4),
            Padding = new Thickness(5, 1, 5, 1),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(204, 13, 14, 18)),
            Child = new TextBlock
            {
                Text = TimeSpan.FromSeconds(c.Duration).ToString(c.Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss"),
                FontSize = 11,
                FontFamily = (FontFamily)FindResource("TitleFont"),
                Foreground = R("Text")
            }
        });

        var tile = new StackPanel
        {
            Width = 118,
            Margin = new Thickness(0, 0, 8, 12),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"{c.Title} · {c.Game}"
        };
        tile.Children.Add(picture);
        tile.Children.Add(new TextBlock
        {
            Text = c.Title,
            FontSize = 12,
            Foreground = R("TextSoft"),
            Margin = new Thickness(2, 5, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // Dragging carries the Clip itself; a double-click appends the clip at the end of the main
        // video track.
        Draggable(tile, new DataObject("weltero-clip", c), async () =>
            await AddVideo(c.File, c.Title, c.Duration, null, null));
        return tile;
    }

    /// <summary>Une tuile simple, avec un titre coloré puis une explication.</summary>
    private FrameworkElement Tile(string title, string desc, string color, Action onPick, DataObject? drag)
    {
        // The title colour comes from the resource key passed in, such as "Text" or "BraiseSoft".
        var note = new StackPanel();
        note.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = R(color) });
        note.Children.Add(new TextBlock { Text = desc, FontSize = 12, Foreground = R("TextDim"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });

        var tile = new Border
        {
            Width = 244,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            Background = R("Surface"),
            BorderBrush = R("Line"),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = note
        };
        tile.MouseEnter += (_, _) => tile.BorderBrush = R("Border");
        tile.MouseLeave += (_, _) => tile.BorderBrush = R("Line");

        // With drag data the tile uses Draggable's single-click mode, so a click picks and a move
        // drags. Without it, a plain mouse-up picks.
        if (drag != null) Draggable(tile, drag, onPick, singleClick: true);
        else tile.MouseLeftButtonUp += (_, _) => onPick();

        return tile;
    }

    /// <summary>
    /// Fait démarrer un vrai glisser-déposer quand on a bougé. Sans cela, un simple clic
    /// tient déjà lieu de geste et le glisser-déposer ne se déclenche jamais.
    /// </summary>
    private static void Draggable(FrameworkElement el, DataObject data, Action onPick, bool singleClick = false)
    {
        // down is the press position, held per element in the closure. It is cleared when a drag
        // starts or a double-click picks, so the following mouse-up does not pick as well.
        Point? down = null;

        el.MouseLeftButtonDown += (_, e) =>
        {
            down = e.GetPosition(el);

            // In double-click mode, the second click of a double-click picks at once; a single
            // click does nothing.
            if (!singleClick && e.ClickCount == 2)
            {
                down = null;
                onPick();
            }
        };

        el.MouseMove += (_, e) =>
        {
            if (!down.HasValue || e.LeftButton != MouseButtonState.Pressed) return;

            var p = e.GetPosition(el);
            // Movement under 5 px on both axes is ignored: a press at (10,10) followed by a move
            // to (13,12) does nothing, while a move to (16,10) starts a copy drag.
            if (Math.Abs(p.X - down.Value.X) < 5 && Math.Abs(p.Y - down.Value.Y) < 5) return;

            down = null;
            DragDrop.DoDragDrop(el, data, DragDropEffects.Copy);
        };

        el.MouseLeftButtonUp += (_, _) =>
        {
            // In single-click mode the pick happens on release, and only if no drag was started
            // since the press.
            if (singleClick && down.HasValue) onPick();
            down = null;
        };
    }

    // ---------- Réglages de droite ----------

    private void BuildInspector()
    {
        // Rebuilt from scratch on every selection change and after every edit. With no selection,
        // or a selection that belongs to no track, it shows a project summary instead.
        Inspector.Children.Clear();

        var it = Timeline.Selected;
        Track? track = it != null ? TrackOf(it) : null;

        if (it == null || track == null)
        {
            Title("Montage");
            Info($"Durée : {Core.FormatLength(TimeSpan.FromSeconds(project.Duration))}");
            Info($"Format : {project.Width} × {project.Height} · {project.Fps} images/s");
            Hint("Cliquez sur un élément de la ligne de temps pour régler sa vitesse, son zoom, son volume, sa transition ou son texte.");
            Hint("Raccourcis : Espace lecture · S couper · Suppr supprimer · Ctrl+Z annuler · ← → image par image.");
            return;
        }

        switch (track.Kind)
        {
            case TrackKind.Video:
                Title(it.Name);
                Info($"{Clock(it.Start)} → {Clock(it.End)} · {it.Length:0.0} s");

                Section("Vitesse");
                // Picking a speed goes through SetSpeed, which keeps the source span and
                // recomputes the length.
                Chips(
                    [(0.25, "0,25×"), (0.5, "0,5×"), (1.0, "1×"), (1.5, "1,5×"), (2.0, "2×")],
                    current: it.Speed, pick: v => SetSpeed(it, v));

                // Bar uses the last child added to Inspector as its live caption, so every Section
                // must come directly before its Bar.
                Section($"Zoom · {it.Zoom * 100:0} %");
                Bar(it.Zoom, 1.0, 2.5, "Braise", v => it.Zoom = v, v => $"Zoom · {v * 100:0} %");

                Section($"Volume du clip · {it.Volume * 100:0} %");
                Bar(it.Volume, 0, 2, "Glace", v => it.Volume = v, v => $"Volume du clip · {v * 100:0} %");

                // Only when the clip holds more than one game track: otherwise
                // there is nothing to choose and the panel must not waste space.
                if (it.AudioStreams >= 3)
                {
                    // Values 0, 1 and 2 are stored as-is in AudioStream.
                    Section("Son utilisé");
                    Chips([(0, "Jeu et micro"), (1, "Jeu"), (2, "Micro")],
                        current: it.AudioStream, pick: v => Change(() => it.AudioStream = (int)v));
                }

                Section("Transition d'entrée");
                // Chip values are array indices. current is the index of the item's transition, or
                // −1 when it is not in the list, in which case no chip is highlighted. The picked
                // index maps back to the transition string.
                Chips(Project.Transitions.Select(t => (double)Array.IndexOf(Project.Transitions, t)
                        is var index ? (index, t.Length == 0 ? "Aucune" : t) : default).ToArray(),
                    current: Array.IndexOf(Project.Transitions, it.Transition),
                    pick: v => Change(() => SetTransition(track, it, Project.Transitions[(int)v])));

                if (it.Transition.Length > 0)
                    Chips([(0.3, "0,3 s"), (0.5, "0,5 s"), (1, "1 s"), (2, "2 s")],
                        current: it.TransitionLength,
                        pick: v => Change(() =>
                        {
                            // For overlapping transitions, changing the length moves this item and
                            // the later ones by the difference: going from 0.5 s to 1 s moves them
                            // 0.5 s earlier, clamped at 0.
                            double old = it.TransitionLength;
                            bool overlap = it.Transition == "Fondu enchaîné" || it.Transition == "Glissement";
                            it.TransitionLength = v;
                            if (overlap)
                                foreach (var i in track.Items.Where(i => i.Start >= it.Start - 0.0001).ToList())
                                    i.Start = Math.Max(0, i.Start - (v - old));
                        }));

                Section("Couleurs");
                // Looks use the same index scheme as the transitions above.
                Chips(Project.Looks.Select(l => (double)Array.IndexOf(Project.Looks, l)
                        is var index ? (index, l.Length == 0 ? "Aucun" : l) : default).ToArray(),
                    current: Array.IndexOf(Project.Looks, it.Look),
                    pick: v => Change(() => it.Look = Project.Looks[(int)v]));

                Section("Fondu");
                // Fade values are seconds, matched to the item's FadeOut within 0.001.
                Chips([(0, "Aucun"), (0.5, "0,5 s"), (1, "1 s"), (2, "2 s")],
                    current: it.FadeOut, pick: v => Change(() => it.FadeOut = v),
                    tooltip: "Fondu au noir à la fin du clip");
                break;

            case TrackKind.Audio:
                Title(it.Name);
                Info($"{Clock(it.Start)} → {Clock(it.End)} · {it.Length:0.0} s");

                Section($"Volume · {it.Volume * 100:0} %");
                // Audio volume uses the same 0–2 bar as clip volume, in 0.05 steps.
                Bar(it.Volume, 0, 2, "Glace", v => it.Volume = v, v => $"Volume · {v * 100:0} %");

                Section("Montée du son au début");
                Chips([(0, "Aucune"), (1, "1 s"), (2, "2 s"), (4, "4 s")],
                    current: it.FadeIn, pick: v => Change(() => it.FadeIn = v));

                Section("Baisse du son à la fin");
                Chips([(0, "Aucune"), (1, "1 s"), (2, "2 s"), (4, "4 s")],
                    current: it.FadeOut, pick: v => Change(() => it.FadeOut = v));
                break;

            case TrackKind.Text:
                Title("Texte");
                Info($"{Clock(it.Start)} → {Clock(it.End)} · {it.Length:0.0} s");

                Section("Texte");
                // Enter commits instead of adding a line, as does losing keyboard focus.
                var box = new TextBox
                {
                    Style = (Style)FindResource("Field"),
                    Text = it.Text,
                    Height = 80,
                    AcceptsReturn = false,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Padding = new Thickness(0, 10, 0, 10)
                };
                string before = it.Text;
                box.LostKeyboardFocus += (_, _) => CommitText(it, box, before);
                box.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter) { CommitText(it, box, before); Focus(); e.Handled = true; }
                };
                Inspector.Children.Add(box);

                Section("Style");
                Chips(Project.TextStyles.Select(s => (double)Array.IndexOf(Project.TextStyles, s)
                        is var index ? (index, s) : default).ToArray(),
                    current: Array.IndexOf(Project.TextStyles, it.TextStyle),
                    pick: v => Change(() => it.TextStyle = Project.TextStyles[(int)v]));

                Section("Couleur");
                // The swatch matching TextColor, compared without regard to case, gets a thicker
                // border in the "Text" brush.
                string[] cols = ["#FFFFFF", "#FF5C35", "#4CC9F0", "#FFD23F", "#0D0E12"];
                var palette = new WrapPanel();
                foreach (string c in cols)
                {
                    var sw = new Button
                    {
                        Width = 34,
                        Height = 34,
                        Margin = new Thickness(0, 0, 8, 0),
                        Style = (Style)FindResource("BtnBase"),
                        Padding = new Thickness(0),
                        Background = (Brush)new BrushConverter().ConvertFrom(c)!,
                        BorderThickness = new Thickness(it.TextColor.Equals(c, StringComparison.OrdinalIgnoreCase) ? 3 : 1),
                        BorderBrush = it.TextColor.Equals(c, StringComparison.OrdinalIgnoreCase) ? R("Text") : R("Border")
                    };
                    // Each swatch stores its own string in TextColor through Change.
                    sw.Click += (_, _) => Change(() => it.TextColor = c);
                    palette.Children.Add(sw);
                }
                Inspector.Children.Add(palette);
                break;
        }

        // Every kind of selected item gets the same delete button, which goes through
        // Delete_Click.
        var del = new Button
        {
            Style = (Style)FindResource("BtnGhost"),
            Content = "Supprimer cet élément",
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = R("RecSoft")
        };
        del.Click += (_, _) => Delete_Click(this, new RoutedEventArgs());
        Inspector.Children.Add(del);
    }

    /// <summary>
    /// Trims the box text. Empty text puts the stored text back into the box, unchanged text does
    /// nothing, and anything longer is cut to 200 characters.
    /// </summary>
    private void CommitText(Item it, TextBox box, string before)
    {
        string t = box.Text.Trim();
        if (t == it.Text || t.Length == 0) { if (t.Length == 0) box.Text = it.Text; return; }
        Change(() => it.Text = t.Length > 200 ? t[..200] : t);
    }

    /// <summary>
    /// Keeps the source span from SourceUsed and divides it by the new speed. With 10 s of source
    /// used, 2× gives 5 s. With SourceLength 30 and In 25 at 0.5×, the cap (30 − 25)/0.5 = 10 s
    /// wins over 20 s.
    /// </summary>
    private void SetSpeed(Item it, double speed)
    {
        Change(() =>
        {
            double used = it.SourceUsed;
            it.Speed = speed;
            it.Length = used / speed;
            if (it.SourceLength > 0)
                it.Length = Math.Min(it.Length, (it.SourceLength - it.In) / speed);
        });
    }

    /// <summary>
    /// Title, Info, Hint and Section append to Inspector in call order, which fixes the panel's
    /// layout.
    /// </summary>
    private void Title(string text) => Inspector.Children.Add(new TextBlock
    { Text = text, Style = (Style)FindResource("Title"), FontSize = 17, TextTrimming = TextTrimming.CharacterEllipsis });

    private void Info(string text) => Inspector.Children.Add(new TextBlock
    { Text = text, FontSize = 12.5, Foreground = R("TextDim"), Margin = new Thickness(0, 6, 0, 0) });

    private void Hint(string text) => Inspector.Children.Add(new TextBlock
    { Text = text, Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 14, 0, 0) });

    private void Section(string text) => Inspector.Children.Add(new TextBlock
    { Text = text, FontSize = 13, Foreground = R("TextSoft"), Margin = new Thickness(0, 18, 0, 8) });

    /// <summary>Rangée de boutons : un choix à la fois, le reste se règle en glissant.</summary>
    private void Chips((double Value, string Label)[] options, double current, Action<double> pick,
                       string? tooltip = null)
    {
        // An option is highlighted when it is within 0.001 of current. Clicking the highlighted
        // option does nothing, so re-picking leaves no history entry.
        var row = new WrapPanel { ToolTip = tooltip };
        foreach (var (value, label) in options)
        {
            bool on = Math.Abs(value - current) < 0.001;

            var b = new Button
            {
                Content = label,
                Height = 32,
                FontSize = 12.5,
                Padding = new Thickness(11, 0, 11, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Style = (Style)FindResource("BtnBase"),
                Background = on ? R("BraiseGlass") : Brushes.Transparent,
                BorderBrush = on ? R("Braise") : R("Border"),
                Foreground = on ? R("BraiseSoft") : R("TextSoft"),
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal
            };

            double v = value;
            b.Click += (_, _) => { if (!on) pick(v); };
            row.Children.Add(b);
        }
        Inspector.Children.Add(row);
    }

    /// <summary>
    /// Barre à glisser : on appuie sans relâcher et on déplace jusqu'à la valeur voulue,
    /// au lieu de cliquer vingt fois sur « + » comme sur un site web.
    /// </summary>
    private void Bar(double value, double min, double max, string color, Action<double> set,
                     Func<double, string> label)
    {
        // The caption must be a TextBlock, or the cast throws; Section supplies one.
        var caption = (TextBlock)Inspector.Children[^1];

        var fill = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = R(color),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var grid = new Grid
        {
            Height = 22,
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        grid.Children.Add(new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = R("Border")
        });
        grid.Children.Add(fill);

        // v holds the value shown during a drag; the item itself only changes on release.
        double v = value;
        bool dragging = false;

        // Maps x across the bar width to [min, max] and rounds to 0.05 steps. With a range of 0–2,
        // a width of 200 and x = 57, the value is 0.57, ×20 = 11.4, rounded to 11, giving 0.55 and
        // a 55 px fill. Math.Max(1, …) avoids dividing by a zero width.
        void Set(double x)
        {
            v = Math.Round((min + Math.Clamp(x / Math.Max(1, grid.ActualWidth), 0, 1) * (max - min)) * 20) / 20;
            fill.Width = Math.Max(0, (v - min) / (max - min) * grid.ActualWidth);
            caption.Text = label(v);
        }

        // The width is 0 until layout, so the fill is first sized here and again whenever the
        // panel resizes.
        grid.SizeChanged += (_, _) => fill.Width = Math.Max(0, (v - min) / (max - min) * grid.ActualWidth);

        // The snapshot is taken on press, and the mouse is captured so moves outside the bar still
        // track.
        grid.MouseLeftButtonDown += (_, e) =>
        {
            history.Push(project);
            dragging = true;
            grid.CaptureMouse();
            Set(e.GetPosition(grid).X);
        };
        grid.MouseMove += (_, e) =>
        {
            if (dragging) Set(e.GetPosition(grid).X);
        };
        // The value is applied once, on release, followed by the rebuild and AfterChange; Change
        // is not used because the snapshot was already taken on press.
        grid.MouseLeftButtonUp += (_, _) =>
        {
            if (!dragging) return;
            dragging = false;
            grid.ReleaseMouseCapture();
            set(v);
            Timeline.Rebuild();
            AfterChange();
        };

        Inspector.Children.Add(grid);
    }

    // ---------- Export ----------

    private void Export_Click(object s, RoutedEventArgs e)
    {
        // Projects under half a second are refused with a toast.
        if (project.Duration < 0.5) { Toast("Le montage est vide : ajoutez d'abord des clips."); return; }

        StopPlayback();
        // A pending name edit is committed first, so the suggested file name uses it.
        CommitName();

        // The default folder under the clips folder is computed on the first opening only; later
        // openings keep the last chosen folder.
        exportFolder = string.IsNullOrEmpty(exportFolder)
            ? Paths.Dir(Path.Combine(core.Settings.ClipsFolderOrDefault, "Montages"))
            : exportFolder;

        ExportName.Text = GameDetector.SafeName(project.Name);
        ExportFolder.Text = exportFolder;
        ExportSub.Text = $"{project.Name} · {Core.FormatLength(TimeSpan.FromSeconds(project.Duration))}";

        ExportProgressPanel.Visibility = Visibility.Collapsed;
        ExportOpenFolder.Visibility = Visibility.Collapsed;
        ExportGo.Visibility = Visibility.Visible;
        ExportGo.Content = "Exporter";
        ExportCancel.Content = "Annuler";
        // Resets the overlay to its ready state even if a previous export finished, failed or was
        // cancelled.
        SetExportInputs(true);

        BuildPresets();
        ExportLayer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds every card whenever the preset changes; the first preset always carries the
    /// recommended badge.
    /// </summary>
    private void BuildPresets()
    {
        PresetGrid.Children.Clear();

        foreach (var p in Exporter.Presets)
        {
            bool on = p == preset;

            var text = new StackPanel();
            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock
            {
                Text = p.Name,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = R("Text")
            });
            if (p == Exporter.Presets[0])
                title.Children.Add(new Border
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(8, 2, 8, 2),
                    CornerRadius = new CornerRadius(9),
                    Background = R("Braise"),
                    Child = new TextBlock
                    {
                        Text = "Conseillé",
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = R("OnBraise")
                    }
                });
            text.Children.Add(title);
            text.Children.Add(new TextBlock
            {
                Text = p.Detail,
                FontSize = 13,
                Foreground = R("TextDim"),
                Margin = new Thickness(0, 6, 0, 0)
            });

            var card = new Border
            {
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(14),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = on ? R("BraiseGlass") : R("Surface2"),
                BorderBrush = on ? R("Braise") : R("Border"),
                BorderThickness = new Thickness(on ? 2 : 1),
                Child = text
            };

            var pp = p;
            card.MouseLeftButtonUp += (_, _) =>
            {
                // Preset changes are ignored while an export runs.
                if (exportCts != null) return;
                preset = pp;
                BuildPresets();
            };

            PresetGrid.Children.Add(card);
        }

        // Sizes from 1000 MB up are shown in GB, dividing by 1024, so 1536 MB shows "1.5 Go". The
        // time estimate is the duration × 0.6 for presets at least 2560 wide and × 0.3 otherwise,
        // with a minimum of 5 s; a 120 s project gives 36 s at 1920 wide.
        double mb = Exporter.EstimateMb(preset, project.Duration);

        ExportEstimate.Text =
            $"Taille estimée ≈ {(mb >= 1000 ? $"{mb / 1024:0.0} Go" : $"{mb:0} Mo")}" +
            $"     ·     Durée de l'export ≈ {Core.FormatLength(TimeSpan.FromSeconds(Math.Max(5, project.Duration * (preset.Width >= 2560 ? 0.6 : 0.3))))}" +
            $"     ·     Compression par la carte graphique";
    }

    private void ExportFolder_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Dossier où enregistrer la vidéo",
            InitialDirectory = exportFolder
        };
        // A cancelled dialog keeps the previous folder.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            exportFolder = dlg.FolderName;
            ExportFolder.Text = exportFolder;
        }
    }

    /// <summary>
    /// Only the name, the close button and the presets are locked; Cancel stays active so it can
    /// stop the export.
    /// </summary>
    private void SetExportInputs(bool on)
    {
        ExportName.IsEnabled = on;
        ExportClose.IsEnabled = on;
        PresetGrid.IsEnabled = on;
    }

    /// <summary>
    /// The output name is made unique by suffix: if "Name.mp4" exists it tries "Name (2).mp4", then
    /// "Name (3).mp4", and so on.
    /// </summary>
    private async void ExportGo_Click(object s, RoutedEventArgs e)
    {
        string name = GameDetector.SafeName(ExportName.Text);
        string output = Path.Combine(exportFolder, name + ".mp4");

        for (int n = 2; File.Exists(output); n++) output = Path.Combine(exportFolder, $"{name} ({n}).mp4");

        exportCts = new CancellationTokenSource();
        SetExportInputs(false);
        ExportGo.Visibility = Visibility.Collapsed;
        ExportProgressPanel.Visibility = Visibility.Visible;
        // Forces layout so that the bar's parent has an actual width when it is read below.
        ExportProgressPanel.UpdateLayout();
        ExportProgressText.Text = "Préparation…";
        ExportProgressFill.Width = 0;

        var sw = Stopwatch.StartNew();
        try
        {
            double bar = ((FrameworkElement)ExportProgressFill.Parent).ActualWidth;

            // Progress<T> is created on the UI thread, so its callback runs there and may set the
            // bar and the text directly.
            var progress = new Progress<double>(f =>
            {
                ExportProgressFill.Width = f * bar;
                // The remaining-time estimate starts after 3%: elapsed / f × (1 − f), so 20 s at
                // 25% gives 60 s left.
                TimeSpan? eta = f > 0.03 ? TimeSpan.FromSeconds(sw.Elapsed.TotalSeconds / f * (1 - f)) : null;
                ExportProgressText.Text = $"Export en cours… {f * 100:0} %" + (eta is { } t ? $" · encore {Core.FormatLength(t)}" : "");
            });

            // Le montage est copié pour l'export pendant que l'aperçu reste utilisable.
            await Exporter.ExportAsync(Project.FromJson(project.ToJson()), preset, output, progress, exportCts.Token);

            lastExport = output;
            ExportProgressFill.Width = bar;
            ExportProgressText.Text = $"Vidéo prête : {Path.GetFileName(output)} ({new FileInfo(output).Length / 1048576.0:0} Mo, en {Core.FormatLength(sw.Elapsed)}). Elle est aussi dans « Mes clips ».";
            ExportOpenFolder.Visibility = Visibility.Visible;
            // On success the Cancel button becomes Close. The file is then added to the library
            // with its duration probed from the finished file.
            ExportCancel.Content = "Fermer";

            // La vidéo exportée apparaît directement dans "Mes clips".
            core.Library.Add(new Clip
            {
                File = output,
                Title = project.Name,
                Game = "Montages",
                Kind = "Montage",
                Created = DateTime.Now,
                Duration = await Ffmpeg.DurationAsync(output)
            });
        }
        catch (OperationCanceledException)
        {
            // After a cancellation, the Go button comes back with its current label.
            ExportProgressText.Text = "Export annulé.";
            ExportGo.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Paths.Log("Export : " + ex);
            ExportProgressText.Text = "L'export a échoué : " + ex.Message;
            ExportGo.Visibility = Visibility.Visible;
            ExportGo.Content = "Réessayer";
        }
        finally
        {
            // Clearing exportCts makes the next Cancel press close the overlay instead of
            // cancelling.
            exportCts = null;
            SetExportInputs(true);
        }
    }

    /// <summary>
    /// During an export this only requests cancellation; otherwise it hides the overlay and
    /// refocuses the view so shortcuts work again.
    /// </summary>
    private void ExportCancel_Click(object s, RoutedEventArgs e)
    {
        if (exportCts != null) { exportCts.Cancel(); return; }
        ExportLayer.Visibility = Visibility.Collapsed;
        Focus();
    }

    /// <summary>
    /// The close button shares Cancel's behaviour, but it is disabled during an export by
    /// SetExportInputs.
    /// </summary>
    private void ExportClose_Click(object s, RoutedEventArgs e) => ExportCancel_Click(s, e);

    private void ExportOpenFolder_Click(object s, RoutedEventArgs e)
    {
        // Opens Explorer with the last exported file selected; the path is quoted so spaces
        // survive.
        if (lastExport != null)
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{lastExport}\"") { UseShellExecute = true });
    }

    private void Toast(string text)
    {
        (Window.GetWindow(this) as MainWindow)?.ShowToast(text);
    }

    // Accès pour les tests.

    internal async Task TestAddClipAsync(Clip c) => await AddVideo(c.File, c.Title, c.Duration, null, null);
    /// <summary>
    /// Test hooks call the same private paths as the UI, so they share its history and save
    /// behaviour.
    /// </summary>
    internal void TestAddText(string style, double at) => AddText(style, null, at);
    internal void TestSelect(Item it) => Timeline.Select(it);
    internal void TestSeek(double t) { Timeline.Time = t; UpdateTime(); RequestFrame(); }
    internal void TestTransition(Item it, string tr) { Timeline.Select(it); ApplyTransition(tr); }
    internal void TestBin(string b) { bin = b; BuildBin(); }
    internal void TestOpenExport() => Export_Click(this, new RoutedEventArgs());
    internal void TestPlay() => TogglePlay();
    internal bool TestPlaying => renderer != null;
    internal double TestTime => Timeline.Time;
    internal void TestSplit() => Split_Click(this, new RoutedEventArgs());
    internal void TestUndo() => Undo_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Polls every 50 ms until no frame request is pending on the timer and no render is in flight.
    /// </summary>
    internal async Task TestWaitFrameAsync()
    {
        while (frameBusy || frameTimer.IsEnabled) await Task.Delay(50);
    }
}
