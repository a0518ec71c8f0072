/*
 * Nested helper classes for MainWindow that each hold a back reference to the window plus the
 * values a callback needs; their methods are passed as delegates to duplicate scans, the command
 * list, session sync and per-avatar session events. Most event handlers may run off the UI thread,
 * so they copy their arguments into a small post object and hand its Run method to
 * Dispatcher.UIThread.Post, where the window's status, toasts or avatar view are updated.
 * Delegates that are posted repeatedly are created on first use and kept in fields, so later calls
 * reuse the same instance. No constructor sets the fields, so the creator must fill them in before
 * any method runs. Avatar handlers compare av.Session with the scope's session and drop events for
 * a session the avatar no longer uses.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FenraLin.Media;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.UI;

public sealed partial class MainWindow : Avalonia.Controls.Window, IAvatarHosts, IMusicDesk
{
    private sealed partial class DuplicateScan
    {
        /// <summary>
        /// Window used to ask why an entry cannot be moved.
        /// </summary>
        public MainWindow owner;

        /// <summary>
        /// Set of worn ids handed to WhyNotMovable with every pin test.
        /// </summary>
        public HashSet<UUID> worn;

        /// <summary>
        /// Ids of linked items; a linked entry is pinned, and so is a folder holding any linked
        /// item anywhere below it.
        /// </summary>
        public HashSet<UUID> linked;

        public InventoryModel model;

        public DupMode mode;

        /// <summary>
        /// Filter passed through to Duplicates.Find unchanged.
        /// </summary>
        public Func<InvEntry, bool> include;

        public string typeName;

        public LeaveOut leaveOut;

        /// <summary>
        /// Returns true when WhyNotMovable gives a reason (non-null), when the entry's own id is
        /// linked, or when the entry is a folder with a linked descendant item. Example: a movable,
        /// unlinked folder containing one linked item returns true, while a movable, unlinked item
        /// returns false.
        /// </summary>
        internal bool IsPinned(InvEntry e)
        {
            if (owner.WhyNotMovable(e, worn) == null && !linked.Contains(e.Id))
            {
                if (e is InvFolder a)
                {
                    // Walks every descendant item of the folder, stopping at the first linked one.
                    return Enumerable.Any(InvRules.Descendants(a), (InvItem i) => linked.Contains(i.Id));
                }
                return false;
            }
            return true;
        }

        internal bool IsLinked(InvItem i)
        {
            return linked.Contains(i.Id);
        }

        /// <summary>
        /// Holds the model's lock for the whole scan, so other code locking the same model object
        /// waits; IsPinned is passed as the pin test for entries.
        /// </summary>
        internal List<DupGroup> Find()
        {
            lock (model)
            {
                return Duplicates.Find(model, mode, include, typeName, IsPinned, leaveOut);
            }
        }

        /// <summary>
        /// Inverse of IsPinned, for callers that want the entries that may be moved.
        /// </summary>
        internal bool IsFree(InvEntry e)
        {
            return !IsPinned(e);
        }
    }

    /// <summary>
    /// Builds move operations that all target the single destination folder in dest.
    /// </summary>
    private sealed class MoveScope
    {
        public MainWindow owner;

        public InvFolder dest;

        public MoveScope()
        {
        }

        /// <summary>
        /// Ids are written as strings; OldParent is the entry's current parent, and NewParentName
        /// is the path of dest as given by the window's current model.
        /// </summary>
        internal InvOp MakeMove(InvEntry e)
        {
            return new MoveOp
            {
                Target = e.Id.ToString(),
                TargetName = owner.DisplayName(e),
                IsFolder = e.IsFolder,
                OldParent = e.ParentId.ToString(),
                NewParent = dest.Id.ToString(),
                NewParentName = owner.CurModel.PathOf(dest)
            };
        }
    }

    /// <summary>
    /// Carries the model and queue the rename check needs, so its methods can serve as per-entry
    /// delegates for the bulk rename dialog.
    /// </summary>
    private sealed class RenameScope
    {
        public InventoryModel model;

        public OpQueue queue;

        public MainWindow owner;

        public RenameScope()
        {
        }

        /// <summary>
        /// Delegates to InvRules.WhyNotRenamable with this scope's model and queue, so pending
        /// operations in the queue take part in the check.
        /// </summary>
        internal string WhyNot(InvEntry e)
        {
            return InvRules.WhyNotRenamable(model, queue, e);
        }

        /// <summary>
        /// Each candidate carries the entry, its display name and the WhyNot result, so the dialog
        /// gets the rename check for every entry it lists.
        /// </summary>
        internal BulkRenameDialog.Candidate MakeCandidate(InvEntry e)
        {
            return new BulkRenameDialog.Candidate(e, owner.DisplayName(e), WhyNot(e));
        }
    }

    /// <summary>
    /// Holds the command list being filled and the handler methods for each command; most handlers
    /// forward to a window method, either wrapped in RunSilently or replying directly.
    /// </summary>
    private sealed class CommandScope
    {
        public CommandList commands;

        public MainWindow owner;

        /// <summary>
        /// Cached delegate for ShowPending, created on the first /pending call; gridSearch,
        /// checkUpdates and openCommunity follow the same pattern.
        /// </summary>
        public Func<Task> showPending;

        public Func<Task> gridSearch;

        public Func<Task> checkUpdates;

        public Func<Task> openCommunity;

        public CommandScope()
        {
        }

        /// <summary>
        /// Every command registered through this helper is marked Offline = true; usage defaults to
        /// empty and any trailing strings become aliases.
        /// </summary>
        internal void Add(string name, string subject, string help, Func<CommandCall, Task<string>> run, string usage = "", params string[] aliases)
        {
            commands.Add(new Command
            {
                Name = name,
                Aliases = aliases,
                Usage = usage,
                Subject = subject,
                Help = help,
                Offline = true,
                Run = run
            });
        }

        /// <summary>
        /// GetValueOrDefault yields null when a panel has no avatar entry, so the swap only happens
        /// when both panels hold one; success replies with null instead of a message.
        /// </summary>
        internal Task<string> SwapCommand(CommandCall a)
        {
            if (owner._paneAvatar.GetValueOrDefault(owner._left) == null || owner._paneAvatar.GetValueOrDefault(owner._right) == null)
            {
                return MainWindow.Reply("Swapping needs an avatar in each panel.");
            }
            owner.SwapPanes();
            return MainWindow.Reply(null);
        }

        /// <summary>
        /// The argument is trimmed and lower-cased before matching, so "/sort  T " selects Type and
        /// replies "Sorted by type."; an empty or unknown argument leaves the sort unchanged and
        /// reports the current mode with the accepted words.
        /// </summary>
        internal Task<string> SortCommand(CommandCall x)
        {
            SortMode value;
            SortMode? e2 = x.Rest.Trim().ToLowerInvariant() switch
            {
                "name" => new SortMode?(SortMode.Name),
                "n" => new SortMode?(SortMode.Name),
                "type" => new SortMode?(SortMode.Type),
                "t" => new SortMode?(SortMode.Type),
                "date" => new SortMode?(SortMode.Date),
                "newest" => new SortMode?(SortMode.Date),
                "d" => new SortMode?(SortMode.Date),
                _ => null,
            };
            if (e2.HasValue)
            {
                value = e2.GetValueOrDefault();
            }
            else
            {
                return MainWindow.Reply("Sorted by " + owner._active.Sort.ToString().ToLowerInvariant() + ". /sort name, /sort type or /sort date.");
            }
            owner._active.Sort = value;
            return MainWindow.Reply("Sorted by " + value.ToString().ToLowerInvariant() + ".");
        }

        /// <summary>
        /// "on" and "off" set the view explicitly; anything else, including no argument, inverts
        /// the current state.
        /// </summary>
        internal Task<string> ThumbsCommand(CommandCall x)
        {
            bool thumbView = x.Rest.Trim().ToLowerInvariant() switch
            {
                "on" => true,
                "off" => false,
                _ => !owner._active.ThumbView,
            };
            // ToggleThumbs is called only when the wanted state differs, so "/thumbs on" while
            // thumbnails are already shown changes nothing.
            if (thumbView != owner._active.ThumbView)
            {
                owner.ToggleThumbs(owner._active);
            }
            return MainWindow.Reply(null);
        }

        internal Task<string> HomeCommand(CommandCall a)
        {
            // Navigating to null sends the active panel to its top level.
            owner._active.Navigate(null);
            return MainWindow.Reply(null);
        }

        internal Task<string> CacheCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.OpenCache);
        }

        internal Task<string> DuplicatesCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.ShowDuplicatesAsync);
        }

        internal Task<string> PendingCommand(CommandCall a)
        {
            return MainWindow.RunSilently(showPending ?? (showPending = ShowPending));
        }

        internal Task ShowPending()
        {
            return owner.ShowPendingAsync();
        }

        internal Task<string> UndoCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.UndoAsync);
        }

        internal Task<string> RefreshCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.RefreshAsync);
        }

        internal Task<string> ChatCommand(CommandCall a)
        {
            owner.ShowChat();
            return MainWindow.Reply(null);
        }

        internal Task<string> MessagesCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.ShowMessagesAsync);
        }

        internal Task<string> RegionCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.ShowRegionAsync);
        }

        internal Task<string> LandCommand(CommandCall a)
        {
            owner.AboutLand();
            return MainWindow.Reply(null);
        }

        internal Task<string> MusicCommand(CommandCall a)
        {
            owner.ShowMusicWindow();
            return MainWindow.Reply(null);
        }

        /// <summary>
        /// A non-empty argument replaces the stored search text; an empty one leaves the previous
        /// text in place before the search window opens.
        /// </summary>
        internal Task<string> GridCommand(CommandCall x)
        {
            if (x.Rest.Trim().Length > 0)
            {
                owner._lastGridText = x.Rest.Trim();
            }
            return MainWindow.RunSilently(gridSearch ?? (gridSearch = GridSearch));
        }

        internal Task GridSearch()
        {
            return owner.GridSearchAsync();
        }

        internal Task<string> AvatarsCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.AvatarsAsync);
        }

        internal Task<string> PreferencesCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.PreferencesAsync);
        }

        internal Task<string> SetCommand(CommandCall x)
        {
            return owner.SetCommandAsync(x.Rest);
        }

        internal Task<string> HelpCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.ShowHelp);
        }

        internal Task<string> LoginCommand(CommandCall x)
        {
            return owner.LoginCommandAsync(x.Rest);
        }

        internal Task<string> LogoutCommand(CommandCall x)
        {
            return owner.LogoutCommandAsync(x.Rest);
        }

        internal Task<string> AboutCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.ShowAboutAsync);
        }

        internal Task<string> UpdatesCommand(CommandCall a)
        {
            return MainWindow.RunSilently(checkUpdates ?? (checkUpdates = CheckUpdates));
        }

        /// <summary>
        /// Passes manual: true to mark the check as asked for by the user.
        /// </summary>
        internal Task CheckUpdates()
        {
            return owner.CheckUpdatesAsync(manual: true);
        }

        internal Task<string> WebsiteCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.OpenWebsiteAsync);
        }

        internal Task<string> CommunityCommand(CommandCall a)
        {
            return MainWindow.RunSilently(openCommunity ?? (openCommunity = OpenCommunity));
        }

        internal Task OpenCommunity()
        {
            return owner.OpenUrlAsync("https://community.example/invite");
        }

        internal Task<string> ReportCommand(CommandCall a)
        {
            return MainWindow.RunSilently(owner.ReportProblemAsync);
        }

        /// <summary>
        /// Close is queued on the UI thread rather than called here, so this handler returns its
        /// reply before the window starts closing.
        /// </summary>
        internal Task<string> QuitCommand(CommandCall a)
        {
            Dispatcher.UIThread.Post(owner.Close);
            return MainWindow.Reply(null);
        }
    }

    /// <summary>
    /// Receives session-level status and logout callbacks and forwards them to the UI thread
    /// through SessionStatus and SessionEnded.
    /// </summary>
    private sealed class SessionScope
    {
        public MainWindow owner;

        public SlSession session;

        internal void OnStatus(string s)
        {
            SessionStatus cl = new SessionStatus();
            cl.parent = this;
            cl.text = s;
            Dispatcher.UIThread.Post(cl.Run);
        }

        /// <summary>
        /// The reason string travels with the post object; an empty reason means an ordinary
        /// logout.
        /// </summary>
        internal void OnLoggedOut(string reason)
        {
            SessionEnded cl = new SessionEnded();
            cl.parent = this;
            cl.reason = reason;
            Dispatcher.UIThread.Post(cl.Run);
        }
    }

    private sealed class SessionStatus
    {
        public string text;

        public SessionScope parent;

        internal void Run()
        {
            parent.owner.SetStatus(text);
        }
    }

    private sealed class SessionEnded
    {
        public string reason;

        public SessionScope parent;

        /// <summary>
        /// Reads the avatar name when the post runs: an empty reason gives "&lt;name&gt; logged
        /// out.", any other gives "&lt;name&gt; disconnected: &lt;reason&gt;", followed by a
        /// general status refresh.
        /// </summary>
        internal void Run()
        {
            parent.owner.SetStatus((reason.Length == 0) ? (parent.session.AvatarName + " logged out.") : (parent.session.AvatarName + " disconnected: " + reason));
            parent.owner.UpdateStatus();
        }
    }

    /// <summary>
    /// Values captured for one inventory sync of one agent: the session and model to sync, the
    /// progress sink and cache-matching predicates.
    /// </summary>
    private sealed class SyncScope
    {
        public UUID agent;

        public SlSession session;

        public InventoryModel model;

        public Progress<string> progress;

        public MainWindow owner;

        /// <summary>
        /// Holds a cache-file predicate for the creator to fill in, such as IsOwnCache below.
        /// </summary>
        public Func<CacheFile, bool> ownCache;

        internal bool IsAgent(Avatar a)
        {
            return a.AgentId == agent;
        }

        /// <summary>
        /// True only for cache files of this agent that are not library caches; a library cache of
        /// the same agent gives false.
        /// </summary>
        internal bool IsOwnCache(CacheFile x)
        {
            if (x.AgentId == agent)
            {
                return !x.IsLibrary;
            }
            return false;
        }

        /// <summary>
        /// Starts the session's sync into this scope's model, reporting through progress.
        /// </summary>
        internal Task<SyncReport> Sync()
        {
            return session.SyncAsync(model, progress);
        }

        /// <summary>
        /// Progress reports can arrive on any thread, so each message is posted to the UI thread as
        /// a SyncStatus.
        /// </summary>
        internal void OnProgress(string say)
        {
            SyncStatus cl = new SyncStatus();
            cl.parent = this;
            cl.say = say;
            Dispatcher.UIThread.Post(cl.Run);
        }
    }

    /// <summary>
    /// Wraps one cache file so its load can run as a parameterless delegate, for example on a
    /// worker task.
    /// </summary>
    private sealed class CacheLoad
    {
        public CacheFile candidate;

        internal InventoryModel Load()
        {
            return ViewerCache.Load(candidate, true);
        }
    }

    private sealed class SyncStatus
    {
        public string say;

        public SyncScope parent;

        internal void Run()
        {
            parent.owner.SetStatus(say);
        }
    }

    private sealed partial class AvatarScope
    {
        public Avatar av;

        public MainWindow owner;

        public SlSession session;

        public ChatHub hub;

        /// <summary>
        /// Set once the session first reports any friend; until then each friend update counts as a
        /// new snapshot.
        /// </summary>
        public bool friendsChecked;

        /// <summary>
        /// The Action fields below cache delegates for posted updates, created on first use so
        /// repeated events reuse one instance.
        /// </summary>
        public Action parcelChanged;

        public Func<UUID, bool> groupMuted;

        public Action blockedChanged;

        public Action wearingChanged;

        public Action<Task> wearingDelayed;

        public Action rlvChanged;

        public Action gesturesChanged;

        public Action nextPost;

        internal InventoryModel GetModel()
        {
            return av.Model;
        }

        internal OpQueue GetQueue()
        {
            return av.Queue;
        }

        internal Preferences GetPrefs()
        {
            return owner.Prefs;
        }

        internal void Refresh()
        {
            owner.RefreshAvatar(av);
        }

        internal void OnOffer(Offer o)
        {
            owner.OnOffer(av, session, o);
        }

        /// <summary>
        /// The folder the accepted offer landed in is handed to the window to read back; the
        /// returned task is not awaited.
        /// </summary>
        internal void OnAccepted(Offer offer, UUID folder)
        {
            owner.ReadBackAcceptedAsync(av, session, folder);
        }

        /// <summary>
        /// If the prompt came from an offer still in the inbox, the offer is removed and the avatar
        /// view refreshed; any prompt window stored under the prompt's source is then removed from
        /// the window's table and closed.
        /// </summary>
        internal void OnPromptAnswered(Prompt p, string answer)
        {
            if (p.Source is Offer x && av.Inbox.Offers.Contains(x))
            {
                av.Inbox.Remove(x);
                owner.RefreshAvatar(av);
            }
            if (owner._promptWindows.Remove(p.Source, out var value))
            {
                value.Close();
            }
        }

        internal bool ShowsTyping()
        {
            return owner.Prefs.ShowsTyping(av.AgentId);
        }

        internal bool SendsTyping()
        {
            return owner.Prefs.SendsTyping(av.AgentId);
        }

        internal Task OpenDir(string dir)
        {
            return owner.Launcher.LaunchUriAsync(new Uri(dir));
        }

        internal Task Teleport(Slurl to)
        {
            return owner.TeleportAsync(av, to, to.Region);
        }

        internal Task ShowProfile(UUID id, string name)
        {
            return owner.ShowProfileAsync(av, id, name);
        }

        internal Task ShowOutfit(UUID id, string name)
        {
            return owner.ShowOutfitAsync(av, id, name);
        }

        internal string MusicCommand(string rest)
        {
            return owner.MusicCommand(av, rest);
        }

        /// <summary>
        /// Copies the arguments into a GiveAsk and runs its Give on the UI thread via InvokeAsync;
        /// the caller gets that result as a task on whatever thread it awaits from.
        /// </summary>
        internal Task<string> AskAsync(UUID id, string name, string thing)
        {
            GiveAsk cl = new GiveAsk();
            cl.scope = this;
            cl.id = id;
            cl.name = name;
            cl.thing = thing;
            return Dispatcher.UIThread.InvokeAsync(cl.Give);
        }

        internal Task OpenLink(string url)
        {
            return owner.OpenLinkAsync(av, url);
        }

        internal Task Pay(UUID who, string name, int amount, string reason)
        {
            return owner.PayAsync(av, who, name, amount, reason);
        }

        internal Task<(bool, string)> PayNearby(string name, int amount)
        {
            return owner.PayNearbyAsync(av, name, amount);
        }

        internal void PostAlert(string text)
        {
            AlertPost cl = new AlertPost();
            cl.scope = this;
            cl.text = text;
            Dispatcher.UIThread.Post(cl.Run);
        }

        /// <summary>
        /// Notifies only when the chat window is absent or not active and notifications are not set
        /// to "quiet"; the title gets " (to &lt;name&gt;)" when more than one avatar is online.
        /// </summary>
        internal void Notify(string title, string text, Conversation conversation)
        {
            if (!(hub.Window?.IsActive ?? false) && owner.Prefs.Notifications != "quiet")
            {
                string text2 = ((owner._avatars.Count((Avatar a) => a.Online) > 1) ? (" (to " + owner.NameOf(av) + ")") : "");
                // Long bodies are cut to 300 characters plus an ellipsis, so a 450-character
                // message shows as 301 characters.
                if (text.Length > 300)
                {
                    text = text.Substring(0, 300) + "…";
                }
                owner._toasts.Show(title + text2, text, "Open chat", delegate
                {
                    hub.Show(conversation);
                    return;
                }, 25);
                // Flashes the chat window when it is an Avalonia window, otherwise the main
                // window.
                WindowFlash.Flash(hub.Window as Avalonia.Controls.Window ?? owner);
            }
        }

        internal void OpenChat(Conversation c)
        {
            ChatWindow.ShowFor(hub, c);
        }

        internal void PlaySound(SoundEvent e)
        {
            owner.Sound(av, e);
        }

        internal void OnFriendOnline(UUID id, string legacy, bool online)
        {
            FriendPresencePost cl = new FriendPresencePost();
            cl.scope = this;
            cl.online = online;
            cl.id = id;
            cl.legacy = legacy;
            Dispatcher.UIThread.Post(cl.Run);
        }

        /// <summary>
        /// The line is written to the chat log under the session's avatar name before it goes to
        /// the hub.
        /// </summary>
        internal void OnChatLine(ChatLine line)
        {
            ChatLog.Write(session.AvatarName, line);
            hub.Post(line);
        }

        internal void OnParcel()
        {
            Dispatcher.UIThread.Post(parcelChanged ?? (parcelChanged = UpdateParcel));
        }

        internal void UpdateParcel()
        {
            owner.MusicParcel(av, session);
            owner.UpdateStatus();
        }

        /// <summary>
        /// Ignored when the avatar has moved to another session. newSnapshot is true only on the
        /// first update that has any friends; it is passed on to the cache and to FriendsEnded with
        /// the names of ended friendships, then names are refreshed without awaiting.
        /// </summary>
        internal void UpdateFriends()
        {
            if (av.Session != session)
            {
                return;
            }
            bool newSnapshot = !friendsChecked && session.Friends.Any();
            if (newSnapshot)
            {
                friendsChecked = true;
            }
            List<FriendCache.Ended> list = av.Friends.Set(session.Friends, session.KnownName, newSnapshot);
            if (list.Count > 0)
            {
                owner.FriendsEnded(av, list.Select((FriendCache.Ended e) => e.Name).ToList(), newSnapshot);
            }
            owner.RefreshAvatar(av);
            owner.RefreshFriendNamesAsync(session, av);
        }

        internal void OnFriends()
        {
            Dispatcher.UIThread.Post(UpdateFriends);
        }

        /// <summary>
        /// Posts the id and name to the UI thread in a FriendshipEndedPost.
        /// </summary>
        internal void OnName(UUID id, string name)
        {
            FriendshipEndedPost cl = new FriendshipEndedPost();
            cl.scope = this;
            cl.id = id;
            cl.name = name;
            Dispatcher.UIThread.Post(cl.Run);
        }

        /// <summary>
        /// Answers RLV queries under the lock on the avatar's model, so code locking the same model
        /// cannot change it during the answer.
        /// </summary>
        internal string RlvAnswer(string behaviour, string option, RlvContext ctx)
        {
            lock (av.Model)
            {
                return RlvShared.Answer(av.Model, behaviour, option, ctx);
            }
        }

        internal bool RlvForce(string behaviour, string option, string objectName, RlvAttachment caller)
        {
            return owner.RlvForce(av, session, behaviour, option, objectName, caller);
        }

        internal void OnBlocked()
        {
            Dispatcher.UIThread.Post(blockedChanged ?? (blockedChanged = UpdateBlocked));
        }

        /// <summary>
        /// Copies the session's block list into the avatar, then marks groups muted by the same
        /// rule as IsGroupMuted: chat mode "always" or muted by the session.
        /// </summary>
        internal void UpdateBlocked()
        {
            if (av.Session == session)
            {
                av.Blocked.Set(session.Blocked, session.GroupName);
                av.Groups.MarkMuted((UUID g) => av.Chat?.GroupMode(g) == "always" || session.IsGroupChatMuted(g));
                av.Chat?.BlockListChanged();
                owner.RefreshAvatar(av);
            }
        }

        /// <summary>
        /// A missing chat object makes GroupMode yield null, which is not "always", so the answer
        /// then comes from the session alone.
        /// </summary>
        internal bool IsGroupMuted(UUID g)
        {
            if (!(av.Chat?.GroupMode(g) == "always"))
            {
                return session.IsGroupChatMuted(g);
            }
            return true;
        }

        internal void MarkNearDirty()
        {
            av.NearDirty = true;
        }

        /// <summary>
        /// Copies the ping result into a RebakePost and posts it to the UI thread.
        /// </summary>
        internal void OnPing(bool ok, TimeSpan took, string said)
        {
            RebakePost cl = new RebakePost();
            cl.scope = this;
            cl.ok = ok;
            cl.took = took;
            cl.said = said;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal bool IsGroupChatMuted(UUID g)
        {
            if (!(av.Chat?.GroupMode(g) == "always"))
            {
                return session.IsGroupChatMuted(g);
            }
            return true;
        }

        /// <summary>
        /// Debounces bursts of wearing events: the shared set holds avatars with a refresh already
        /// pending, and Add returns false for an avatar already in it, so a burst yields one
        /// refresh about 700 ms after its first event.
        /// </summary>
        internal void OnWearing()
        {
            lock (owner._wearingRefresh)
            {
                if (!owner._wearingRefresh.Add(av))
                {
                    return;
                }
            }
            Task.Delay(700).ContinueWith(wearingDelayed ?? (wearingDelayed = AfterWearingDelay));
        }

        /// <summary>
        /// The delay's continuation is not on the UI thread, so the refresh is posted there.
        /// </summary>
        internal void AfterWearingDelay(Task t)
        {
            Dispatcher.UIThread.Post(wearingChanged ?? (wearingChanged = UpdateWearing));
        }

        /// <summary>
        /// The avatar leaves the pending set before refreshing, so events arriving from here on
        /// schedule a fresh delay; the refresh itself is skipped if the session changed.
        /// </summary>
        internal void UpdateWearing()
        {
            lock (owner._wearingRefresh)
            {
                owner._wearingRefresh.Remove(av);
            }
            if (av.Session == session)
            {
                owner.RefreshAvatar(av);
            }
        }

        internal void OnRlv()
        {
            Dispatcher.UIThread.Post(rlvChanged ?? (rlvChanged = UpdateRlv));
        }

        /// <summary>
        /// Copies the session's current RLV sources into the avatar, only while it still uses this
        /// session.
        /// </summary>
        internal void UpdateRlv()
        {
            if (av.Session == session)
            {
                av.Rlv.Set(session.Rlv.Sources);
                owner.RefreshAvatar(av);
            }
        }

        internal void PostInfo(string text)
        {
            InfoPost cl = new InfoPost();
            cl.scope = this;
            cl.text = text;
            Dispatcher.UIThread.Post(cl.Run);
        }

        /// <summary>
        /// The balance argument is not read here; the post only asks the window to redraw its
        /// status.
        /// </summary>
        internal void OnBalance(int balance)
        {
            Dispatcher.UIThread.Post(owner.UpdateStatus);
        }

        /// <summary>
        /// The transaction is logged at once on the calling thread, and the UI update is posted
        /// afterwards.
        /// </summary>
        internal void OnMoney(MoneyTransaction t)
        {
            MoneyPost cl = new MoneyPost();
            cl.scope = this;
            cl.t = t;
            MoneyLog.Write(session.AvatarName, cl.t);
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void OnGroupNotice(GroupNoticeInfo n)
        {
            GroupNoticePost cl = new GroupNoticePost();
            cl.scope = this;
            cl.n = n;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void PostNotice(string text)
        {
            GridAlertPost cl = new GridAlertPost();
            cl.scope = this;
            cl.text = text;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void OnWebLink(WebLinkRequest r)
        {
            WebLinkPost cl = new WebLinkPost();
            cl.scope = this;
            cl.r = r;
            Dispatcher.UIThread.Post(cl.Run);
        }

        /// <summary>
        /// The session is checked when the menu arrives and again when the user answers, since the
        /// answer may come after the avatar has switched session; such late answers are dropped.
        /// </summary>
        internal void OnMenu(ScriptMenu m)
        {
            if (av.Session != session)
            {
                return;
            }
            ScriptMenuWindow scriptMenuWindow = new ScriptMenuWindow(m, owner.ToWhom(av), delegate (int i, string label)
            {
                if (av.Session == session)
                {
                    session.AnswerMenu(m, i, label);
                }
                return;
            });
            owner.ShowPromptWindow(m, scriptMenuWindow);
            owner.Sound(av, SoundEvent.ScriptMenu);
            owner.SetStatus(session.AvatarName + ": a menu from " + m.ObjectName);
        }

        /// <summary>
        /// Same session checks as OnMenu; the status line is set even when the answer is dropped,
        /// reporting "refused" for ScriptPermission.None and "granted" for anything else.
        /// </summary>
        internal void OnPermissions(ScriptPermissionAsk ask)
        {
            if (av.Session != session)
            {
                return;
            }
            ScriptPermissionWindow scriptPermissionWindow = new ScriptPermissionWindow(ask, owner.ToWhom(av), delegate (ScriptPermission granted)
            {
                if (av.Session == session)
                {
                    session.AnswerPermissions(ask, granted);
                }
                MainWindow mainWindow = owner;
                mainWindow.SetStatus($"{session.AvatarName}: {ask.ObjectName}: permissions {((granted == ScriptPermission.None) ? "refused" : "granted")}");
                return;
            });
            owner.ShowPromptWindow(ask, scriptPermissionWindow);
            owner.Sound(av, SoundEvent.ScriptPermission);
        }

        internal void PostObjectText(string text)
        {
            ObjectTextPost cl = new ObjectTextPost();
            cl.scope = this;
            cl.text = text;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void OnItem(UUID item)
        {
            AttachmentGonePost cl = new AttachmentGonePost();
            cl.scope = this;
            cl.item = item;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void PostSystemText(string text)
        {
            SystemTextPost cl = new SystemTextPost();
            cl.scope = this;
            cl.text = text;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void OnArrived(bool arrived)
        {
            ArrivalPost cl = new ArrivalPost();
            cl.scope = this;
            cl.arrived = arrived;
            Dispatcher.UIThread.Post(cl.Run);
        }

        internal void OnRadar(IReadOnlyList<RadarChange> changes)
        {
            if (av.Session == session)
            {
                owner.RadarAsync(av, session, changes);
            }
        }

        /// <summary>
        /// With a region the text is prefixed "&lt;region&gt;: "; without one only its first
        /// character is upper-cased, so "region restarting" becomes "Region restarting".
        /// </summary>
        internal void OnRegionNotice(string region, string text)
        {
            if (av.Session == session && owner.Prefs.Notifications != "quiet")
            {
                string text2 = text;
                if (region != null)
                {
                    text2 = region + ": " + text;
                }
                else
                {
                    text2 = char.ToUpperInvariant(text[0]) + text.Substring(1);
                }
                owner._toasts.Show(text2 + owner.ToWhom(av), "");
            }
        }

        internal void OnGestures()
        {
            Dispatcher.UIThread.Post(gesturesChanged ?? (gesturesChanged = UpdateGestures));
        }

        /// <summary>
        /// Rebuilds the avatar's gesture list from the session and the avatar's model, only while
        /// the session still matches.
        /// </summary>
        internal void UpdateGestures()
        {
            if (av.Session == session)
            {
                av.Gestures.Set(session, av.Model);
                owner.RefreshAvatar(av);
            }
        }

        /// <summary>
        /// Schedules RepaintAnimations on the UI thread through a delegate cached in nextPost.
        /// </summary>
        internal void PostNext()
        {
            Dispatcher.UIThread.Post(nextPost ?? (nextPost = RepaintAnimations));
        }
    }
}
