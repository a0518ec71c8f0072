using System.Text.RegularExpressions;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Hosting;

/// <summary>
/// Every conversation the session has seen (local chat, IMs, groups, conferences,
/// objects, RLV): their lines, unread counts, typing cues, alerts and sounds.
/// </summary>
public sealed partial class ChatHub
{
    private const int MaxLines = 1500;
    private readonly Timer _typingClock;
    private CommandList? _commands;

    public SlSession Session { get; }
    public string AvatarName => Session.AvatarName;
    public List<Conversation> Conversations { get; } = new();
    public ChatSettings Settings { get; }

    /// <summary>
    /// The inventory, for /anim's own animations by name; <c>null</c> when there's none.
    /// </summary>
    public Func<InventoryModel?> Model { get; set; } = () => null;

    /// <inheritdoc cref="IChatView"/>
    public IChatView? Window { get; set; }
    /// <inheritdoc cref="IHostThread"/>
    public IHostThread Thread { get; }

    /// <summary>A line arrived or was read: the window shows it, the host redraws the counts.</summary>
    public event Action? Changed;
    /// <summary>An alert worth showing: the host pops it up.</summary>
    public event Action<string, string, Conversation>? Alert;
    public event Action<SoundEvent>? Sound;

    /// <summary>A line arrived: <b>attached</b> windows catch up too.</summary>
    public event Action<Conversation, ChatLine>? LineAdded;

    /// <summary>A conversation asks to be shown.</summary>
    public event Action<Conversation>? ShowRequested;
    /// <summary>The notification level ("everything", "normal", "quiet"); <c>normal</c> until the setup or Preferences says otherwise.</summary>
    public string Level { get; set; } = "normal";
    /// <summary>When this session started.</summary>
    public DateTime Started { get; } = DateTime.Now;

    /// <summary>Who's showing a typing cue, and when their last word was.</summary>
    public TypingTracker Typing { get; } = new();
    /// <summary>Off: their typing isn't shown.</summary>
    public Func<bool> ShowTyping { get; set; } = () => true;
    /// <summary>Off: your typing isn't sent.</summary>
    public Func<bool> SendTyping { get; set; } = () => true;

    public ChatHub(SlSession session, IHostThread thread)
    {
        Session = session;
        Thread = thread;
        Settings = ChatSettings.Load(session.AgentId);
        Get("local", ConversationKind.Local, "Local chat", UUID.Zero, "Local chat");
        session.Typing += (who, name, local, on) => Thread.Post(() => TheirTyping(who, name, local, on));
        _typingClock = new Timer(_ => Thread.Post(TypingTick), null, 1000, 1000);
    }

    /// <summary>Someone's typing cue in this conversation changed.</summary>
    public event Action<string>? TypingChanged;

    /// <summary>Their word: the window catches up (new, stopped, or nothing left to show).</summary>
    private void TheirTyping(UUID who, string name, bool local, bool on)
    {
        if (!ShowTyping()) return;
        var key = local ? "local" : "im:" + who;
        if (Typing.Theirs(key, who, name, on, DateTime.UtcNow) || !on)
            TypingChanged?.Invoke(key);
    }

    public List<string> TypingIn(Conversation c)
        => Typing.TypingIn(c.Key, DateTime.UtcNow).Select(t => Session.Shown(t.Who, t.Name)).ToList();

    /// <summary>What's in <c>c</c>'s box now: the typing cue follows it.</summary>
    public void Typed(Conversation c, string text)
    {
        if (SendTyping()) Send(c.Key, Typing.Typed(c.Key, text, DateTime.UtcNow));
    }

    /// <summary>Closing or switching away: whatever <c>c</c> was drafting has been said or dropped.</summary>
    public void StopTyping(Conversation c) => Send(c.Key, Typing.Done(c.Key));

    /// <summary>
    /// A typing cue set by the program. <c>on</c> false is "stop" no matter where it's said.
    /// Returns whether a cue was sent: not when typing isn't sent, or the conversation has no typing.
    /// </summary>
    public bool ProgramTyping(string key, bool on, double? seconds = null)
    {
        if (!on) { Send(key, Typing.Done(key)); return true; }
        if (!SendTyping() || !TypingTracker.HasTyping(key)) return false;
        Send(key, Typing.Program(key, seconds, DateTime.UtcNow));
        return true;
    }

    /// <summary>Only when online.</summary>
    private void Send(string key, bool? on)
    {
        if (on is not { } yes || !Session.Online) return;
        try
        {
            if (key == "local") Session.SendLocalTyping(yes);
            else if (key.StartsWith("im:", StringComparison.Ordinal) && UUID.TryParse(key[3..], out var who))
                Session.SendImTyping(who, yes);
            // conferences and groups: no typing cue
        }
        catch (Exception) { /* a light that didn't go out isn't a problem */ }
    }

    /// <summary>The sweeps: drafts that went quiet, and words that didn't.</summary>
    private void TypingTick()
    {
        if (!Session.Online) return;
        if (!ShowTyping()) foreach (var key in Typing.ClearTheirs()) TypingChanged?.Invoke(key);
        if (!SendTyping()) foreach (var key in Typing.StopAll()) Send(key, false);
        var (expired, faded) = Typing.Tick(DateTime.UtcNow);
        foreach (var (key, on) in expired) Send(key, on);
        foreach (var key in faded) TypingChanged?.Invoke(key);
    }

    public int TotalUnread => Conversations
        .Where(c => c.Open && !IsSilenced(c)
            && (c.Kind is ConversationKind.Im or ConversationKind.Conference || c.Kind == ConversationKind.Group && IsLoud(c)))
        .Sum(c => c.Unread);

    /// <summary>Unread in quiet group chats only (the small count on the Groups row).</summary>
    public int GroupUnread => Conversations.Where(c => c.Kind == ConversationKind.Group && !IsSilenced(c) && !IsLoud(c)).Sum(c => c.Unread);

    /// <summary>A group that asks for attention: its own line so the count can show it apart.</summary>
    public bool IsLoud(Conversation c) => Settings.LoudGroups.Contains(c.Id.ToString());

    /// <summary>
    /// Nothing comes through at all. The grid's "group chat muted" counts too.
    /// </summary>
    public bool IsSilenced(Conversation c)
        => c.Kind == ConversationKind.Group && (c.MutedForSession || MutedAlways(c.Id) || Settings.GroupsOff);

    /// <summary>
    /// A group's chat stays shut rather than tabbing in by surprise: muted for good, or the groups-off mode.
    /// </summary>
    bool StaysClosed(Conversation c) => c.Kind == ConversationKind.Group
        && (MutedAlways(c.Id) || Settings.GroupsOff);

    /// <summary>Every group chat off, or back on; remembered.</summary>
    public void SetGroupsOff(bool off)
    {
        if (Settings.GroupsOff == off) return;
        Settings.GroupsOff = off;
        Settings.Save(Session.AgentId);
        if (off)
            foreach (var c in Conversations.Where(c => c.Kind == ConversationKind.Group && c != Window?.Showing))
            { c.Open = false; c.Unread = 0; } // the one in front stays
        Changed?.Invoke();
    }

    bool MutedAlways(UUID group) => Settings.MutedGroups.Contains(group.ToString()) || Session.IsGroupChatMuted(group);

    private Conversation Get(string key, ConversationKind kind, string title, UUID id, string logName)
    {
        var c = Conversations.FirstOrDefault(x => x.Key == key);
        if (c != null) return c;
        c = new Conversation
        {
            Key = key, Kind = kind, Title = title, Id = id, LogName = logName,
            Notify = !Settings.Quiet.Contains(key)
        };
        if (StaysClosed(c)) c.Open = false;
        Conversations.Add(c);
        return c;
    }

    private static (string Key, ConversationKind Kind, string Title) Classify(ChatLine line) => line.Conversation switch
    {
        "Local chat" => ("local", ConversationKind.Local, "Local chat"),
        "Object messages" => ("objects", ConversationKind.Objects, "Object messages"),
        "RLV" => ("rlv", ConversationKind.Rlv, "RLV"),
        { } c when c.StartsWith("IM - ", StringComparison.Ordinal) => ("im:" + line.ConversationId, ConversationKind.Im, c[5..]),
        { } c when c.StartsWith("Group - ", StringComparison.Ordinal) => ("group:" + line.ConversationId, ConversationKind.Group, c[8..]),
        { } c => ("conf:" + line.ConversationId, ConversationKind.Conference,
                  c.StartsWith("Conference - ") ? c[13..] : c),
    };

    public void Add(ChatLine line)
    {
        var (key, kind, title) = Classify(line);
        if (line.IsOwn) Send(key, Typing.Done(key)); // it's said, whatever it was
        else if (Typing.LineFrom(key, line.FromId)) TypingChanged?.Invoke(key);
        var c = Get(key, kind, title, line.ConversationId, line.Conversation);
        // An IM tab the grid sent no name for takes the sender's.
        if (kind == ConversationKind.Im && Unnamed(c.Title) && !line.IsOwn && !line.IsNotice && !Unnamed(line.FromName))
            c.Title = line.FromName;
        c.Lines.Add(line);
        if (c.Lines.Count > MaxLines) c.Lines.RemoveRange(0, c.Lines.Count - MaxLines);
        LineAdded?.Invoke(c, line);
        if (IsSilenced(c)) { Changed?.Invoke(); return; }
        if (kind == ConversationKind.Rlv && line.IsNotice)
        { if (c.Open) Window?.LineAdded(c, line); Changed?.Invoke(); return; } // RLV's notices are the record, not the inbox
        var wasOpen = c.Open;
        c.Open = true; // a closed tab comes back when someone speaks to it
        var showing = Window is { IsActive: true } w && w.Showing == c;
        if (line.IsNotice) // the sim or RLV: the record, not the inbox
        { Window?.LineAdded(c, line); Changed?.Invoke(); return; }
        if (!line.IsOwn && !showing) c.Unread++;
        Window?.LineAdded(c, line); // the pane shows it
        // Balloon and beep: IMs and conferences always; group and local chat when they name you, or by the level.
        if (!line.IsOwn && !showing && Settings.WindowNotify && c.Notify && Level != "quiet")
        {
            var mention = Mentions(line.Text);
            // "everything" raises all group chat, and local chat from people.
            var all = Level == "everything";
            var alert = kind switch
            {
                ConversationKind.Im or ConversationKind.Conference => true,
                ConversationKind.Group => mention || all || Settings.LoudGroups.Contains(c.Id.ToString()),
                ConversationKind.Local => mention || all && !line.IsObject, // objects speak as often as live people; they get their own sound
                _ => mention, // objects, RLV: only by name
            };
            var who = line.IsObject ? line.FromName : Session.Shown(line.FromId, line.FromName);
            if (alert)
                Alert?.Invoke(kind == ConversationKind.Im ? "IM from " + who : c.Title + ": " + who, line.Text, c);
            // An IM to a tab already open chimes apart from one that opens it.
            SoundEvent? sound = kind switch
            {
                ConversationKind.Im when line.IsObject => SoundEvent.ObjectMessage, // an object's IM has its own sound
                ConversationKind.Im => wasOpen && c.Lines.Count > 1 ? SoundEvent.ImMessage : SoundEvent.ImNew,
                ConversationKind.Conference => SoundEvent.Conference,
                ConversationKind.Group => mention ? SoundEvent.Mention : alert ? SoundEvent.GroupChat : null,
                ConversationKind.Local when line.IsObject => mention ? SoundEvent.ObjectMessage : null, // only when they say something to you
                ConversationKind.Local => mention ? SoundEvent.Mention : alert ? SoundEvent.LocalChat : null,
                ConversationKind.Rlv => null,
                _ => SoundEvent.ObjectMessage,
            };
            if (sound is { } s) Sound?.Invoke(s);
        }
        Changed?.Invoke();
    }

    /// <summary>Your first name in the text, the sign that chat was said to you.</summary>
    private bool Mentions(string text)
    {
        var first = AvatarName.Split(' ')[0];
        return first.Length >= 3 && text.Contains(first, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name the grid gave up on: empty, a bit of key, or what MC shows for an
    /// avatar it only has the id of, which must never become someone's name.
    /// </summary>
    private static bool Unnamed(string name)
        => name.Length == 0 || name.StartsWith('(')
           || Regex.IsMatch(name, "^[0-9a-f]{8}(-[0-9a-f-]*)?$");

    // --- opening conversations ------------------------------------------

    public Conversation OpenIm(UUID who, string name)
    {
        var c = Im(who, name);
        Show(c);
        return c;
    }

    /// <summary>An IM's tab, open, without showing it.</summary>
    public Conversation Im(UUID who, string name)
    {
        // No real name handed over: the one this session knows, else it's asked for.
        if (Unnamed(name)) name = Session.KnownName(who) ?? name;
        var c = Get("im:" + who, ConversationKind.Im, name, who, "IM - " + name);
        c.Open = true;
        if (Unnamed(c.Title)) NameLaterAsync(c);
        return c;
    }

    public Conversation Local => Get("local", ConversationKind.Local, "Local chat", UUID.Zero, "Local chat");

    public Conversation? Find(string key) => Conversations.FirstOrDefault(x => x.Key == key);

    async Task NameLaterAsync(Conversation c)
    {
        var name = await Session.NameAsync(c.Id);
        if (name is null) return;
        Thread.Post(() =>
        {
            c.Title = name;
            Changed?.Invoke();
            if (Window?.Showing == c) Window.Select(c);
        });
    }

    public void Show(Conversation? c = null)
    {
        if (ShowRequested == null) return; // the window raises itself instead
        c ??= Conversations.Where(x => x.Unread > 0 && x.Open && !IsSilenced(x))
                           .OrderBy(x => x.Kind == ConversationKind.Im ? 0 : x.Kind == ConversationKind.Conference ? 1
                                       : x.Kind == ConversationKind.Group ? 2 : 3)
                           .FirstOrDefault() ?? Conversations[0];
        ShowRequested(c);
    }

    public void MarkRead(Conversation c)
    {
        if (c.Unread == 0) return;
        c.Unread = 0;
        Changed?.Invoke();
    }

    /// <summary>Beep and balloon on/off for one conversation, remembered.</summary>
    public void SetNotify(Conversation c, bool on)
    {
        c.Notify = on;
        if (on) Settings.Quiet.Remove(c.Key); else Settings.Quiet.Add(c.Key);
        Settings.Save(Session.AgentId);
    }

    /// <summary>Whether lines in conversations not in front raise alerts and sounds at all, remembered.</summary>
    public void SetWindowNotify(bool on) { Settings.WindowNotify = on; Settings.Save(Session.AgentId); }

    // --- group chat mode ------------------------------------------------

    /// <summary>"always" (muted, for good), "session", "loud", or "quiet" (the default: a count, nothing raised).</summary>
    public string GroupMode(UUID group)
    {
        var s = group.ToString();
        if (MutedAlways(group)) return "always";
        // Muted for this run only.
        if (Conversations.FirstOrDefault(x => x.Key == "group:" + group)?.MutedForSession == true) return "session";
        return Settings.LoudGroups.Contains(s) ? "loud" : "quiet";
    }

    /// <summary>A group's mode; a group without a tab gets a closed one.</summary>
    public void SetGroupMode(UUID group, string name, string mode)
    {
        var c = Conversations.FirstOrDefault(x => x.Key == "group:" + group);
        if (c == null) { c = Get("group:" + group, ConversationKind.Group, name, group, "Group - " + name); c.Open = false; }
        SetGroupMode(c, mode);
    }

    public void SetGroupMode(Conversation c, string mode)
    {
        var s = c.Id.ToString();
        c.MutedForSession = mode == "session";
        if (mode == "always") Settings.MutedGroups.Add(s); else Settings.MutedGroups.Remove(s);
        if (mode == "loud") Settings.LoudGroups.Add(s); else Settings.LoudGroups.Remove(s);
        Settings.Save(Session.AgentId);
        if (Session.Online) Session.MuteGroupChat(c.Id, mode == "always"); // on the grid only "always" mutes
        if (IsSilenced(c)) c.Unread = 0;
        Changed?.Invoke();
    }

    public void BlockListChanged() => Changed?.Invoke();

    public void Close(Conversation c)
    {
        if (c.Kind == ConversationKind.Local) return;
        c.Open = false;
        c.Unread = 0;
        Changed?.Invoke();
    }

    public void Ended(string why)
    {
        _typingClock.Dispose();
        foreach (var key in Typing.ClearTheirs()) TypingChanged?.Invoke(key);
        Typing.StopAll();
        Window?.Ended(why);
    }
}
