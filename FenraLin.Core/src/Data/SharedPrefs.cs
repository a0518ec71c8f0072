using System;

namespace FenraLin.Data;

/// <summary>
/// Preferences shared by every open settings. The viewer sets <see cref="Get"/> and
/// <see cref="Save"/>; <see cref="Change"/> edits them, saves them and applies them.
/// </summary>
public static class SharedPrefs
{
    /// <summary>The live instance.</summary>
    public static Func<Preferences> Get { get; set; }

    /// <summary>Writes them back.</summary>
    public static Action Save { get; set; }

    /// <summary>Edit them, then <see cref="Save"/> if the viewer set one and apply
    /// the shared values. False if there's nothing to edit.</summary>
    public static bool Change(Action<Preferences> edit)
    {
        // Nothing happens while the viewer has not set Get or it returns null.
        if (Get?.Invoke() is not { } prefs) return false;
        edit(prefs);
        // Saving comes before applying, so a throw while applying leaves the edit already saved.
        Save?.Invoke();
        prefs.ApplyShared();
        return true;
    }
}
