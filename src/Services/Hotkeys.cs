using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Weltero.Services;

/// <summary>
/// Raccourcis globaux (RegisterHotKey), reçus par une fenêtre invisible réservée aux messages.
/// Texte : "Ctrl", "Alt", "Maj", "Win" joints par « + », puis une touche : "Alt+F9".
/// </summary>
public sealed class Hotkeys : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    private static readonly (string Name, uint Flag)[] Modifiers = [("Ctrl", 2), ("Alt", 1), ("Maj", 4), ("Win", 8)];

    private HwndSource? source;
    private readonly Dictionary<int, Action> actions = [];
    private int nextId = 1;

    /// <summary>Faux avec la raison, en clair, quand le raccourci est invalide ou déjà pris.</summary>
    public bool Register(string text, Action action, out string message)
    {
        message = "";
        if (!TryParse(text, out uint modifiers, out Key key))
        {
            message = $"« {text} » n'est pas un raccourci valide.";
            return false;
        }
        if (source is null)
        {
            // HWND_MESSAGE (-3) : une fenêtre qui ne reçoit que des messages, jamais affichée.
            source = new HwndSource(new HwndSourceParameters("Weltero-raccourcis") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            source.AddHook(WndProc);
        }
        int id = nextId++;
        if (!RegisterHotKey(source.Handle, id, modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key)))
        {
            message = $"« {text} » est déjà utilisé par un autre programme.";
            return false;
        }
        actions[id] = action;
        return true;
    }

    public void UnregisterAll()
    {
        if (source is not null)
            foreach (var id in actions.Keys) UnregisterHotKey(source.Handle, id);
        actions.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }

    /// <summary>Alt = 1, Ctrl = 2, Maj = 4, Win = 8 : les drapeaux de RegisterHotKey.</summary>
    public static bool TryParse(string text, out uint modifiers, out Key key)
    {
        modifiers = 0;
        key = Key.None;
        var parts = (text ?? "").Split('+').Select(p => p.Trim()).ToArray();
        foreach (var part in parts[..^1])
        {
            var m = Modifiers.FirstOrDefault(x => x.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (m.Name is null) return false;
            modifiers |= m.Flag;
        }
        var last = parts[^1];
        // Une touche se nomme par des lettres (F9, R, D5) : "5" seul serait lu comme un numéro d'énumération.
        if (last.Length == 0 || !char.IsLetter(last[0]) || !Enum.TryParse(last, true, out key)
            || key is Key.None or Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
        {
            key = Key.None;
            return false;
        }
        return true;
    }

    /// <summary>"Ctrl+Alt+Maj+Win+Touche", dans cet ordre.</summary>
    public static string Format(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Maj");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join('+', parts);
    }

    public void Dispose()
    {
        UnregisterAll();
        source?.Dispose();
        source = null;
    }

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
