/*
 * Maps each setting name to a getter and a putter that turn the typed values kept in the settings
 * object's Prefs (and, for "start at", its Start) into strings and back, optionally for one
 * avatar. The Switch, Choice and PerAvatar factories build the plain entries. Hand-written entries
 * handle numeric lists, where a stored number is shown as the nearest listed one, and the sentinel
 * values. Find splits a typed line into a setting and its argument, and Like offers the settings
 * whose names contain the first word. Themes and Fonts are read each time their choices are asked
 * for, so a new list from the viewer shows at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenraLin.Data;

/// <summary>
/// Every setting <c>pref</c> can show and change, by the name it has in the dialog -
/// one table for that and for the command line.
/// A setting is on, off or a value: the dialog draws <c>IsSwitch</c> as a checkbox
/// and <c>Choices</c> as a combo box, and the command line takes "on", "off" or a
/// value the same way. <c>PerAvatar</c> settings keep a list of avatars: checked
/// (<c>listedMeansOff</c> false) when the avatar is on it.
/// </summary>
public static class PrefSettings
{
    /// <summary>The skins the dialog can offer - the viewer supplies its own list.</summary>
    public static Func<IReadOnlyList<string>> Themes { get; set; } = () => Array.Empty<string>();

    /// <summary>The monospaced fonts the dialog can offer - the viewer supplies its own list.</summary>
    public static Func<IReadOnlyList<string>> Fonts { get; set; } = () => Array.Empty<string>();

    /// <summary>
    /// Produces the exact lowercase strings that the switch putters test for.
    /// </summary>
    private static string OnOff(bool b) => b ? "on" : "off";
    /// <summary>
    /// Formats numbers with the invariant culture, so what the dialog shows parses back through
    /// ToInt the same way in every locale.
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// int.Parse throws on text that is not a whole number, such as "loud", or that overflows int,
    /// so numeric putters expect one of the offered values or a valid integer.
    /// </summary>
    private static int ToInt(string s) => int.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Ignores the avatar argument. Put stores true only for exactly "on", so "off", "On" or any
    /// other string all store false.
    /// </summary>
    private static PrefSetting Switch(string name, string section, string help, Func<Preferences, bool> get,
                                       Action<Preferences, bool> put) => new()
    {
        Name = name, Section = section, Help = help, IsSwitch = true,
        Get = (s, _) => OnOff(get(s.Prefs)),
        Put = (s, _, v) => put(s.Prefs, v == "on")
    };

    /// <summary>
    /// The choices array is captured once. Put stores v as given, without checking it against the
    /// choices.
    /// </summary>
    private static PrefSetting Choice(string name, string section, string help, string[] choices,
                                       Func<Preferences, string> get, Action<Preferences, string> put) => new()
    {
        Name = name, Section = section, Help = help, Choices = () => choices,
        Get = (s, _) => get(s.Prefs),
        Put = (s, _, v) => put(s.Prefs, v)
    };

    /// <summary>
    /// The list holds the avatars in the non-default state. With listedMeansOff true, a listed
    /// avatar reads "off": if "A" is listed, Contains gives true, true != true is false, so Get
    /// returns "off". Without an avatar, Get returns "?" because there is no one to look up.
    /// </summary>
    private static PrefSetting PerAvatar(string name, string section, string help,
                                          Func<Preferences, List<string>> list, bool listedMeansOff) => new()
    {
        Name = name, Section = section, Help = help, IsSwitch = true, PerAvatar = true,
        Get = (s, agent) => agent == null ? "?" : OnOff(list(s.Prefs).Contains(agent) != listedMeansOff),
        Put = (s, agent, v) =>
        {
            // With no avatar Put changes nothing, which matches Get's "?".
            if (agent == null) return;
            // Edits go straight into the list the delegate returns.
            var l = list(s.Prefs);
            // Removing first and adding back at most once means repeated Puts with the same value
            // never add the avatar twice.
            l.Remove(agent);
            // For rlv (listedMeansOff false), v "on" gives true != false, so the avatar is added
            // and being listed means on.
            if ((v == "on") != listedMeansOff) l.Add(agent);
        }
    };

    /// <summary>
    /// Shared by friend notices and the five radar choices, so all six offer the same four answers.
    /// </summary>
    private static readonly string[] Notices = { "both", "chat", "popup", "off" };
    /// <summary>
    /// The stored size may be any number; the dialog shows the nearest of these.
    /// </summary>
    private static readonly int[] FontSizes = { 11, 12, 13, 14, 15, 16, 17, 18, 20, 22, 24 };
    /// <summary>
    /// Quick-view delays in milliseconds, also snapped to the nearest entry when shown.
    /// </summary>
    private static readonly int[] Delays = { 250, 500, 750, 1000, 1500, 2000 };
    /// <summary>
    /// Zero and -1 are sentinels that the popups entry shows as "default" and "until closed". Every
    /// other entry is a count of seconds.
    /// </summary>
    private static readonly int[] PopupSeconds = { 0, 5, 10, 15, 30, 60, 120, -1 };
    /// <summary>
    /// Update intervals in days. Get raises a stored value below 1 to 1 before picking the nearest
    /// entry.
    /// </summary>
    private static readonly int[] CheckDays = { 1, 2, 3, 7, 14, 30 };

    /// <summary>All of them, in the order the dialog shows them.</summary>
    public static readonly IReadOnlyList<PrefSetting> All = new List<PrefSetting>
    {
        new() { Name = "theme", Section = "Look", Help = "the color theme", Choices = () => Themes(),
                Get = (s, _) => s.Prefs.Theme, Put = (s, _, v) => s.Prefs.Theme = v },
        Choice("sort", "Panels", "sort new panels by name, type or date (newest first)",
               new[] { "name", "type", "date" }, p => p.DefaultSort, (p, v) => p.DefaultSort = v),
        new()
        {
            Name = "font size", Section = "Panels",
            Help = "the text's size in points (Ctrl+0 comes back to it after zooming)",
            Choices = () => FontSizes.Select(N).ToList(),
            Get = (s, _) => N(FontSizes.MinBy(f => Math.Abs(f - s.Prefs.FontSize))),
            Put = (s, _, v) =>
            {
                // Compares the pick with the size the dialog currently shows, not with the stored
                // size. If stored 19, 18 and 20 are equally near and MinBy keeps the first, 18.
                // Picking "18" keeps FontZoom, while picking "20" resets it to 0.
                if (ToInt(v) != FontSizes.MinBy(f => Math.Abs(f - s.Prefs.FontSize)))
                    s.Prefs.FontZoom = 0;
                // Stored only after the comparison, which needs the old size.
                s.Prefs.FontSize = ToInt(v);
            }
        },
        new()
        {
            Name = "font", Section = "Panels",
            Help = "the font for the panels, dialogs and chat (monospaced ones; \"default\" is MC's own)",
            Choices = () => Fonts().Prepend("default").ToList(),
            Get = (s, _) => s.Prefs.Font.Length == 0 ? "default" : s.Prefs.Font,
            Put = (s, _, v) => s.Prefs.Font = v == "default" ? "" : v
        },
        Switch("system folders first", "Panels", "keep system folders (Trash, Landmarks, Objects…) above your own",
               p => p.SystemFoldersFirst, (p, v) => p.SystemFoldersFirst = v),
        Switch("lynx motion", "Panels", "→ opens a folder, ← goes back up",
               p => p.LynxMotion, (p, v) => p.LynxMotion = v),
        Switch("wear replaces", "Panels", "Ctrl+W: Wear (replaces what's on the same layer or point) is the default, not Add",
               p => p.WearReplacesByDefault, (p, v) => p.WearReplacesByDefault = v),
        Switch("confirm wear", "Panels", "wearing an object: ask before taking off what's already on its attachment point",
               p => p.ConfirmWearReplace, (p, v) => p.ConfirmWearReplace = v),
        Switch("library", "Panels", "show the Library at the top level", p => p.ShowLibrary, (p, v) => p.ShowLibrary = v),
        Switch("quick view", "Panels", "pop up a preview when the cursor or mouse rests on a texture",
               p => p.QuickViewTextures, (p, v) => p.QuickViewTextures = v),
        new()
        {
            Name = "quick view delay", Section = "Panels", Help = "how long it rests first, in milliseconds",
            Choices = () => Delays.Select(N).ToList(),
            Get = (s, _) => N(Delays.MinBy(d => Math.Abs(d - s.Prefs.QuickViewDelayMs))),
            Put = (s, _, v) => s.Prefs.QuickViewDelayMs = ToInt(v)
        },
        Switch("confirm copy", "Confirm", "ask before copying (F5)", p => p.ConfirmCopy, (p, v) => p.ConfirmCopy = v),
        Switch("confirm delete", "Confirm", "ask before moving to Trash (F8)",
               p => p.ConfirmDelete, (p, v) => p.ConfirmDelete = v),
        Switch("confirm logout", "Confirm", "ask before logging out",
               p => p.ConfirmLogout, (p, v) => p.ConfirmLogout = v),
        new()
        {
            Name = "start at", Section = "Logging in", Help = "where avatars log in: their last location, or home",
            Choices = () => new[] { "last", "home" },
            Get = (s, _) => s.Start == "home" ? "home" : "last",
            Put = (s, _, v) => s.Start = v
        },
        Switch("menu at start", "Logging in", "open the F2 menu when MC starts and no avatar logs in by itself",
               p => p.UserMenuAtStart, (p, v) => p.UserMenuAtStart = v),
        Switch("review offline changes", "Logging in", "review changes made offline before they're sent",
               p => p.ReviewOfflineChanges, (p, v) => p.ReviewOfflineChanges = v),
        Switch("warn other viewer", "Logging in", "warn when another viewer is logged in as the same avatar",
               p => p.WarnOtherViewerSameAvatar, (p, v) => p.WarnOtherViewerSameAvatar = v),
        Switch("appear dressed", "Logging in", "appear dressed (as your graphical viewer left you), not as a cloud",
               p => p.ShowDressed, (p, v) => p.ShowDressed = v),
        Choice("notifications", "Chat", "quiet (counts only), normal (IMs, mentions, offers, notices) or everything",
               new[] { "quiet", "normal", "everything" }, p => p.Notifications, (p, v) => p.Notifications = v),
        new()
        {
            Name = "popups", Section = "Chat", Help = "how long pop-ups stay, in seconds (\"default\": as each kind asks)",
            Choices = () => PopupSeconds.Select(n => n switch { -1 => "until closed", 0 => "default", _ => N(n) }).ToList(),
            Get = (s, _) => s.Prefs.PopupSeconds switch { -1 => "until closed", 0 => "default", var n => N(n) },
            Put = (s, _, v) => s.Prefs.PopupSeconds = v switch { "default" => 0, "until closed" => -1, _ => ToInt(v) }
        },
        Choice("names", "Chat", "show people by display name, username, or both",
               new[] { "display", "user", "both" }, p => p.NameStyle, (p, v) => p.NameStyle = v),
        Switch("legacy names", "Chat", "legacy names (Pixel Moonbeam) instead of usernames (pixel.moonbeam)",
               p => p.LegacyNames, (p, v) => p.LegacyNames = v),
        Choice("friend notices", "Chat", "friends coming online and going offline: in local chat and a pop-up (both), chat, popup or off",
               Notices, p => p.FriendNotices, (p, v) => p.FriendNotices = v),
        Switch("payments in chat", "Chat", "L$ payments (in and out) as a line in local chat too",
               p => p.PaymentsInChat, (p, v) => p.PaymentsInChat = v),
        Switch("chat logs", "Chat", "keep chat and IM logs", p => p.KeepChatLogs, (p, v) => p.KeepChatLogs = v),
        PerAvatar("typing shown", "Chat", "show when others are typing (this avatar)",
                  p => p.TypingShowOff, listedMeansOff: true),
        PerAvatar("typing sent", "Chat", "let others see when this avatar is typing",
                  p => p.TypingSendOff, listedMeansOff: true),
        Switch("ask before links", "Links", "ask before opening a link that leaves Second Life (one that looks like a trick always asks)",
               p => p.AskBeforeLinks, (p, v) => p.AskBeforeLinks = v),
        Choice("radar chat in", "Radar", "someone comes into chat range: both, chat, popup or off",
               Notices, p => p.RadarChatArrive, (p, v) => p.RadarChatArrive = v),
        Choice("radar chat out", "Radar", "someone leaves chat range", Notices,
               p => p.RadarChatLeave, (p, v) => p.RadarChatLeave = v),
        Choice("radar region in", "Radar", "someone arrives in the region", Notices,
               p => p.RadarRegionArrive, (p, v) => p.RadarRegionArrive = v),
        Choice("radar region out", "Radar", "someone leaves the region", Notices,
               p => p.RadarRegionLeave, (p, v) => p.RadarRegionLeave = v),
        Choice("radar summary", "Radar", "on arriving somewhere: one line on who's there", Notices,
               p => p.RadarSummary, (p, v) => p.RadarSummary = v),
        Switch("radar borders", "Radar", "the radar reaches into neighboring regions, within 100 m",
               p => p.RadarBorders, (p, v) => p.RadarBorders = v),
        Switch("sounds", "Sounds", "notification sounds (the ones every avatar uses unless it has its own)",
               p => p.Sounds.On, (p, v) => p.Sounds.On = v),
        new()
        {
            Name = "sound volume", Section = "Sounds", Help = "their volume", Range = (0, 100),
            Get = (s, _) => N(s.Prefs.Sounds.Volume),
            Put = (s, _, v) => s.Prefs.Sounds.Volume = ToInt(v)
        },
        Switch("music autoplay", "Music", "play a parcel's music on arriving somewhere that has it",
               p => p.MusicAutoPlay, (p, v) => p.MusicAutoPlay = v),
        Switch("music media player", "Music", "open parcel music in your computer's media player instead of in MC",
               p => p.MusicInMediaPlayer, (p, v) => p.MusicInMediaPlayer = v),
        Switch("music in chat", "Music", "the station's name and each new song as a line in local chat",
               p => p.MusicInChat, (p, v) => p.MusicInChat = v),
        new()
        {
            Name = "music volume", Section = "Music", Help = "MC's player's volume", Range = (0, 100),
            Get = (s, _) => N(Math.Clamp(s.Prefs.MusicVolume, 0, 100)),
            Put = (s, _, v) => s.Prefs.MusicVolume = ToInt(v)
        },
        PerAvatar("rlv", "RLV", "this avatar's HUDs and relays may restrict, teleport and sit it (on: from its next login)",
                  p => p.RlvAvatars, listedMeansOff: false),
        PerAvatar("rlv wearing", "RLV", "…and change what it wears (experimental)",
                  p => p.RlvWearing, listedMeansOff: false),
        Switch("keep texts", "Offline", "keep notecard and script texts for offline reading and editing",
               p => p.KeepTexts, (p, v) => p.KeepTexts = v),
        Switch("keep textures", "Offline", "keep textures you've viewed, for offline viewing",
               p => p.KeepTextures, (p, v) => p.KeepTextures = v),
        Switch("check updates", "Updates", "look for a new version by itself",
               p => p.CheckUpdates, (p, v) => p.CheckUpdates = v),
        new()
        {
            Name = "check every", Section = "Updates", Help = "how often, in days",
            Choices = () => CheckDays.Select(N).ToList(),
            Get = (s, _) => N(CheckDays.MinBy(d => Math.Abs(d - Math.Max(1, s.Prefs.CheckUpdatesDays)))),
            Put = (s, _, v) => s.Prefs.CheckUpdatesDays = ToInt(v)
        },
        Choice("new version", "Updates", "when there's one: tell (you), download (then ask), or install (by itself at a quiet moment)",
               new[] { "tell", "download", "install" }, p => p.UpdateAction, (p, v) => p.UpdateAction = v)
    };

    /// <summary>A line like "music volume 30" → the setting and its argument.</summary>
    public static (PrefSetting Setting, string Value)? Find(string line)
    {
        // Splitting on spaces and rejoining trims the line and collapses runs of spaces, so "music
        // volume  30" matches "music volume". Tabs are not touched.
        line = string.Join(' ', line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Longest names are tried first, so "quick view delay 500" finds "quick view delay" rather
        // than "quick view" with the value "delay 500". The same holds for "font size" and "font".
        foreach (var s in All.OrderByDescending(s => s.Name.Length))
        {
            // A bare name matches with an empty value string.
            if (line.Equals(s.Name, StringComparison.OrdinalIgnoreCase)) return (s, "");
            // The trailing space stops "fonts" from matching "font". The value is the rest of the
            // line with its case kept, so "Music Volume 30" gives "30".
            if (line.StartsWith(s.Name + " ", StringComparison.OrdinalIgnoreCase))
                return (s, line[(s.Name.Length + 1)..]);
        }
        // Null when no setting name matches, either whole or as a prefix followed by a space.
        return null;
    }

    /// <summary>Settings whose name holds the line's first word (two letters or more).</summary>
    public static List<PrefSetting> Like(string line)
    {
        // Takes the text up to the first space; an empty or blank line gives "", which falls under
        // the length check.
        var first = line.Trim().Split(' ', 2)[0];
        // One letter returns nothing rather than nearly every setting. The match is a
        // case-insensitive substring anywhere, so "view" gives quick view, quick view delay,
        // review offline changes and warn other viewer.
        return first.Length < 2 ? new List<PrefSetting>()
            : All.Where(s => s.Name.Contains(first, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
