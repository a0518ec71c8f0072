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
    private sealed partial class io {
        internal void cmy()
        {
            // The handler outlives its session: after a relog the avatar holds a new session, and
            // anything raised by the old one must not repaint panes for the new one.
            if (!object.ReferenceEquals(av.Session, s)) {
                return;
            }
            foreach (AnimationWindow a in ckg._animationWindows.Values) {
                a.Refresh();
            }
            PaneControl[] array = new PaneControl[2] { ckg._left, ckg._right };
            foreach (PaneControl paneControl in array) {
                // Only the side panes currently showing this avatar are redrawn; a pane bound to
                // another avatar keeps its picture.
                if (object.ReferenceEquals(ckg._paneAvatar.GetValueOrDefault(paneControl), av)) {
                    paneControl.InvalidateVisual();
                }
            }
        }

        internal void cmz(string reason)
        {
            Dispatcher.UIThread.Post(async delegate
            {
                // The conversation hub is told the session ended even when the drop was planned or
                // stale, so its views stop waiting on it either way.
                hub.Ended(reason);
                // Only an unplanned drop of the still-current session is handled here; sessions
                // being closed on purpose, or already replaced by a relog, leave the avatar
                // untouched.
                if (object.ReferenceEquals(av.Session, s) && !ckg._endingOnPurpose.Contains(s)) {
                    ckg.Sound(av, SoundEvent.Disconnected);
                    // The session is detached before the save is awaited, so events arriving
                    // during the await see a different session and bail out.
                    av.Session = null;
                    s.Abandon();
                    // A failed local save must not stop the session from being ended; the failure
                    // is reported to the user through warnOnFailure and is otherwise ignored here.
                    try {
                        await ckg.SaveLocalAsync(av, warnOnFailure: true);
                    }
                    catch (Exception) {
                    }
                    ckg.EndSession(av, s, "Offline (disconnected)");
                }
            });
        }
    }

    private sealed class ip {
        public UUID id;
        public string name;
        public string thing;
        public io cna;
        internal Task<string?> cnb()
        {
            return cna.ckg.GiveCommandAsync(cna.av, id, name, thing);
        }
    }

    private sealed class iq {
        public string text;
        public io cnc;
        internal void cnd()
        {
            if (object.ReferenceEquals(cnc.av.Session, cnc.s)) {
                cnc.ckg.SetStatus(cnc.s.AvatarName + ": " + text);
                cnc.ckg.Sound(cnc.av, SoundEvent.AlertModal);
                // The quiet setting suppresses the toast but not the status line or the sound
                // above.
                if (!(cnc.ckg.Prefs.Notifications == "quiet")) {
                    // The recipient suffix only appears when more than one avatar is online, since
                    // with one there is no doubt whom the alert was for.
                    string recipient = ((cnc.ckg._avatars.Count((Avatar a) => a.Online) > 1) ? (" (to " + cnc.ckg.NameOf(cnc.av) + ")") : "");
                    cnc.ckg._toasts.Show("Second Life" + recipient, text, null, null, 60);
                }
            }
        }
    }

    private sealed class ir {
        public WebLinkRequest r;
        public io cne;
        internal void cnf()
        {
            cne.ckg.OnWebLinkAsync(cne.av, cne.s, r);
        }
    }

    private sealed class iu {
        public ScriptMenu m;
        public io cng;
        internal void cnh(int i, string label)
        {
            if (object.ReferenceEquals(cng.av.Session, cng.s)) {
                cng.s.AnswerMenu(m, i, label);
            }
        }
    }

    private sealed class iv {
        public ScriptPermissionAsk a;
        public io cni;
        internal void cnj(ScriptPermission granted)
        {
            if (object.ReferenceEquals(cni.av.Session, cni.s)) {
                cni.s.AnswerPermissions(a, granted);
            }
            // The status line is written even when the session has been replaced, so the user
            // still sees what was answered for the old session.
            MainWindow window = cni.ckg;
            window.SetStatus((string)$"{cni.s.AvatarName}: {a.ObjectName}: permissions {((granted == ScriptPermission.None) ? "refused" : "granted")}");
        }
    }

    private sealed class iw {
        public string text;
        public io cnk;
        internal void cnl()
        {
            cnk.ckg.SetStatus(cnk.s.AvatarName + ": " + text);
        }
    }

    private sealed class ix {
        public UUID item;
        public io cnm;
        internal void cnn()
        {
            cnm.ckg.DropCurrentOutfitLinkAsync(cnm.av, cnm.s, item);
        }
    }

    private sealed class iy {
        public string text;
        public io cno;
        internal void cnp()
        {
            cno.ckg.SetStatus(cno.s.AvatarName + ": " + text);
        }
    }

    private sealed class iz {
        public bool arrived;
        public io cnq;
        internal void cnr()
        {
            if (object.ReferenceEquals(cnq.av.Session, cnq.s)) {
                cnq.ckg.Sound(cnq.av, arrived ? SoundEvent.RadarArrived : SoundEvent.RadarLeft);
            }
        }
    }

    private sealed class jb {
        public string text;
        public io cnu;
        internal void cnv()
        {
            cnu.ckg.SetStatus(cnu.ckg.NameOf(cnu.av) + ": " + text);
        }
    }

    private sealed class jc {
        public Conversation conversation;
        public io cnw;
        internal void cnx()
        {
            cnw.hub.Show(conversation);
        }
    }

    private sealed class jd {
        public bool online;
        public UUID id;
        public string legacy;
        public io cny;

        internal async void coa()
        {
            if (!object.ReferenceEquals(cny.av.Session, cny.s)) {
                return;
            }
            cny.ckg.Sound(cny.av, online ? SoundEvent.FriendOnline : SoundEvent.FriendOffline);
            // The notice mode is looked up per contact under the logged-in agent, falling back to
            // the global friend notice preference; "off" stops before any name lookup or chat
            // line.
            string mode = ContactBook.For(cny.s.AgentId).NoticeMode(id, cny.ckg.Prefs.FriendNotices);
            if (mode == "off") {
                return;
            }
            // An empty legacy name is resolved over the network; if that fails, the first 8
            // characters of the id stand in, so the notice never shows a blank name.
            if (legacy.Length == 0) {
                string result = await cny.s.NameAsync(id);
                legacy = result ?? id.ToString().Substring(0, 8);
            }
            string emote = (online ? "is online." : "is offline.");
            if (mode == "both" || mode == "chat") {
                // The line is written as an emote from the friend into local chat, marked not from
                // an agent and not audible, so it reads as a notice rather than something the
                // friend said.
                ChatLine ch = new ChatLine(DateTime.Now, "Local chat", UUID.Zero, id, legacy, emote, fromAgent: false, audible: false, ChatVolume.Say, emote: true, default(UUID));
                ChatLog.Write(cny.s.AvatarName, ch);
                cny.hub.Post(ch);
            }
            if ((mode == "both" || mode == "popup") && cny.ckg.Prefs.Notifications != "quiet") {
                string shown = cny.s.Shown(id, legacy);
                // Only an online notice offers an IM button, since an offline friend cannot answer
                // right away.
                if (online) {
                    cny.ckg._toasts.Show(shown + " " + emote + cny.ckg.ToWhom(cny.av), "", "IM", cob, 8);
                } else {
                    cny.ckg._toasts.Show(shown + " " + emote + cny.ckg.ToWhom(cny.av), "", null, null, 8);
                }
            }
        }

        internal void cob()
        {
            cny.hub.OpenIm(id, legacy);
        }
    }

    private sealed class je {
        public UUID id;
        public string name;
        public io coc;
        internal void cod()
        {
            if (object.ReferenceEquals(coc.av.Session, coc.s)) {
                FriendsSpace friends = coc.av.Friends;
                UUID id = this.id;
                // An empty name falls back to the session's cached name, and then to an empty
                // string, so the friends list always gets a non-null name.
                string name = ((this.name.Length > 0) ? this.name : (coc.s.KnownName(this.id) ?? ""));
                FriendCache.Ended ended = friends.Ended(id, name);
                coc.ckg.Sound(coc.av, SoundEvent.FriendshipEnded);
                coc.ckg.FriendsEnded(coc.av, new List<string> { ended.Name }, again: false);
                // Refreshing runs last, after the friend has been removed and the ended notice
                // queued, so the list no longer shows them.
                coc.clq();
            }
        }
    }

    private sealed class jf {
        public bool ok;
        public TimeSpan took;
        public string said;
        public io coe;
        internal void cof()
        {
            if (object.ReferenceEquals(coe.av.Session, coe.s)) {
                // Seconds are rounded to whole numbers by the "0" format, so 2.6 s shows as "3s".
                coe.ckg.SetStatus(ok ? ((string)$"{coe.ckg.NameOf(coe.av)}: rebaked ({took.TotalSeconds:0}s); others see the new look now.") : ((string)($"{coe.ckg.NameOf(coe.av)}: the rebake didn't go through ({took.TotalSeconds:0}s: {said}). Others may still see the old look; " + "wearing or taking anything off asks again.")));
            }
        }
    }

    private sealed class jg {
        public string text;
        public io cog;
        internal void coh()
        {
            cog.ckg.SetStatus(cog.s.AvatarName + ": " + text);
        }
    }

    private sealed class jh {
        public MoneyTransaction t;
        public io coi;
        internal void coj()
        {
            coi.ckg.OnMoney(coi.av, coi.s, t);
        }
    }

    private sealed class ji {
        public GroupNoticeInfo n;
        public io cok;
        internal void com()
        {
            cok.ckg.OnGroupNotice(cok.av, n);
        }
    }

    private sealed class jm {
        public Avatar av;
        internal string cow(UUID id)
        {
            string text = Gestures.BuiltInName(id);
            if (text != null) {
                return text + " (built in)";
            }
            lock (av.Model) {
                // Links are skipped so the name comes from the real item that holds this asset;
                // the model is locked because it is also changed from network threads.
                return av.Model.Items.Values.FirstOrDefault((InvItem i) => i.AssetId == id && !i.IsLink)?.Name;
            }
        }
    }

    private sealed class jq {
        public IReadOnlyList<RadarChange> changes;
        public MainWindow cpb;
        public Avatar av;
        public Func<RadarRange, bool, bool>? cpc;
        internal bool cpd(RadarRange r, bool arrived)
        {
            // True when any change in this batch matches both the range and the direction, so one
            // popup covers several residents arriving at once.
            return changes.Any((RadarChange c) => c.Range == r && c.Arrived == arrived);
        }

        internal bool cpe(RadarRange r, bool a)
        {
            string text = cpb.Prefs.RadarMode(r, a);
            // Radar popups show for "both" and "popup"; other modes, such as chat only, return
            // false.
            return text == "both" || text == "popup";
        }
    }

    private sealed class js {
        public UUID id;
        public string legacy;
        public string who;
        public jq cpg;
        internal void cph()
        {
            // When no legacy name is known, the displayed name is used as the IM title.
            cpg.av.Chat?.OpenIm(id, legacy ?? who);
        }
    }

    private sealed class jv {
        public string option;
        public MainWindow cpm;
        public string objectName;
        public Avatar av;
        internal bool cpn(GroupPart p)
        {
            return p.GroupName.Equals(option, StringComparison.OrdinalIgnoreCase);
        }

        internal void cpo()
        {
            cpm.SetStatus((string)$"RLV: {objectName} asked to change what {cpm.NameOf(av)} wears; wearing is off for this avatar (Preferences → RLV).");
        }
    }

    private sealed class jw {
        public UUID id;
        public string name;
        public jv cpp;
        internal bool cpq(GroupPart p)
        {
            return p.GroupId == id;
        }

        internal void cpr()
        {
            MainWindow window = cpp.cpm;
            window.SetStatus((string)$"RLV: {cpp.objectName} changed {cpp.cpm.NameOf(cpp.av)}'s group tag to {((id == LibreMetaverse.UUID.Zero) ? "none" : name)}.");
        }
    }

    private sealed class ka {
        public MainWindow cpx;
        public Avatar av;
        internal Task cpy(string url)
        {
            return cpx.OpenLinkAsync(av, url);
        }
    }

    private sealed class kb {
        public SlSession s;
        internal bool cpz(FriendInfo f)
        {
            if (f.Name.Length == 0) {
                // A nameless friend counts as still unresolved only when the session has no cached
                // name either.
                return s.KnownName(f.UUID) == null;
            }
            return false;
        }
    }

    private sealed class kd {
        public SlSession s;
        public UUID id;
        public MainWindow cqc;

        internal async Task cqd(OutfitOf of)
        {
            // The zero id marks a worn thing with no known creator and is skipped; duplicates are
            // dropped so each creator is asked for only once.
            List<UUID> creators = of.Things.Select((WornThing t) => t.CreatorId).Where((UUID c) => c != UUID.Zero).Distinct().ToList();
            if (creators.Count > 0) {
                // Names are fetched before the outfit is returned, so the creator lookup handed
                // back with it finds them already cached.
                await s.NamesAsync(creators);
            }
        }

        internal string cqe(WornThing w)
        {
            return s.TouchWorn(id, w);
        }

        internal async Task<(OutfitOf, Func<UUID, string>)> cqf()
        {
            // forceFresh skips any cached outfit, so reopening the window shows what is worn now.
            OutfitOf outfit = await s.OutfitAsync(id, default(System.Threading.CancellationToken), forceFresh: true);
            await cqd(outfit);
            return (outfit, s.CreatorName);
        }

        internal void cqg(object? a, EventArgs b)
        {
            // Focus returns to the main window's active input when the outfit window is closed.
            cqc.Activate();
            cqc._active.Focus();
        }
    }

    private sealed partial class ke {
        public MainWindow cqh;
        public Avatar av;
        public ProfileWindow w;
        public UUID id;
        public string name;
        public List<(string, string)> extra;
        public string shown;
        public SlSession s;

        internal void cqk()
        {
            av.Chat?.OpenIm(id, shown);
        }

        internal void cql()
        {
            // The target is marked online without a check, since the offer comes straight from
            // their open profile.
            cqh.OfferTeleportAsync(new List<FriendTag> { new FriendTag(id, shown, Online: true, Ambiguous: false) });
        }

        internal void cqm()
        {
            cqh.RequestTeleportAsync(av, id, shown);
        }

        internal void cqn()
        {
            cqh.PayAsync(av, id, shown);
        }

        internal void cqo()
        {
            cqj();
        }

        internal bool cqp(NearbyAvatar n)
        {
            if (n.Id == id) {
                // Counts only when this resident is in the nearby list and currently here, not
                // merely remembered from earlier.
                return n.Here;
            }
            return false;
        }

        internal void cqq()
        {
            cqh.ShowOutfitAsync(av, id, shown);
        }

        internal void cqr()
        {
            // Ending a friendship needs no online state, so the tag is marked offline.
            cqh.EndFriendshipAsync(av, new List<FriendTag> { new FriendTag(id, shown, Online: false, Ambiguous: false) });
        }

        internal void cqs()
        {
            cqh.OfferFriendshipAsync(av, id, shown);
        }

        internal void cqu()
        {
            cqh.ShowProfileAsync(av, id, name, extra);
        }

        internal Task<PickInfo> cqv(UUID who, UUID pick)
        {
            return s.PickAsync(who, pick);
        }

        internal Task cqw(Slurl to, string label)
        {
            return cqh.TeleportAsync(av, to, label);
        }

        internal Task cqx(string url)
        {
            return cqh.OpenLinkAsync(av, url);
        }
    }
}
