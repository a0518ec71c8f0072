/*
 * Builds a properties editor for an inventory selection and turns the edits into queued
 * operations. The constructor picks one of three layouts: a rename box for a lone folder, a
 * warning when no selected item can be edited, or name and description fields for one item plus
 * permission checkboxes for one or many. A queued update still awaiting its ack seeds each field.
 * BuildOps compares the fields against those same pending-or-current values and puts only real
 * changes into Ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using FenraLin.Model;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.UI;

/// <summary>
/// Renames a single folder, or renames, re-describes and sets permissions
/// on items. The facet checkboxes change the next-owner bits, and Anyone
/// the everyone bit. A pending queued edit's values seed the fields when
/// there is one.
/// </summary>
sealed class PropertiesDialog : NcDialog
{
    /// <summary>
    /// Passed to the text boxes as MaxLength, so longer input can't be typed.
    /// </summary>
    const int MaxDesc = 127;
    const int MaxName = 63;
    readonly InventoryModel _m;
    readonly OpQueue _queue;

    /// <summary>
    /// Only the editable subset of the selected items; links, no-modify and Library items are
    /// filtered out here.
    /// </summary>
    readonly List<InvItem> _items;
    /// <summary>
    /// Set only in rename mode; BuildOps takes its folder branch whenever this is non-null.
    /// </summary>
    readonly InvFolder _folder;
    /// <summary>
    /// Null when several items are selected; BuildOps uses that as its single-item test.
    /// </summary>
    readonly TextBox _name;
    readonly TextBox _desc;
    readonly CheckBox _copy = new() { Content = "Copy" };
    readonly CheckBox _mod = new() { Content = "Modify" };
    readonly CheckBox _trans = new() { Content = "Transfer" };
    readonly CheckBox _anyone = new() { Content = "Anyone can copy" };

    public List<InvOp> Ops { get; } = new();

    public PropertiesDialog(
        InventoryModel m, OpQueue queue, IReadOnlyList<InvEntry> entries,
        Func<LibreMetaverse.UUID, int?> wornPoint = null)
        : base("Edit properties", 560)
    {
        _m = m;
        _queue = queue;
        // Every selected item, editable or not; noModify is the difference, so five items with two
        // links gives three editable and noModify 2.
        var link = entries.OfType<InvItem>().ToList();
        _items = link.Where(Editable).ToList();
        int noModify = link.Count - _items.Count;

        // One folder and nothing else selected: a rename.
        if (link.Count == 0 && entries.Count == 1 && entries[0] is InvFolder folder)
        {
            _folder = folder;
            if (folder.IsSystem || folder.IsLibrary)
            {
                AddLabel($"\"{folder.Name}\" is a {(folder.IsLibrary ? "Library" : "system")} folder and can't be renamed.",
                    Warning);
                Ok.IsEnabled = false;
            }
            AddLabel("Folder name:");
            // IsEnabled copies Ok.IsEnabled, so the Library/system check above must run first or a
            // locked folder's box would stay editable.
            _name = Add(new TextBox
            {
                Text = queue.PendingNameFor(folder.Id) ?? folder.Name, MaxLength = MaxName,
                IsEnabled = Ok.IsEnabled
            });
            Ok.Content = "Save";
            AddButtons();
            Opened += (_, _) => { _name.Focus(); _name.SelectAll(); };
            return;
        }
        // Reached only when items are present, or several entries are selected; any folders among
        // them are ignored by BuildOps.
        if (entries.OfType<InvFolder>().Any())
            AddLabel("Folders in the selection are left alone (F4 on a single folder renames it).", Note);

        if (_items.Count == 0)
        {
            // A lone locked item gets its specific reason; several get one combined message.
            AddLabel(link.Count == 1
                ? WhyLocked(link[0])
                : $"None of the {link.Count} items can be edited (no-modify, links or Library).", Warning);
            Ok.IsEnabled = false;
            AddButtons();
            return;
        }

        // Name and description only make sense on a single item.
        if (_items.Count == 1)
        {
            var it = _items[0];
            var pending = PendingOp(it);
            AddLabel("Name:");
            _name = Add(new TextBox { Text = pending?.NewName ?? it.Name, MaxLength = MaxName });
            AddLabel("Description:");
            _desc = Add(new TextBox { Text = pending?.NewDesc ?? it.Desc, MaxLength = MaxDesc });
            // Clothing and body parts get ", worn" appended when they show among the worn
            // wearables; objects with a non-empty location read "attached to …".
            string where = PaneControl.WhereWorn(it, wornPoint);
            if ((it.Type is "clothing" or "bodypart") &&
                RlvShared.WornWearables(m).Any(w => w.Item1.Id == it.Id))
                where += ", worn";
            else if (it.Type == "object" && where.Length > 0)
                where = "attached to " + where;
            AddLabel($"Type {TypeNames.Label(it.Type)}{(where.Length > 0 ? $" ({where})" : "")} · creator {m.CreatorName(it)} · you have {Perm.Format(it.OwnerMask)} · base {Perm.Format(it.BaseMask)}",
                Note);
            Opened += (_, _) => { _name.Focus(); _name.SelectAll(); };
        }
        else
        {
            AddLabel($"Setting permissions on {_items.Count:N0} items." +
                     (noModify > 0 ? $" {noModify:N0} more can't be changed (no-modify, links or Library) and will be skipped." : ""));
            AddLabel("A filled square means the items differ; leave it that way to keep each item as it is.", Note);
        }

        AddLabel("Next owner can:");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        row.Children.Add(_copy);
        row.Children.Add(_mod);
        row.Children.Add(_trans);
        Add(row);
        Add(_anyone);

        // Facets the item doesn't allow are locked when it is the only one.
        Init(_copy,    i => Bit(EffectiveNext(i), Perm.Copy),      i => Allowed(i, Perm.Copy));
        Init(_mod,     i => Bit(EffectiveNext(i), Perm.Modify),    i => Allowed(i, Perm.Modify));
        Init(_trans,   i => Bit(EffectiveNext(i), Perm.Transfer),  i => Allowed(i, Perm.Transfer));
        // The Anyone box reads the everyone mask's Copy bit but is locked by the creator's Copy
        // allowance, like the Copy facet.
        Init(_anyone,  i => Bit(EffectiveEveryone(i), Perm.Copy),  i => Allowed(i, Perm.Copy));

        AddLabel("Permissions can't exceed what the item's creator allows; the server enforces that too.", Note);
        Ok.Content = "Save";
        AddButtons();
    }

    /// <summary>
    /// An item whose parent folder isn't in the model counts as editable, since only a found
    /// Library parent excludes it.
    /// </summary>
    bool Editable(InvItem i) =>
        !i.IsLink && i.CanModify &&
        !(_m.Folders.TryGetValue(i.ParentId, out var f) && f.IsLibrary);

    string WhyLocked(InvItem i)
    {
        if (i.IsLink) return "Links can't be edited. Edit the item they point to.";
        return _m.Folders.TryGetValue(i.ParentId, out var f) && f.IsLibrary
            ? "Library items can't be edited."
            : "This item is no-modify: its name, description and permissions can't be changed.";
    }

    // The queued UpdateItemOp still awaiting its ack, if any.
    UpdateItemOp PendingOp(InvItem i) => _queue.Open.OfType<UpdateItemOp>().FirstOrDefault(o => o.TargetId == i.Id);

    /// <summary>
    /// A pending NewNext wins; otherwise the current next-owner mask is cut down to the three facet
    /// bits so other bits never enter the comparison in BuildOps.
    /// </summary>
    uint EffectiveNext(InvItem i) => PendingOp(i)?.NewNext ?? (i.NextOwnerMask & (Perm.Copy | Perm.Modify | Perm.Transfer));
    uint EffectiveEveryone(InvItem i) => PendingOp(i)?.NewEveryone ?? (i.EveryoneMask & Perm.Copy);

    static bool Bit(uint mask, uint bit) => (mask & bit) != 0;
    /// <summary>
    /// A facet is allowed only when both the base and the owner mask carry the bit.
    /// </summary>
    static bool Allowed(InvItem i, uint bit) => (i.BaseMask & i.OwnerMask & bit) != 0;

    /// Fills a checkbox from the selection: a tick when every item has
    /// the bit, empty when none has, filled when they differ (three-
    /// state, so leaving it untouched keeps each item as it is).
    void Init(CheckBox box, Func<InvItem, bool> value, Func<InvItem, bool> allowed)
    {
        // One distinct value ticks or clears the box; two (some items have the bit, some don't)
        // give null, the filled square.
        var states = _items.Select(value).Distinct().ToList();
        // With one item the box is two-state, so the user can't land on the undetermined state.
        box.IsThreeState = _items.Count > 1;
        box.IsChecked = states.Count == 1 ? states[0] : null;
        // A disallowed box that is already ticked stays enabled so the bit can still be cleared.
        if (_items.Count == 1 && !allowed(_items[0]) && box.IsChecked != true)
            box.IsEnabled = false;
    }

    public void BuildOps()
    {
        if (_folder is not null)
        {
            var name = (_name.Text ?? "").Trim();
            // Blank input is ignored, and comparing with the pending name means saving an already
            // queued rename adds no second op.
            if (name.Length > 0 && name != (_queue.PendingNameFor(_folder.Id) ?? _folder.Name))
                Ops.Add(new RenameFolderOp { Target = _folder.Id.ToString(), TargetName = _folder.Name,
                    OldName = _folder.Name, NewName = name });
            return;
        }

        foreach (var it in _items)
        {
            var op = new UpdateItemOp { Target = it.Id.ToString(), TargetName = it.Name };
            var pending = PendingOp(it);

            // Textboxes only exist on a single-item edit.
            if (_name is not null)
            {
                var name = (_name.Text ?? "").Trim();
                // OldName keeps the item's actual name, not the pending one, while the change test
                // uses the pending value.
                if (name.Length > 0 && name != (pending?.NewName ?? it.Name)) { op.OldName = it.Name; op.NewName = name; }
                // Not trimmed, and an empty description counts as a change, unlike an empty name.
                var desc = _desc.Text ?? "";
                if (desc != (pending?.NewDesc ?? it.Desc)) { op.OldDesc = it.Desc; op.NewDesc = desc; }
            }

            var next = EffectiveNext(it);
            var updated = next;
            // Each facet applies to the item's own effective mask: three items, two with Copy, and
            // a Copy box left filled leaves all three as they were; ticking a bit the creator
            // disallows leaves that item unchanged.
            updated = Apply(updated, _copy,  Perm.Copy,     Allowed(it, Perm.Copy));
            updated = Apply(updated, _mod,   Perm.Modify,   Allowed(it, Perm.Modify));
            updated = Apply(updated, _trans, Perm.Transfer, Allowed(it, Perm.Transfer));
            // As with names, the old value is the item's real facet bits, not the pending ones.
            if (updated != next) { op.OldNext = it.NextOwnerMask & (Perm.Copy | Perm.Modify | Perm.Transfer); op.NewNext = updated; }

            // The same pending-aware comparison for the everyone Copy bit.
            uint everyone = EffectiveEveryone(it), newEveryone = Apply(everyone, _anyone, Perm.Copy, Allowed(it, Perm.Copy));
            if (newEveryone != everyone) { op.OldEveryone = it.EveryoneMask & Perm.Copy; op.NewEveryone = newEveryone; }

            // Items where no field differs from its effective value add no op.
            if (!op.IsEmpty) Ops.Add(op);
        }
    }

    /// Applies a tri-state checkbox to a mask: checked sets the bit
    /// (only where the creator allows it), unchecked clears it, the
    /// undetermined state leaves it as each item had it.
    static uint Apply(uint mask, CheckBox box, uint bit, bool allowed)
        => box.IsChecked switch
        {
            true => allowed ? mask | bit : mask,
            false => mask & ~bit,
            _ => mask
        };
}
