using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Weltero.Services;

/// <summary>Le jeu au premier plan, et des noms de jeu utilisables comme noms de dossier.</summary>
public static class GameDetector
{
    /// <summary>
    /// Le jeu au premier plan : le processus de la fenêtre active quand elle couvre tout son écran et
    /// n'est ni Weltero ni le bureau. "Bureau" sinon.
    /// </summary>
    public static string Current()
    {
        try
        {
            IntPtr w = GetForegroundWindow();
            if (w == IntPtr.Zero || w == GetShellWindow() || w == GetDesktopWindow()) return "Bureau";
            if (!GetWindowRect(w, out var r)) return "Bureau";
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (!GetMonitorInfo(MonitorFromWindow(w, 2), ref info)) return "Bureau";
            // La fenêtre doit couvrir tout l'écran où elle se trouve : plein écran ou fenêtré sans bordure.
            var m = info.Monitor;
            if (r.Left > m.Left || r.Top > m.Top || r.Right < m.Right || r.Bottom < m.Bottom) return "Bureau";

            GetWindowThreadProcessId(w, out uint pid);
            if (pid == Environment.ProcessId) return "Bureau";
            using var p = Process.GetProcessById((int)pid);
            if (p.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase)) return "Bureau";
            string? product = null;
            try { product = p.MainModule?.FileVersionInfo.ProductName; } catch { }
            return string.IsNullOrWhiteSpace(product) ? p.ProcessName : product.Trim();
        }
        catch { return "Bureau"; }
    }

    private static readonly string[] Reserved =
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" })];

    /// <summary>
    /// Les caractères que Windows refuse dans un nom deviennent des espaces, les espaces répétés se
    /// fondent, les espaces et points du bord partent. Vide ou réservé : "Jeu".
    /// </summary>
    public static string SafeName(string name)
    {
        var sb = new StringBuilder();
        foreach (char c in name ?? "")
            sb.Append(c < 32 || "<>:\"/\\|?*".Contains(c) ? ' ' : c);
        var text = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.');
        return text.Length == 0 || Reserved.Contains(text, StringComparer.OrdinalIgnoreCase) ? "Jeu" : text;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out Rect r);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr m, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
}
