/*
 * Puts the application icon in the notification area: a left click calls the show-window action
 * and a right click opens a WPF context menu. The menu is built fresh on each right click and
 * anchored to a reused 1x1 transparent window moved under the cursor. Each menu item calls into
 * the core or the main window, and closing the menu hides the anchor.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Application = System.Windows.Application;
using Point = System.Drawing.Point;
using W = System.Windows.Forms;

namespace Weltero;

/// <summary>
/// Icône de la zone de notification. Le clic gauche ouvre la fenêtre,
/// le clic droit un menu. Le menu est un ContextMenu WPF, ancré dans une
/// petite fenêtre transparente placée sous le curseur.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly W.NotifyIcon icon;
    private readonly Core core;
    private readonly Action showWindow, quit;
    private System.Windows.Window? anchor;

    public Tray(Core core, Action showWindow, Action quit)
    {
        this.core = core;
        this.showWindow = showWindow;
        this.quit = quit;

        Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico")).Stream;
        icon = new W.NotifyIcon
        {
            Icon = new Icon(iconStream, new Size(16, 16)),
            Text = "Weltero",
            Visible = true
        };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == W.MouseButtons.Left) showWindow();
            else if (e.Button == W.MouseButtons.Right) ShowMenu();
        };
    }

    /// <summary>
    /// Text longer than 63 characters is cut to its first 63.
    /// </summary>
    public void SetTooltip(string text) => icon.Text = text.Length > 63 ? text[..63] : text;

    private void ShowMenu()
    {
        // The anchor window is created on the first right click and reused afterwards.
        anchor ??= new System.Windows.Window
        {
            WindowStyle = System.Windows.WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Width = 1,
            Height = 1,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = true
        };
        Point p = W.Control.MousePosition;
        // Cursor coordinates are device pixels while WPF positions use scaled units: at 150%
        // scale, pixel 1500 becomes 1000.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Application.Current.MainWindow ?? anchor);
        anchor.Left = p.X / dpi.DpiScaleX;
        anchor.Top = p.Y / dpi.DpiScaleY;
        anchor.Show();
        // Brings the anchor to the foreground so the menu opened from it gets input focus.
        SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(anchor).Handle);

        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };
        void Item(string text, Action a)
        {
            var mi = new System.Windows.Controls.MenuItem { Header = text };
            mi.Click += (_, _) => a();
            menu.Items.Add(mi);
        }
        Item("Ouvrir Weltero", showWindow);
        if (core.Settings.ReplayEnabled)
            Item($"Garder les {Overlay.Duration(core.Settings.ReplaySeconds)} dernières secondes", () => core.SaveReplayAsync());
        // The label reflects the recording state at the moment the menu opens.
        Item(core.Engine.Recording ? "Arrêter l'enregistrement" : "Démarrer un enregistrement", () => core.ToggleRecordingAsync());
        Item("Déplacer la pastille de l'overlay", () =>
        {
            if (Application.Current.MainWindow is MainWindow w) w.PlaceOverlay();
        });
        Item("Quitter Weltero", quit);
        menu.Closed += (_, _) => anchor?.Hide();
        menu.IsOpen = true;
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area at once.
        icon.Visible = false;
        icon.Dispose();
        anchor?.Close();
    }
}
