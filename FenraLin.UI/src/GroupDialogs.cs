/*
 * Two group dialogs built on NcDialog, plus a record and an enum that name one line in a group's
 * folder. GroupRolesDialog lists roles and adds New, Edit and Delete buttons only for the
 * GroupPowers the caller holds. Each button hands the role to a delegate the caller supplies, then
 * awaits the reload delegate and refills the list from its result, so the list always shows what
 * reload returns and not the local edit. GroupInviteDialog collects a trimmed name and a role ID,
 * which OnOk stores in Who and Role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using LibreMetaverse;

namespace FenraLin.UI;

/// <summary>One group's roles, and where they're managed.</summary>
internal sealed class GroupRolesDialog : NcDialog
{
    /// <summary>
    /// Each entry is a ListBoxItem whose Tag holds its GroupRole, and the Edit and Delete handlers
    /// read the selected role back through that Tag.
    /// </summary>
    private readonly ListBox _list;

    /// <summary>
    /// The bool is true when a new role is being created and false when an existing one is edited.
    /// </summary>
    private readonly Func<GroupRole, bool, Task>          _save;
    private readonly Func<GroupRole, Task>                _delete;
    private readonly Func<Task<List<GroupRole>>>          _reload;
    /// <summary>
    /// UUID.Zero and _ownerRole mark the Everyone and Owners roles, which cannot be deleted and are
    /// opened ownerless for editing.
    /// </summary>
    private readonly UUID _group, _ownerRole;
    private readonly bool _mayEdit, _mayCreate, _mayDelete;

    public GroupRolesDialog(string groupName, IEnumerable<GroupRole> roles, UUID ownerRole, GroupPowers you,
                            Func<GroupRole, bool, Task> save, Func<GroupRole, Task> delete,
                            Func<Task<List<GroupRole>>> reload)
        : base("Roles in " + groupName, 680)
    {
        _save = save; _delete = delete; _reload = reload; _ownerRole = ownerRole;
        // Permissions are read once here, so the buttons built below do not change if the caller's
        // powers change while the dialog is open.
        _mayEdit   = you.HasFlag(GroupPowers.RoleProperties);
        _mayCreate = you.HasFlag(GroupPowers.CreateRole);
        _mayDelete = you.HasFlag(GroupPowers.DeleteRole);
        // New roles take their GroupID from the first role passed in.
        _group = roles.FirstOrDefault().GroupID;

        _list = Add(new ListBox { Height = 240 });

        var note = Add(new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        note.Text = "Everyone is in every group (their members list is filled in by the server). "
                  + "Items go into a role's item list on the Items dialog, and into an avatar's on theirs.";

        // If the caller holds none of the three powers, no button row is added at all.
        if (_mayCreate || _mayEdit || _mayDelete)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (_mayCreate)
            {
                var b = new Button { Content = "New…" };
                b.Click += async (_, _) =>
                {
                    var role = new GroupRole { GroupID = _group, ID = UUID.Random() };
                    var dlg  = new GroupRoleDialog(role, creating: true, ownerless: false);

                    // A cancelled dialog or an empty name returns here, and nothing is saved.
                    if (!await dlg.ShowAsync(this) || dlg.Role.Name.Length == 0) return;

                    note.Text = $"Creating {dlg.Role.Name}…";
                    await _save(dlg.Role, true);

                    // Fill resets the selection to the first entry, so the edited role does not
                    // stay selected after the reload.
                    var fresh = await _reload();
                    Fill(fresh);
                    note.Text = $"Created {dlg.Role.Name}.";
                };
                row.Children.Add(b);
            }
            if (_mayEdit)
            {
                var b = new Button { Content = "Edit…" };
                b.Click += async (_, _) =>
                {
                    if (_list.SelectedItem is not ListBoxItem { Tag: GroupRole r }) return;

                    // Everyone and Owners are opened with ownerless set to true. Other roles are
                    // opened with it false.
                    var dlg = new GroupRoleDialog(r, creating: false, ownerless: r.ID == UUID.Zero || r.ID == _ownerRole);
                    if (!await dlg.ShowAsync(this)) return;

                    note.Text = $"Saving {dlg.Role.Name}…";
                    await _save(dlg.Role, false);

                    var fresh = await _reload();
                    Fill(fresh);
                    note.Text = $"Saved {dlg.Role.Name}.";
                };
                row.Children.Add(b);
            }
            if (_mayDelete)
            {
                var b = new Button { Content = "Delete" };
                b.Click += async (_, _) =>
                {
                    if (_list.SelectedItem is not ListBoxItem { Tag: GroupRole r }) return;
                    // This check runs before the confirmation, so protected roles never reach
                    // _delete.
                    if (r.ID == UUID.Zero || r.ID == _ownerRole) { note.Text = "Everyone and Owners can't be deleted."; return; }

                    if (!await MessageDialog.Confirm(this, "Delete role", $"Delete the role {r.Name}? Its {r.Members} member(s) stay in the group, in their other roles.")) return;

                    await _delete(r);
                    var fresh = await _reload();
                    Fill(fresh);
                    note.Text = $"Deleted {r.Name}.";
                };
                row.Children.Add(b);
            }
            Add(new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { row } });
        }

        AddButtons();
        // Tunnelled, so Return presses OK even when a line has the focus and would keep it.
        _list.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) { OnOk(); Close(true); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        // Fill has already selected index 0, so when the dialog opens the keyboard focus lands on
        // the first role.
        Opened += (_, _) => _list.ContainerFromIndex(_list.SelectedIndex)?.Focus();
        Fill(roles.ToList());
    }

    private void Fill(List<GroupRole> roles)
    {
        _list.Items.Clear();

        // Sort keys put Everyone first (0), then Owners (1), then every other role (2)
        // alphabetically, ignoring case. An Everyone role with an empty name is shown as
        // "Everyone".
        foreach (var r in roles.OrderBy(r => r.ID == UUID.Zero ? 0 : r.ID == _ownerRole ? 1 : 2)
                               .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            _list.Items.Add(new ListBoxItem
            {
                Content = $"{Pad(r.ID == UUID.Zero && r.Name.Length == 0 ? "Everyone" : r.Name, 21)} {Pad(r.Title, 21)} {r.Members}",
                Tag     = r,
            });

        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    /// <summary>
    /// Keeps columns aligned at width w. With w = 21, a 14-character name is padded to 21, and a
    /// 25-character name becomes its first 20 characters plus "…", still 21.
    /// </summary>
    private static string Pad(string s, int w) => s.Length <= w ? s.PadRight(w) : s[..(w - 1)] + "…";
}

/// <summary>Who to invite. The server decides whether you may — and how much it costs.</summary>
internal sealed class GroupInviteDialog : NcDialog
{
    private readonly TextBox  _who;
    private readonly ComboBox _role;

    public string Who { get; private set; } = "";
    public UUID   Role { get; private set; }

    public GroupInviteDialog(string groupName, IEnumerable<GroupRole> roles, string who)
        : base("Invite to " + groupName, 520)
    {
        AddLabel("Who? (First Last, or a single name):");
        _who = Add(new TextBox { Text = who });

        AddLabel("Into the role:");
        _role = Add(new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
        // Everyone is always the first choice, and its Tag is UUID.Zero. The loop below skips
        // roles with that ID so it does not appear twice.
        _role.Items.Add(new ComboBoxItem { Content = "Everyone", Tag = UUID.Zero });

        foreach (var r in roles.Where(r => r.ID != UUID.Zero).OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            _role.Items.Add(new ComboBoxItem { Content = r.Name, Tag = r.ID });
        _role.SelectedIndex = 0;

        AddLabel("They get a normal group invitation (with the group's joining fee, if any) and decide.", Note);

        Ok.Content = "Invite";
        AddButtons();
        Opened += (_, _) => _who.Focus();
    }

    protected override void OnOk()
    {
        // A null Text becomes an empty string, and surrounding spaces are removed.
        Who  = (_who.Text  ?? "").Trim();
        // With no usable selection, the role falls back to UUID.Zero, the same value as Everyone.
        Role = _role.SelectedItem is ComboBoxItem { Tag: UUID r } ? r : UUID.Zero;
    }
}

/// <summary>
/// Pairs a GroupPartKind with the group's ID and name. Data is an optional extra object and is null
/// by default.
/// </summary>
public sealed record GroupPart(
    GroupPartKind   Kind,
    UUID            GroupId,
    string          GroupName,
    object?         Data = null);

/// <summary>Which line of a group's folder a <see cref="GroupPart"/> stands for: the group itself, its
/// Info, Chat and tag lines, the Members, Roles and Notices folders, and one member, role or notice in them.</summary>
public enum GroupPartKind { Group, Info, Chat, Activate, Members, Member, Roles, Role, Notices, Notice }
