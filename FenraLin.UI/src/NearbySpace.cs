using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// What a nearby-objects row carries: the object and the owner's name as the row shows it
/// </summary>
internal sealed record NearTag(NearObject Object, string Owner);

/// <summary>
/// "Nearby objects": a folder rebuilt from the session's nearby objects every time <see cref="Set(SlSession)"/> runs - distance,
/// owner, touch/sit/sale - and empty when you're not signed in
/// </summary>
internal sealed class NearbySpace
{
    public InvFolder Folder { get; }

    public double Radius { get; set; } = 96;
    public string NameFilter { get; set; } = "";
    public bool ForSaleOnly { get; set; }
    public bool ScriptedOnly { get; set; }

    /// <summary>Something finished arriving (an owner's name, say) - the listing can refresh</summary>
    public event Action? Changed;

    /// <summary>Owners' names the simulator has been asked for - once each</summary>
    private readonly HashSet<UUID> _askedNames = new();

    public NearbySpace(UUID agent)
    {
        Folder = new InvFolder { Id = GroupsSpace.Mix(agent, 183), ParentId = UUID.Zero, Name = "Nearby objects", PreferredType = "virtual", IsVirtual = true };
    }

    /// <summary>The <see cref="NearTag"/> a nearby-objects row carries (its <see cref="InvEntry.Tag"/>), or null for any other row</summary>
    public static NearTag? TagOf(InvEntry e) => e.Tag as NearTag;

    /// <summary>A distance readable from anywhere in the panel ("5.4 m", "2096 m")</summary>
    public static string Distance(double d) => d < 10 ? $"{d:0.0} m" : $"{d:0} m";

    /// <summary>Refills <see cref="Folder"/> from the session's current view of the world (<see cref="SlSession.NearbyObjects"/>), keeping within the filter's radius</summary>
    public void Set(SlSession? s)
    {
        // Every call starts from an empty folder, so signing out or going offline leaves no stale
        // rows behind.
        Folder.Items.Clear();
        if (s is null || !s.Online) { Folder.Name = "Nearby objects"; return; }
        // The filters combine with AND. An empty name filter matches every object, and the name
        // match ignores case.
        var filter = s.NearbyObjects(Radius).Where(o =>
            (NameFilter.Length == 0 || o.Name.Contains(NameFilter, StringComparison.OrdinalIgnoreCase)) && (!ForSaleOnly || o.ForSale) && (!ScriptedOnly || o.Scripted)).ToList();
        var hideName = s.Rlv.Has("shownames");                  // @shownames - owners' names are hidden
        // Either hover-text restriction drops the quoted hover text from each row.
        var textAllowed = s.Rlv.Has("showhovertextall") || s.Rlv.Has("showhovertextworld");
        var naming = 0;
        foreach (var o in filter)
        {
            // An object whose facts haven't arrived yet counts toward the "naming…" note in the
            // folder title.
            if (o.Facts is null) naming++;
            var owner = OwnerName(s, o, hideName);
            var bits = new List<string>();
            if (owner.Length > 0) bits.Add(owner);
            if (o.SatOn) bits.Add("you're sitting on it");
            // ForSale is taken to mean Facts has arrived. An object marked for sale with null
            // Facts would throw here.
            if (o.ForSale) bits.Add($"for sale {MoneyText.Format(o.Facts!.SalePrice)}" + (o.Facts.SaleType == SaleType.Copy ? " (a copy)" : o.Facts.SaleType == SaleType.Contents ? " (its contents)" : ""));
            if (o.Payable) bits.Add("takes L$");
            if (o.Sittable) bits.Add("sit");
            if (o.Touchable) bits.Add("touch");
            if (o.HasMedia) bits.Add("media");
            if (o.Scripted) bits.Add("scripted");
            // Newlines become spaces so the hover text stays on one line of the description.
            if (!textAllowed && o.HoverText.Trim().Length > 0) bits.Add("\"" + o.HoverText.Trim().Replace('\n', ' ') + "\"");
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(o.Id, 184), ParentId = Folder.Id,
                Name = o.Name + (o.SatOn ? " (sitting on it)" : ""),
                Type = Distance(o.Distance),
                Desc = string.Join(" · ", bits),
                OwnerMask = (o.CanCopy ? 32768u : 0) | (o.Flags.HasFlag(PrimFlags.ObjectModify) ? 16384u : 0) | (o.CanTake ? 8192u : 0),
                IsVirtual = true,
                Tag = new NearTag(o, owner)
            });
        }
        var clauses = new List<string>();
        if (NameFilter.Length > 0) clauses.Add($"\"{NameFilter}\"");
        if (ForSaleOnly) clauses.Add("for sale");
        if (ScriptedOnly) clauses.Add("scripted");
        // The title shows a count, radius and active clauses, for example: Nearby objects (3
        // within 96 m, "chair", for sale, naming 2…).
        Folder.Name = $"Nearby objects ({filter.Count} within {Radius:0} m" + (clauses.Count > 0 ? ", " + string.Join(", ", clauses) : "") + (naming > 0 ? $", naming {naming}…" : "") + ")";
    }

    // An owner's name - the group's, for a group-owned object; a person's, when the session already knows it; otherwise one asked of the
    // simulator, once each (the row picks the name up on the refresh Changed fires)
    private string OwnerName(SlSession s, NearObject o, bool hidden)
    {
        if (o.YouOwn) return "yours";
        // Under RLV the restriction wins over everything except the avatar's own objects.
        if (hidden) return "(owner hidden by RLV)";             // an RLV restriction - no name is shown
        var fa = o.Facts;
        if (fa is { GroupOwned: true })
        {
            var gn = s.GroupName(fa.GroupId);
            return gn is null ? "a group" : gn + " (group)";
        }
        // Owner ids from the facts are preferred over the object's own, and a zero id gives no
        // name at all.
        var owner = fa?.OwnerId ?? o.OwnerId;
        if (owner == UUID.Zero) return "";
        if (s.KnownName(owner) is { } name) return SlSession.ShowName(owner, name);
        // The set is shared with continuations running on the thread pool, so each check-and-add
        // happens under the lock. Each id is only asked for once, even if the lookup never returns
        // a name.
        lock (_askedNames)
            if (_askedNames.Add(owner))
                _ = s.NameAsync(owner).ContinueWith(t => { if (t.Result is not null) Changed?.Invoke(); }, TaskScheduler.Default);
        return "";
    }
}

/// <summary>The dialog behind the "filter…" button: how far around, what name, and what state, for the "Nearby objects" folder</summary>
internal sealed class NearbyFilterDialog : NcDialog
{
    private static readonly double[] Radii = { 10, 20, 32, 64, 96, 128, 256 };

    private readonly Avalonia.Controls.ComboBox _radius;
    private readonly Avalonia.Controls.TextBox _name;
    private readonly Avalonia.Controls.CheckBox _sale, _scripted;

    /// <summary>
    /// Falls back to the first radius when nothing is selected.
    /// </summary>
    public double Radius => Radii[Math.Max(0, _radius.SelectedIndex)];
    public string NameFilter => (_name.Text ?? "").Trim();
    public bool ForSale => _sale.IsChecked == true;
    public bool Scripted => _scripted.IsChecked == true;

    public NearbyFilterDialog(NearbySpace now) : base("Nearby objects", 460)
    {
        _radius = new Avalonia.Controls.ComboBox();
        _name = new Avalonia.Controls.TextBox { PlaceholderText = "part of the name (empty: any)" };
        _sale = new Avalonia.Controls.CheckBox { Content = "Only things for sale" };
        _scripted = new Avalonia.Controls.CheckBox { Content = "Only scripted things" };
        AddLabel("Within:", null);
        _radius.ItemsSource = Radii.Select(r => $"{r:0} m").ToList();
        // A radius that isn't in the list selects the nearest one, so a value such as 100 shows as
        // 96 m.
        _radius.SelectedIndex = Math.Max(0, Array.IndexOf(Radii, Radii.MinBy(r => Math.Abs(r - now.Radius))));
        Add(_radius);
        AddLabel("Named like:", null);
        _name.Text = now.NameFilter;
        Add(_name);
        _sale.IsChecked = now.ForSaleOnly;
        _scripted.IsChecked = now.ScriptedOnly;
        Add(_sale);
        Add(_scripted);
        AddLabel("The region sends what's within the avatar's draw distance (128 m); further things may not show.", Note);
        Ok!.Content = "List";
        AddButtons();
        Opened += (_, _) => _name.Focus();
    }
}
