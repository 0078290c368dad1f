/*
 * Draws a project's tracks as lanes under a time ruler, places each item at start ×
 * pixels-per-second, and turns pointer gestures into seeks, moves and trims. Rebuild is the one
 * full redraw path: it clears the canvas and re-creates headers, ruler, lanes, item borders, snap
 * line and playhead, and refills the id-to-border map that highlighting and live drags read. Mouse
 * down picks a mode and captures the mouse, mouse move edits the dragged Item in place and only
 * resizes its border, and mouse up rebuilds and raises Changed. Snapping pulls a time toward other
 * items' edges, the playhead and zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Weltero.Editing;

/// <summary>The timeline: headers on the left, one lane per track, items with snapping,
/// moving, trimming, and a playhead. Every item is a positioned <see cref="Border"/>.</summary>
public sealed class TimelineControl : Grid
{
    /// <summary>
    /// Row r of the canvas spans y from RulerH + r × TrackH to RulerH + (r + 1) × TrackH; TrackAt,
    /// lanes and item tops all use this layout.
    /// </summary>
    public const double RulerH = 26;
    public const double TrackH = 54;
    public const double HeaderW = 118;

    /// <summary>
    /// Static, so it is shared by every timeline instance; it is keyed by the item's file path and
    /// holds only thumbnails that loaded.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource?> thumbCache = [];

    // layout
    private readonly StackPanel headers = new();
    private readonly ScrollViewer scroll;
    private readonly Canvas surface;
    private readonly Rectangle playhead, snapLine;
    private readonly Path playheadKnob;
    private Project? project;
    /// <summary>
    /// Zoom factor: at 40 a 2.5 s item is 100 px wide and starts at Start × 40.
    /// </summary>
    private double pps = 40;            // pixels per second
    /// <summary>
    /// Playhead time in seconds; the Time setter keeps it at zero or above.
    /// </summary>
    private double time;

    // interaction
    private readonly Dictionary<string, Border> visuals = [];
    public Item? Selected { get; private set; }
    public event Action<Item?>? SelectionChanged;
    /// <summary>
    /// The bool is true for updates during a scrub and false once on release.
    /// </summary>
    public event Action<double, bool>? Seek;          // time, during-drag
    public event Action? BeforeChange;
    public event Action? Changed;

    /// <summary>
    /// FindResource throws when the key is missing, so every brush key used here must exist in
    /// application resources.
    /// </summary>
    private static System.Windows.Media.Brush B(string k) => (System.Windows.Media.Brush)Application.Current.FindResource(k);
    public TimelineControl()
    {
        scroll = new ScrollViewer
        { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        // A transparent background, unlike a null one, makes empty canvas areas hit-testable, so
        // clicks between items still reach Surface_Down.
        surface = new Canvas { Background = System.Windows.Media.Brushes.Transparent, ClipToBounds = true };
        // Overlays ignore hit testing so clicks fall through to the items or the canvas beneath.
        playhead = new Rectangle { Width = 2, Fill = B("Braise"), IsHitTestVisible = false };
        playheadKnob = new Path { Data = System.Windows.Media.Geometry.Parse("M0,0 H14 V8 L7,14 L0,8 Z"), Fill = B("Braise"), IsHitTestVisible = false, };
        snapLine = new Rectangle { Width = 1, Fill = B("Glace"), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(HeaderW) });
        ColumnDefinitions.Add(new ColumnDefinition());
        var headerBorder = new Border { BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 1, 0), Child = headers };
        // Spacer as tall as the ruler so header rows line up with lanes; Rebuild removes every
        // child except this first one.
        headers.Children.Add(new Border { Height = RulerH });
        Children.Add(headerBorder);
        scroll.Content = surface;
        SetColumn(scroll, 1);
        Children.Add(scroll);

        surface.MouseLeftButtonDown += Surface_Down;
        surface.MouseMove += Surface_Move;
        surface.MouseLeftButtonUp += Surface_Up;
        surface.AllowDrop = true;
        surface.DragOver += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; };
        surface.Drop += (_, e) =>
        {
            var p = e.GetPosition(surface);
            // Drop position becomes seconds clamped at zero; the track is null over the ruler or
            // below the last lane.
            DropRequested?.Invoke(e.Data, TrackAt(p.Y), Math.Max(0, p.X / pps));
            e.Handled = true;
        };
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // Ctrl+wheel multiplies or divides the zoom by 1.2; a plain wheel scrolls
            // horizontally, so a delta of 120 moves the view 120 px left.
            if (Keyboard.Modifiers == ModifierKeys.Control) Zoom *= e.Delta > 0 ? 1.2 : 1 / 1.2;
            else scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        SizeChanged += (_, _) => Layout();
    }
    public event Action<System.Windows.IDataObject, Track?, double>? DropRequested;

    public double Zoom
    {
        get => pps;
        // Every position depends on pps, so any zoom change redraws everything.
        set { pps = Math.Clamp(value, 4, 400); Rebuild(); }
    }
    public double Time
    {
        get => time;
        set
        {
            time = Math.Max(0, value);
            PlacePlayhead();
            // keep the playhead in view
            double x = time * pps;
            // If the playhead leaves the view, or comes within 40 px of its right edge, the view
            // jumps so it sits 80 px from the left. Example: pps 40, time 30 gives x 1200; with
            // offset 0 and width 800, 1200 > 760, so the offset becomes 1120.
            if (x > scroll.HorizontalOffset + scroll.ViewportWidth - 40 || x < scroll.HorizontalOffset)
                scroll.ScrollToHorizontalOffset(Math.Max(0, x - 80));
        }
    }

    public void SetProject(Project p, Item? keepSelection = null)
    {
        project = p;
        // The kept selection is looked up by Id in the new project; it becomes null when no item
        // there has that Id.
        Selected = keepSelection == null ? null : p.Tracks.SelectMany(t => t.Items).FirstOrDefault(i => i.Id == keepSelection.Id);
        Rebuild();
    }

    public void Select(Item? item)
    {
        Selected = item;
        foreach (var (id, v) in visuals)
            Highlight(v, id == item?.Id);
        SelectionChanged?.Invoke(item);
    }

    /// <summary>Redraw headers and items after any edit.</summary>
    public void Rebuild()
    {
        if (project == null) return;
        while (headers.Children.Count > 1) headers.Children.RemoveAt(1);  // keep the ruler spacer
        foreach (var t in project.Tracks) headers.Children.Add(Header(t));

        surface.Children.Clear();
        visuals.Clear();
        // Timeline length in seconds: the project duration plus 30, or enough to fill the visible
        // width if that is longer.
        double total = Math.Max(project.Duration + 30, (ActualWidth - HeaderW) / pps);
        surface.Width = total * pps;
        surface.Height = RulerH + project.Tracks.Count * TrackH;
        DrawRuler(total);
        for (int r = 0; r < project.Tracks.Count; r++)
        {
            // Even rows get a darker fill, so lanes alternate.
            var lane = new Rectangle { Width = surface.Width, Height = TrackH, Fill = r % 2 == 0 ? new SolidColorBrush(Color.FromRgb(18, 20, 25)) : System.Windows.Media.Brushes.Transparent, IsHitTestVisible = false };
            Canvas.SetTop(lane, RulerH + r * TrackH);
            surface.Children.Add(lane);
            var div = new Rectangle { Width = surface.Width, Height = 1, Fill = new SolidColorBrush(Color.FromRgb(26, 29, 36)), IsHitTestVisible = false };
            // A one-pixel divider on the last pixel row of each lane.
            Canvas.SetTop(div, RulerH + (r + 1) * TrackH - 1);
            surface.Children.Add(div);
            foreach (var it in project.Tracks[r].Items)
                surface.Children.Add(ItemVisual(project.Tracks[r], it, r));
        }
        // Snap line, playhead and knob are added after the items so they draw on top.
        snapLine.Height = surface.Height; surface.Children.Add(snapLine);
        playhead.Height = surface.Height; surface.Children.Add(playhead);
        surface.Children.Add(playheadKnob);
        PlacePlayhead();

        // A selection whose item has no border after the redraw is dropped, and listeners are
        // told.
        if (Selected != null && !visuals.ContainsKey(Selected.Id))
        { Selected = null; SelectionChanged?.Invoke(null); }
    }

    private void Layout()
    {
        // Rebuilds only when the control has grown wider than the canvas; shrinking keeps the
        // existing drawing.
        if (project != null && surface.Width < ActualWidth) Rebuild();
    }

    private UIElement Header(Track t)
    {
        var icon = t.Kind switch
        {
            TrackKind.Video => "M0,1 H11 V13 H0 Z M11,5 L15,3 V11 L11,9",
            TrackKind.Text => "M0,0 H12 M6,0 V14",
            _ => "M3,0 V10 A2.5,2.5 0 1 1 0.5,12 M3,0 L12,-2 V8 A2.5,2.5 0 1 1 9.5,10",
        };
        // The mute button is hidden on text tracks.
        var muteBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("BtnGhost"), Width = 30, Height = 30, Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0),
            ToolTip = t.Kind == TrackKind.Text ? "Masquer les textes de cette piste" : "Couper le son de cette piste",
            Visibility = t.Kind == TrackKind.Text ? Visibility.Collapsed : Visibility.Visible,
        };
        var speaker = new Path
        {
            // a speaker glyph: box + cone; a cross when the track is muted
            Data = System.Windows.Media.Geometry.Parse(t.Muted ? "M0,4 H3 L7,0 V12 L3,8 H0 Z M9,3.5 L14,8.5 M14,3.5 L9,8.5" : "M0,4 H3 L7,0 V12 L3,8 H0 Z M9,3 A4,4 0 0 1 9,9"),
            Stroke = B(t.Muted ? "RecSoft" : "TextDim"), StrokeThickness = 1.4, Fill = B(t.Muted ? "RecSoft" : "TextDim"),
        };
        muteBtn.Content = speaker;
        // The toggle sits between BeforeChange and Changed, and Rebuild redraws the speaker glyph
        // for the new state.
        muteBtn.Click += (_, _) => { BeforeChange?.Invoke(); t.Muted = !t.Muted; Rebuild(); Changed?.Invoke(); };
        var panel = new DockPanel { Height = TrackH, LastChildFill = true };
        DockPanel.SetDock(muteBtn, Dock.Right);
        panel.Children.Add(muteBtn);
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        row.Children.Add(new Path { Data = System.Windows.Media.Geometry.Parse(icon), Stroke = B("TextDim"), StrokeThickness = 1.4, Width = 15, Height = 14, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) });
        row.Children.Add(new TextBlock { Text = t.Name, FontSize = 12, Foreground = B("TextSoft"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 64 });
        panel.Children.Add(row);
        return new Border { Child = panel, BorderBrush = new SolidColorBrush(Color.FromRgb(26, 29, 36)), BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    private void DrawRuler(double total)
    {
        // Tick step is the first interval whose spacing reaches 70 px, else 600 s. At pps 40, 1 s
        // gives 40 px and 2 s gives 80 px, so ticks fall every 2 s; at pps 4 the step is 30 s.
        double step = new[] { 1, 2, 5, 10, 15, 30, 60, 120, 300 }.FirstOrDefault(s => s * pps >= 70, 600);
        for (double t = 0; t <= total; t += step)
        {
            var tick = new Rectangle { Width = 1, Height = 8, Fill = B("Border"), IsHitTestVisible = false };
            Canvas.SetLeft(tick, t * pps); Canvas.SetTop(tick, RulerH - 8);
            surface.Children.Add(tick);
            var lbl = new TextBlock
            {
                Text = TimeSpan.FromSeconds(t).ToString(t >= 3600 ? @"h\:mm\:ss" : @"m\:ss"), FontSize = 11, Foreground = B("TextFaint"),
                FontFamily = (FontFamily)Application.Current.FindResource("TitleFont"), IsHitTestVisible = false,
            };
            Canvas.SetLeft(lbl, t * pps + 4); Canvas.SetTop(lbl, 4);
            surface.Children.Add(lbl);
        }
    }

    private Border ItemVisual(Track t, Item it, int row)
    {
        // Audio and text items get translucent fills and strokes, other kinds opaque ones; fg is a
        // brush resource key.
        var (bg, stroke, fg) = t.Kind switch
        {
            TrackKind.Audio => (Color.FromArgb(36, 0x4c, 0xc9, 0xf0), Color.FromArgb(115, 0x4c, 0xc9, 0xf0), "GlaceSoft"),
            TrackKind.Text => (Color.FromArgb(41, 0xff, 0x5c, 0x35), Color.FromArgb(128, 0xff, 0x5c, 0x35), "BraiseSoft"),
            _ => (Color.FromRgb(43, 51, 64), Color.FromRgb(58, 67, 82), "Text"),
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
        if (t.Kind == TrackKind.Video && ThumbFor(it) is { } th)
            content.Children.Add(new Image { Source = th, Height = 40, Width = 40 * 16 / 9.0, Stretch = Stretch.UniformToFill, Margin = new Thickness(0, 0, 8, 0) });
        var lab = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        lab.Children.Add(new TextBlock { Text = t.Kind == TrackKind.Text ? it.Text : it.Name, FontSize = 12, Foreground = B(fg), TextTrimming = TextTrimming.CharacterEllipsis });
        var info = new List<string>();
        if (it.Transition.Length > 0) info.Add(it.Transition);
        // Speed is listed only when it differs from 1 by more than 0.01.
        if (Math.Abs(it.Speed - 1) > 0.01) info.Add($"{it.Speed:0.##}×");
        if (it.Look.Length > 0) info.Add(it.Look);
        if (t.Kind == TrackKind.Text) info.Add(it.TextStyle);
        if (info.Count > 0) lab.Children.Add(new TextBlock { Text = string.Join(" · ", info), FontSize = 10.5, Foreground = B("TextDim"), TextTrimming = TextTrimming.CharacterEllipsis });
        content.Children.Add(lab);
        UIElement body = content;
        if (it.Transition.Length > 0 && t.Kind == TrackKind.Video)
        {
            var grid = new Grid();
            grid.Children.Add(content);
            // The transition shading covers at most half the item. Example: TransitionLength 2,
            // Length 3, pps 40 gives min(80, 60) = 60 px.
            grid.Children.Add(new Rectangle
            {
                Width = Math.Min(it.TransitionLength * pps, it.Length * pps / 2), HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false, Margin = new Thickness(-6, 0, 0, 0),
                Fill = new LinearGradientBrush(Color.FromArgb(153, 0xff, 0x5c, 0x35), Color.FromArgb(0, 0xff, 0x5c, 0x35), 0),
            });
            body = grid;
        }
        var v = new Border
        {
            Width = Math.Max(4, it.Length * pps), Height = TrackH - 10, CornerRadius = new CornerRadius(7),
            Padding = new Thickness(6, 0, 6, 0), Background = new SolidColorBrush(bg), BorderBrush = new SolidColorBrush(stroke), BorderThickness = new Thickness(1),
            Child = body, Tag = it, Cursor = Cursors.SizeAll,
            ToolTip = $"{(t.Kind == TrackKind.Text ? it.Text : it.Name)} · {it.Length:0.0} s",
        };
        Canvas.SetLeft(v, it.Start * pps); Canvas.SetTop(v, RulerH + row * TrackH + 5);
        // Later items with the same Id overwrite earlier entries; selection and drag updates find
        // borders through this map.
        visuals[it.Id] = v;
        Highlight(v, it.Id == Selected?.Id);
        return v;
    }

    private static BitmapSource? ThumbFor(Item it)
    {
        // Only hits are cached, so a missing thumbnail is looked up again on every rebuild.
        if (thumbCache.TryGetValue(it.File, out var hit)) return hit;
        BitmapSource? img = null;
        try
        {
            // The clip is matched by file path, ignoring case.
            var c = Core.Current?.Library.All.FirstOrDefault(c => string.Equals(c.File, it.File, StringComparison.OrdinalIgnoreCase));
            var path = c == null ? null : Services.ClipLibrary.ThumbPath(c);
            if (path != null && System.IO.File.Exists(path))
            {
                var b = new BitmapImage();
                using var s = System.IO.File.OpenRead(path);
                b.BeginInit();
                // OnLoad decodes at EndInit, so the stream can be disposed afterwards; Freeze lets
                // the bitmap be shared across threads.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.DecodePixelWidth = 120;       // a lane cell is ~40px tall
                b.StreamSource = s;
                b.EndInit();
                b.Freeze();
                img = b;
            }
        }
        catch { /* no cover — just no thumbnail */ }
        if (img != null) thumbCache[it.File] = img;
        return img;
    }

    private static void Highlight(Border v, bool on)
    {
        // Selected items get a 2 px Braise border; unselected ones return to 1 px with a stroke
        // derived from their fill below.
        v.BorderThickness = new Thickness(on ? 2 : 1);
        if (on) v.BorderBrush = B("Braise");
        else if (v.Tag is Item) v.ClearValue(Border.BorderBrushProperty);
        // Translucent fills (alpha under 64) get the same colour at alpha 128, opaque fills a
        // fixed grey.
        if (!on && v.Tag is Item)
            { var bg = ((SolidColorBrush)v.Background).Color; v.BorderBrush = new SolidColorBrush(bg.A < 64 ? Color.FromArgb(128, bg.R, bg.G, bg.B) : Color.FromRgb(58, 67, 82)); }
    }

    private void PlacePlayhead()
    {
        // The offsets centre the 2 px line and the 14 px knob on the playhead time.
        Canvas.SetLeft(playhead, time * pps - 1);
        Canvas.SetLeft(playheadKnob, time * pps - 7); Canvas.SetTop(playheadKnob, 12);
    }

    private Track? TrackAt(double y)
    {
        if (project == null || y < RulerH) return null;
        // Integer division picks the row: y 100 gives (100 − 26) / 54 ≈ 1.37, so track 1.
        int i = (int)((y - RulerH) / TrackH);
        return i < 0 || i >= project.Tracks.Count ? null : project.Tracks[i];
    }

    // --- Pointer interaction ---

    private enum Mode { None, Scrub, Move, TrimLeft, TrimRight }
    private Mode mode = Mode.None;
    private Item? dragItem; private Track? dragTrack;
    /// <summary>
    /// Snapshot taken at mouse down; trims work from these values, not the running ones, so each
    /// move sets an absolute result.
    /// </summary>
    private double grabOffset, origStart, origLength, origIn;
    private Point downAt;
    private bool moved;

    private void Surface_Down(object s, MouseButtonEventArgs e)
    {
        if (project == null) return;
        Focus();
        var p = e.GetPosition(surface);
        downAt = p; moved = false;
        // The hit element is often a child such as a TextBlock, so FindItem walks up to the item
        // border.
        if (e.OriginalSource is FrameworkElement el && FindItem(el) is { Tag: Item it } v)
        {
            Select(it);
            dragItem = it;
            dragTrack = project.Tracks.First(t => t.Items.Contains(it));
            var at = e.GetPosition(v);
            // The outer 7 px on either side of an item start a trim; anything else starts a move.
            mode = at.X < 7 ? Mode.TrimLeft : at.X > v.ActualWidth - 7 ? Mode.TrimRight : Mode.Move;
            // Seconds between the pointer and the item start, so a move keeps the grab point under
            // the cursor.
            grabOffset = p.X / pps - it.Start;
            origStart = it.Start; origLength = it.Length; origIn = it.In;
        }
        else
        {
            // Clicks on the ruler scrub without clearing the selection.
            if (p.Y >= RulerH) Select(null);
            mode = Mode.Scrub;
            Time = p.X / pps;
            Seek?.Invoke(time, true);
        }
        // Capture keeps move and up events coming when the pointer leaves the canvas.
        surface.CaptureMouse();
        e.Handled = true;
    }

    private static Border? FindItem(DependencyObject? d)
    {
        // Stops at the canvas, so clicks on lanes or the ruler find nothing.
        while (d != null && d is not Canvas)
        {
            if (d is Border { Tag: Item } b) return b;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private void Surface_Move(object s, MouseEventArgs e)
    {
        var p = e.GetPosition(surface);
        if (mode == Mode.None)
        {
            if (e.OriginalSource is FrameworkElement el && FindItem(el) is { } v)
            {
                var at = e.GetPosition(v);
                // Hover feedback uses the same 7 px edge zones as Surface_Down.
                v.Cursor = at.X < 7 || at.X > v.ActualWidth - 7 ? Cursors.SizeWE : Cursors.SizeAll;
            }
            return;
        }
        if (mode == Mode.Scrub)
        {
            Time = Math.Max(0, p.X / pps);
            Seek?.Invoke(time, true);
            return;
        }
        if (dragItem == null || dragTrack == null || project == null) return;
        // A 3 px dead zone: a click without real motion changes nothing and raises no events.
        if (!moved && Math.Abs(p.X - downAt.X) < 3 && Math.Abs(p.Y - downAt.Y) < 3) return;
        // BeforeChange fires once per drag, at the first real motion.
        if (!moved) { moved = true; BeforeChange?.Invoke(); }
        double t = p.X / pps;
        switch (mode)
        {
            case Mode.Move:
            {
                double target = Math.Max(0, t - grabOffset);
                var raw = Snap(target, dragItem, out bool a);
                // The end is snapped too; if the end snapped and gives a different start, that
                // start wins. Example: Length 4 and the end lands 0.1 s from an edge at 10, so
                // Start becomes 6.
                var fromEnd = Snap(raw + dragItem.Length, dragItem, out bool b) - dragItem.Length;
                dragItem.Start = Math.Max(0, Math.Abs(fromEnd - raw) > 0.0001 && b ? fromEnd : raw);
                // The snap line marks the end only when the end alone snapped.
                ShowSnap(a || b ? (b && !a ? dragItem.End : dragItem.Start) : null);
                var nt = TrackAt(p.Y);
                // Items move only between tracks of the same kind; the rebuild makes a new border,
                // so the in-place update below is skipped.
                if (nt != null && nt != dragTrack && nt.Kind == dragTrack.Kind)
                {
                    dragTrack.Items.Remove(dragItem); nt.Items.Add(dragItem); dragTrack = nt;
                    Rebuild();
                    return;
                }
                break;
            }
            case Mode.TrimLeft:
            {
                double edge = Snap(Math.Max(0, t), dragItem, out bool a);
                ShowSnap(a ? edge : null);
                double delta = edge - origStart;
                // With a known source length, the left edge cannot go past the source start: with
                // In 2 and Speed 2, delta stays at −1 or above.
                if (dragItem.SourceLength > 0) delta = Math.Max(delta, -origIn / dragItem.Speed);
                // At least 0.2 s of the item always remains.
                delta = Math.Min(delta, origLength - 0.2);
                dragItem.Start = origStart + delta;
                dragItem.Length = origLength - delta;
                // The source in-point moves by timeline delta × speed.
                dragItem.In = Math.Max(0, origIn + delta * dragItem.Speed);
                break;
            }
            case Mode.TrimRight:
            {
                double edge = Snap(t, dragItem, out bool a);
                ShowSnap(a ? edge : null);
                double len = Math.Max(0.2, edge - dragItem.Start);
                // The right edge cannot pass the source end: SourceLength 10, In 4, Speed 2 caps
                // Length at 3 s.
                if (dragItem.SourceLength > 0) len = Math.Min(len, (dragItem.SourceLength - dragItem.In) / dragItem.Speed);
                dragItem.Length = len;
                break;
            }
        }
        // Only this border is moved during the drag; the full redraw waits for mouse up.
        if (visuals.TryGetValue(dragItem.Id, out var vis))
        { Canvas.SetLeft(vis, dragItem.Start * pps); vis.Width = Math.Max(4, dragItem.Length * pps); }
    }

    private void Surface_Up(object s, MouseButtonEventArgs e)
    {
        surface.ReleaseMouseCapture(); ShowSnap(null);
        // Scrubs end with a final Seek(false); real drags redraw and report Changed.
        if (mode == Mode.Scrub) Seek?.Invoke(time, false);
        else if (moved) { Rebuild(); Changed?.Invoke(); }
        mode = Mode.None; dragItem = null;
    }

    private double Snap(double t, Item? self, out bool snapped)
    {
        snapped = false;
        // Holding Alt turns snapping off.
        if (project == null || Keyboard.Modifiers == ModifierKeys.Alt) return t;
        // The snap radius is 8 px in seconds, so 0.2 s at pps 40; it shrinks as matches are found,
        // so the closest edge wins.
        double best = t, dist = 8.0 / pps;
        // The item's own edges are excluded so it cannot snap to itself.
        var edges = project.Tracks.SelectMany(tr => tr.Items).Where(i => i != self).SelectMany(i => new[] { i.Start, i.End })
                      .Append(time).Append(0);
        foreach (var e in edges)
            if (Math.Abs(e - t) < dist) { dist = Math.Abs(e - t); best = e; snapped = true; }
        return best;
    }

    private void ShowSnap(double? at)
    {
        snapLine.Visibility = at == null ? Visibility.Collapsed : Visibility.Visible;
        // The line is positioned only while shown.
        if (at != null) Canvas.SetLeft(snapLine, at.Value * pps);
    }
}
