/*
 * Builds the virtual folders and small dialogs of a text-cell viewer. HudSpace keeps a locked map
 * of open HUD cards, keyed by line id, and rebuilds a card's folder on each Fill: labeled buttons
 * first, then the HUD's parts, then one contents line. Inbox keeps offers newest first and renames
 * its folder to show the count. KeyBar draws ten numbered key cells and reports clicks on enabled
 * ones. HudSpotDialog, LayerOrderDialog and LinkDialog each gather a choice, and set their result
 * properties when OK is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// The HUD tree: the avatar's worn HUD attachments, each dressed as a folder of its
/// script's buttons.
/// </summary>
internal sealed class HudSpace {
    /// <summary>The open card, or null.</summary>
    public static OpenHud? OpenOf(InvFolder f) => f?.Tag as OpenHud;

    /// <summary>What a virtual entry in here is for.</summary>
    public static HudTag? TagOf(InvEntry e) => e.Tag as HudTag;

    /// <summary>
    /// Keyed by the card's line id, not the HUD's root. Find and Open take the lock; Fill works on
    /// a card it is handed and does not.
    /// </summary>
    readonly Dictionary<UUID, OpenHud> _open = new();

    /// <summary>An open card's folder, by its id.</summary>
    public InvFolder? Find(UUID id) {
        // Gives null when no card has been opened under that id.
        lock (_open) return _open.TryGetValue(id, out var o) ? o.Folder : null;
    }

    /// <summary>Make, or return, the card for a worn HUD.</summary>
    public OpenHud Open(UUID root, UUID item, string name, UUID parent, UUID line) {
        lock (_open) {
            // A card is reused only if the same line still belongs to the same HUD root. A
            // different root arriving under that line gets a fresh card, which replaces the old
            // entry.
            if (_open.TryGetValue(line, out var h) && h.Root == root) return h;
            h = new OpenHud {
                Root = root, Item = item, Name = name,
                Folder = new InvFolder {
                    Id = line, ParentId = parent, Name = $"Buttons of {name} (asking…)",
                    PreferredType = "virtual", IsVirtual = true,
                },
            };
            // Links the folder back to its card, so OpenOf can recover the card from the folder
            // alone.
            h.Folder.Tag = h;
            _open[line] = h;
            return h;
        }
    }

    /// <summary>The id of a card's contents line, one level below it.</summary>
    public static UUID ContentsLine(OpenHud h) => GroupsSpace.Mix(h.Folder.Id, 201);

    /// <summary>Dress a card with what the viewer measured, or with nothing it could read.</summary>
    public void Fill(OpenHud h, HudOf? hud, bool hoverHidden) {
        var f = h.Folder;
        // Fill rebuilds from nothing, so calling it again replaces the lines instead of adding
        // duplicates. The hud is stored even when it is null.
        f.Items.Clear();
        h.Hud = hud;
        if (hud == null) {
            f.Name = $"Buttons of {h.Name} (it isn't worn in this region just now)";
            return;
        }

        // Labeled spots are listed first, sorted by label with case ignored.
        var labels = HudMaps.For(h.Item, h.Name);
        foreach (var s in labels.OrderBy(s => s.Label, StringComparer.OrdinalIgnoreCase)) {
            var p = s.Find(hud);
            // A spot marked Whole names only its part. Otherwise S and T are shown as percents: S
            // 0.25 and T 0.8 give "25% across and 80% up".
            var where = p == null ? "its part isn't on the HUD now"
                : ("on " + Label(p) + (s.Whole ? "" : $", face {s.Face}, {s.S * 100:0}% across and {s.T * 100:0}% up"));
            // Button ids mix the folder id with tag 202 and the lowercased label's hash. Parts use
            // 203 and the contents line uses 201.
            f.Items.Add(new InvItem {
                Id = GroupsSpace.Mix(h.Folder.Id, 202, s.Label.ToLowerInvariant().GetHashCode()),
                ParentId = f.Id, Name = s.Label, Type = "button",
                Desc = where + (p?.Hidden == null ? "" : " · " + p.Hidden),
                IsVirtual = true, Tag = new HudTag(h, p, s, Contents: false),
            });
        }
        // Shown parts come before hidden ones, since false sorts first. Parts then fall into rows
        // 0.04 of Down apart, ordered by Across within a row. For example, Down 0.05 and 0.058
        // round to row 1 and row 1, so they share a row, while 0.07 rounds to row 2.
        foreach (var p in hud.Parts.OrderBy(p => p.Hidden != null)
                                    .ThenBy(p => Math.Round(p.Down / 0.04)).ThenBy(p => p.Across).ToList())
        {
            var desc = new List<string> { p.Where };
            desc.Add(p.Touchable ? "touch" : "doesn't answer touches");
            if (p.Clear) desc.Add("clear (an invisible button)");
            // Hover text appears only when it isn't being hidden and isn't blank. Newlines become
            // spaces so the description stays on one line.
            if (!hoverHidden && p.HoverText.Trim().Length > 0)
                desc.Add($"\"{p.HoverText.Trim().Replace('\n', ' ')}\"");
            // The placeholder "(No Description)" is treated as no description.
            if (p.Description.Length > 0 && p.Description != "(No Description)")
                desc.Add(p.Description);
            if (p.Root) desc.Add("the HUD's root");
            f.Items.Add(new InvItem {
                Id = GroupsSpace.Mix(p.Id, 203), ParentId = f.Id, Name = Label(p),
                Type = p.Hidden != null ? "hidden" : "part", Desc = string.Join(" · ", desc),
                IsVirtual = true, Tag = new HudTag(h, p, null, false),
            });
        }
        // The contents line: one level down, what's inside the HUD.
        f.Items.Add(new InvItem {
            Id = ContentsLine(h), ParentId = f.Id, Name = $"Contents of {h.Name}",
            Type = "contents", Desc = "Ctrl+PgDn or Enter: what's inside the HUD",
            IsVirtual = true, Tag = new HudTag(h, null, null, Contents: true),
        });
        // For example, 5 parts with 1 hidden, 3 of the shown ones touchable and 2 labels give "(4
        // parts showing, 3 answer touches, 1 hidden, 2 labeled)".
        var shown = hud.Parts.Count(p => p.Hidden == null);
        var answer = hud.Parts.Count(p => p.Hidden == null && p.Touchable);
        f.Name = $"Buttons of {h.Name} ({shown} {(shown == 1 ? "part" : "parts")} showing, {answer} answer touches"
               + (shown < hud.Parts.Count ? $", {hud.Parts.Count - shown} hidden" : "")
               + (labels.Count > 0 ? $", {labels.Count} labeled" : "") + ")";
    }

    /// <summary>A part as a person reads it: the script's name for it, or what it looks like.</summary>
    public static string Label(HudPart p) {
        // Default names such as "Prim" and empty names fall back to a description in brackets.
        // Name "Prim" with Where "top left (big)" gives "(prim, top left)". A hidden part shows
        // "hidden" instead of its place.
        if (p.Name.Length > 0 && p.Name is not ("Object" or "Primitive" or "Prim"))
            return p.Name;
        return $"({(p.Name.Length > 0 ? p.Name.ToLowerInvariant() : "unnamed")}, {(p.Hidden != null ? "hidden" : p.Where.Split(" (")[0])})";
    }
}

/// <summary>
/// Where a button sits on a HUD part: the face, and how far across and up it, as
/// percentages or picked off the face's picture; and a label for it.
/// </summary>
internal sealed class HudSpotDialog : NcDialog {
    private readonly ComboBox _face;
    private readonly TextBox _across, _up, _label;
    private readonly CheckBox _labelOnly;
    private readonly TextBlock _error;
    /// <summary>
    /// Combo index i stands for _faces[i - 1]; index 0 is "none in particular".
    /// </summary>
    private readonly List<int> _faces;
    /// <summary>
    /// After OK, Face, S and T are all -1 when the whole part is to be touched.
    /// </summary>
    public int Face { get; private set; }
    public float S { get; private set; }
    public float T { get; private set; }
    public string Label { get; private set; }
    public bool TouchNow { get; private set; }
    /// <summary>pick shows a face's picture to click on, and gives the spot clicked, or null.</summary>
    public HudSpotDialog(string label, HudSpot? spot, List<int> faces, Func<int, System.Threading.Tasks.Task<Vector2?>> pick)
        : base("Touch a spot: " + label, 560) {
        _faces = faces;
        Label = label;
        AddLabel("Face (the side of the part with a picture of its own):");
        _face = Add(new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
        _face.Items.Add(new ComboBoxItem { Content = "none in particular: touch the whole part" });
        foreach (var f in faces) _face.Items.Add(new ComboBoxItem { Content = "face " + f });
        // A saved spot's face is picked again when the part still has it.
        var at = spot is { Face: >= 0 } ? faces.IndexOf(spot.Face) : -1;
        // When the spot has no face, or its face is gone from the list, at is -1 and the combo
        // lands on "none". Faces [0, 2, 4] with a saved face 2 give at 1, which is combo index 2.
        _face.SelectedIndex = at + 1;

        AddLabel("Where on the face, in percent (0 is the left and the bottom edge):");
        // A spot with no saved position, or a negative one, starts at 50, the middle of the face.
        _across = new TextBox { Width = 80, Text = spot is { S: >= 0 } ? Pct(spot.S) : "50" };
        _up = new TextBox { Width = 80, Text = spot is { T: >= 0 } ? Pct(spot.T) : "50" };
        var pickButton = new Button { Content = "Pick on its picture…" };
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock { Text = "across", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        row.Children.Add(_across);
        row.Children.Add(new TextBlock { Text = "up", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        row.Children.Add(_up);
        row.Children.Add(pickButton);
        Add(row);
        _error = AddLabel("", Warning);
        // The spot fields only mean something on a face.
        void Enable() => _across.IsEnabled = _up.IsEnabled = pickButton.IsEnabled = _face.SelectedIndex > 0;
        _face.SelectionChanged += (_, _) => Enable();
        Enable();
        // The button is enabled only while a face is chosen, so SelectedIndex - 1 is a valid index
        // into _faces. The picked X and Y are shown as percents.
        pickButton.Click += async (_, _) => {
            _error.Text = "";
            var picked = await pick(_faces[_face.SelectedIndex - 1]);
            if (picked is not { } v) { _error.Text = "Nothing picked: the face has no picture, or the click missed it."; return; }
            _across.Text = Pct(v.X);
            _up.Text = Pct(v.Y);
        };

        AddLabel("Label (the HUD lists labeled spots first; empty: none):");
        _label = Add(new TextBox { Text = spot?.Label ?? "" });
        _labelOnly = Add(new CheckBox { Content = "Only save the label, don't touch now" });
        Ok.Content = "Touch";
        // The OK caption follows the checkbox: "Save" when only the label is kept, "Touch"
        // otherwise.
        _labelOnly.IsCheckedChanged += (_, _) => Ok.Content = _labelOnly.IsChecked == true ? "Save" : "Touch";
        AddButtons();
    }

    /// <summary>
    /// The culture is invariant, so the decimal point is a dot, which Read parses back. For
    /// example, 0.255 becomes "25.5".
    /// </summary>
    private static string Pct(float v) =>
        (v * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A trailing % is allowed, so "37.5%" reads as 0.375. Text that doesn't parse, or falls
    /// outside 0 to 100, gives null.
    /// </summary>
    private static float? Read(TextBox b) {
        return float.TryParse((b.Text ?? "").Trim().TrimEnd('%'), System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out var v)
            && v is >= 0 and <= 100 ? v / 100 : null;
    }
    protected override void OnOk() {
        Label = (_label.Text ?? "").Trim();
        // TouchNow is false only when "Only save the label" is ticked.
        TouchNow = _labelOnly.IsChecked != true;
        if (_face.SelectedIndex <= 0) { Face = -1; S = T = -1; }
        else {
            Face = _faces[_face.SelectedIndex - 1];
            // An unreadable field falls back to 0.5, the middle of the face.
            S = Read(_across) ?? .5F;
            T = Read(_up) ?? .5F;
        }
    }
}

/// <summary>
/// The virtual folder of offers that came in, newest first.
/// </summary>
internal sealed class Inbox {
    public InvFolder Folder { get; }

    public Inbox(UUID agent) {
        // The folder id is the agent id with its first and last bytes flipped by fixed masks. The
        // same agent therefore gets the same inbox id each time, and that id differs from the
        // agent's own.
        var b = agent.GetBytes();
        b[0] ^= 0x1B; b[15] ^= 0x0C;
        Folder = new InvFolder {
            Id = new UUID(b, 0), ParentId = UUID.Zero,
            Name = "Inbox", PreferredType = "virtual", IsVirtual = true,
        };
    }

    public int Count => Folder.Items.Count;
    /// <summary>
    /// Casts every line's Tag to Offer, as Add sets it.
    /// </summary>
    public IEnumerable<Offer> Offers => Folder.Items.Select(i => (Offer)i.Tag!);

    public InvItem Add(Offer o) {
        // Each offer kind gets a short type word; any kind not listed shows as "Friend". The
        // received time is stored as Unix seconds.
        var item = new InvItem {
            Id = new UUID(o.Id), ParentId = Folder.Id, Name = o.Title,
            Type = o.Kind switch { OfferKind.Teleport => "TP offer", OfferKind.Inventory => "Offer",
                                   OfferKind.ObjectInventory => "Obj offer",
                                   OfferKind.NoticeAttachment => "Notice att",
                                   OfferKind.GroupInvite => "Group inv", OfferKind.TeleportRequest => "TP request",
                                   _ => "Friend" },
            Desc = o.Message, CreatedAt = (int)new DateTimeOffset(o.Received).ToUnixTimeSeconds(),
            IsVirtual = true, Tag = o,
        };
        // Inserting at the front keeps the newest offer on top.
        Folder.Items.Insert(0, item);
        Rename();
        return item;
    }

    public void Remove(Offer o) {
        // Lines are matched by reference to the offer object, not by id, and every line holding
        // that offer is dropped.
        Folder.Items.RemoveAll(i => ReferenceEquals(i.Tag, o));
        Rename();
    }

    public void Clear() { Folder.Items.Clear(); Rename(); }

    /// <summary>The offer a line stands for, or null.</summary>
    public static Offer? OfferOf(InvEntry e) => e.Tag as Offer;

    /// <summary>
    /// Three offers give "Inbox (3)"; none give plain "Inbox".
    /// </summary>
    private void Rename() => Folder.Name = Count > 0 ? $"Inbox ({Count})" : "Inbox";
}

/// <summary>The key bar: ten cells, each a key's number and what it does.</summary>
public sealed class KeyBar : CellCanvas {
    /// <summary>
    /// Both arrays are indexed by key - 1. Set with a key outside 1 to 10 throws out of the array's
    /// range.
    /// </summary>
    private readonly string[] _labels = new string[10];
    private readonly bool[] _enabled = new bool[10];

    public event Action<int>? KeyClicked;

    public KeyBar() => Height = Lh;

    public override void Remeasure() {
        base.Remeasure();
        // The bar is one text line tall. It is set again after each remeasure, because the line
        // height can change.
        Height = Lh;
    }

    public void Set(int key, string label, bool enabled = true) {
        _labels[key - 1] = label;
        _enabled[key - 1] = enabled;
        InvalidateVisual();
    }

    /// <summary>
    /// Each slot is a tenth of the columns that fit, and never fewer than 4. For example, 95
    /// columns give slots of 9 cells; 30 columns give 3, which is raised to 4.
    /// </summary>
    private int SlotWidth => Math.Max(4, (int)(Bounds.Width / Cw) / 10);

    public override void Render(DrawingContext g) {
        g.FillRectangle(Nc.Screen, new Rect(Bounds.Size));
        var slot = SlotWidth;
        for (var i = 0; i < 10; i++) {
            var x = i * slot;
            var key = (i + 1).ToString();
            Text(g, x, 0, key, Nc.KeyNumber);
            // The label gets the slot minus the key's digits, and minus one cell of gap except in
            // the last slot. Key "10" takes two cells.
            var label = Nc.Fit(_labels[i] ?? "", slot - key.Length - (i < 9 ? 1 : 0));
            Text(g, x + key.Length, 0, label, _enabled[i] ? Nc.CursorText : Nc.KeyDisabled, Nc.CursorBack);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        var pos = e.GetPosition(this);
        // A click past the tenth slot yields a key above 10 and is ignored, as are clicks on
        // disabled keys.
        var key = (int)(pos.X / (SlotWidth * Cw)) + 1;
        if (key is >= 1 and <= 10 && _enabled[key - 1]) KeyClicked?.Invoke(key);
    }
}

/// <summary>
/// Where a worn layer goes among its own: up and down with Ctrl+Up and Ctrl+Down. The first
/// is on top, the last against the skin.
/// </summary>
internal sealed class LayerOrderDialog : NcDialog {
    private readonly ListBox _list;
    /// <summary>
    /// _order[i] is the _names index of the layer at position i. It starts as the identity, 0, 1,
    /// 2, and so on.
    /// </summary>
    private readonly List<int> _order;
    private readonly IReadOnlyList<string> _names;

    public IReadOnlyList<int> Order => _order;

    /// <summary>names are the layers, top first; current is the one to move.</summary>
    public LayerOrderDialog(string where, IReadOnlyList<string> names, int current) : base(where + " layers", 520) {
        _names = names;
        _order = Enumerable.Range(0, names.Count).ToList();
        // A negative current is treated as the top layer, 0.
        AddLabel("Move " + names[Math.Max(0, current)] + " with Ctrl+Up and Ctrl+Down, or the buttons:");
        _list = Add(new ListBox { MaxHeight = 300 });
        // Ahead of the list, which would take Ctrl+Up and Ctrl+Down as its own moves, and Enter.
        _list.AddHandler(KeyDownEvent, Keys, RoutingStrategies.Tunnel);
        var up = new Button { Content = "Up" };
        var down = new Button { Content = "Down" };
        up.Click += Up;
        down.Click += Down;
        Fill(Math.Max(0, current));
        Ok.Content = "Re-order";
        AddButtons(up, down);
        Opened += FocusList;
    }

    /// <summary>
    /// Rebuilds every line, so the position numbers and the "(top)" and "(against the skin)" marks
    /// follow each swap.
    /// </summary>
    private void Fill(int select) {
        _list.Items.Clear();
        for (var i = 0; i < _order.Count; i++)
            _list.Items.Add(new ListBoxItem {
                Content = $"{i + 1}. {_names[_order[i]]}" +
                          (i == 0 ? "  (top)" : i == _order.Count - 1 ? "  (against the skin)" : "")
            });
        _list.SelectedIndex = select;
        // The new lines have no containers to focus until a layout makes them.
        _list.UpdateLayout();
        (_list.ContainerFromIndex(select) as ListBoxItem)?.Focus();
    }

    private void Move(int by) {
        // Swaps the selected line with its neighbour. With nothing selected, or at either end,
        // nothing happens: i 0 with by -1 gives j -1, which returns.
        var i = _list.SelectedIndex; var j = i + by;
        if (i < 0 || j < 0 || j >= _order.Count) return;
        (_order[i], _order[j]) = (_order[j], _order[i]);
        Fill(j);
    }

    protected override void OnOk() {
        // An order left unchanged closes the dialog as not accepted, instead of reporting a
        // re-order.
        if (_order.SequenceEqual(Enumerable.Range(0, _order.Count))) Close(false);
        else base.OnOk();
    }

    private void Up(object? a, RoutedEventArgs b) => Move(-1);
    private void Down(object? a, RoutedEventArgs b) => Move(1);
    private void Keys(object? a, KeyEventArgs e) {
        // Enter runs OnOk and closes the dialog, and is marked handled so the list never sees it.
        if (e.Key == Key.Enter) { OnOk(); Close(true); e.Handled = true; return; }
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        if (e.Key == Key.Up) { Move(-1); e.Handled = true; }
        else if (e.Key == Key.Down) { Move(1); e.Handled = true; }
    }
    /// <summary>
    /// Focuses the selected line's container once the window has opened.
    /// </summary>
    private void FocusList(object? a, EventArgs b) => _list.ContainerFromIndex(_list.SelectedIndex)?.Focus();
}

/// <summary>
/// Before the viewer leaves for another site: the host it goes to and the full address,
/// with any warnings about it.
/// </summary>
internal sealed class LinkDialog : NcDialog {
    private readonly CheckBox _trust;
    private readonly LinkCheck _check;

    /// <summary>
    /// Can be true only for a link whose trust box is shown.
    /// </summary>
    public bool TrustSite { get; private set; }
    /// <summary>
    /// Stays empty when the dialog is dismissed. It is "open" after OK and "copy" after Copy link.
    /// </summary>
    public string Choice { get; private set; } = "";

    public LinkDialog(LinkCheck check, string label) : base("Open link", 620) {
        _check = check;
        AddLabel(check.Suspicious
            ? "This link may not be what it seems. It goes to:"
            : "This link leaves Second Life for:");
        // The host is shown large, or the whole URL when no host was found.
        Add(new SelectableTextBlock {
            Text = check.Host.Length > 0 ? check.Host : check.Url,
            FontSize = 20.8, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap,
            Foreground = check.Suspicious ? Warning : Nc.DialogText, Margin = new Thickness(0, 2, 0, 4),
        });
        // The label the link was shown as is repeated only when it differs from the URL.
        if (label != null && label.Length > 0 && label != check.Url) AddLabel("Shown as: " + label, Note);
        Add(new SelectableTextBlock { Text = check.Url, TextWrapping = TextWrapping.Wrap, Foreground = Note });
        foreach (var w in check.Warnings) AddLabel("⚠ " + w, Warning);
        // Hidden for suspicious links and for links with no host, so TrustSite cannot be set for
        // them.
        _trust = Add(new CheckBox {
            Content = "Don't ask again for links to " + check.Host,
            IsVisible = !check.Suspicious && check.Host.Length > 0, Margin = new Thickness(0, 8, 0, 0),
        });
        AddLabel("Links to Second Life's own sites never ask. Preferences → Links lists the sites you've let through.", Note);
        Ok.Content = "Open";
        // A bare Return should never go off somewhere being asked about.
        if (check.Suspicious) { Ok.IsDefault = false; Cancel.IsDefault = true; }
        var copy = new Button { Content = "Copy link", MinWidth = 90 };
        copy.Click += async (_, _) => {
            // With no clipboard nothing is copied, but Choice still becomes "copy" and the dialog
            // closes.
            if (Clipboard is { } c) await c.SetTextAsync(check.Url);
            Choice = "copy"; Close(false);
        };
        AddButtons(copy);
    }

    protected override void OnOk() {
        Choice = "open";
        TrustSite = _trust.IsVisible && _trust.IsChecked == true;
    }
}
