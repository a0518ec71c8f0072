using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>
/// The sound cues: which events there are, the role (a sound file's name) each plays, the built-in
/// themes and the user's own, and how a sound reference is read. A reference is "theme/role" (a
/// user theme's name starts "user/") or "file:" and a sound of the user's own in <see cref="CustomDir"/>.
/// </summary>
internal static class Sounds
{
    /// <summary>One event as Preferences → Sounds lists it.</summary>
    public sealed record EventInfo(SoundEvent Event, string Group, string Label, string Role);

    /// <summary>Every event, in the page's order and groups.</summary>
    public static readonly IReadOnlyList<EventInfo> Events = new EventInfo[]
    {
        new(SoundEvent.ImNew, "Messages", "Someone opens an IM to you", "message"),
        new(SoundEvent.ImMessage, "Messages", "An IM in an open conversation", "message"),
        new(SoundEvent.Conference, "Messages", "A conference invitation or line", "message"),
        new(SoundEvent.Mention, "Messages", "Your name said in chat", "mention"),
        new(SoundEvent.GroupChat, "Messages", "A line in group chat", "chat"),
        new(SoundEvent.LocalChat, "Messages", "A line in local chat", "chat"),
        new(SoundEvent.ObjectMessage, "Messages", "An object talks to you", "chat"),
        new(SoundEvent.FriendOnline, "People", "A friend logs in", "friend"),
        new(SoundEvent.FriendOffline, "People", "A friend logs out", "friend"),
        new(SoundEvent.FriendshipEnded, "People", "A friendship ends", "alert"),
        new(SoundEvent.RadarArrive, "People", "Someone arrives nearby", "radar"),
        new(SoundEvent.RadarLeave, "People", "Someone leaves", "radar"),
        new(SoundEvent.TeleportOffer, "Offers", "A teleport offer", "offer"),
        new(SoundEvent.TeleportRequest, "Offers", "A teleport request", "offer"),
        new(SoundEvent.InventoryOffer, "Offers", "An inventory offer", "offer"),
        new(SoundEvent.FriendshipOffer, "Offers", "A friendship offer", "offer"),
        new(SoundEvent.GroupInvite, "Offers", "A group invitation", "offer"),
        new(SoundEvent.GroupNotice, "Offers", "A group notice", "offer"),
        new(SoundEvent.ScriptMenu, "Objects", "An object's menu", "alert"),
        new(SoundEvent.ScriptPermission, "Objects", "An object asks for permissions", "alert"),
        new(SoundEvent.WebLink, "Objects", "An object offers a web page", "alert"),
        new(SoundEvent.MoneyIn, "Money", "Money comes in", "money"),
        new(SoundEvent.MoneyOut, "Money", "Money goes out", "money"),
        new(SoundEvent.GridAlert, "Session and travel", "A message from the grid", "alert"),
        new(SoundEvent.LoggedIn, "Session and travel", "Logged in", "login"),
        new(SoundEvent.Disconnected, "Session and travel", "Logged out or disconnected", "logout"),
        new(SoundEvent.TeleportArrived, "Session and travel", "A teleport arrives", "teleport"),
        new(SoundEvent.TeleportFailed, "Session and travel", "A teleport fails", "failed"),
        new(SoundEvent.RegionArrive, "Session and travel", "You cross into a region", "teleport"),
        new(SoundEvent.RegionLeave, "Session and travel", "You leave a region", "teleport"),
    };

    /// <summary>The sound files a theme has, one per role.</summary>
    public static readonly IReadOnlyList<string> Roles = Events.Select(e => e.Role).Distinct().ToList();

    /// <summary>The themes that ship inside the program (their sounds are resources).</summary>
    static readonly (string Name, string Label)[] BuiltInThemes = { ("norton", "Norton") };

    /// <summary>Where the user's own sounds are kept.</summary>
    public static string CustomDir => Path.Combine(AppInfo.DataDir, "sounds");

    /// <summary>Where the user's own themes are, one folder each.</summary>
    public static string ThemesDir => Path.Combine(CustomDir, "themes");

    public static EventInfo Info(SoundEvent e) => Events.First(i => i.Event == e);

    /// <summary>The reference to a theme's sound for a role.</summary>
    public static string BuiltIn(string theme, string role) => theme + "/" + role;

    /// <summary>A theme reference's theme and role, or null when it is none.</summary>
    public static (string Theme, string Name)? Split(string reference)
    {
        // The role is after the last slash, so a user theme's "user/" stays in the theme.
        var at = reference.LastIndexOf('/');
        return at <= 0 || at == reference.Length - 1 ? null : (reference[..at], reference[(at + 1)..]);
    }

    /// <summary>The built-in themes, then the user's own (each folder in <see cref="ThemesDir"/>).</summary>
    public static List<(string Name, string Label)> AllThemes()
    {
        var all = BuiltInThemes.ToList();
        if (Directory.Exists(ThemesDir))
            all.AddRange(Directory.GetDirectories(ThemesDir).Select(Path.GetFileName).OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => ("user/" + n, n + " (yours)")));
        return all;
    }

    /// <summary>A theme's name as the user knows it.</summary>
    public static string ThemeName(string theme) =>
        theme.StartsWith("user/", StringComparison.Ordinal) ? theme["user/".Length..]
        : BuiltInThemes.FirstOrDefault(t => t.Name == theme).Label ?? theme;

    /// <summary>A user theme's file for a role, in any of the sound formats, or null when it has none.</summary>
    public static string? UserThemeFile(string themesDir, string theme, string name)
    {
        var dir = Path.Combine(themesDir, theme["user/".Length..]);
        return SoundFiles.Extensions.Select(e => Path.Combine(dir, name + e)).FirstOrDefault(File.Exists);
    }

    /// <summary>How a sound reference reads in a picker.</summary>
    public static string Describe(string reference) =>
        reference.StartsWith("file:", StringComparison.Ordinal) ? "Yours: " + reference["file:".Length..]
        : Split(reference) is { } p ? $"{ThemeName(p.Theme)}: {p.Name}" : reference;

    /// <summary>The sounds an avatar uses: its own when it has them, else the shared ones.</summary>
    public static SoundSettings For(Preferences p, string agentId) =>
        p.AvatarSounds.TryGetValue(agentId ?? "", out var own) ? own : p.Sounds;

    /// <summary>The sound an event plays in these settings, or null for none.</summary>
    public static string? Resolve(SoundSettings set, SoundEvent e)
    {
        if (!set.On || !set.IsOn(e)) return null;
        // A chosen "" is no sound; no choice is the theme's sound for the event's role.
        if (set.Chosen.TryGetValue(e.ToString(), out var chosen)) return chosen.Length == 0 ? null : chosen;
        return BuiltIn(set.Theme, Info(e).Role);
    }
}
