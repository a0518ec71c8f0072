/*
 * Adds three flows to the main window: a group-management menu whose charter, role and invite
 * actions depend on the caller's group powers; a refresh of friend names that is applied only if
 * the avatar still uses the same session; and creation of a new item in the open inventory folder.
 * New items are built as a CreateItemOp and queued through AddOpsAsync, after which the pane moves
 * to the result. Outcomes and refusals are reported through SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
#region Groups

    /// <summary>Group management: the charter, the roles and invites, offering only what the given powers allow.</summary>
    async Task ManageGroupAsync(SlSession s, Group g, GroupPowers powers)
    {
        // The menu is built once from the powers. "Roles…" appears if any one of create role,
        // delete role or role properties is held, and "Close" is always last.
        var items = new List<string>();
        if (powers.HasFlag(GroupPowers.ChangeIdentity)) items.Add("Charter…");
        if ((powers & (GroupPowers.CreateRole | GroupPowers.DeleteRole | GroupPowers.RoleProperties)) != 0)
            items.Add("Roles…");
        if (powers.HasFlag(GroupPowers.Invite)) items.Add("Invite…");
        items.Add("Close");
        // Dialogs are parented to the most recently opened visible owned window, or to the main
        // window if there is none.
        var owner = OwnedWindows.OfType<Window>().LastOrDefault(w => w.IsVisible) ?? (Window)this;
        // The menu reopens after each action finishes. Any result that matches no case, including
        // "Close", leaves the method.
        while (true)
        {
            var sel = await MessageDialog.Show(owner, "Manage " + g.Name, "What would you like to change? (Only what your roles in this group allow is offered.)", items.ToArray());
            switch (sel)
            {
                case "Charter…":
                    var charter = new GroupCharterDialog(g.Name, g.Charter);
                    // The charter is sent only when the dialog is confirmed and the text really
                    // changed. The local group is then updated so the next edit starts from the
                    // saved text.
                    if (await charter.ShowAsync(owner) && charter.Charter != g.Charter)
                    {
                        s.SetGroupCharter(g, charter.Charter);
                        g.Charter = charter.Charter;
                        SetStatus(g.Name + ": charter saved.");
                    }
                    break;
                case "Roles…":
                    // A fresh scope holds the session and group, so the ??= assignments always
                    // bind new save and delete callbacks. The dialog receives these together with
                    // the role loader.
                    var editing = new GroupRolesScope { s = s, g = g };
                    var roles = await editing.LoadRolesAsync();
                    // An empty role list is treated as the grid not answering, and no dialog
                    // opens.
                    if (roles.Count == 0) { SetStatus("The grid didn't send " + g.Name + "'s roles."); break; }
                    await new GroupRolesDialog(g.Name, roles, g.OwnerRole, powers,
                        editing.save ??= editing.SaveRoleAsync,
                        editing.delete ??= editing.DeleteRoleAsync,
                        editing.LoadRolesAsync).ShowAsync(owner);
                    break;
                case "Invite…":
                    var inviteRoles = await s.GroupRolesAsync(g.ID);
                    var roleList = inviteRoles?.Values.ToList() ?? new List<GroupRole>();
                    // Without AssignMember the invite dialog gets no roles to offer.
                    var canInvite = powers.HasFlag(GroupPowers.AssignMember) ? roleList : new List<GroupRole>();
                    var inv = new GroupInviteDialog(g.Name, canInvite, "");
                    // Cancelling or leaving the name empty returns to the menu.
                    if (!(await inv.ShowAsync(owner) && inv.Who.Length > 0)) break;
                    SetStatus("Looking for " + inv.Who + "…");
                    var found = await s.FindAvatarAsync(inv.Who);
                    if (found == null) { SetStatus("No avatar called \"" + inv.Who + "\" found."); break; }
                    s.InviteToGroup(g.ID, found.Value, inv.Role);
                    // UUID.Zero is reported as the "Everyone" role. Any other role's name is
                    // looked up in the fetched list through IsChosenRole.
                    var roleName = inv.Role == UUID.Zero ? "Everyone" : roleList.FirstOrDefault(new InviteScope { dialog = inv }.IsChosenRole).Name;
                    SetStatus($"Invited {inv.Who} to {g.Name} ({roleName}).");
                    break;
                default: return;
            }
        }
    }

#endregion

    async Task RefreshFriendNamesAsync(SlSession s, Avatar av)
    {
        // Only friends that IsUnnamed flags are requested. If there are none, nothing is fetched
        // or redrawn.
        var ids = s.Friends.Where(new FriendNameCheck { s = s }.IsUnnamed).Select(f => f.UUID).ToList();
        if (ids.Count == 0) return;
        await s.NamesAsync(ids);
        // The avatar may have switched sessions during the await, so results for the old session
        // are dropped.
        if (av.Session != s) return;
        av.Friends.Set(s.Friends, s.KnownName, false);
        RefreshAvatar(av);
    }

    async Task NewItemAsync()
    {
        if (CurModel == null || CurQueue == null) return;
        InvFolder folder = null;
        // Creation needs a folder view, not search results. The assignment inside the condition
        // picks up the current folder.
        if (_active.InResults || (folder = _active.CurrentFolder) == null)
        {
            SetStatus("Open a folder first, then Shift+F4 makes something new in it.");
            return;
        }
        var why = WhyNotTarget(folder);
        if (why != null) { SetStatus("Can't make anything here: " + why + "."); return; }
        var path = CurModel.PathOf(folder);
        var dlg = new NewItemDialog(path, _lastNewKind);
        // On cancel, focus goes back to the active pane.
        if (!await dlg.ShowAsync(this)) { ((InputElement)_active).Focus(); return; }
        // The chosen kind is remembered to preselect it next time.
        _lastNewKind = dlg.Kind;
        var op = new CreateItemOp
        {
            Kind = dlg.Kind,
            Name = dlg.ItemName,
            TargetName = dlg.ItemName,
            Parent = folder.Id.ToString(),
            ParentName = path,
        };
        switch (dlg.Kind)
        {
            case "notecard":
                // The state shown in the editor depends on whether the session is online.
                var state = CurSession?.Online == true ? "made when you save" : "offline: made at your next login";
                var text = await new NotecardEditWindow(dlg.ItemName, path, "", state, null, true).ShowDialog<string>(this);
                // A null result means the editor closed without saving.
                if (text == null)
                {
                    ((InputElement)_active).Focus();
                    SetStatus("No notecard made.");
                    return;
                }
                op.Text = text;
                break;
            case "script":
                op.Text = FenraLin.Api.ApiCommands.DefaultScript;
                break;
            case "gesture":
                // A gesture without a trigger is refused before anything is queued.
                if (dlg.Trigger.Length == 0)
                {
                    ((InputElement)_active).Focus();
                    SetStatus("No gesture made: it needs a trigger (what you type in chat to run it).");
                    return;
                }
                (op.Trigger, op.ReplaceWith, op.Activate) = (dlg.Trigger, dlg.ReplaceWith, dlg.StartActive);
                break;
        }
        ((InputElement)_active).Focus();
        await AddOpsAsync(new[] { op });
        var model = CurModel;
        // The folder is looked up again in the model, falling back to the old object. The item
        // selected is MadeId when set, otherwise TargetId.
        _active.Navigate(model.FindFolder(folder.Id) ?? folder, op.MadeId != UUID.Zero ? op.MadeId : op.TargetId);
        // A new script opens in the editor only if its op finished and the item exists in the
        // model.
        if (op.Kind == "script" && op.Status == OpStatus.Done && model.Items.TryGetValue(op.MadeId, out var item))
            await EditScriptAsync(item);
    }
}
