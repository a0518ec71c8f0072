using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;

namespace FenraLin.UI;

/// <summary>
/// Where each window was and how big, and which folder each of its panes showed, kept by a key
/// in windows.json, so a window opens again where the user left it.
/// </summary>
internal static class WindowPlaces
{
    /// <summary>What windows.json holds.</summary>
    sealed class Saved
    {
        /// <summary>Per window: x, y, width, height and 1 when maximized.</summary>
        public Dictionary<string, int[]> Places { get; set; } = new();
        /// <summary>Per window and pane ("main/left"): the folder shown, null for the list of roots.</summary>
        public Dictionary<string, string?> Folders { get; set; } = new();
    }

    static Saved? _saved;
    /// <summary>The key each remembered window goes by.</summary>
    static readonly Dictionary<Window, string> Keys = new();

    static string FilePath => Path.Combine(AppInfo.DataDir, "windows.json");

    static Saved State
    {
        get
        {
            if (_saved is not null) return _saved;
            try { _saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)); }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
            // A missing or unreadable file starts with nothing kept; windows open where they would anyway.
            return _saved ??= new();
        }
    }

    /// <summary>Puts the window where it was last closed under this key, and keeps its place when it closes.</summary>
    public static void Remember(Window w, string key)
    {
        Keys[w] = key;
        if (State.Places.TryGetValue(key, out var p) && p.Length == 5 && p[2] > 0 && p[3] > 0)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Position = new PixelPoint(p[0], p[1]);
            w.Width = p[2];
            w.Height = p[3];
            if (p[4] == 1) w.WindowState = WindowState.Maximized;
        }
        w.Closing += (_, _) =>
        {
            // A maximized or minimized window keeps the normal place it had before, so only the state is new.
            var maximized = w.WindowState == WindowState.Maximized;
            if (w.WindowState == WindowState.Normal)
                State.Places[key] = new[] { w.Position.X, w.Position.Y, (int)w.Width, (int)w.Height, 0 };
            else if (State.Places.TryGetValue(key, out var was) && was.Length == 5)
                was[4] = maximized ? 1 : 0;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(State)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best-effort: the window opens at its default place next time
            }
        };
    }

    /// <summary>A pane of the window now shows this folder (null: the list of roots); kept when the window closes.</summary>
    public static void CurrentChanged(Window w, string paneId, string? folder) =>
        State.Folders[Keys.GetValueOrDefault(w, w.GetType().Name) + "/" + paneId] = folder;
}
