/*
 * These are the bodies of the typed commands. Each takes a CommandCall and returns a reply to
 * show, or null when there is nothing to add. Person lookups go through FindPersonAsync (grid
 * search, then the people directory when several match). PersonThenAsync also splits a name from
 * the words after it. Group lookups go through GroupNamedAsync over the avatar's own groups. The
 * shell hooks Pay, Give, ShowProfile and TeleportTo are optional: when one is null, its command
 * does its checks and returns null.
 */
using System.Globalization;
using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>
/// What the typed commands run, and the lookups they share (people, groups, amounts):
/// <see cref="ChatHub.Commands"/> only says which method runs for each word.
/// </summary>
public sealed partial class ChatHub
{
    private async Task<string?> C_Im(CommandCall x)
    {
        // Rest shorter than two characters gets the usage reply, and no grid search is made.
        if (x.Rest.Length < 2) return "Who? /im First Last";
        var (match, all) = await FindPersonAsync(x.Rest);
        if (all.Count == 0) return "Nobody found for \"" + x.Rest + "\".";
        // FindPersonAsync gives a zero key when people were found but none could be picked, so up
        // to ten of their names are listed.
        if (match.Key == UUID.Zero) return "Several match: " + string.Join(", ", all.Values.Take(10)) + ". Type the whole name.";
        OpenIm(match.Key, match.Value);
        return null;
    }

    private async Task<string?> C_Conf(CommandCall x)
    {
        // Names are separated by commas, and empty pieces from stray commas are dropped. Fewer
        // than two names is refused here, matching the minimum StartConferenceAsync checks again.
        var who = x.Rest.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (who.Length < 2) return "Who? /conf First Last, Second Person, …";
        var invited = new List<(UUID, string)>();
        foreach (var name in who)
        {
            // Names are resolved in order. The first one that is missing or ambiguous ends the
            // command before any conference is started.
            var (match, all) = await FindPersonAsync(name);
            if (match.Key == UUID.Zero) return all.Count == 0 ? "Nobody found for \"" + name + "\"."
                : $"\"{name}\" matches several: {string.Join(", ", all.Values.Take(8))}.";
            invited.Add((match.Key, match.Value));
        }
        return await StartConferenceAsync(invited);
    }

    private async Task<string?> C_Join(CommandCall x)
    {
        if (x.Rest.Length < 2) return "Which group? /join <part of its name>";
        var (groupId, groupName, groupHit) = await GroupNamedAsync(x.Rest);
        // A non-null third value is the reply for no match or several matches. The id is only
        // meaningful when it is null.
        if (groupHit != null) return groupHit;
        OpenGroup(groupId, groupName);
        return null;
    }

    private async Task<string?> C_Leave(CommandCall x)
    {
        var c = x.Conversation;
        // In a group tab with nothing typed, that tab's group is left. A typed name, or any other
        // kind of tab, looks the group up by name instead.
        if (c.Kind != ConversationKind.Group || x.Rest.Length > 0)
        {
            if (x.Rest.Length < 2) return "Which group? /leave <part of its name>";
            var (gid, gname, ghit) = await GroupNamedAsync(x.Rest);
            if (ghit != null) return ghit;
            // The group's existing conversation is used when Find has it. Otherwise Get is called
            // with the group's kind, name, id and title, so c has a title for the reply below.
            c = Find("group:" + gid) ?? Get("group:" + gid, ConversationKind.Group, gname, gid, "Group - " + gname);
        }
        Session.LeaveGroupChat(c.Id);
        // Without a window, the conversation is closed directly instead of through its tab.
        if (Window != null) Window.CloseTab(c); else Close(c);
        return "Left " + c.Title + "'s chat (until someone speaks there again).";
    }

    private Task<string?> C_Mute(CommandCall x) => MuteAsync(x.Conversation, x.Rest, true);

    private Task<string?> C_Unmute(CommandCall x) => MuteAsync(x.Conversation, x.Rest, false);

    private Task<string?> C_Groups(CommandCall x)
    {
        // Only the first word counts, lowercased. Anything other than on or off just reports the
        // current setting and changes nothing.
        var s = x.Rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant();
        if (s is not ("off" or "on")) return Tell(Settings.GroupsOff
            ? "Group chats are off. /groups on brings them back." : "Group chats are on. /groups off turns them all off.");
        SetGroupsOff(s == "off");
        return Tell(s == "off" ? "All group chats are off: only IMs and conferences come through (still logged). /groups on undoes it."
                               : "Group chats are back on (the ones you'd muted stay muted).");
    }

    private async Task<string?> C_Lure(CommandCall x)
    {
        var (person, name, message, err) = await PersonThenAsync(x, "/lure");
        if (err != null) return err;
        // An empty message becomes an invitation naming the current region.
        Session.OfferTeleport(person, message.Length > 0 ? message : "Join me in " + Session.RegionName + "!");
        return "(teleport offered to " + name + ")";
    }

    private async Task<string?> C_Request(CommandCall x)
    {
        // The RLV restriction is checked before the name lookup, so a blocked request makes no
        // grid search.
        if (Session.Rlv.Blocks("tprequest")) return "Requesting teleports is blocked by " + Session.Rlv.Holder("tprequest") + " (RLV).";
        var (person, name, message, err) = await PersonThenAsync(x, "/request");
        if (err != null) return err;
        Session.RequestTeleport(person, message.Length > 0 ? message : "May I come to you?");
        return "(teleport requested from " + name + ")";
    }

    private async Task<string?> C_Pay(CommandCall x)
    {
        var words = x.Rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The first word that parses as an amount splits the line: the words before it are the
        // payee and the words after it the reason. For "Ann Lee L$50 for the lamp", at is 2, the
        // payee is "Ann Lee", the amount 50 and the reason "for the lamp". With no amount, at is
        // -1, the whole line is the payee and the amount is 0.
        var at = Array.FindIndex(words, w => Amount(w) != null);
        var who = x with { Rest = at < 0 ? x.Rest : string.Join(' ', words.Take(at)) };
        var amount = at < 0 ? 0 : Amount(words[at])!.Value;
        // whole: true makes every word before the amount the name, instead of trying two words and
        // then one.
        var (person, name, _, err) = await PersonThenAsync(who, "/pay", whole: true);
        if (err != null && x.Conversation?.Kind != ConversationKind.Im) // a person: what the grid answers by name; else, whatever's nearby by the name
        {
            // With no name typed, or no PayNearby hook, the person lookup's own error is the
            // reply.
            if (who.Rest.Length == 0 || PayNearby == null) return err;
            var (paid, note) = await PayNearby(who.Rest, amount);
            return paid ? note : "Nobody, and nothing nearby, is called \"" + who.Rest + "\". /pay First Last 50, or an object's name.";
        }
        if (err != null) return err;
        // The reason is empty when no amount word was found.
        if (Pay != null) await Pay(person, name, amount, at < 0 ? "" : string.Join(' ', words.Skip(at + 1)));
        return null;
    }

    private async Task<string?> C_Give(CommandCall x)
    {
        // "thing to First Last": what's before the last " to " is the thing, the rest the person.
        string? what = null;
        // The last " to " splits the line, so a thing whose name contains " to " keeps it: "Back
        // to school kit to Ann Lee" gives the thing "Back to school kit" and the person "Ann Lee".
        // Since to must be above zero, a match at the very start is ignored, and the whole line
        // stays the person with no thing.
        var to = x.Rest.LastIndexOf(" to ", StringComparison.OrdinalIgnoreCase);
        if (to > 0)
        {
            what = x.Rest[..to].Trim();
            x = x with { Rest = x.Rest[(to + 4)..].Trim() };
        }
        var (person, name, _, err) = await PersonThenAsync(x, "/give", whole: true);
        // A lookup error wins. Otherwise the Give hook gives the reply, or null when the hook is
        // unset.
        return err ?? (Give != null ? await Give(person, name, what) : null);
    }

    private async Task<string?> C_Profile(CommandCall x)
    {
        var convo = x.Conversation;
        // "me" is cleared to an empty name, so it takes the same path as a bare /profile below.
        if (x.Rest.Equals("me", StringComparison.OrdinalIgnoreCase)) x = x with { Rest = "" };
        if (x.Rest.Length == 0) // alone: the chat's person (or yourself)
        {
            // In an IM, the partner's key and the tab's title are used. Elsewhere, the signed-in
            // avatar's key and name are used.
            var (person, name) = convo.Kind == ConversationKind.Im
                ? (convo.Id, convo.Title) : (Session.AgentId, Session.AvatarName);
            if (ShowProfile != null) await ShowProfile(person, name);
            return null;
        }
        var (match, all) = await FindPersonAsync(x.Rest);
        if (match.Key == UUID.Zero) return all.Count == 0 ? "Nobody found for \"" + x.Rest + "\"."
            : "Several match: " + string.Join(", ", all.Values.Take(10)) + ".";
        if (ShowProfile != null) await ShowProfile(match.Key, match.Value);
        return null;
    }

    private Task<string?> C_Outfit(CommandCall x) => OutfitAsync(x.Rest);

    private Task<string?> C_Block(CommandCall x) => BlockAsync(x.Conversation, x.Rest, true);

    private Task<string?> C_Unblock(CommandCall x) => BlockAsync(x.Conversation, x.Rest, false);

    private async Task<string?> C_Tp(CommandCall x)
    {
        var slurl = Slurl.TryParse(x.Rest);
        if (slurl == null) return x.Rest.Length == 0 ? "Where to? /tp a SLURL or a region name." : "That isn't a SLURL or region name.";
        if (TeleportTo != null) await TeleportTo(slurl);
        return null;
    }

    private async Task<string?> C_Walk(CommandCall x) => (await WalkAsync(x.Rest)).Reply;

    private Task<string?> C_Face(CommandCall x) => FaceAsync(x.Rest);

    private async Task<string?> C_Anim(CommandCall x)
    {
        var rest = x.Rest;
        // "stop" counts only when a space follows it. A bare "/anim stop" has its rest trimmed, so
        // it is looked up as an animation named stop.
        var stop = rest.StartsWith("stop ", StringComparison.OrdinalIgnoreCase);
        var name = (stop ? rest[5..] : rest).Trim();
        if (name.Length == 0) return "/anim dance1 plays an animation in world (built in, or one of yours by name); /anim stop dance1 stops it.";
        var (asset, shown, why) = Gestures.Animation(name, Model());
        // A non-null why from Gestures.Animation ends the command with that reply, and nothing
        // plays or stops.
        if (why != null) return why;
        // Stopping is not awaited; playing is awaited.
        if (stop) Session.StopAnimation(asset);
        else await Session.PlayAnimationAsync(asset);
        return (stop ? "Stopped" : "Playing") + " " + shown + ".";
    }

    private Task<string?> C_Stream(CommandCall x) => Tell(Music != null ? Music(x.Rest) : "Headless MC plays no sound: parcel music plays in MC's window.");

    // --- lookups --------------------------------------------------------

    private async Task<string?> MuteAsync(Conversation c, string rest, bool mute)
    {
        // The mute state is the group's mode. "always" means muted, and unmuting sets "quiet", not
        // whatever mode the group had before it was muted.
        var cmd = mute ? "/mute" : "/unmute";
        UUID group;
        string name;
        // A group tab with nothing typed uses its own group. Otherwise at least two characters are
        // needed to look a group up by name.
        if (c.Kind == ConversationKind.Group && rest.Length == 0) (group, name) = (c.Id, c.Title);
        else
        {
            if (rest.Length < 2) return "Which group? " + cmd + " <part of its name> (to block a person: /block).";
            var (id, found, why) = await GroupNamedAsync(rest);
            if (why != null) return why;
            (group, name) = (id, found);
        }
        // When mute equals "already always", there is nothing to change. Muting a group already
        // set to always, or unmuting one in any other mode, only gets a note.
        if (mute == (GroupMode(group) == "always")) return mute ? name + " is already muted." : name + " isn't muted.";
        SetGroupMode(group, name, mute ? "always" : "quiet");
        return mute ? name + " is muted for good (still logged; your other viewers mute it too). /unmute undoes it."
                    : name + " is unmuted (quiet: a count only).";
    }

    /// <summary>One of your groups by part of its name: an exact name wins, else the only match.</summary>
    private async Task<(UUID Id, string Name, string? Why)> GroupNamedAsync(string rest)
    {
        // The avatar's groups are filtered by a case-insensitive substring of their names.
        var matching = (await Session.LearnGroupsAsync()).Where(g => g.Name.Contains(rest, StringComparison.OrdinalIgnoreCase)).ToList();
        // An exact name wins even among several matches; otherwise only a single substring match
        // is accepted. With groups "Art" and "Art Club", typing "Art" picks "Art". With only "Art
        // Club" and "Art Lovers", it lists both.
        var hit = matching.FirstOrDefault(g => g.Name.Equals(rest, StringComparison.OrdinalIgnoreCase));
        if (hit.ID == UUID.Zero && matching.Count == 1) hit = matching[0];
        // A default group record has a zero ID, which is what marks no pick here.
        if (hit.ID != UUID.Zero) return (hit.ID, hit.Name, null);
        return (UUID.Zero, "", matching.Count == 0 ? "You're not in a group matching \"" + rest + "\"."
            : "Several match: " + string.Join(", ", matching.Take(10).Select(g => g.Name)) + ".");
    }

    /// <summary>An amount of L$: "50" or "L$50".</summary>
    public static int? Amount(string word)
        => int.TryParse(word.Replace("L$", "", StringComparison.OrdinalIgnoreCase), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n : null;

    /// <summary>
    /// The person a command is for and what follows the name: in an IM, that IM's person;
    /// else two words, then one, are tried as the name (<paramref name="whole"/>: all of it).
    /// </summary>
    private async Task<(UUID Id, string Name, string Remaining, string? Error)> PersonThenAsync(CommandCall x, string cmd, bool whole = false)
    {
        var c = x.Conversation;
        // In an IM, the partner is the person and all of Rest is left over, so "/lure come over"
        // in an IM sends "come over" as the message.
        if (c != null && c.Kind == ConversationKind.Im) return (c.Id, c.Title, x.Rest, null);
        var words = x.Rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return (UUID.Zero, "", "", "Who? " + cmd + " First Last");
        // This chooses how many words to try as the name. whole takes every word. Otherwise it
        // tries two words and then one, except when the first word contains a dot, as in ann.lee,
        // which is tried alone. For "Ann Lee see you", "Ann Lee" is tried first, leaving "see
        // you".
        int[] tries = whole ? new[] { words.Length }
            : words.Length >= 2 && !words[0].Contains('.') ? new[] { 2, 1 } : new[] { 1 };
        foreach (var n in tries)
        {
            var name = string.Join(' ', words.Take(n));
            var (match, _) = await FindPersonAsync(name);
            // A hit must also pass SameName against the typed words. Otherwise the loop goes on to
            // the shorter try.
            if (match.Key != UUID.Zero && SameName(match.Value, name))
                return (match.Key, match.Value, string.Join(' ', words.Skip(n)), null);
        }
        // The error quotes the first, longest name that was tried.
        var tried = whole ? x.Rest : string.Join(' ', words.Take(tries[0]));
        return (UUID.Zero, "", "", $"Nobody called \"{tried}\". Type the whole name: {cmd} First Last");
    }

    /// <summary>The same name, dots for spaces and " Resident" aside.</summary>
    public static bool SameName(string found, string typed)
    {
        // Dots become spaces, and a trailing " Resident" (nine characters) is cut from both names.
        // So "ann.lee" matches "Ann Lee" and "Bob" matches "Bob Resident", ignoring case.
        typed = typed.Trim().Replace('.', ' ');
        if (typed.EndsWith(" Resident", StringComparison.OrdinalIgnoreCase)) typed = typed[..^9].TrimEnd();
        if (found.EndsWith(" Resident", StringComparison.OrdinalIgnoreCase)) found = found[..^9].TrimEnd();
        return string.Equals(found, typed, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string?> BlockAsync(Conversation c, string rest, bool block)
    {
        var cmd = block ? "/block" : "/unblock";
        UUID who;
        string name;
        if (rest.Length == 0)
        {
            // A bare /block or /unblock works only in an IM, where it means the partner.
            if (c.Kind != ConversationKind.Im) return "Who? " + cmd + " First Last (or use it in an IM).";
            (who, name) = (c.Id, c.Title);
        }
        else
        {
            // Someone who spoke here by that name, else an object that did, else the grid's search.
            var person = c.Lines.LastOrDefault(l => !l.IsOwn && !l.IsObject && string.Equals(l.FromName, rest, StringComparison.OrdinalIgnoreCase));
            // An object is looked for only when no person spoke here by that name, and only among
            // lines with a nonzero sender key.
            var thing = person == null
                ? c.Lines.LastOrDefault(l => l.IsObject && l.FromId != UUID.Zero && string.Equals(l.FromName, rest, StringComparison.OrdinalIgnoreCase))
                : null;
            if (thing != null)
            {
                if (block == Session.IsBlocked(thing.FromId)) return block ? thing.FromName + " is already blocked." : thing.FromName + " isn't blocked.";
                // Objects are blocked with the third argument true; people below are blocked with
                // false.
                if (block) Session.Block(thing.FromId, thing.FromName, true); else Session.Unblock(thing.FromId, thing.FromName);
                return block ? $"The object {thing.FromName} is blocked: nothing from it will show. /unblock {thing.FromName} undoes it."
                             : thing.FromName + " is unblocked.";
            }
            // A person who spoke here gives their key and name as shown in the line. Otherwise the
            // grid's avatar search is tried, and the typed name is kept as the label.
            if (person != null) (who, name) = (person.FromId, person.FromName);
            else if (await Session.FindAvatarAsync(rest) is { } found) (who, name) = (found, rest);
            else return "Nobody found for \"" + rest + "\". Type the whole name.";
        }
        // Blocking someone already blocked, or unblocking someone who isn't, only gets a note and
        // changes nothing.
        if (block == Session.IsBlocked(who)) return block ? name + " is already blocked." : name + " isn't blocked.";
        if (block) Session.Block(who, name, false); else Session.Unblock(who, name);
        return block ? name + " is blocked: nothing from them will show. /unblock undoes it." : name + " is unblocked.";
    }

    /// <summary>An object's name, from the last line it said anywhere.</summary>
    public string? ObjectName(UUID id)
        => Conversations.SelectMany(c => c.Lines).LastOrDefault(l => l.IsObject && l.FromId == id)?.FromName;

    /// <summary>
    /// People the grid finds by a name, and the one it is: an exact name, the only
    /// one found, or among several, the one the directory has by exactly that name.
    /// </summary>
    public async Task<(KeyValuePair<UUID, string> Match, Dictionary<UUID, string> All)> FindPersonAsync(string name)
    {
        // Dots become spaces. A single word gets " Resident" added for the grid search, so "bob"
        // searches "bob Resident" while the wanted name stays "bob".
        var typed = name.Trim().Replace('.', ' ');
        var all = await Session.FindPeopleAsync(typed.Contains(' ') ? typed : typed + " Resident");
        var want = typed.EndsWith(" Resident", StringComparison.OrdinalIgnoreCase) ? typed[..^9].TrimEnd() : typed;
        // An exact case-insensitive name among the results is picked first.
        var hit = all.FirstOrDefault(kv => kv.Value.Equals(want, StringComparison.OrdinalIgnoreCase));
        // With no exact name, a single result is taken as it is.
        if (hit.Key == UUID.Zero && all.Count == 1) hit = all.First();
        // With several results and no exact name, the people directory is searched for exactly
        // that name. If it has no such entry, the key stays zero, which callers read as ambiguous.
        if (hit.Key == UUID.Zero && all.Count > 1)
        {
            var exact = (await Session.SearchDirectoryAsync(DirKind.People, want))
                .FirstOrDefault(d => d.Name.Equals(want, StringComparison.OrdinalIgnoreCase));
            if (exact != null) hit = new KeyValuePair<UUID, string>(exact.Id, exact.Name);
        }
        // All the results come back with the pick, so callers can list the candidates.
        return (hit, all);
    }
}
