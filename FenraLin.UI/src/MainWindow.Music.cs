/*
 * Works out the function-key labels for selections in virtual folders, runs the parcel music, and
 * keeps live object follows for the nearby folders shown in the panes. SetUpMusic builds the
 * ParcelMusic around the stream player, and every change to either one reaches MusicChanged on the
 * UI thread. MusicChanged then refreshes the status line and the music window and announces
 * stations or failures once each. The /stream command, Ctrl+P, the music window and the status tag
 * all read and drive the same _music and _player. A one-second timer calls NearbyTick, which
 * opens, refreshes and disposes each avatar's object follows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Media;
using FenraLin.Net;
using FenraLin.Rlv;
using System.Text.RegularExpressions;

namespace FenraLin.UI;

/// <summary>Two panes side by side plus a function-key bar, like a commander.</summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>The function-key labels for what's picked in a virtual folder.</summary>
    void VirtualLabels(string[] k, IReadOnlyList<InvEntry> entries, bool many, InvEntry? cur, InvFolder? folder)
    {
        // An empty selection never matches, so no group branch below fires when nothing is picked.
        bool AllAre(Func<InvEntry, bool> test) => entries.Count > 0 && entries.All(test);
        var av = Cur;
        // The first match wins: an offer gives Answer, then a person gives Profile, a report,
        // outbox message or notice gives Read, an RLV source gives Rules, and anything else gives
        // Info.
        if (!many && cur is { IsVirtual: true } c)
            k[3] = Inbox.OfferOf(c) is not null ? "Answer"
                : FriendsSpace.FriendOf(c) is not null || GridSearchSpace.HitOf(c) is { Kind: DirKind.Person }
                  || GroupsSpace.PartOf(c) is { Kind: GroupPartKind.Member } ? "Profile"
                : ReportsSpace.KindOf(c).HasValue || OutboxSpace.ImOf(c) is not null
                  || GroupsSpace.PartOf(c) is { Kind: GroupPartKind.Notice } ? "Read"
                : RlvSpace.SourceOf(c) is not null ? "Rules" : "Info";
        if (av is not null && folder?.Id == av.Nearby.Folder.Id) k[7] = "Filter";

        // Each group branch returns, so a later branch can't overwrite the labels of a selection
        // that is all one kind.
        if (AllAre(e => NearbySpace.TagOf(e) is not null))
        {
            var objects = entries.Select(e => NearbySpace.TagOf(e)!.Object).ToList();
            if (!many) k[4] = "Actions";
            k[5] = objects.All(o => o.CanCopy) ? "TakeCp" : "";
            k[6] = objects.All(o => o.CanTake) ? "Take" : "";
            // Delete uses the same CanTake test as Take, so both appear or both are blank
            // together.
            k[8] = objects.All(o => o.CanTake) ? "Delete" : "";
            return;
        }
        // Needs a live session, because every permission check below goes through it.
        if (AllAre(e => ContentsSpace.TagOf(e) is not null) && av?.Session is { } cs)
        {
            var tags = entries.Select(e => ContentsSpace.TagOf(e)!).ToList();
            // Every check uses the box of the first picked entry.
            var box = tags[0].Box.Object;
            // The WhyNo checks return null when the action is allowed and a reason when it isn't.
            bool canChange = cs.WhyNoChange(box) == null;
            if (!many && cs.WhyNoRead(box, tags[0].Content) == null) k[3] = "View";
            // Props shows if any entry can be renamed, or for a single script text item in a box
            // that can be changed.
            bool props = tags.Any(t => cs.WhyNoRename(box, t.Content) == null)
                || !many && (cs.WhyNoRename(box, tags[0].Content) == null || tags[0].Content.Item.Type == "lsltext" && canChange);
            k[4] = props ? "Props" : "";
            int moving = 0;
            bool copyable = true, moves = false;
            // One refusal blanks the key. moves counts the entries that would leave the box: with
            // three entries all moving the key is Move, with two of three it is Copy.
            foreach (var t in tags)
            {
                if (cs.WhyNoCopyOut(box, t.Content, out moves) != null) copyable = false;
                else if (moves) moving++;
            }
            k[5] = !copyable ? "" : moving == tags.Count ? "Move" : "Copy";
            k[8] = canChange ? "Delete" : "";
            return;
        }
        if (AllAre(e => HudSpace.TagOf(e) is not null))
        {
            var huds = entries.Select(e => HudSpace.TagOf(e)!).ToList();
            k[4] = !many && !huds[0].Contents && huds[0].Part is not null ? "Spot" : "";
            k[8] = huds.All(t => t.Spot is not null) ? "Forget" : "";
            if (!many && huds[0].Contents) k[3] = "Open";
            return;
        }
        if (AllAre(e => CleanupSpace.TagOf(e) is not null))
        {
            k[4] = "Decide";
            // Copy and move need every entry to have a real item and an empty status.
            bool real = entries.All(e => CleanupSpace.TagOf(e) is { Real: not null, Status: "" });
            k[5] = real ? "Copy" : "";
            // A single entry gets RenMov; a multiple pick gets plain Move.
            k[6] = real ? many ? "Move" : "RenMov" : "";
            k[8] = "Remove";
            return;
        }
        // No return here, so a set picked inside the sets folder still gets its own keys below.
        if (av is not null && folder == av.Friends.SetsFolder) k[7] = "NewSet";
        if (AllAre(e => FriendsSpace.SetOf(e) != null))
        {
            if (!many) k[4] = "EditSet";
            k[8] = "DelSet";
            return;
        }
        var other = Other.CurrentFolder;
        // AddSet needs the other pane to show a friend set and every picked entry to be a person.
        bool toSet = other is not null && FriendsSpace.SetOf(other) != null && AllAre(e => People.Of(e).HasValue);
        if (AllAre(e => FriendsSpace.FriendOf(e) is not null))
        {
            var friends = entries.Select(e => FriendsSpace.FriendOf(e)!).ToList();
            bool members = AllAre(e => FriendsSpace.MemberOf(e) is not null);
            if (!many) k[4] = members ? "Nick" : friends[0].Former ? "" : "Rights";
            k[5] = toSet ? "AddSet" : friends.All(f => !f.Former) ? "TpOffer" : "";
            // Confer needs at least two current friends: three friends with two former leave one,
            // so Confer shows only inside a set folder.
            k[7] = friends.Count(f => !f.Former) >= 2 || folder is not null && FriendsSpace.SetOf(folder) != null ? "Confer" : "";
            // A mixed pick of former and current friends leaves the key blank.
            k[8] = members ? "Remove" : friends.All(f => f.Former) ? "Forget" : friends.All(f => !f.Former) ? "Unfrnd" : "";
            return;
        }
        if (folder is not null && FriendsSpace.SetOf(folder) != null) k[7] = "Confer";
        if (toSet) k[5] = "AddSet";
        if (folder is not null && GroupsSpace.PartOf(folder) is { Kind: GroupPartKind.Notices }) k[7] = "Notice";
        // Leave only for a single group entry.
        if (!many && cur is not null && GroupsSpace.PartOf(cur) is { Kind: GroupPartKind.Group }) k[8] = "Leave";
        if (av is not null && folder == av.Searches.Folder) k[7] = "NewSrch";
        if (AllAre(e => SearchesSpace.SearchOf(e) is not null))
        {
            if (!many) k[4] = "Edit";
            k[8] = "Delete";
            return;
        }
        if (AllAre(e => OutboxSpace.ImOf(e) is not null))
        {
            if (!many) k[4] = "Edit";
            k[8] = "Delete";
            return;
        }
        if (AllAre(e => Inbox.OfferOf(e) is not null)) { k[5] = "Accept"; k[8] = "Decline"; return; }
        if (AllAre(e => GesturesSpace.GestureOf(e) is not null)) { k[8] = "Off"; return; }
        if (AllAre(e => BlockedSpace.TagOf(e) is not null)) { k[8] = "Unblock"; return; }
        if (AllAre(e => WearingSpace.TagOf(e) is not null))
        {
            if (!many && cur is not null && WearingSpace.TagOf(cur) is { Kind: "Clothing", Layers: > 1 }) k[6] = "Layers";
            k[8] = entries.All(e => WearingSpace.TagOf(e)!.Item is not null) ? "TakeOff" : "";
            return;
        }
        if (AllAre(e => RlvSpace.SourceOf(e) is not null)) { k[8] = "Release"; return; }
        if (AllAre(e => Places.PlaceOf(e) is not null)) { k[8] = "Forget"; return; }
    }

    void SetUpMusic()
    {
        // The saved percent maps to the player's 0 to 1 volume: 40 becomes 0.4.
        _player.Volume = Math.Clamp(Prefs.MusicVolume, 0, 100) / 100f;
        _music = new FenraLin.Media.ParcelMusic
        {
            Player = new PlayerOutput(_player), Opener = new MediaPlayerOutput(this),
            AutoPlay = () => Prefs.MusicAutoPlay, External = () => Prefs.MusicInMediaPlayer,
        };
        _music.Changed += MusicChanged;
        // Post runs the handlers on the UI thread whatever thread raises the player's events.
        _player.Changed += () => Dispatcher.UIThread.Post(MusicChanged);
        _player.TitleChanged += title => Dispatcher.UIThread.Post(() => MusicInChat("Now playing: " + title));
        // The player is disposed with the window.
        Closed += (_, _) => _player.Dispose();
    }

    /// <summary>
    /// The music desk exists only after SetUpMusic has made _music.
    /// </summary>
    IMusicDesk? IAvatarHosts.Music => _music is not null ? this : null;
    FenraLin.Media.ParcelMusic IMusicDesk.Music => _music!;
    FenraLin.Media.StreamPlayer IMusicDesk.Player => _player;
    Preferences IMusicDesk.Prefs => Prefs;
    string IMusicDesk.NameOf(UUID agent) => MusicName(agent);

    /// <summary>The name of the logged-in avatar the music plays for ; its id if none of ours is.</summary>
    string MusicName(UUID agent)
    {
        // Only avatars with a session count; otherwise the id itself is the name.
        var av = _avatars.FirstOrDefault(a => a.AgentId == agent && a.Session is not null);
        return av is null ? agent.ToString() : NameOf(av);
    }

    void MusicParcel(Avatar av, SlSession s)
    {
        // Parcel updates from a session the avatar no longer holds are ignored.
        if (_music is null || av.Session != s || s.CurrentParcel is not { } p) return;
        _music.Parcel(av.AgentId, p.MusicURL, p.Name ?? "");
    }

    void MusicGone(Avatar av) => _music?.Gone(av.AgentId);

    /// <summary>The music changed : refresh the status line and the panel ; say each new
    /// station once in the chat, and say once why a stream won't play.</summary>
    void MusicChanged()
    {
        if (_music is null) return;
        UpdateStatus();
        _musicWindow?.Refresh();
        // Clearing both memories means the next station or failure is announced again once music
        // follows someone.
        if (_music.Following == UUID.Zero || _music.InOpener) { _musicAnnounced = _musicProblemShown = ""; return; }
        // The chat line once per station ; not once more for every song it plays.
        if (_player.State == StreamState.Playing && _player.Station.Length > 0
            && _musicAnnounced != _player.Url + "\n" + _player.Station)
        {
            _musicAnnounced = _player.Url + "\n" + _player.Station;
            MusicInChat("Station: " + _player.Station);
        }
        // Each failure is shown once per URL and problem text, not on every change event.
        if (_player.State == StreamState.Failed && _player.Problem is { } problem
            && _musicProblemShown != _player.Url + "\n" + problem)
        {
            _musicProblemShown = _player.Url + "\n" + problem;
            SetStatus($"Parcel music for {MusicName(_music.Following)}: couldn't play: {problem}. Ctrl+P tries again.");
        }
    }

    /// <summary>Say it in the chat of the avatar being played for — but only if the chat is wanted
    /// and that avatar is online to read it.</summary>
    void MusicInChat(string text)
    {
        // Nothing is said while the music goes to the external media player.
        if (!Prefs.MusicInChat || _music is not { } m || m.Following == UUID.Zero || m.InOpener) return;
        var online = _avatars.FirstOrDefault(a => a.AgentId == m.Following && a.Online);
        online?.Host?.LocalNotice("♪", text);
    }

    /// <summary>Ctrl+P : start or stop the music for the current avatar ;
    /// with no avatar online, stop whatever is playing.</summary>
    void ToggleMusic()
    {
        if (_music is null) return;
        // Only the current panel's avatar, and only while online, can start the music.
        UUID who = Cur is { Online: true } c ? c.AgentId : UUID.Zero;
        // With no one online, Stop runs only if something is followed; otherwise the user is told
        // to log in.
        if (who == UUID.Zero) { SetStatus(_music.Following == UUID.Zero ? "Parcel music: log an avatar in first." : _music.Stop()); return; }
        SetStatus(_music.Toggle(who));
    }

    /// <summary>/stream : toggle, play, stop, volume.</summary>
    string MusicCommand(Avatar av, string rest)
    {
        if (_music is null) return "Parcel music isn't ready.";
        // Words are lowercased and split on spaces: "/stream Volume 40%" gives ["volume", "40%"],
        // and the trimmed % then parses to 40.
        switch (rest.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case [] : return _music.Toggle(av.AgentId);
            case ["play" or "on"] : return _music.Start(av.AgentId);
            // Stop only when following someone; the next case answers when nothing plays.
            case ["stop" or "off"] when _music.Following != UUID.Zero : return _music.Stop();
            case ["stop" or "off"] : return "Parcel music isn't playing.";
            case ["volume"] : return $"Volume {Prefs.MusicVolume}%: /stream volume 0 to 100.";
            // Values outside 0 to 100 or not numbers fall through to the usage text.
            case ["volume", var v] when int.TryParse(v.TrimEnd('%'), out int pct) && pct is >= 0 and <= 100:
                SetVolume(pct);
                return $"Parcel music: volume {pct}%.";
        }
        return "/stream plays or stops the parcel's music; /stream play, /stream stop, /stream volume 40.";
    }

    /// <summary>The music volume ; saved once it stops changing.</summary>
    public void SetVolume(int percent)
    {
        Prefs.MusicVolume = Math.Clamp(percent, 0, 100);
        _player.Volume = Prefs.MusicVolume / 100f;
        _musicWindow?.Refresh();
        // Each call bumps the counter, and after 800 ms only the latest call saves: three changes
        // within that time write the settings once.
        int mine = ++_volumeSaves;
        Task.Delay(800).ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (mine == _volumeSaves) _settings.Save(); }));
    }

    void ShowMusicWindow()
    {
        if (_music is null) return;
        // One music window at a time; asking again brings it forward.
        if (_musicWindow is { } open) { open.Activate(); return; }
        var window = new MusicWindow(MusicView, ToggleMusic, SetVolume);
        // Closing forgets the window and gives focus back to the active pane.
        window.Closed += (_, _) => { _musicWindow = null; _active.Focus(); };
        _musicWindow = window;
        window.Show(this);
    }

    /// <summary>What the music window says now : whose the music is, what it's playing, or nothing.</summary>
    MusicWindow.MusicView MusicView()
    {
        // Only the music window calls this, and that window is made only once _music exists.
        var m = _music!;
        int pct = Prefs.MusicVolume;
        if (m.Following == UUID.Zero)
        {
            // Not playing : what there is to play. If the music is held off, there's a Play button.
            var here = Cur is { Online: true } h ? h : null;
            // Here gives null while the parcel is unknown and an empty string for a parcel without
            // music.
            string? stream = here is null ? null : m.Here(here.AgentId);
            string shown = here is null ? "No avatar online in this panel."
                : stream is null ? $"{NameOf(here)}: the region hasn't said which parcel this is yet."
                : stream.Length == 0 ? $"{NameOf(here)}: no music on this parcel."
                : $"{NameOf(here)}: this parcel has music ♪";
            string hint = m.HeldOff ? "Stopped." : Prefs.MusicAutoPlay
                ? "Not playing. It plays by itself on arriving somewhere with music (Preferences → Music)." : "Not playing.";
            // Play is enabled only when the parcel has a stream.
            return new MusicWindow.MusicView(shown, "", "", hint,
                stream is { Length: > 0 }, Prefs.MusicInMediaPlayer ? "Open in media player" : "Play", pct);
        }
        string who = MusicName(m.Following);
        if (m.InOpener)
            return new MusicWindow.MusicView($"For {who}", "", "",
                "Opened in your media player. MC opens the next parcel's stream there when it changes; Stop ends that (close the player to stop what it's playing).",
                true, "Stop", pct);
        if (m.Playing is null)
            return new MusicWindow.MusicView($"For {who}", "", "", "Quiet: no music on this parcel. It plays again on the next parcel that has some.", true, "Stop", pct);
        string station = _player.Station.Length > 0 ? $"Station: {_player.Station}" : "";
        string song = _player.Title.Length > 0 ? $"Now playing: {_player.Title}" : "";
        string status = _player.State switch
        {
            StreamState.Connecting => "Connecting to the station…",
            StreamState.Buffering => "Waiting for the station…",
            StreamState.Playing when _player.Title.Length > 0 => "Playing.",
            StreamState.Playing => "Playing (the station doesn't say what).",
            StreamState.Failed => $"Couldn't play: {_player.Problem}.",
            _ => "Stopped.",
        };
        // Try again replaces Stop only for a failed stream that follows the current panel's
        // avatar.
        string button = m.Following == Cur?.AgentId && _player.State == StreamState.Failed ? "Try again" : "Stop";
        return new MusicWindow.MusicView($"Playing for {who}", station, song, status, true, button, pct);
    }

    /// <summary>The music as a tag : ♪, and (for whom is playing, and what) once it is.</summary>
    string MusicStatus(Avatar av, bool locationHidden)
    {
        if (_music is null) return "";
        // A zero id never counts as the followed avatar.
        bool yours = _music.Following == av.AgentId && av.AgentId != UUID.Zero;
        // With the location hidden, the note for music on this parcel is left out too.
        string here = !locationHidden && _music.Here(av.AgentId) is { Length: > 0 } ? " ♪" : "";
        if (_music.Following == UUID.Zero) return here;
        string next = _music.InOpener ? "in your media player"
            : _music.Playing is null ? "quiet here"
            : _player.State switch
            {
                StreamState.Connecting => "connecting…",
                StreamState.Buffering => "waiting for the station…",
                StreamState.Failed => "couldn't play (Ctrl+P tries again)",
                _ when _player.Title.Length > 0 => _player.Title,
                _ when _player.Station.Length > 0 => _player.Station,
                _ => "playing",
            };
        // Music that plays for another avatar also names whom it plays for.
        if (!yours) return $"{here} · ♪ {next} (for {MusicName(_music.Following)})";
        // Your own music always shows the ♪, even where this parcel has none.
        return $"{(here.Length > 0 ? here : " ♪")} {next}";
    }

    /// <summary>Each second : end finished object follows, follow the objects of avatars whose
    /// nearby folder is open in a pane, and refresh those.</summary>
    void NearbyTick()
    {
        // Works on a copy of the avatar list.
        foreach (var av in _avatars.ToList())
        {
            var s = av.Session;
            // A command follow ends when its time runs out, the session changes, or the session is
            // gone or offline.
            if (av.CmdFollow is not null
                && (DateTime.UtcNow > av.CmdFollowUntil || av.CmdFollowOf != s || s is null || !s.Online))
            { av.CmdFollow.Dispose(); av.CmdFollow = null; av.CmdFollowOf = null; }
            // Objects are followed only while the avatar is online and a pane bound to it shows
            // its nearby folder.
            bool asking = s is { Online: true } && new[] { _left, _right }.Any(p =>
                _paneAvatar.GetValueOrDefault(p) == av && p.CurrentFolder?.Id == av.Nearby.Folder.Id);
            // A follow is dropped when nobody looks any more or it belongs to an older session.
            if (av.NearFollow is not null && (!asking || av.NearFollowOf != s)) { av.NearFollow.Dispose(); av.NearFollow = null; av.NearFollowOf = null; }
            if (!asking) continue;
            // A new follow marks the avatar dirty so the pane refreshes on this tick.
            if (av.NearFollow is null) { av.NearFollow = s!.FollowObjects(); av.NearFollowOf = s; av.NearDirty = true; }
            // Without changes the pane refreshes every third tick: NearTicks 1 and 2 skip, 3
            // refreshes.
            if (!av.NearDirty && ++av.NearTicks % 3 != 0) continue;
            av.NearDirty = false;
            RefreshAvatar(av);
        }
    }

    void StartNearbyTimer()
    {
        // One tick a second drives NearbyTick.
        _nearTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        _nearTimer.Tick += (_, _) => NearbyTick(); _nearTimer.Start();
    }

    /// <summary>
    /// Looks the object up again by id in the session instead of using the tag's copy.
    /// </summary>
    static NearObject Fresh(SlSession s, NearTag t) => s.NearObjectById(t.Object.Id);
    /// <summary>
    /// Marked entries, or the current one, that aren't nearby objects are dropped.
    /// </summary>
    List<NearTag> NearPicked() => _active.MarkedOrCurrent().Select(NearbySpace.TagOf).OfType<NearTag>().ToList();

    /// <summary>
    /// Hands the session out either way; when offline it also asks the user to log in.
    /// </summary>
    bool NearOnline(Avatar av, out SlSession? s)
    {
        s = av.Session;
        if (s is { Online: true }) return true;
        SetStatus("Log in to do things with objects."); return false;
    }
}
