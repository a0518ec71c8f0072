/*
 * Nested helper classes of MainWindow, each holding the state one dialog, link, group, role
 * editor, access list or command table needs, so its methods can be handed out as callbacks. Most
 * are filled through public fields after an empty constructor, and their methods forward to the
 * owner window or a session before reporting on the owner's status line. Pick edits and deletes in
 * ProfileScope both go through SaveAsync, which reports the outcome and reopens the profile only
 * on success. The command scope registers inventory commands whose handlers forward the text after
 * the command name (x.Rest) to matching owner methods.
 */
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
        private sealed partial class ProfileScope
        {
            /// <summary>
            /// A null pick means a new one. The location text comes from the current parcel and
            /// region for a new pick, or from the pick's stored parcel and region otherwise. For
            /// example, parcel "Dock" in region "Bay" gives "Here: Dock, Bay.", and an empty parcel
            /// name gives "Here: Bay.".
            /// </summary>
            internal async Task<bool> EditPickAsync(PickInfo pick)
            {
                Slurl place = pick?.Place;
                string where;
                if (place == null)
                {
                    string parcel = s.CurrentParcel?.Name;
                    where = "Here: " + (parcel != null && parcel.Length > 0 ? parcel + ", " : "") + s.RegionName + ".";
                }
                else
                    where = "At " + (pick.Parcel.Length > 0 ? pick.Parcel + ", " : "") + place.Region + "; the place stays.";

                // With no existing name, the title defaults to the parcel name, or the region name
                // when the parcel name is null or empty.
                string title = pick?.Name;
                if (title == null)
                {
                    string parcel = s.CurrentParcel?.Name;
                    title = parcel != null && parcel.Length > 0 ? parcel : s.RegionName;
                }

                // A new pick starts with an empty description and UUID.Zero as its snapshot.
                var dialog = new PickDialog(pick == null ? "New pick" : "Edit pick", where, title,
                    pick?.Description ?? "", pick?.Snapshot ?? UUID.Zero, TexturesOf(av));
                // A cancelled dialog and an empty name are both treated as no change: nothing is
                // saved and false is returned.
                if (!await dialog.ShowAsync(w) || dialog.PickName.Length == 0)
                    return false;
                owner.SetStatus("Saving the pick…");
                // The original pick is passed along, so a new pick is sent as null.
                return await SaveAsync(s.SavePickAsync(pick, dialog.PickName, dialog.Description, dialog.Snapshot),
                    "Saved the pick \"" + dialog.PickName + "\".");
            }

            /// <summary>
            /// Confirmation comes first. Declining returns false without touching the session, and
            /// pick must be non-null because its Name is read for the prompt.
            /// </summary>
            internal async Task<bool> DeletePickAsync(PickInfo pick)
            {
                if (!await MessageDialog.Confirm(w, "Delete pick", "Delete the pick \"" + pick.Name
                    + "\" from your profile?"))
                    return false;
                return await SaveAsync(s.DeletePickAsync(pick.Id), "Deleted the pick \"" + pick.Name + "\".");
            }

            /// <summary>
            /// The work resolves to an error text, or null on success. The status line shows the
            /// done text or the error, and Reopen is posted to the UI thread only on success.
            /// </summary>
            internal async Task<bool> SaveAsync(Task<string> work, string done)
            {
                string error = await work;
                // On failure the error is wrapped, so "no access" is shown as "Pick: no access.".
                owner.SetStatus(error == null ? done : "Pick: " + error + ".");
                if (error != null)
                    return false;
                // Posted instead of called, so Reopen runs after this continuation has finished on
                // the UI thread.
                Dispatcher.UIThread.Post(Reopen);
                return true;
            }

            /// <summary>
            /// When the profile window closes, activation and keyboard focus return to the main
            /// window's _active control.
            /// </summary>
            internal void OnClosed(object a, EventArgs b) { owner.Activate(); owner._active.Focus(); }

            /// <summary>Your own profile, edited over this window; once saved it is shown afresh.</summary>
            internal async void EditProfile()
            {
                // The window is closed and reopened only when the edit reports a save. Otherwise
                // it stays open unchanged.
                if (!await owner.EditProfileAsync(av, w)) return;
                w.Close();
                Reopen();
            }
        }

    /// <summary>
    /// Holds raw texture bytes for a later decode. data must be set before Decode is called.
    /// </summary>
    private sealed class TextureDecode
    {
        public byte[] data;
        public TextureDecode()
        {
        }

        internal DecodedTexture Decode() => TextureDecoder.Decode(data);
    }

    /// <summary>Closes over one link click.</summary>
    private sealed class WebLinkAsk
    {
        public string what;
        public WebLinkRequest r;
        public MainWindow owner;
        public Avatar av;
        public WebLinkAsk()
        {
        }

        /// <summary>
        /// Fire-and-forget: the dialog task is not awaited, so any exception in AskAsync is not observed
        /// here.
        /// </summary>
        internal void Ask()
        {
#pragma warning disable CS4014
            AskAsync();
#pragma warning restore CS4014
        }

        /// <summary>
        /// The prompt lists the label, the URL and, only when non-empty, the quoted message. Only
        /// the "Open" button opens the link, so any other answer, including closing the dialog,
        /// opens nothing. Focus returns to _active either way.
        /// </summary>
        internal async Task AskAsync()
        {
            string pick = await MessageDialog.Show(owner, "Open a web page?",
                what + ":\n\n" + r.Url + (r.Message.Length > 0 ? "\n\n\"" + r.Message + "\"" : "")
                + "\n\nOnly open it if you trust it.", "Open", "Don't open");
            if (pick == "Open")
                await owner.OpenLinkAsync(av, r.Url);
            owner._active.Focus();
        }
    }

    /// <summary>Closes over one group and the actions on it.</summary>
    private sealed class GroupScope
    {
        public UUID group;
        public MainWindow owner;
        public Avatar av;
        public SlSession s;
        public Group g;
        public InvFolder knownFolder;
        public GroupPart known;
        public ChatHub hub;
        public GroupPowers powers;
        public GroupScope()
        {
        }

        /// <summary>
        /// True only when the folder belongs to a GroupPart whose GroupId equals this scope's
        /// group.
        /// </summary>
        internal bool IsOfGroup(InvFolder f) => GroupsSpace.PartOf(f) is GroupPart gp && gp.GroupId == group;

        internal Task OpenLink(string url) => owner.OpenLinkAsync(av, url);

        internal void WearTitle(UUID role)
        {
            s.ActivateTitle(group, role);
            owner.SetStatus("Now wearing that title in " + g.Name + ".");
        }

        /// <summary>
        /// The new flags go to the session first. Then, when a known folder with a Group in its
        /// part exists, the cached copy is updated and stored back as a new part in the folder's
        /// Tag, so the folder reflects the change without a reload.
        /// </summary>
        internal void SetNotices(bool notices, bool profile)
        {
            s.SetGroupNotices(group, notices, profile);
            if (knownFolder != null)
            {
                if (known?.Data is Group updated)
                {
                    updated.AcceptNotices = notices;
                    updated.ListInProfile = profile;
                    knownFolder.Tag = known with { Data = updated };
                }
            }

            // For example, a group named "Builders" with notices on and the profile flag off shows
            // "Builders: notices on, hidden in your profile.".
            owner.SetStatus($"{g.Name}: notices {(notices ? "on" : "off")}, {(profile ? "shown" : "hidden")} in your profile.");
        }

        internal void SetChatMode(string mode)
        {
            // With no chat hub, the mode change is silently skipped.
            hub?.SetGroupMode(group, g.Name, mode);
        }

        internal void Activate()
        {
            // The RLV check returns the reason text when changing the active group is blocked, or
            // null when it is allowed. A blocked change leaves the active group as it was.
            string blocked = s.Rlv.CheckSetGroup();
            if (blocked != null)
            {
                owner.SetStatus("Not changed: " + blocked + " (RLV).");
                return;
            }

            s.ActivateGroup(group);
            owner.SetStatus(g.Name + " is your active group.");
        }

        internal Task ManageAsync() => owner.ManageGroupAsync(s, g, powers);

        internal Task LeaveAsync() => owner.LeaveGroupAsync(av, group, g.Name);

        internal Task<bool> JoinAsync() => owner.JoinGroupAsync(av, s, g);
    }

    /// <summary>Closes over one editor session — the host's save and delete go through it.</summary>
    private sealed class GroupRolesScope
    {
        public SlSession s;
        public Group g;
        public Func<GroupRole, bool, Task> save;
        public Func<GroupRole, Task> delete;
        public GroupRolesScope()
        {
        }

        /// <summary>
        /// A null result from the session becomes an empty list, so callers never get null.
        /// </summary>
        internal async Task<List<GroupRole>> LoadRolesAsync() =>
            (await s.GroupRolesAsync(g.ID))?.Values.ToList() ?? new List<GroupRole>();

        /// <summary>
        /// The task completes 1500 ms after the save is sent, for the same reason given on
        /// DeleteRoleAsync.
        /// </summary>
        internal async Task SaveRoleAsync(GroupRole r, bool isNew)
        {
            s.SaveGroupRole(r, isNew);
            await Task.Delay(1500);
        }

        /// <summary>
        /// Same as SaveRoleAsync: the fixed delay gives the deletion time to take effect before roles are
        /// reloaded.
        /// </summary>
        internal async Task DeleteRoleAsync(GroupRole r)
        {
            s.DeleteGroupRole(r);
            await Task.Delay(1500);
        }
    }

    /// <summary>Closes over an invite dialogue.</summary>
    private sealed class InviteScope
    {
        public GroupInviteDialog dialog;
        public InviteScope()
        {
        }

        /// <summary>
        /// Matches against whichever role the invite dialog currently has selected.
        /// </summary>
        internal bool IsChosenRole(GroupRole r) => r.ID == dialog.Role;
    }

        /// <summary>Closes over the session that names the keys of an access list.</summary>
        private sealed class AccessListNames { public SlSession rs;
            public AccessListNames()
            {
            }

            internal Task<string> NameAsync(UUID u) =>
                rs.NameAsync(u);

            /// <summary>Names the key in an access-list rule, when its name is known.</summary>
            internal string NameKey(string rule)
            {
                // Splits at the first colon only, so "ban:<key>" becomes "ban: " plus the known
                // name. A rule with no colon, an unparseable key or an unknown name is returned
                // unchanged.
                string[] kv = rule.Split(':', 2);
                return kv.Length == 2 && UUID.TryParse(kv[1], out UUID u) && rs.KnownName(u) is string n
                    ? kv[0] + ": " + n
                    : rule;
            }

            /// <summary>
            /// Yields two lines per rule: the rule with its key named where known, then RlvRuleNote's text
            /// indented by four spaces.
            /// </summary>
            internal IEnumerable<(string, string)> RuleLines(string r) =>
                [ ("", NameKey(r)), ("", "    " + RlvRuleNote(r)) ];
        }

        /// <summary>Registers the inventory commands of the command line.</summary>
        private sealed partial class InventoryCommandScope
        {
            public CommandList l;
            public MainWindow owner;
            public InventoryCommandScope()
            {
            }

            /// <summary>
            /// Every command registered here gets Subject "Inventory". usage defaults to an empty
            /// string, and any further strings become aliases.
            /// </summary>
            internal void Add(string name, string help, Func<CommandCall, Task<string>> run,
                [Optional] [DefaultParameterValue("")] string usage, params string[] aliases) =>
                l.Add(new Command { Name = name, Aliases = aliases, Usage = usage, Subject = "Inventory", Help = help, Run = run });

            /// <summary>
            /// Same as Add, but marks the command Offline.
            /// </summary>
            internal void AddOffline(string name, string help, Func<CommandCall, Task<string>> run,
                [Optional] [DefaultParameterValue("")] string usage, params string[] aliases) =>
                l.Add(new Command { Name = name, Aliases = aliases, Usage = usage, Subject = "Inventory", Help = help, Offline = true, Run = run });

            internal Task<string> FindCommand(CommandCall x) => owner.FindCommandAsync(x.Rest);

            internal Task<string> GotoCommand(CommandCall x) => owner.GotoCommandAsync(x.Rest);

            internal Task<string> MkdirCommand(CommandCall x) => owner.MkdirCommandAsync(x.Rest);

            internal Task<string> RenameCommand(CommandCall x) => owner.RenameCommandAsync(x.Rest);

            /// <summary>
            /// Move, copy and link share one owner method and differ only in the verb string passed
            /// to it.
            /// </summary>
            internal Task<string> MoveCommand(CommandCall x) => owner.ToFolderCommandAsync(x.Rest, "/move");

            internal Task<string> CopyCommand(CommandCall x) => owner.ToFolderCommandAsync(x.Rest, "/copy");

            internal Task<string> LinkCommand(CommandCall x) => owner.ToFolderCommandAsync(x.Rest, "/link");

            /// <summary>
            /// The text after the command name is passed unchanged to the owner, as with the other
            /// forwarding commands here.
            /// </summary>
            internal Task<string> DeleteCommand(CommandCall x) => owner.DeleteCommandAsync(x.Rest);

            /// <summary>
            /// Undo takes no arguments, so the call is ignored.
            /// </summary>
            internal Task<string> UndoCommand(CommandCall a) => owner.UndoCommandAsync();

            internal Task<string> CleanupCommand(CommandCall x) => owner.CleanupCommandAsync(x.Rest);

            internal Task<string> FileCommand(CommandCall x) => owner.FileCommandAsync(x.Rest);

            internal Task<string> SearchesCommand(CommandCall x) => owner.SearchesCommandAsync(x.Rest);

            internal Task<string> SaveSearchCommand(CommandCall x) => owner.SaveSearchCommandAsync(x.Rest);

            /// <summary>
            /// The four wear commands share WearCommandAsync and differ only in the WearAction
            /// passed.
            /// </summary>
            internal Task<string> WearCommand(CommandCall x) => owner.WearCommandAsync(x.Rest, WearAction.Wear);

            internal Task<string> AddCommand(CommandCall x) => owner.WearCommandAsync(x.Rest, WearAction.Add);

            internal Task<string> ReplaceCommand(CommandCall x) => owner.WearCommandAsync(x.Rest, WearAction.ReplaceOutfit);

            internal Task<string> RemoveCommand(CommandCall x) => owner.WearCommandAsync(x.Rest, WearAction.TakeOff);

            internal Task<string> AttachCommand(CommandCall x) => owner.AttachCommandAsync(x.Rest);

            /// <summary>
            /// Lists what is worn and ignores any arguments.
            /// </summary>
            internal Task<string> WearingListCommand(CommandCall a) => owner.WearingCommand();
        }
}
}
