/*
 * Builds and drives three borderless, always-on-top windows: a status chip showing replay duration
 * and recording time, a shortcut hint, and short toast cards. Each window is a nested Panel that
 * computes its own screen position through a callback, and the callbacks place the hint and toast
 * around the status chip's current spot. Status, hint and toast all stay click-through and out of
 * screen captures, except while the user drags the status chip via StartMove. EndMove saves that
 * spot as fractions of the primary screen, then the chip goes back to click-through.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Weltero.Services;
using Path = System.Windows.Shapes.Path;

namespace Weltero;

/// <summary>
/// Overlay Glace : pastille Rejouer + REC, indice de raccourcis, toasts.
/// </summary>
public sealed class Overlay
{
    private readonly Settings settings;
    private readonly Panel statusWin, hintWin, toastWin;
    private readonly Border replayPill, recPill, toastIcon, statusFrame, moveHelp;
    private readonly TextBlock replayText = new(), recText = new(), hintText = new(), toastTitle = new(), toastText = new();
    private readonly Ellipse toastDot = new() { Width = 10, Height = 10 };
    private readonly DispatcherTimer hintTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// True only between StartMove and EndMove; while set, SetStatus leaves the chip alone and the
    /// mouse and key handlers react.
    /// </summary>
    private bool moving;
    private Action<bool>? onMoveDone;
    /// <summary>
    /// Whether the status chip should be shown by SetStatus, kept so EndMove can hide the chip
    /// again if it was only shown for moving.
    /// </summary>
    private bool lastVisible;

    public bool Enabled { get; set; } = true;

    public Overlay(Settings settings)
    {
        this.settings = settings;
        // Enabled only picks up the saved preference here; later changes to Enabled must come from
        // the caller.
        Enabled = settings.ShowOverlay;

        // Pastille Rejouer : chip glace avec icône lecture braise.
        var diamond = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
            Background = B("Braise"), Margin = new Thickness(0, 0, 10, 0),
            Child = new Path { Data = Geometry.Parse("M7,5 L15,10 L7,15 Z"), Fill = B("OnBraise") } };
        replayPill = Pill(replayText, B("GlaceGlass"), B("GlaceSoft"), B("Glace"));
        recPill = Pill(recText, B("RecGlass"), B("RecSoft"), B("Rec"));
        recPill.Margin = new Thickness(8, 0, 0, 0);
        recText.FontFamily = (FontFamily)Application.Current.FindResource("TitleFont");
        StackPanel statusRow = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        statusRow.Children.Add(diamond);
        statusRow.Children.Add(replayPill);
        statusRow.Children.Add(recPill);

        moveHelp = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10, 6, 10, 7),
            CornerRadius = new CornerRadius(10),
            Background = B("Braise"),
            Child = new TextBlock
            {
                Text = "Glissez-moi où vous voulez · Entrée ou double-clic pour valider · Échap pour annuler",
                Foreground = B("OnBraise"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            }
        };
        StackPanel statusStack = new();
        statusStack.Children.Add(statusRow);
        statusStack.Children.Add(moveHelp);
        statusFrame = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 13, 14, 18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(10, 7, 7, 7),
            Child = statusStack
        };
        // The position callback is evaluated by Panel.Place each time the window is shown or
        // resized.
        statusWin = new Panel(statusFrame, StatusPosition);

        hintText.Foreground = B("TextSoft");
        hintText.FontSize = 13;
        hintWin = new Panel(
            new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(208, 13, 14, 18)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 12, 18, 12),
                Child = hintText
            },
            HintPosition);

        // Toast : carte glace avec pastille de couleur.
        toastIcon = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 0), Child = toastDot };
        toastDot.HorizontalAlignment = HorizontalAlignment.Center;
        toastDot.VerticalAlignment = VerticalAlignment.Center;
        toastTitle.FontWeight = FontWeights.SemiBold;
        toastTitle.FontSize = 14;
        toastTitle.Foreground = B("Text");
        toastText.FontSize = 12.5;
        toastText.Foreground = B("TextDim");
        toastText.TextWrapping = TextWrapping.Wrap;
        toastText.MaxWidth = 260;
        toastText.Margin = new Thickness(0, 3, 0, 0);
        StackPanel toastStack = new() { VerticalAlignment = VerticalAlignment.Center };
        toastStack.Children.Add(toastTitle);
        toastStack.Children.Add(toastText);
        StackPanel toastRow = new() { Orientation = Orientation.Horizontal };
        toastRow.Children.Add(toastIcon);
        toastRow.Children.Add(toastStack);
        toastWin = new Panel(
            new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 21, 23, 29)),
                BorderBrush = B("Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(14),
                Child = toastRow
            },
            ToastPosition);

        // Both timers are one-shot: each tick stops the timer before fading, so a window fades
        // once per ShowHint or Toast call.
        hintTimer.Tick += (_, _) => { hintTimer.Stop(); hintWin.FadeOut(); };
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); toastWin.FadeOut(); };

        // Déplacement manuel de la pastille (le cadre devient attrapable).
        statusFrame.MouseLeftButtonDown += (_, e) =>
        {
            if (!moving) return;
            if (e.ClickCount == 2) { EndMove(keep: true); return; }
            // DragMove can throw if the left button is no longer down when it runs; the exception
            // is swallowed and the drag is simply skipped.
            try { statusWin.DragMove(); } catch { }
        };
        statusWin.KeyDown += (_, e) =>
        {
            if (!moving) return;
            // These keys only arrive because StartMove turns click-through off and focuses the
            // window.
            if (e.Key == Key.Enter) EndMove(keep: true);
            else if (e.Key == Key.Escape) EndMove(keep: false);
        };
    }

    /// <summary>
    /// Builds a rounded chip made of a small coloured dot followed by the given text block, which
    /// it styles in place.
    /// </summary>
    private static Border Pill(TextBlock text, Brush bg, Brush fg, Brush dot)
    {
        text.Foreground = fg;
        text.FontSize = 13;
        text.FontWeight = FontWeights.SemiBold;
        text.VerticalAlignment = VerticalAlignment.Center;
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = dot, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(text);
        return new Border { Background = bg, CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 12, 6), Child = row };
    }

    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);

    private static double ScreenW => SystemParameters.PrimaryScreenWidth;
    private static double ScreenH => SystemParameters.PrimaryScreenHeight;

    // ---- Position ----
    private Point StatusPosition(Window w)
    {
        double width = w.ActualWidth, height = w.ActualHeight;
        // Free placement only applies once both saved fractions are non-negative. For example, X
        // 0.5 on a 1920-wide screen gives 960, clamped to at most 1920 minus the chip width so it
        // stays fully visible.
        if (settings.OverlayCorner == "Libre" && settings.OverlayX >= 0 && settings.OverlayY >= 0)
        {
            return new Point(Math.Clamp(settings.OverlayX * ScreenW, 0, Math.Max(0, ScreenW - width)),
                             Math.Clamp(settings.OverlayY * ScreenH, 0, Math.Max(0, ScreenH - height)));
        }
        return settings.OverlayCorner switch
        {
            "Haut gauche" => new Point(Edge, Edge),
            "Haut centre" => new Point((ScreenW - width) / 2, Edge),
            "Bas droite" => new Point(ScreenW - width - Edge, ScreenH - height - Edge - 40),
            "Bas gauche" => new Point(Edge, ScreenH - height - Edge - 40),
            _ => new Point(ScreenW - width - Edge, Edge) // Haut droite
        };
    }

    /// <summary>
    /// Places the toast next to the status chip on the side facing the screen centre. The chip size
    /// is floored at 200 by 42 in case it has not been measured yet.
    /// </summary>
    private Point ToastPosition(Window w)
    {
        Point a = StatusPosition(statusWin);
        double aw = Math.Max(statusWin.ActualWidth, 200), ah = Math.Max(statusWin.ActualHeight, 42);
        // Example: chip at X 1600 with width 300 on a 1920 screen has its centre at 1750, past
        // 960, so the toast's right edge is aligned with the chip's right edge.
        bool right = a.X + aw / 2 > ScreenW / 2;
        bool below = a.Y + ah / 2 > ScreenH / 2;
        double x = right ? (a.X + aw - w.ActualWidth) : a.X;
        // Below the screen middle the toast goes 10 units above the chip; otherwise it goes 10
        // units below it.
        double y = below ? (a.Y - w.ActualHeight - 10) : (a.Y + ah + 10);
        return new Point(Math.Clamp(x, 0, Math.Max(0, ScreenW - w.ActualWidth)), Math.Clamp(y, 0, Math.Max(0, ScreenH - w.ActualHeight)));
    }

    private Point HintPosition(Window w)
    {
        // The hint defaults to the top centre, 32 units down.
        double x = (ScreenW - w.ActualWidth) / 2, y = 32;
        Point a = StatusPosition(statusWin);
        double ah = Math.Max(statusWin.ActualHeight, 42);
        // If the chip overlaps the hint's horizontal span and starts above the hint's bottom, the
        // hint drops to 10 units below the chip.
        if (a.Y < y + w.ActualHeight && a.X < x + w.ActualWidth && a.X + statusWin.ActualWidth > x) y = a.Y + ah + 10;
        return new Point(x, y);
    }

    /// <summary>
    /// Recomputes all three window positions, for example after settings change; a window being
    /// dragged keeps its spot because Place returns early.
    /// </summary>
    public void Reposition()
    {
        statusWin.Place();
        toastWin.Place();
        hintWin.Place();
    }

    // ---- Déplacement manuel ----
    public bool Moving => moving;

    /// <summary>
    /// A second call while already moving is ignored, so the first callback stays registered.
    /// </summary>
    public void StartMove(Action<bool>? done = null)
    {
        if (moving) return;
        moving = true;
        onMoveDone = done;
        // The replay chip is forced visible with the saved duration so there is always something
        // to grab, and the REC chip is hidden.
        replayPill.Visibility = Visibility.Visible;
        replayText.Text = $"Rejouer · {Duration(settings.ReplaySeconds)}";
        recPill.Visibility = Visibility.Collapsed;
        moveHelp.Visibility = Visibility.Visible;
        statusFrame.BorderBrush = B("Braise");
        statusFrame.BorderThickness = new Thickness(2);
        statusFrame.Cursor = Cursors.SizeAll;
        startPos = StatusPosition(statusWin);
        // Turning click-through off also sets the panel's dragging flag, which stops Place from
        // snapping the window back during the drag.
        statusWin.SetClickThrough(false);
        statusWin.ShowNow();
        // Activate and Focus are needed so Enter and Escape reach the KeyDown handler.
        statusWin.Activate();
        statusWin.Focus();
    }

    private Point startPos;

    /// <summary>
    /// Keep stores the window's top-left as fractions of the primary screen, each clamped to 0..1,
    /// and switches the corner to "Libre"; otherwise the old setting stays.
    /// </summary>
    private void EndMove(bool keep)
    {
        if (!moving) return;
        moving = false;
        if (keep)
        {
            settings.OverlayCorner = "Libre";
            settings.OverlayX = Math.Clamp(statusWin.Left / ScreenW, 0, 1);
            settings.OverlayY = Math.Clamp(statusWin.Top / ScreenH, 0, 1);
            settings.Save();
            Paths.Log($"Pastille placée à la main ({settings.OverlayX:0.00}, {settings.OverlayY:0.00})");
        }
        moveHelp.Visibility = Visibility.Collapsed;
        statusFrame.BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
        statusFrame.BorderThickness = new Thickness(1);
        statusFrame.Cursor = null;
        // Click-through must come back before Place, since Place does nothing while the dragging
        // flag is set.
        statusWin.SetClickThrough(true);
        // With "Libre" saved, Place recomputes from the fractions and lands on the dropped spot,
        // clamped on screen; on cancel it returns to the configured position.
        statusWin.Place();
        if (!lastVisible) statusWin.Hide();
        // The callback receives whether the move was kept and is cleared so it runs once.
        onMoveDone?.Invoke(keep);
        onMoveDone = null;
    }

    public void CancelMove() => EndMove(false);

    // ---- État (rejouer + rec) ----
    public void SetStatus(bool replay, int replaySeconds, bool recording, TimeSpan recElapsed, bool captureOk)
    {
        // Replay only counts when capture works, while recording shows the chip on its own; this
        // is computed even during a move so EndMove can use it.
        lastVisible = Enabled && ((replay && captureOk) || recording);
        if (moving) return;
        if (!lastVisible) { statusWin.Hide(); return; }

        replayPill.Visibility = replay ? Visibility.Visible : Visibility.Collapsed;
        replayText.Text = $"Rejouer · {Duration(replaySeconds)}";
        recPill.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        // The REC chip loses its left gap when it is the only chip shown.
        recPill.Margin = new Thickness(replay ? 8 : 0, 0, 0, 0);
        // Under one hour the timer reads like 04:07; from one hour it reads like 1:05:03.
        recText.Text = "REC " + (recElapsed.TotalHours >= 1 ? recElapsed.ToString(@"h\:mm\:ss") : recElapsed.ToString(@"mm\:ss"));
        statusWin.ShowNow();
    }

    /// <summary>Durée affichée : "25 s", "1 min" ou "1 min 30".</summary>
    public static string Duration(int seconds) =>
        seconds < 60 ? $"{seconds} s" : seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds / 60} min {seconds % 60:00}";

    // ---- Indice des raccourcis (masqué après 5 s) ----
    public void ShowHint(string replayKey, string recordKey, bool replay)
    {
        if (!Enabled) return;
        // The text is rebuilt from runs each time, with the key names in bold; the replay shortcut
        // only appears when replay is on.
        hintText.Inlines.Clear();
        hintText.Inlines.Add(new Run("Weltero est prêt     "));
        if (replay)
        {
            hintText.Inlines.Add(new Run(replayKey) { FontWeight = FontWeights.Bold, Foreground = B("Text") });
            hintText.Inlines.Add(new Run(" garder les dernières secondes     "));
        }
        hintText.Inlines.Add(new Run(recordKey) { FontWeight = FontWeights.Bold, Foreground = B("Text") });
        hintText.Inlines.Add(new Run(" démarrer / arrêter l'enregistrement"));
        hintWin.ShowNow();
        // Stop then Start restarts the five-second countdown, so calling again keeps the hint up
        // longer.
        hintTimer.Stop();
        hintTimer.Start();
    }

    // ---- Toasts ----
    /// <summary>Toast Glace : "ok" (braise), "rec" (rose) ou "erreur" (rose, 6 s).</summary>
    public void Toast(string title, string text, string kind = "ok")
    {
        // Text and colours are updated before the Enabled check, so a suppressed toast still
        // leaves its content set.
        toastTitle.Text = title;
        toastText.Text = text;
        (string glass, string color) = kind switch
        {
            "rec" => ("RecGlass", "Rec"),
            "erreur" => ("RecGlass", "RecSoft"),
            _ => ("BraiseGlass", "Braise")
        };
        toastIcon.Background = B(glass);
        toastDot.Fill = B(color);
        // Errors still show when the overlay is disabled; other kinds return here without showing.
        if (!Enabled && kind != "erreur") return; // l'overlay coupé masque aussi les toasts
        toastWin.ShowNow();
        toastTimer.Stop();
        // Errors stay six seconds, other kinds three.
        toastTimer.Interval = TimeSpan.FromSeconds(kind == "erreur" ? 6 : 3);
        toastTimer.Start();
    }

    /// <summary>Cache tout.</summary>
    public void HideAll()
    {
        // A move in progress is cancelled first, which also restores click-through and runs the
        // move callback with false.
        if (moving) EndMove(false);
        statusWin.Hide();
        hintWin.Hide();
        toastWin.Hide();
    }

    public void Close()
    {
        statusWin.Close();
        hintWin.Close();
        toastWin.Close();
    }

    /// <summary>Fenêtre de test exclue des captures, pour vérifier par script le contrôle que la capture respecte.</summary>
    internal static Window TestPanel(Brush fill)
    {
        var panel = new Panel(new Border { Width = 200, Height = 120, Background = fill },
            w => new Point(ScreenW - w.ActualWidth - Edge, Edge));
        panel.ShowNow();
        return panel;
    }

    /// <summary>Positions calculées des deux panneaux (pour vérifier le positionnement libre sans affichage).</summary>
    internal (Point Status, Point Toast) TestPositions()
    {
        // Both windows are shown briefly so their actual sizes are measured before the position
        // callbacks read them.
        statusWin.ShowNow();
        toastWin.ShowNow();
        var r = (StatusPosition(statusWin), ToastPosition(toastWin));
        statusWin.Hide();
        toastWin.Hide();
        return r;
    }

    private const double Edge = 24;

    public static readonly string[] Corners = ["Haut droite", "Haut gauche", "Haut centre", "Bas droite", "Bas gauche"];

    /// <summary>Fenêtre posée sur l'écran et cachée à la capture par Windows.</summary>
    private sealed class Panel : Window
    {
        private readonly Func<Window, Point> position;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11; // exclue des captures (Windows 10 2004+)

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr h, uint a);

        public Panel(UIElement content, Func<Window, Point> position)
        {
            this.position = position;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
            Content = content;
            // The extended styles and capture exclusion need a native handle, which first exists
            // at SourceInitialized.
            SourceInitialized += (_, _) =>
            {
                SetClickThrough(true);
                // If the exclusion call fails, only a log line is written; the window still
                // appears.
                if (!SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE))
                    Paths.Log("L'overlay ne peut pas être exclu des captures (Windows trop ancien ?)");
            };
            // Growing content is re-placed so, for example, a corner-anchored chip stays in its
            // corner; not while the window is being dragged.
            SizeChanged += (_, _) => { if (!dragging) Place(); }; // conserve la position si modifiée
        }

        private bool dragging;

        /// <summary>
        /// EnsureHandle creates the native window if needed, so style calls work even before the
        /// window is first shown.
        /// </summary>
        private IntPtr Handle => new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

        public void SetClickThrough(bool on)
        {
            // The tool-window style is always added, which keeps the panel out of the taskbar and
            // Alt+Tab.
            int ex = GetWindowLong(Handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW;
            // On adds transparent and no-activate so clicks pass through to windows underneath;
            // off removes both so the panel can be clicked and focused.
            ex = on ? (ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE) : (ex & ~WS_EX_TRANSPARENT & ~WS_EX_NOACTIVATE);
            SetWindowLong(Handle, GWL_EXSTYLE, ex);
            dragging = !on;
            Focusable = !on;
        }

        public void Place()
        {
            if (dragging) return;
            Point pos = position(this);
            Left = pos.X;
            Top = pos.Y;
        }

        public void ShowNow()
        {
            // Clearing the animation cancels a fade in progress, so a panel fading out snaps back
            // to full opacity.
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            if (!IsVisible) Show();
            Place();
            // Toggling Topmost off and on brings the panel back above other topmost windows.
            Topmost = false;
            Topmost = true;
        }

        public void FadeOut()
        {
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
            // Hides only if opacity really reached zero, so a panel shown again during the fade is
            // not hidden.
            anim.Completed += (_, _) => { if (Opacity < 0.01) Hide(); };
            BeginAnimation(OpacityProperty, anim);
        }
    }
}
