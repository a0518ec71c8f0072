using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using FenraLin.Hosting;
using FenraLin.Imaging;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using LibreMetaverse;

namespace FenraLin.UI
{
    public sealed partial class MainWindow : Window, Hosting.IAvatarHosts, IMusicDesk
    {
        /// <summary>Closes over one profile window and its picks.</summary>
        private sealed partial class ke
        {
            /// <summary>
            /// Returns true only when the dialog was confirmed with a non-empty name and the save
            /// reported no error. A null pick means a new pick at the current parcel and region.
            /// </summary>
            internal async Task<bool> cqy(PickInfo pick)
            {
                Slurl place = pick?.Place;
                string where;
                // A new pick is placed where the avatar stands, while an existing pick keeps its
                // stored place, so the text says which applies.
                if (place == null)
                {
                    string parcel = s.CurrentParcel?.Name;
                    where = "Here: " + (parcel != null && parcel.Length > 0 ? parcel + ", " : "") + s.RegionName + ".";
                }
                else
                    where = "At " + (pick.Parcel.Length > 0 ? pick.Parcel + ", " : "") + place.Region + "; the place stays.";

                string title = pick?.Name;
                // With no existing name, the title defaults to the parcel name, or to the region
                // name when the parcel has no name or is empty.
                if (title == null)
                {
                    string parcel = s.CurrentParcel?.Name;
                    title = parcel != null && parcel.Length > 0 ? parcel : s.RegionName;
                }

                var dialog = new PickDialog(pick == null ? "New pick" : "Edit pick", where, title,
                    pick?.Description ?? "", pick?.Snapshot ?? UUID.Zero, TexturesOf(av));
                // Cancelling or clearing the name aborts without saving, so a pick is never saved
                // with an empty name.
                if (!await dialog.ShowAsync(w) || dialog.PickName.Length == 0)
                    return false;
                cqh.SetStatus("Saving the pick…");
                // SavePickAsync gets the original pick (null for new) along with the edited
                // fields. The dialog's values are used, not the pick's.
                return await cqt(s.SavePickAsync(pick, dialog.PickName, dialog.Description, dialog.Snapshot),
                    "Saved the pick \"" + dialog.PickName + "\".");
            }

            internal async Task<bool> cqz(PickInfo pick)
            {
                if (!await MessageDialog.Confirm(w, "Delete pick", "Delete the pick \"" + pick.Name
                    + "\" from your profile?"))
                    return false;
                return await cqt(s.DeletePickAsync(pick.Id), "Deleted the pick \"" + pick.Name + "\".");
            }

            /// <summary>
            /// The work resolves to an error text, or null on success. The status line shows the
            /// done text or the error, and cqu is posted to the UI thread only on success.
            /// </summary>
            internal async Task<bool> cqt(Task<string> work, string done)
            {
                string error = await work;
                cqh.SetStatus(error == null ? done : "Pick: " + error + ".");
                if (error != null)
                    return false;
                // Posted instead of called, so cqu runs after this continuation has finished on
                // the UI thread.
                Dispatcher.UIThread.Post(cqu);
                return true;
            }

            internal void cra(object a, EventArgs b) { cqh.Activate(); cqh._active.Focus(); }
        }

    private sealed class kf
    {
        public byte[] data;
        public kf()
        {
        }

        /// <summary>
        /// Decodes the captured bytes, so data must be set before this runs.
        /// </summary>
        internal DecodedTexture crb() => TextureDecoder.Decode(data);
    }

    /// <summary>Closes over one link click.</summary>
    private sealed class kp
    {
        public string what;
        public WebLinkRequest r;
        public MainWindow crr;
        public Avatar av;
        public kp()
        {
        }

        /// <summary>
        /// Fire-and-forget: the dialog task is not awaited, so any exception in crt is not observed
        /// here.
        /// </summary>
        internal void crs()
        {
#pragma warning disable CS4014
            crt();
#pragma warning restore CS4014
        }

        /// <summary>
        /// The link opens only when the user picks "Open". Focus returns to the active control
        /// either way.
        /// </summary>
        internal async Task crt()
        {
            string pick = await MessageDialog.Show(crr, "Open a web page?",
                what + ":\n\n" + r.Url + (r.Message.Length > 0 ? "\n\n\"" + r.Message + "\"" : "")
                + "\n\nOnly open it if you trust it.", "Open", "Don't open");
            if (pick == "Open")
                await crr.OpenLinkAsync(av, r.Url);
            crr._active.Focus();
        }
    }

    /// <summary>Closes over one group and the actions on it.</summary>
    private sealed class kq
    {
        public UUID group;
        public MainWindow cru;
        public Avatar av;
        public SlSession s;
        public Group g;
        public InvFolder knownFolder;
        public GroupPart known;
        public ChatHub hub;
        public GroupPowers powers;
        public kq()
        {
        }

        /// <summary>
        /// Matches only folders whose group part belongs to this group.
        /// </summary>
        internal bool crv(InvFolder f) => GroupsSpace.PartOf(f) is GroupPart gp && gp.GroupId == group;

        internal Task crw(string url) => cru.OpenLinkAsync(av, url);

        internal void crx(UUID role)
        {
            s.ActivateTitle(group, role);
            cru.SetStatus("Now wearing that title in " + g.Name + ".");
        }

        /// <summary>
        /// Sends the new settings, then updates the cached Group in the known folder's tag so the
        /// tree shows them without a refetch.
        /// </summary>
        internal void cry(bool notices, bool profile)
        {
            s.SetGroupNotices(group, notices, profile);
            if (knownFolder != null)
            {
                // The tag is replaced with a copy via with. The Group itself is changed in place.
                if (known?.Data is Group updated)
                {
                    updated.AcceptNotices = notices;
                    updated.ListInProfile = profile;
                    knownFolder.Tag = known with { Data = updated };
                }
            }

            cru.SetStatus($"{g.Name}: notices {(notices ? "on" : "off")}, {(profile ? "shown" : "hidden")} in your profile.");
        }

        internal void crz(string mode)
        {
            // With no chat hub this does nothing and sets no status.
            hub?.SetGroupMode(group, g.Name, mode);
        }

        internal void csa()
        {
            // An RLV restriction returns a reason and leaves the active group unchanged. Null
            // means the change is allowed.
            string blocked = s.Rlv.CheckSetGroup();
            if (blocked != null)
            {
                cru.SetStatus("Not changed: " + blocked + " (RLV).");
                return;
            }

            s.ActivateGroup(group);
            cru.SetStatus(g.Name + " is your active group.");
        }

        internal Task csb() => cru.ManageGroupAsync(s, g, powers);

        internal Task csc() => cru.LeaveGroupAsync(av, group, g.Name);

        internal Task<bool> csd() => cru.JoinGroupAsync(av, s, g);
    }

    /// <summary>Closes over one editor session — the host's save and delete go through it.</summary>
    private sealed class kr
    {
        public SlSession s;
        public Group g;
        public Func<GroupRole, bool, Task> cse;
        public Func<GroupRole, Task> csf;
        public kr()
        {
        }

        /// <summary>
        /// Returns an empty list when the roles cannot be fetched, so callers never get null.
        /// </summary>
        internal async Task<List<GroupRole>> csg() =>
            (await s.GroupRolesAsync(g.ID))?.Values.ToList() ?? new List<GroupRole>();

        /// <summary>
        /// The save is sent without a reply to await. The fixed delay of 1.5 seconds gives the
        /// change time to take effect before the caller reloads the roles.
        /// </summary>
        internal async Task csh(GroupRole r, bool isNew)
        {
            s.SaveGroupRole(r, isNew);
            await Task.Delay(1500);
        }

        /// <summary>
        /// Same as csh: the fixed delay gives the deletion time to take effect before roles are
        /// reloaded.
        /// </summary>
        internal async Task csi(GroupRole r)
        {
            s.DeleteGroupRole(r);
            await Task.Delay(1500);
        }
    }

    /// <summary>Closes over an invite dialogue.</summary>
    private sealed class ks
    {
        public GroupInviteDialog id2;
        public ks()
        {
        }

        internal bool csj(GroupRole r) => r.ID == id2.Role;
    }

        /// <summary>Closes over the session that names the keys of an access list.</summary>
        private sealed class kw { public SlSession rs;
            public kw()
            {
            }

            internal Task<string> cso(UUID u) =>
                rs.NameAsync(u);

            /// <summary>Names the key in an access-list rule, when its name is known.</summary>
            internal string csp(string rule)
            {
                // Splits at the first colon only, so "kind:key" keeps any later colons in the key
                // part. A rule with no colon, an invalid UUID or an unknown name comes back
                // unchanged.
                string[] kv = rule.Split(':', 2);
                return kv.Length == 2 && UUID.TryParse(kv[1], out UUID u) && rs.KnownName(u) is string n
                    ? kv[0] + ": " + n
                    : rule;
            }

            /// <summary>
            /// Yields two lines per rule: the rule with its key named where known, then ajw's text
            /// indented by four spaces.
            /// </summary>
            internal IEnumerable<(string, string)> csq(string r) =>
                [ ("", csp(r)), ("", "    " + ajw(r)) ];
        }

        /// <summary>Registers the inventory commands of the command line.</summary>
        private sealed partial class lg
        {
            public CommandList l;
            public MainWindow ctd;
            public lg()
            {
            }

            internal void cte(string name, string help, Func<CommandCall, Task<string>> run,
                [Optional] [DefaultParameterValue("")] string usage, string[] aliases) =>
                l.Add(new Command { Name = name, Aliases = aliases, Usage = usage, Subject = "Inventory", Help = help, Run = run });

            /// <summary>
            /// Same as cte, but marks the command Offline.
            /// </summary>
            internal void ctf(string name, string help, Func<CommandCall, Task<string>> run,
                [Optional] [DefaultParameterValue("")] string usage, string[] aliases) =>
                l.Add(new Command { Name = name, Aliases = aliases, Usage = usage, Subject = "Inventory", Help = help, Offline = true, Run = run });

            internal Task<string> ctg(CommandCall x) => ctd.FindCommandAsync(x.Rest);

            internal Task<string> cth(CommandCall x) => ctd.GotoCommandAsync(x.Rest);

            internal Task<string> cti(CommandCall x) => ctd.MkdirCommandAsync(x.Rest);

            internal Task<string> ctj(CommandCall x) => ctd.RenameCommandAsync(x.Rest);

            /// <summary>
            /// Move, copy and link share one handler and differ only in the mode string they pass.
            /// </summary>
            internal Task<string> ctk(CommandCall x) => ctd.ToFolderCommandAsync(x.Rest, "/move");

            internal Task<string> ctl(CommandCall x) => ctd.ToFolderCommandAsync(x.Rest, "/copy");

            internal Task<string> ctm(CommandCall x) => ctd.ToFolderCommandAsync(x.Rest, "/link");

            internal Task<string> ctn(CommandCall x) => ctd.DeleteCommandAsync(x.Rest);

            internal Task<string> cto(CommandCall a) => ctd.UndoCommandAsync();

            internal Task<string> ctp(CommandCall x) => ctd.CleanupCommandAsync(x.Rest);

            internal Task<string> ctr(CommandCall x) => ctd.FileCommandAsync(x.Rest);

            internal Task<string> cts(CommandCall x) => ctd.SearchesCommandAsync(x.Rest);

            internal Task<string> ctt(CommandCall x) => ctd.SaveSearchCommandAsync(x.Rest);

            internal Task<string> ctu(CommandCall x) => ctd.WearCommandAsync(x.Rest, WearAction.Wear);

            internal Task<string> ctv(CommandCall x) => ctd.WearCommandAsync(x.Rest, WearAction.Add);

            internal Task<string> ctw(CommandCall x) => ctd.WearCommandAsync(x.Rest, WearAction.Replace);

            internal Task<string> cty(CommandCall x) => ctd.WearCommandAsync(x.Rest, WearAction.Remove);

            internal Task<string> ctz(CommandCall x) => ctd.AttachCommandAsync(x.Rest);

            internal Task<string> cua(CommandCall a) => ctd.WearingCommand();
        }
}
}
