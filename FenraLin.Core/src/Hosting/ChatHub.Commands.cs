/*
 * Builds the chat hub's command table once and dispatches typed commands through it, together with
 * the window's own list. CommandAsync splits a line into its lowercased first word and the trimmed
 * rest. It looks the word up in both lists and runs the entry's Run with a CommandCall. /help
 * reads the same two lists. The hooks declared here let commands hand work such as giving,
 * profiles and outfits to the shell.
 */
namespace FenraLin.Hosting;

using FenraLin.Net;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;

using System.Threading.Tasks;

/// <summary>
/// The commands: which method runs for each word, /help, and the shell's hooks
/// some of them call out to.
/// </summary>
public sealed partial class ChatHub
{
    /// <summary>
    /// A /give: the person, their name, and the thing typed before " to " (null when none).
    /// The shell gives and answers.
    /// </summary>
    public Func<UUID, string, string?, Task<string?>>? Give { get; set; }

    /// <summary>/profile: the shell shows that person's profile.</summary>
    public Func<UUID, string, Task>? ShowProfile { get; set; }

    /// <summary>/outfit: the shell shows what someone wears; without it the outfit is described in text.</summary>
    public Func<UUID, string, Task>? ShowOutfit { get; set; }

    /// <summary>/stream: parcel music start/stop/volume; the reply to show.</summary>
    public Func<string, string>? Music { get; set; }

    /// <summary>The window's own commands: /help and the command line look in these too.</summary>
    public CommandList? WindowCommands { get; set; }

    // --- commands -------------------------------------------------------

    /// <summary>The chat's own commands, built once.</summary>
    public CommandList Commands => _commands ??= BuildCommands();

    private async Task<string?> CommandAsync(Conversation c, string text)
    {
        // The line splits at its first space: "/pay Ann 50" gives the word "/pay" and the rest
        // "Ann 50". A line with no space has an empty rest. Only the word is lowercased.
        var cut = text.IndexOf(' ');
        var word = (cut < 0 ? text : text[..cut]).ToLowerInvariant();
        var rest = cut < 0 ? "" : text[(cut + 1)..].Trim();
        var run = CommandList.Find(word, new[] { Commands, WindowCommands })?.Run;
        // A word found in neither list, or an entry without Run, gets the same unknown-command
        // reply.
        if (run == null) return "Unknown command " + word + ". /help lists them.";
        return await run(new CommandCall(c, word, rest, text));
    }

    private string HelpText(string rest)
    {
        // With no argument, help lines from both lists are joined with newlines. Otherwise only
        // the argument's first word is looked up, so extra words are ignored.
        if (rest.Trim().Length == 0) return string.Join("\n", CommandList.HelpLines(new[] { Commands, WindowCommands }));
        return CommandList.HelpFor(rest.Trim().Split(' ')[0], new[] { Commands, WindowCommands })
            ?? "No command called " + rest.Trim() + ". /help lists them.";
    }

    private CommandList BuildCommands()
    {
        // Entries with no Run (/me, /5, /shout, /whisper) exist for help and lookup.
        // RunCommandAsync handles those words before it calls CommandAsync.
        var list = new CommandList();
        list.Add(new Command { Name = "/me", Usage = "…", Subject = "Chat", Help = "an emote: \"/me waves\" shows as \"Name waves\" (in the chat window too)" });
        list.Add(new Command { Name = "/5", Usage = "…", Subject = "Chat", Help = "say on channel 5 (for scripts and HUDs), or any number; /5stop works too (in the chat window too)" });
        // Aliases such as /s, /w, /? and /go find the same entry as the full name.
        list.Add(new Command { Name = "/shout", Aliases = new[] { "/s" }, Usage = "…", Subject = "Chat", Help = "louder local chat, 100 m (in the chat window too)" });
        list.Add(new Command { Name = "/whisper", Aliases = new[] { "/w" }, Usage = "…", Subject = "Chat", Help = "quieter local chat, 10 m (in the chat window too)" });
        // /help runs HelpText, which reads Commands again. By then the lazily built list already
        // exists.
        list.Add(new Command { Name = "/help", Aliases = new[] { "/?" }, Usage = "[name]", Subject = "FenraLin", Help = "this list, or more about one command", Run = C_Help });
        list.Add(new Command { Name = "/log", Subject = "Chat", Help = "open this avatar's chat logs folder", Run = C_Log });
        list.Add(new Command { Name = "/im", Usage = "First Last", Subject = "Chat", Help = "start an IM", Run = C_Im });
        list.Add(new Command { Name = "/conf", Usage = "A, B, …", Subject = "Chat", Help = "start a conference with these people (also: mark friends, F7)", Run = C_Conf });
        list.Add(new Command { Name = "/join", Usage = "group", Subject = "Chat", Help = "open a group's chat (part of its name)", Run = C_Join });
        list.Add(new Command { Name = "/leave", Usage = "group", Subject = "Chat", Help = "leave a group's chat (part of its name) until someone speaks again", Run = C_Leave });
        list.Add(new Command { Name = "/mute", Usage = "group", Subject = "Chat", Help = "mute a group's chat for good (still logged; your other viewers mute it too)", Run = C_Mute });
        list.Add(new Command { Name = "/unmute", Usage = "group", Subject = "Chat", Help = "unmute a group's chat", Run = C_Unmute });
        list.Add(new Command { Name = "/groups", Usage = "on or off", Subject = "Chat", Help = "every group chat off (only IMs and conferences), or back on", Run = C_Groups });
        list.Add(new Command { Name = "/lure", Usage = "First Last [message]", Subject = "People", Help = "offer someone a teleport to you", Run = C_Lure });
        list.Add(new Command { Name = "/request", Usage = "First Last [message]", Subject = "People", Help = "ask someone for a teleport to them", Run = C_Request });
        list.Add(new Command { Name = "/pay", Usage = "name [L$] [why]", Subject = "People", Help = "pay someone, or a nearby object by its name (always asks first, showing your balance before and after)", Run = C_Pay });
        list.Add(new Command { Name = "/give", Usage = "[thing to] First Last", Subject = "People", Help = "give someone something from the inventory by name (/give Shopping list to First Last), or alone with the name, what's marked in a panel (asks first)", Run = C_Give });
        list.Add(new Command { Name = "/profile", Usage = "[name]", Subject = "People", Help = "someone's profile (alone, or /profile me: yours)", Run = C_Profile });
        list.Add(new Command { Name = "/outfit", Usage = "name", Subject = "People", Help = "what someone in the region is wearing: each attachment's point, name and creator", Run = C_Outfit });
        list.Add(new Command { Name = "/block", Usage = "[name]", Subject = "People", Help = "block them (in an IM: that person); nothing from them shows", Run = C_Block });
        list.Add(new Command { Name = "/unblock", Usage = "[name]", Subject = "People", Help = "unblock them", Run = C_Unblock });
        list.Add(new Command { Name = "/tp", Aliases = new[] { "/go" }, Usage = "SLURL or region", Subject = "Places", Help = "teleport there (asks first)", Run = C_Tp });
        list.Add(new Command { Name = "/walk", Usage = "x y, a name, or stop", Subject = "Places", Help = "walk to a spot in the region, or to someone or something nearby, in a straight line (it stops if something's in the way)", Run = C_Walk });
        list.Add(new Command { Name = "/face", Usage = "north, 90, left, name…", Subject = "Places", Help = "turn your avatar (n ne e … nw, degrees, left, right, around, or toward someone); alone: which way you face", Run = C_Face });
        list.Add(new Command { Name = "/anim", Usage = "name", Subject = "Places", Help = "play an animation in world: a built-in one (dance1, hello, bow…) or one of yours by name; /anim stop name stops it", Run = C_Anim });
        // /radar has no separate method: the static Radar reply is wrapped in a finished task.
        list.Add(new Command { Name = "/radar", Usage = "borders on or off", Subject = "Places", Help = "the radar lists people in neighboring regions within 100 m too, or only this region's", Run = x => Tell(Radar(x.Rest)) });
        list.Add(new Command { Name = "/stream", Usage = "[stop, volume 40]", Subject = "Places", Help = "play or stop the parcel's music (as Ctrl+P), or MC's player's volume", Run = C_Stream });
        return list;
    }
}
