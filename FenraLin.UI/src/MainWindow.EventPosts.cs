/*
 * Small holder classes capture an avatar, its session and the main window so that network events
 * and window actions can be handled later, mostly on the UI thread. Several of them first compare
 * the avatar's current session with the captured one by reference, and drop the event when the
 * avatar has since reconnected or gone offline. Each Run or Answer method hands the captured
 * values to a MainWindow method, the chat hub or the session. AvatarScope supplies the shared
 * owner, av, session and hub that most of the others reach through their scope field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk {
    private sealed partial class AvatarScope {
        /// <summary>
        /// Returns early for a stale session, so a replaced login cannot repaint. Otherwise it
        /// refreshes every open animation window in the dictionary. Of the two panes, it
        /// invalidates only those currently showing this avatar.
        /// </summary>
        internal void RepaintAnimations()
        {
            if (!object.ReferenceEquals(av.Session, session)) {
                return;
            }
            foreach (AnimationWindow a in owner._animationWindows.Values) {
                a.Refresh();
            }
            PaneControl[] array = new PaneControl[2] { owner._left, owner._right };
            foreach (PaneControl paneControl in array) {
                if (object.ReferenceEquals(owner._paneAvatar.GetValueOrDefault(paneControl), av)) {
                    paneControl.InvalidateVisual();
                }
            }
        }

        internal void OnDisconnected(string reason)
        {
            // The handler is posted to the UI thread because the window and avatar state it
            // touches belong there.
            Dispatcher.UIThread.Post(async delegate
            {
                // The hub is told the chat ended even for a stale session; only the steps below
                // depend on the session check.
                hub.Ended(reason);
                // Disconnects that are expected because the session is being ended deliberately
                // are skipped here, so no sound or "disconnected" status is shown for them.
                if (object.ReferenceEquals(av.Session, session) && !owner._endingOnPurpose.Contains(session)) {
                    owner.Sound(av, SoundEvent.Disconnected);
                    // Clearing av.Session before Abandon makes any later posts captured for this
                    // session fail their reference checks.
                    av.Session = null;
                    session.Abandon();
                    // Any exception from the save is ignored so that EndSession still runs and the
                    // avatar is marked offline.
                    try {
                        await owner.SaveLocalAsync(av, justDisconnected: true);
                    }
                    catch (Exception) {
                    }
                    owner.EndSession(av, session, "Offline (disconnected)");
                }
            });
        }
    }

    private sealed class GiveAsk {
        public UUID id;
        public string name;
        public string thing;
        public AvatarScope scope;
        internal Task<string?> Give()
        {
            // Forwards to the give command with the captured avatar; the nullable string result
            // comes straight from GiveCommandAsync.
            return scope.owner.GiveCommandAsync(scope.av, id, name, thing);
        }
    }

    private sealed class GridAlertPost {
        public string text;
        public AvatarScope scope;
        internal void Run()
        {
            // Status and sound always follow for the current session; only the toast depends on
            // the notification preference.
            if (object.ReferenceEquals(scope.av.Session, scope.session)) {
                scope.owner.SetStatus(scope.session.AvatarName + ": " + text);
                scope.owner.Sound(scope.av, SoundEvent.GridAlert);
                if (!(scope.owner.Prefs.Notifications == "quiet")) {
                    // The recipient suffix appears only when more than one avatar is online. With
                    // two online it reads " (to " plus the avatar's name plus ")"; with one it is
                    // empty.
                    string recipient = ((scope.owner._avatars.Count((Avatar a) => a.Online) > 1) ? (" (to " + scope.owner.NameOf(scope.av) + ")") : "");
                    scope.owner._toasts.Show("Second Life" + recipient, text, null, null, 60);
                }
            }
        }
    }

    private sealed class WebLinkPost {
        public WebLinkRequest r;
        public AvatarScope scope;
        internal void Run()
        {
            // Passes the captured session along with the avatar, and does no session check of its
            // own.
            scope.owner.OnWebLinkAsync(scope.av, scope.session, r);
        }
    }

    private sealed class MenuAnswer {
        public ScriptMenu m;
        public AvatarScope scope;
        internal void Answer(int i, string label)
        {
            // A menu answer for a session that has been replaced is dropped instead of being sent
            // on the new login.
            if (object.ReferenceEquals(scope.av.Session, scope.session)) {
                scope.session.AnswerMenu(m, i, label);
            }
        }
    }

    private sealed class PermissionAnswer {
        public ScriptPermissionAsk a;
        public AvatarScope scope;
        internal void Answer(ScriptPermission granted)
        {
            if (object.ReferenceEquals(scope.av.Session, scope.session)) {
                scope.session.AnswerPermissions(a, granted);
            }
            MainWindow window = scope.owner;
            // The status line is written even when the answer was not sent. ScriptPermission.None
            // reads as "refused", and any other value as "granted".
            window.SetStatus((string)$"{scope.session.AvatarName}: {a.ObjectName}: permissions {((granted == ScriptPermission.None) ? "refused" : "granted")}");
        }
    }

    private sealed class ObjectTextPost {
        public string text;
        public AvatarScope scope;
        internal void Run()
        {
            // No session check, so text from a stale session still reaches the status bar under
            // that session's avatar name.
            scope.owner.SetStatus(scope.session.AvatarName + ": " + text);
        }
    }

    private sealed class AttachmentGonePost {
        public UUID item;
        public AvatarScope scope;
        internal void Run()
        {
            // Passes the captured session and the item id to the outfit-link removal.
            scope.owner.DropCurrentOutfitLinkAsync(scope.av, scope.session, item);
        }
    }

    private sealed class SystemTextPost {
        public string text;
        public AvatarScope scope;
        internal void Run()
        {
            // Like the object text post, this runs without a session check.
            scope.owner.SetStatus(scope.session.AvatarName + ": " + text);
        }
    }

    private sealed class ArrivalPost {
        public bool arrived;
        public AvatarScope scope;
        internal void Run()
        {
            if (object.ReferenceEquals(scope.av.Session, scope.session)) {
                // A true arrived flag plays the arrival sound; false plays the failure sound.
                scope.owner.Sound(scope.av, arrived ? SoundEvent.TeleportArrived : SoundEvent.TeleportFailed);
            }
        }
    }

    private sealed class AlertPost {
        public string text;
        public AvatarScope scope;
        internal void Run()
        {
            // Unlike the posts above, this uses the window's name for the avatar rather than the
            // session's AvatarName.
            scope.owner.SetStatus(scope.owner.NameOf(scope.av) + ": " + text);
        }
    }

    private sealed class ChatShow {
        public Conversation conversation;
        public AvatarScope scope;
        internal void Run()
        {
            // Asks the chat hub to show the captured conversation.
            scope.hub.Show(conversation);
        }
    }

    private sealed class FriendPresencePost {
        public bool online;
        public UUID id;
        public string legacy;
        public AvatarScope scope;

        /// <summary>
        /// Order matters: the sound plays before the per-contact notice mode is read, so it plays
        /// even when the mode is "off". The mode comes from the contact book for this agent, with
        /// the FriendNotices preference passed in.
        /// </summary>
        internal async void Run()
        {
            if (!object.ReferenceEquals(scope.av.Session, scope.session)) {
                return;
            }
            scope.owner.Sound(scope.av, online ? SoundEvent.FriendOnline : SoundEvent.FriendOffline);
            string mode = ContactBook.For(scope.session.AgentId).NoticeMode(id, scope.owner.Prefs.FriendNotices);
            if (mode == "off") {
                return;
            }
            // A missing name is resolved once. If the session cannot resolve it, the first eight
            // characters of the id's text are used. The field keeps the result, so OpenIm later
            // uses the same name.
            if (legacy.Length == 0) {
                string result = await scope.session.NameAsync(id);
                legacy = result ?? id.ToString().Substring(0, 8);
            }
            string emote = (online ? "is online." : "is offline.");
            // "both" and "chat" write a local-chat line to the log and to the hub; "both" and
            // "popup" raise a toast.
            if (mode == "both" || mode == "chat") {
                ChatLine ch = new ChatLine(DateTime.Now, "Local chat", UUID.Zero, id, legacy, emote, false, false, ChatVolume.Normal, true, default(UUID));
                ChatLog.Write(scope.session.AvatarName, ch);
                scope.hub.Post(ch);
            }
            if ((mode == "both" || mode == "popup") && scope.owner.Prefs.Notifications != "quiet") {
                string shown = scope.session.Shown(id, legacy);
                // Only the online toast gets an "IM" action wired to OpenIm; the offline toast has
                // no action.
                if (online) {
                    scope.owner._toasts.Show(shown + " " + emote + scope.owner.ToWhom(scope.av), "", "IM", OpenIm, 8);
                } else {
                    scope.owner._toasts.Show(shown + " " + emote + scope.owner.ToWhom(scope.av), "", null, null, 8);
                }
            }
        }

        internal void OpenIm()
        {
            scope.hub.OpenIm(id, legacy);
        }
    }

    private sealed class FriendshipEndedPost {
        public UUID id;
        public string name;
        public AvatarScope scope;
        internal void Run()
        {
            if (object.ReferenceEquals(scope.av.Session, scope.session)) {
                FriendsSpace friends = scope.av.Friends;
                UUID id = this.id;
                // An empty name falls back to the session's known name, then to an empty string.
                // The announced name is the one returned by friends.Ended.
                string name = ((this.name.Length > 0) ? this.name : (scope.session.KnownName(this.id) ?? ""));
                FriendCache.Ended ended = friends.Ended(id, name);
                scope.owner.Sound(scope.av, SoundEvent.FriendshipEnded);
                scope.owner.FriendsEnded(scope.av, new List<string> { ended.Name }, atLogin: false);
                scope.Refresh();
            }
        }
    }

    private sealed class RebakePost {
        public bool ok;
        public TimeSpan took;
        public string said;
        public AvatarScope scope;
        internal void Run()
        {
            if (object.ReferenceEquals(scope.av.Session, scope.session)) {
                // Seconds use the "0" format, so 2.6 seconds shows as "3s". The failure text
                // includes what the server said.
                scope.owner.SetStatus(ok ? ((string)$"{scope.owner.NameOf(scope.av)}: rebaked ({took.TotalSeconds:0}s); others see the new look now.") : ((string)($"{scope.owner.NameOf(scope.av)}: the rebake didn't go through ({took.TotalSeconds:0}s: {said}). Others may still see the old look; " + "wearing or taking anything off asks again.")));
            }
        }
    }

    private sealed class InfoPost {
        public string text;
        public AvatarScope scope;
        internal void Run()
        {
            scope.owner.SetStatus(scope.session.AvatarName + ": " + text);
        }
    }

    private sealed class MoneyPost {
        public MoneyTransaction t;
        public AvatarScope scope;
        internal void Run()
        {
            // Passes the avatar, the captured session and the transaction to OnMoney.
            scope.owner.OnMoney(scope.av, scope.session, t);
        }
    }

    private sealed class GroupNoticePost {
        public GroupNoticeInfo n;
        public AvatarScope scope;
        internal void Run()
        {
            // Passes the avatar and the notice to OnGroupNotice.
            scope.owner.OnGroupNotice(scope.av, n);
        }
    }

    private sealed class GestureNames {
        public Avatar av;
        /// <summary>
        /// Built-in gesture names win and get a " (built in)" suffix. Otherwise it returns the name
        /// of the first non-link inventory item with this asset id, or null if there is none. The
        /// scan runs under a lock on the avatar's model.
        /// </summary>
        internal string AssetName(UUID id)
        {
            string text = Gestures.BuiltInName(id);
            if (text != null) {
                return text + " (built in)";
            }
            lock (av.Model) {
                return av.Model.Items.Values.FirstOrDefault((InvItem i) => i.AssetId == id && !i.IsLink)?.Name;
            }
        }
    }

    private sealed class RadarScope {
        public IReadOnlyList<RadarChange> changes;
        public MainWindow owner;
        public Avatar av;
        public Func<RadarRange, bool, bool>? popupWanted;
        internal bool HasChange(RadarRange r, bool arrived)
        {
            // True if any change in the batch matches both the range and the direction, arrived or
            // left.
            return changes.Any((RadarChange c) => c.Range == r && c.Arrived == arrived);
        }

        internal bool WantsPopup(RadarRange r, bool a)
        {
            // A popup is wanted only when the radar mode for this range and direction is "both" or
            // "popup".
            string text = owner.Prefs.RadarMode(r, a);
            return text == "both" || text == "popup";
        }
    }

    private sealed class RadarIm {
        public UUID id;
        public string legacy;
        public string who;
        public RadarScope radar;
        internal void OpenIm()
        {
            // A null legacy name falls back to the display text. Nothing happens if the avatar has
            // no chat.
            radar.av.Chat?.OpenIm(id, legacy ?? who);
        }
    }

    private sealed class RlvForceScope {
        public string option;
        public MainWindow owner;
        public string objectName;
        public Avatar av;
        internal bool IsNamedGroup(GroupPart p)
        {
            // Group names are compared ignoring case, so "Builders" matches "builders".
            return p.GroupName.Equals(option, StringComparison.OrdinalIgnoreCase);
        }

        internal void SayWearingOff()
        {
            // Reports a forced outfit change that was not applied because wearing is turned off
            // for this avatar.
            owner.SetStatus((string)$"RLV: {objectName} asked to change what {owner.NameOf(av)} wears; wearing is off for this avatar (Preferences → RLV).");
        }
    }

    private sealed class RlvGroupScope {
        public UUID id;
        public string name;
        public RlvForceScope rlv;
        internal bool IsGroup(GroupPart p)
        {
            // Matches by group id rather than by name, unlike IsNamedGroup.
            return p.GroupId == id;
        }

        internal void SayGroupChanged()
        {
            MainWindow window = rlv.owner;
            // UUID.Zero is shown as "none", meaning no active group tag.
            window.SetStatus((string)$"RLV: {rlv.objectName} changed {rlv.owner.NameOf(rlv.av)}'s group tag to {((id == LibreMetaverse.UUID.Zero) ? "none" : name)}.");
        }
    }

    private sealed class LinkOpener {
        public MainWindow owner;
        public Avatar av;
        internal Task OpenLink(string url)
        {
            // Opens the link for the captured avatar.
            return owner.OpenLinkAsync(av, url);
        }
    }

    private sealed class FriendNameCheck {
        public SlSession s;
        internal bool IsUnnamed(FriendInfo f)
        {
            // A friend counts as unnamed only when the friend record has no name and the session
            // knows none either.
            if (f.Name.Length == 0) {
                return s.KnownName(f.UUID) == null;
            }
            return false;
        }
    }

    private sealed class OutfitScope {
        public SlSession s;
        public UUID id;
        public MainWindow owner;

        internal async Task LoadCreatorNamesAsync(OutfitOf of)
        {
            // Collects distinct, non-zero creator ids. Names are fetched only when at least one
            // exists, so the session's CreatorName can resolve them afterwards.
            List<UUID> creators = of.Things.Select((WornThing t) => t.CreatorId).Where((UUID c) => c != UUID.Zero).Distinct().ToList();
            if (creators.Count > 0) {
                await s.NamesAsync(creators);
            }
        }

        internal string TouchWorn(WornThing w)
        {
            return s.TouchWorn(id, w);
        }

        internal async Task<(OutfitOf, Func<UUID, string>)> RefetchAsync()
        {
            // Fetches the outfit again with again set to true, then preloads creator names before
            // returning them together with the session's name lookup.
            OutfitOf outfit = await s.OutfitAsync(id, default(System.Threading.CancellationToken), again: true);
            await LoadCreatorNamesAsync(outfit);
            return (outfit, s.CreatorName);
        }

        internal void OnClosed(object? a, EventArgs b)
        {
            // When the outfit window closes, focus goes back to the main window and its active
            // control.
            owner.Activate();
            owner._active.Focus();
        }
    }

    private sealed partial class ProfileScope {
        /// <summary>
        /// The window callbacks use these fields: id, shown and av for actions, name and extra to
        /// reopen the profile, and s for pick lookups.
        /// </summary>
        public MainWindow owner;
        public Avatar av;
        public ProfileWindow w;
        public UUID id;
        public string name;
        public List<(string, string)> extra;
        public string shown;
        public SlSession s;

        internal void Im()
        {
            av.Chat?.OpenIm(id, shown);
        }

        internal void OfferTeleport()
        {
            // The offer tags the person as online. EndFriendship below uses the same tag with
            // Online set to false.
            owner.OfferTeleportAsync(new List<FriendTag> { new FriendTag(id, shown, Online: true, Former: false) });
        }

        internal void RequestTeleport()
        {
            owner.RequestTeleportAsync(av, id, shown);
        }

        internal void Pay()
        {
            owner.PayAsync(av, id, shown);
        }

        internal void EditOwn()
        {
            EditProfile();
        }

        internal bool IsHere(NearbyAvatar n)
        {
            // True only for the profile's own avatar when that nearby entry is marked Here.
            if (n.Id == id) {
                return n.Here;
            }
            return false;
        }

        internal void ShowOutfit()
        {
            owner.ShowOutfitAsync(av, id, shown);
        }

        internal void EndFriendship()
        {
            owner.EndFriendshipAsync(av, new List<FriendTag> { new FriendTag(id, shown, Online: false, Former: false) });
        }

        internal void OfferFriendship()
        {
            owner.OfferFriendshipAsync(av, id, shown);
        }

        internal void Reopen()
        {
            // Reopens the profile with the original name and extra rows rather than the shown
            // text.
            owner.ShowProfileAsync(av, id, name, extra);
        }

        internal Task<PickInfo> LoadPick(UUID who, UUID pick)
        {
            // Loads a single pick through the captured session.
            return s.PickAsync(who, pick);
        }

        internal Task Teleport(Slurl to, string label)
        {
            return owner.TeleportAsync(av, to, label);
        }

        internal Task OpenLink(string url)
        {
            return owner.OpenLinkAsync(av, url);
        }
    }
}
