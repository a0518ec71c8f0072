using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// The name, description and next-owner permissions of items inside an object, and whether its scripts run.
/// </summary>
internal sealed class ContentPropsDialog : NcDialog
{
    /// <summary>
    /// Next-owner permission bits: copy, modify, transfer.
    /// </summary>
    const uint PermCopy = 0x8000, PermModify = 0x4000, PermTransfer = 0x2000;

    readonly SlSession _s;
    readonly ContentsOf _o;
    readonly List<ContentItem> _all, _next;
    /// <summary>Null for an object that isn't yours: its items aren't any of this to change.</summary>
    readonly TextBox _name, _desc;
    readonly CheckBox _copy, _mod, _trans, _running;

    public ContentPropsDialog(SlSession s, ContentsOf o, List<ContentItem> items)
        : base(items.Count == 1 ? items[0].Item.Name + " inside " + o.Name : $"{items.Count} things inside {o.Name}", 560)
    {
        _s = s;
        _o = o;
        _all = items;
        _next = items.Where(c => s.WhyNoNextOwner(o, c) is null).ToList();

        if (o.YouOwn)
        {
            // With several items the name starts blank, and a blank name is never sent, so only a
            // typed one renames them all.
            AddLabel(items.Count == 1 ? "Name:" : "Name (for all of them; empty keeps each one's):");
            _name = Add(new TextBox { Text = items.Count == 1 ? items[0].Item.Name : "" });
            // A description is offered only where there is one to start from: a single item, or
            // several that share it.
            if (items.Select(c => c.Item.Desc).Distinct().Count() == 1)
            {
                AddLabel("Description:");
                _desc = Add(new TextBox { Text = items[0].Item.Desc });
            }
            else _desc = null!;
        }
        else
        {
            _name = null!;
            _desc = null!;
            AddLabel("Names and descriptions can only be changed in an object of your own.", Note);
        }

        AddLabel("The next owner may:");
        _copy = Add(new CheckBox { Content = "Copy" });
        _mod = Add(new CheckBox { Content = "Modify" });
        _trans = Add(new CheckBox { Content = "Transfer" });
        if (_next.Count > 0)
        {
            Init(_copy, _next, PermCopy);
            Init(_mod, _next, PermModify);
            Init(_trans, _next, PermTransfer);
        }
        else
        {
            // Shown as they are, but none of them may change.
            Init(_copy, items, PermCopy);
            Init(_mod, items, PermModify);
            Init(_trans, items, PermTransfer);
            _copy.IsEnabled = _mod.IsEnabled = _trans.IsEnabled = false;
            AddLabel("Can't change the next owner's permissions: " + s.WhyNoNextOwner(o, items[0]) + ".", Note);
        }
        if (_next.Count > 0 && _next.Count < items.Count)
            AddLabel($"The next owner's permissions change for {_next.Count} of the {items.Count}.", Note);

        // Only scripts whose running state is known get the box; a mix gives the third state.
        var scripts = items.Where(c => c.Running is not null).ToList();
        if (scripts.Count > 0)
        {
            var were = scripts.Select(c => c.Running!.Value).Distinct().ToList();
            _running = Add(new CheckBox
            {
                Content = scripts.Count == 1 ? "The script runs" : "The scripts run",
                IsThreeState = were.Count > 1,
                IsChecked = were.Count == 1 ? were[0] : null,
                IsEnabled = o.CanModify,
            });
        }
        else _running = null!;

        Ok.Content = "Save";
        AddButtons();
    }

    /// <summary>
    /// One checkbox's state and whether it can be clicked.
    /// </summary>
    static void Init(CheckBox box, List<ContentItem> items, uint bit)
    {
        // The distinct values of this bit across all items: one value gives a firm tick, two give
        // the mixed state.
        var were = items.Select(i => (i.Item.NextOwnerMask & bit) != 0).Distinct().ToList();
        // Only a multi-item selection offers the third, leave-as-is state.
        box.IsThreeState = items.Count > 1;
        box.IsChecked = were.Count == 1 ? were[0] : null;
        // With one item whose base mask lacks the bit, the box is locked unless it is already on.
        if (items.Count == 1 && (items[0].Item.BaseMask & bit) == 0 && box.IsChecked != true) box.IsEnabled = false;
    }

    /// <summary>
    /// Null leaves the bit as it was, so a mixed box changes nothing.
    /// </summary>
    static uint Apply(uint mask, bool? state, uint bit) =>
        state == true ? mask | bit : state == false ? mask & ~bit : mask;

    /// <summary>Name, description and permissions into each object, which still has the rest to itself.</summary>
    public (int Applied, string? Failed, bool Stopped) Save()
    {
        // Failed keeps only the first error; later ones are dropped.
        var ok = 0; string? failed = null; var stopped = false;
        foreach (var c in _all)
        {
            var it = c.Item;
            string? name = null, desc = null;
            // A blank name is never sent, and an unchanged one is skipped.
            if (_name is not null) { var n = (_name.Text ?? "").Trim(); if (n.Length > 0 && n != it.Name) name = n; }
            // A description may be set to empty, unlike the name.
            if (_desc is not null) { var d = _desc.Text ?? ""; if (d != it.Desc) desc = d; }
            uint? next = null;
            // Only items in _next have their permissions touched.
            if (_next.Contains(c))
            {
                // The next owner's copy, modify and transfer bits as they stand now.
                var own = it.NextOwnerMask & (PermCopy | PermModify | PermTransfer);
                // Applied in order copy, modify, transfer; each bit is independent, so order does
                // not change the result.
                var mask = Apply(Apply(Apply(own, _copy.IsChecked, PermCopy), _mod.IsChecked, PermModify), _trans.IsChecked, PermTransfer);
                // Compared after FixNextOwner, so a change it would undo anyway is not sent.
                if (SlSession.FixNextOwner(it, mask) != SlSession.FixNextOwner(it, own)) next = mask;
            }
            // An item with nothing changed makes no update call.
            if (name is not null || desc is not null || next is not null)
            {
                var f = _s.UpdateObjectItem(_o, c, name, desc, next);
                // Applied counts only items whose update succeeded.
                if (f is null) ok++; else failed ??= f;
            }
            // Scripts whose running state is unknown, or a mixed checkbox, are left alone.
            if (_running is not null && c.Running is { } was && _running.IsChecked is { } now && now != was)
            {
                var f = _s.SetScriptRunning(_o, c, now);
                // Stopped records that a running-state call succeeded, whichever way it went.
                if (f is null) stopped = true; else failed ??= f;
            }
        }
        return (ok, failed, stopped);
    }
}

/// <summary>One container, open in a pane. <see cref="Loaded"/> tells whether its contents have been fetched.</summary>
internal sealed class OpenBox
{
    public required ContentsOf Object { get; init; }
    public required Model.InvFolder Folder { get; init; }
    public List<ContentItem> Items { get; set; } = new();
    public bool Loaded { get; set; }
}

/// <summary>Tagged on a virtual entry, so drags, F5 and F6 know what they're looking at.</summary>
internal sealed record ContentTag(OpenBox Box, ContentItem Content);

/// <summary>
/// Objects' contents, opened as virtual folders by the line they're shown on.
/// </summary>
internal sealed class ContentsSpace
{
    readonly Dictionary<LibreMetaverse.UUID, OpenBox> _open = new();

    /// <summary>The box a virtual folder was opened for, if it is one.</summary>
    public static OpenBox? BoxOf(Model.InvFolder? f) => f?.Tag as OpenBox;
    public static ContentTag? TagOf(Model.InvEntry e) => e.Tag as ContentTag;

    /// <summary>
    /// The folder open on a line, or null when nothing is open there.
    /// </summary>
    public Model.InvFolder? Find(LibreMetaverse.UUID id) { lock (_open) return _open.TryGetValue(id, out var b) ? b.Folder : null; }

    public OpenBox Open(ContentsOf o, LibreMetaverse.UUID parent, LibreMetaverse.UUID line)
    {
        lock (_open)
        {
            // Reopening the same object on the same line returns the existing box; a different
            // object there replaces it.
            if (_open.TryGetValue(line, out var had) && had.Object == o) return had;
            var f = new Model.InvFolder
            {
                Id = line, ParentId = parent, PreferredType = "virtual", IsVirtual = true,
                Name = $"Contents of {o.Name} (asking…)",
            };
            var box = new OpenBox { Object = o, Folder = f };
            // The folder points back to its box so BoxOf can find it.
            f.Tag = box;
            _open[line] = box;
            return box;
        }
    }

    public void Clear() { lock (_open) _open.Clear(); }

    public void Fill(OpenBox box, List<ContentItem>? items, string? error, SlSession s)
    {
        var f = box.Folder;
        // Old entries go first, so a failed fetch leaves the folder empty.
        f.Items.Clear();
        box.Loaded = items is not null;
        // On failure the error shows in the folder name and Items keeps its previous list.
        if (items is null) { f.Name = $"Contents of {box.Object.Name} ({error})"; return; }
        box.Items = items;
        // Set by WhyNoCopyOut for each item: true when copying it out moves it.
        var nocopy = false;
        foreach (var c in items)
        {
            var it = c.Item;
            var tags = new List<string>();
            if (c.Running is { } running) tags.Add(running ? "running" : "not running");
            // Why it can't be copied out, or that copying it out moves it.
            if (s.WhyNoCopyOut(box.Object, c, out nocopy) is { } no) tags.Add("can't be copied out: " + no);
            else if (nocopy) tags.Add("no copy: F5 moves it out of the object");
            f.Items.Add(new Model.InvItem
            {
                Id = GroupsSpace.Mix(it.Id, 200, 0), ParentId = f.Id, Name = it.Name, Desc = string.Join(" · ", tags),
                Type = it.Type, InvType = it.InvType, CreatedAt = it.CreatedAt,
                OwnerMask = s.YourMask(box.Object, c), IsVirtual = true, Tag = new ContentTag(box, c),
            });
        }
        // Only items of type "lsltext" count as scripts.
        var scripts = items.Count(c => c.Item.Type == "lsltext");
        f.Name = $"Contents of {box.Object.Name} ({items.Count} {(items.Count == 1 ? "thing" : "things")}"
            + (scripts > 0 ? $", {scripts} script{(scripts == 1 ? "" : "s")}" : "")
            + (box.Object.CanModify ? "" : box.Object.TakesDrops ? ", anyone may add" : ", look and copy only") + ")";
    }
}
