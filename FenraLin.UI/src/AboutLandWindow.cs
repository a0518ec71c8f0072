// The Land > About Land dialog.

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// Shows one parcel's settings in a window of side tabs and lets the user change what their
/// LandRights allow. LoadAsync asks the session for a land view when the window opens, on F5 or on
/// Refresh, and hands it to ShowAsync, which clears the tabs and rebuilds every page from that
/// view. Each page's Apply button checks that page's inputs, sends the change through Update or a
/// session call, then redraws every tab from the session's current view. Allowed, banned and
/// experience list edits go through ChangeList, which redraws from the view the session returns.
/// The _busy flag is shared by loading, Apply and list changes, so a second request started while
/// one runs does nothing, and the _note line at the bottom reports each result.
/// </summary>
internal sealed class AboutLandWindow : Window
{
    // Parcel flag bits, as the region sends them.
    private const uint AllowFly = 0x00000001;
    private const uint RunScripts = 0x00000002;
    private const uint AllowDamage = 0x00000020;
    private const uint CreateObjects = 0x00000040;
    private const uint UseAccessGroup = 0x00000100;
    private const uint UseAccessList = 0x00000200;
    private const uint UsePassList = 0x00000800;
    private const uint ShowDirectory = 0x00001000;
    private const uint AllowGroupDeed = 0x00002000;
    private const uint ContributeWithDeed = 0x00004000;
    private const uint AudibleLocal = 0x00008000;
    private const uint SellObjects = 0x00010000;
    private const uint MaturePublish = 0x00040000;
    private const uint RestrictPushing = 0x00200000;
    private const uint TransactingAccess = 0x00400000;
    private const uint RunScriptsGroup = 0x02000000;
    private const uint CreateGroupObjects = 0x04000000;
    private const uint ObjectsEntry = 0x08000000;
    private const uint ObjectsGroupEntry = 0x10000000;
    private const uint AllowVoice = 0x20000000;
    private const uint AllowVoiceExternal = 0x40000000;
    private const uint UseAccessAge = 0x80000000;

    // Which objects a return takes, and which experience list a change goes to.
    private const uint ReturnTypeOwner = 2, ReturnTypeGroup = 4, ReturnTypeOthers = 8, ReturnTypeList = 16;
    /// <summary>
    /// These are passed as ChangeList's list selector, alongside LandList.Access and LandList.Ban,
    /// for the Experiences tab.
    /// </summary>
    private const uint AllowedExperiencesList = 8, BlockedExperiencesList = 16;
    /// <summary>
    /// Both limits appear only in the section headings, as "n of limit"; the add buttons are not
    /// checked against them.
    /// </summary>
    private const int ListLimit = 300, ExperienceLimit = 24;

    /// <summary>
    /// Every read and every change on this dialog goes through this session.
    /// </summary>
    private readonly SlSession _s;
    /// <summary>
    /// Tabs sit on the left, and a plain StackPanel as the items panel stacks their headers one
    /// under another.
    /// </summary>
    private readonly TabControl _tabs = new()
    {
        TabStripPlacement = Dock.Left,
        ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel>(
            () => new StackPanel()),
    };
    /// <summary>
    /// A status line under the tabs that every step writes to through Say; it keeps only the last
    /// message.
    /// </summary>
    private readonly TextBlock _note = new()
    {
        Margin = new Thickness(14, 4, 14, 4),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = Nc.DialogNote,
    };
    /// <summary>
    /// The view the tabs were last built from. FillOwnersAsync and the list Add handler read it,
    /// and the Add handler compares it before and after a change to tell whether the dialog was
    /// redrawn.
    /// </summary>
    private LandView? _v;
    /// <summary>
    /// UUID-to-name cache filled by NameOf. It lives as long as the window, so a rebuild after
    /// Apply or F5 does not ask for the same names again.
    /// </summary>
    private readonly Dictionary<LibreMetaverse.UUID, string> _names = [];

    // Who has objects on the parcel, as the region last listed them.
    private List<LandObjectOwner>? _owners;
    /// <summary>
    /// Set while a load, an Apply or a list change is waiting on the region. Each of those returns
    /// at once if it is already set, so only one request runs at a time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Builds the fixed frame of the window: tabs, status line and buttons. The tabs stay empty
    /// until the first LoadAsync fills them.
    /// </summary>
    public AboutLandWindow(SlSession s)
    {
        _s = s;
        Title = "About Land";
        Width = 900;
        Height = 680;
        MinWidth = 640;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack;
        Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily;
        FontSize = 13;

        Button refresh = new() { Content = "Refresh (F5)", Margin = new Thickness(0, 0, 8, 0) };
        // Refresh and F5 both go through LoadAsync, so a click during a load or an Apply is
        // dropped by its _busy check.
        refresh.Click += (_, _) => LoadAsync();
        Button close = new() { Content = "Close", IsCancel = true };
        close.Click += (_, _) => Close();
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(14, 0, 14, 12),
        };
        buttons.Children.Add(refresh);
        buttons.Children.Add(close);

        // Both bottom-docked children are added before _tabs, so the tabs, added last, fill the
        // space that remains. The buttons are docked first, so they sit lowest, with the note just
        // above them.
        DockPanel root = new();
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_note, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(_note);
        root.Children.Add(_tabs);
        Content = root;

        // F5 anywhere asks the land again; Ctrl+Tab and Ctrl+PageUp/PageDown
        // move between the tabs.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // The handler is registered for the tunnel phase, so the window sees the key before
            // the focused control does. Setting Handled stops the key from reaching a text box or
            // list.
            if (e.Key == Key.F5) { _ = LoadAsync(); e.Handled = true; return; }

            // Only Ctrl combinations switch tabs. Before the first load there are no tabs, and the
            // modulo below would divide by zero.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || _tabs.ItemCount == 0) return;
            // Shift turns Ctrl+Tab into a step back; any other key gives 0 and is left for the
            // focused control.
            int move = e.Key switch
            {
                Key.Tab => e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1,
                Key.PageDown => 1,
                Key.PageUp => -1,
                _ => 0,
            };
            if (move == 0) return;
            // The index wraps both ways. Adding ItemCount keeps C#'s negative remainder in range:
            // with 9 tabs, from tab 0 a step of -1 gives (-1 % 9 + 9) % 9 = 8, the last tab.
            _tabs.SelectedIndex = ((_tabs.SelectedIndex + move) % _tabs.ItemCount + _tabs.ItemCount)
                % _tabs.ItemCount;
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // The first load runs once the window is shown, so the dialog appears at once and fills in
        // when the region answers.
        Opened += (_, _) => LoadAsync();
    }

    private void Say(string text) => _note.Text = text;

    // The land, read afresh.
    private async Task LoadAsync()
    {
        // A load already in progress makes this call a no-op, so pressing F5 repeatedly sends one
        // request.
        if (_busy) return;
        _busy = true;
        Say("Asking the region…");
        // A cancelled wait ends quietly and leaves the tabs as they were. finally clears _busy on
        // every path, including the early return and the cancellation, so the next F5 works.
        try
        {
            LandView? v = await _s.LandAsync(force: true);
            // With no view the earlier tabs, if any, stay on screen and only the note changes.
            if (v == null)
            {
                Say("The region hasn't said which parcel this is; try F5 in a moment.");
                return;
            }
            await ShowAsync(v);
            // Rights.Any chooses the hint: with no right at all, every field was built read-only
            // or disabled.
            Say(v.Rights.Any
                ? "What you may change can be edited; each tab's Apply sends that tab."
                : "You can't change anything here (it's not your land, or your group role doesn't allow it).");
        }
        catch (Exception e) when (e is TaskCanceledException or OperationCanceledException) { }
        finally { _busy = false; }
    }

    // Names are looked up once and kept.
    private async Task<string> NameOf(LibreMetaverse.UUID id, bool group = false)
    {
        // A zero id means no one is set and is never looked up.
        if (id == LibreMetaverse.UUID.Zero) return "(none)";
        // The cache is keyed by id only, so the group flag passed on the first lookup of an id
        // decides the name kept for it.
        if (_names.TryGetValue(id, out string? n)) return n;
        // When the session finds no name, the UUID text is shown and cached, so the same id is not
        // asked for again.
        n = await _s.NameAsync(id, group) ?? id.ToString();
        _names[id] = n;
        return n;
    }

    // Builds the tabs afresh, keeping the selected one.
    private async Task ShowAsync(LandView v)
    {
        // _v is replaced before the pages are built, because FillOwnersAsync, called while
        // building the Objects page, reads it.
        _v = v;
        LandParcel p = v.Parcel;
        Title = $"About Land: {p.Name} ({v.Region.Name})";

        // SelectedIndex is -1 when nothing is selected, as on the first load, so Max turns that
        // into the first tab. Min keeps the old index inside the new tab count.
        int at = Math.Max(0, _tabs.SelectedIndex);
        _tabs.Items.Clear();
        // Pages are built in tab order; the async ones wait for name lookups, so the tabs appear
        // only once all names are known.
        Tab("General", await GeneralAsync(v));
        Tab("Covenant", await CovenantAsync(v));
        Tab("Objects", await ObjectsAsync(v));
        Tab("Options", Options(v));
        Tab("Media", Media(v));
        Tab("Sound", Sound(v));
        Tab("Access", await AccessAsync(v));
        Tab("Experiences", Experiences(v));
        Tab("Region", Region(v));
        _tabs.SelectedIndex = Math.Min(at, _tabs.ItemCount - 1);
    }

    // ---- widgets ----

    private void Tab(string title, Control page)
    {
        // Each page is wrapped in a scroll viewer with horizontal scrolling off, so long values
        // wrap to the window width instead of widening the page.
        _tabs.Items.Add(new TabItem
        {
            MinHeight = 0,
            Padding = new Thickness(12, 7),
            Header = new TextBlock { Text = title, FontSize = 13 },
            Content = new ScrollViewer
            {
                Content = page,
                AllowAutoHide = false,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            },
        });
    }

    /// <summary>
    /// The wider right margin leaves room for the scroll bar, which is set never to auto-hide.
    /// </summary>
    private static StackPanel Page() =>
        new() { Spacing = 4, Margin = new Thickness(8, 8, 22, 8) };

    /// <summary>
    /// A label in a fixed 200-pixel column with a read-only value beside it. The value is
    /// selectable, so it can be copied, and it wraps inside the remaining width.
    /// </summary>
    private static Control Line(string label, string value)
    {
        Grid g = new() { ColumnDefinitions = new ColumnDefinitions("200,*") };
        g.Children.Add(new TextBlock { Text = label, Foreground = Nc.DialogNote });
        SelectableTextBlock t = new() { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Grid.SetColumn(t, 1);
        g.Children.Add(t);
        return g;
    }

    /// <summary>
    /// Like Line, but with an editable control stretched to fill the second column. The label is
    /// centred vertically so it lines up with a text box or combo box.
    /// </summary>
    private static Control Row(string label, Control c)
    {
        Grid g = new() { ColumnDefinitions = new ColumnDefinitions("200,*") };
        g.Children.Add(new TextBlock { Text = label, Foreground = Nc.DialogNote,
                                       VerticalAlignment = VerticalAlignment.Center });
        c.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(c, 1);
        g.Children.Add(c);
        return g;
    }

    private static Control Section(string title) => new Border
    {
        Background = Nc.CursorBack,
        Padding = new Thickness(6, 2),
        Margin = new Thickness(0, 10, 0, 2),
        Child = new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.Bold,
                                Foreground = Nc.CursorText },
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = Nc.DialogNote,
        Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>
    /// A check box the user has no right to change is built disabled but still shows the parcel's
    /// current state.
    /// </summary>
    private static CheckBox Check(string label, bool on, bool enabled) =>
        new() { Content = label, IsChecked = on, IsEnabled = enabled };

    /// <summary>
    /// Uses IsReadOnly rather than IsEnabled, so a field the user may not change can still be
    /// selected and copied. multi makes a wrapping box at least 70 pixels high for descriptions.
    /// </summary>
    private static TextBox Box(string text, bool enabled, bool multi = false) =>
        new() { Text = text, IsReadOnly = !enabled, AcceptsReturn = multi,
                TextWrapping = multi ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
                MinHeight = multi ? 70 : 0 };

    // Apply for one tab: runs the change, shows the land as it now
    // reads. If the region refuses, the dialog stays, with what's there.
    private Button Apply(bool allowed, Func<Task<string?>> send)
    {
        // allowed is decided from the page's rights when the page is built; without them the
        // button stays disabled for good.
        Button b = new() { Content = "Apply", IsEnabled = allowed,
                           HorizontalAlignment = HorizontalAlignment.Left,
                           Margin = new Thickness(0, 10, 0, 0) };
        b.Click += async (_, _) =>
        {
            // Shares _busy with LoadAsync and ChangeList, so a click while anything else is
            // waiting on the region is ignored.
            if (_busy) return;
            _busy = true;
            // The button stays disabled while the change is out, so a second click cannot send it
            // twice.
            b.IsEnabled = false;
            Say("Sending…");
            string? err;
            // send returns null on success or a message to show. finally clears _busy even if send
            // throws.
            try { err = await send(); }
            finally { _busy = false; }
            // On a refusal or a bad input the message is shown and the button comes back, so the
            // user can correct the fields and try again; the fields keep what was typed.
            if (err != null)
            {
                Say(err);
                b.IsEnabled = true;
                return;
            }
            // LandViewNow gives the view the session holds now, without a new request. ShowAsync
            // then rebuilds every page, this button included, so the fields show what the region
            // actually kept.
            LandView? v = _s.LandViewNow();
            if (v != null) await ShowAsync(v);
            Say("Sent. Shown as the region tells it now (it keeps what it doesn't allow as it was).");
        };
        return b;
    }

    /// <summary>
    /// Turns the session's (parcel, error) answer into Apply's convention: a message on failure,
    /// null on success. For example, an error "no rights" becomes "Not changed: no rights.".
    /// </summary>
    private async Task<string?> Update(Action<LandParcel> change)
    {
        (LandParcel? p, string? err) = await _s.UpdateLandAsync(change);
        if (err != null) return "Not changed: " + err + ".";
        // No error but no parcel back means the change went out while the updated parcel was not
        // received; the user is told to load again.
        if (p == null) return "Sent, but the region didn't tell the parcel back; F5 asks again.";
        return null;
    }

    /// <summary>
    /// Unix seconds to local time, for example 86400 gives 1970-01-02 at 00:00 UTC shown in local
    /// time; 0 or a negative value shows an empty string.
    /// </summary>
    private static string When(int unix) =>
        unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
                 : "";

    // ---- pages ----

    private static string Rating(LibreMetaverse.SimAccess a) => a switch
    {
        LibreMetaverse.SimAccess.PG => "General",
        LibreMetaverse.SimAccess.Mature => "Moderate",
        LibreMetaverse.SimAccess.Adult => "Adult",
        _ => a.ToString(),
    };

    /// <summary>
    /// Name, description, group and deed settings are editable here; everything else on the page is
    /// read-only text.
    /// </summary>
    private async Task<Control> GeneralAsync(LandView v)
    {
        LandParcel p = v.Parcel;
        LandRights r = v.Rights;
        StackPanel page = Page();

        // Name and description are both gated by the Identity right.
        TextBox name = Box(p.Name, r.Identity);
        TextBox desc = Box(p.Desc, r.Identity, multi: true);
        page.Children.Add(Row("Name", name));
        page.Children.Add(Row("Description", desc));
        // A region that sent no type name shows "?" instead of a blank line.
        page.Children.Add(Line("Type", v.Region.Type.Length > 0 ? v.Region.Type : "?"));
        page.Children.Add(Line("Rating", Rating(v.Region.Rating)));

        // The owner's name is looked up as a group when the parcel is group-owned, and " (group)"
        // is added after it; a public parcel skips the lookup.
        string owner = p.IsPublic ? "(public)" : await NameOf(p.OwnerId, p.IsGroupOwned)
            + (p.IsGroupOwned ? " (group)" : "");
        page.Children.Add(Line("Owner", owner));

        ComboBox? groups = null;
        List<LibreMetaverse.Group> mine = [];
        // With the SetGroup right the group becomes a choice among the user's own groups, fetched
        // from the session and sorted case-insensitively; without it the parcel's group is only
        // named.
        if (r.SetGroup)
        {
            List<LibreMetaverse.Group> learned = await _s.LearnGroupsAsync();
            mine = learned.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            List<string> names = ["(none)"];
            names.AddRange(mine.Select(g => g.Name));
            groups = new ComboBox { ItemsSource = names,
                                    SelectedIndex = Math.Max(0, mine.FindIndex(g => g.ID == p.GroupId) + 1) };
            page.Children.Add(Row("Group", groups));
        }
        else
        {
            page.Children.Add(Line("Group", p.GroupId == LibreMetaverse.UUID.Zero ? "(none)"
                                                                                  : await NameOf(p.GroupId, true)));
        }

        // The claim date is left out for public land and when the region sent no date.
        if (!p.IsPublic && p.ClaimDate > 0)
            page.Children.Add(Line("Claimed", When(p.ClaimDate)));
        page.Children.Add(Line("Area", $"{p.Area:N0} m²"));
        // Traffic is shown only when the view has a value, rounded to a whole number.
        page.Children.Add(Line("Traffic", v.Traffic is float t ? $"{t:0}" : "(not known)"));

        string sale;
        if (!p.ForSale) sale = "Not for sale.";
        else
        {
            // The price per m² is the price over the area, for example L$512 for 1,024 m² gives
            // 0.5. A zero area shows 0.0 instead of dividing by zero.
            string price = $"For sale for L${p.SalePrice:N0} (L${(p.Area > 0 ? (double)p.SalePrice / p.Area : 0):0.0} per m²), ";
            string objects = p.Has(SellObjects) ? "objects included" : "objects not included";
            // A sale limited to one buyer names that buyer after the price.
            string to = p.AuthBuyerId != LibreMetaverse.UUID.Zero
                ? ", only to " + await NameOf(p.AuthBuyerId) : "";
            sale = price + objects + to + ".";
        }
        page.Children.Add(Line("Sale", sale));
        // Both deed boxes need the AllowDeed right; their state is read back only in Apply.
        CheckBox deed = Check("Allow deed to group", p.Has(AllowGroupDeed), r.AllowDeed);
        CheckBox contribute = Check("Owner makes contribution with deed",
                                    p.Has(ContributeWithDeed), r.AllowDeed);
        page.Children.Add(deed);
        page.Children.Add(contribute);
        page.Children.Add(Note("Buying, selling, abandoning and deeding land aren't in MC yet."));

        // The button is enabled if any of the three rights is held. The change then writes only
        // the fields whose right is held, so the rest of the parcel goes back as it was read.
        page.Children.Add(Apply(r.Identity || r.SetGroup || r.AllowDeed, () => Update(x =>
        {
            // An empty text box can give null Text, which is sent as an empty string.
            if (r.Identity) { x.Name = name.Text ?? ""; x.Desc = desc.Text ?? ""; }
            // groups is non-null only when the SetGroup right built the combo box. Index 0 or -1
            // sends a zero group; any other index maps back into the sorted list of the user's
            // groups.
            if (groups != null)
                x.GroupId = groups.SelectedIndex <= 0 ? LibreMetaverse.UUID.Zero
                                                      : mine[groups.SelectedIndex - 1].ID;
            if (r.AllowDeed)
            {
                x.Set(AllowGroupDeed, deed.IsChecked == true);
                // The contribution flag is sent set only when deeding is also ticked, whatever its
                // own box says.
                x.Set(ContributeWithDeed, deed.IsChecked == true && contribute.IsChecked == true);
            }
        })));
        return page;
    }

    // The estate's covenant, as the region sent it.
    private async Task<Control> CovenantAsync(LandView v)
    {
        // The page is read-only; it shows the region facts again beside the estate and covenant
        // the view carries.
        StackPanel page = Page();
        LandCovenant? c = v.Covenant;
        page.Children.Add(Line("Region", v.Region.Name));
        page.Children.Add(Line("Type", v.Region.Type.Length > 0 ? v.Region.Type : "?"));
        page.Children.Add(Line("Rating", Rating(v.Region.Rating)));
        // A missing covenant or an empty estate name shows "?".
        page.Children.Add(Line("Estate", c?.EstateName is { Length: > 0 } e ? e : "?"));
        page.Children.Add(Line("Estate owner",
            c != null && c.EstateOwnerId != LibreMetaverse.UUID.Zero
                ? await NameOf(c.EstateOwnerId) : "?"));
        // A change time of 0 or below is shown as "never".
        page.Children.Add(Line("Last changed", c != null && c.Changed > 0 ? When(c.Changed) : "never"));
        page.Children.Add(Line("Resale", v.Region.BlocksResale
            ? "Land in this region can't be resold." : "Land in this region may be resold."));
        page.Children.Add(Line("Join and subdivide", v.Region.AllowsParcelChanges
            ? "Land in this region may be joined or subdivided."
            : "Land in this region can't be joined or subdivided."));

        page.Children.Add(Section("Covenant"));
        // Four cases: no covenant record; a zero notecard with no estate owner (mainland); a zero
        // notecard with an owner (an estate without a covenant); otherwise the notecard's text, or
        // a notice that the text didn't arrive.
        string text = c == null ? "(the region didn't send the covenant)"
            : c.NotecardId == LibreMetaverse.UUID.Zero
                ? (c.EstateOwnerId == LibreMetaverse.UUID.Zero
                    ? "There's no covenant for this region (mainland)."
                    : "There's no covenant for this estate.")
            : c.Text ?? "(the covenant's notecard didn't come)";
        // A read-only text box rather than a Line, so a long covenant scrolls and can be selected
        // and copied.
        page.Children.Add(new TextBox
        {
            Text = text, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 200,
        });
        return page;
    }

    // What the land holds, auto-return, and returning objects.
    private async Task<Control> ObjectsAsync(LandView v)
    {
        LandParcel p = v.Parcel;
        LandRights r = v.Rights;
        StackPanel page = Page();
        // Region-wide counts. For example 15,500 used of 15,000 reads "(500 will be deleted)", and
        // 14,000 used reads "(1,000 available)".
        int max = p.SimWideMaxPrims, used = p.SimWideTotalPrims;
        page.Children.Add(Line("Region", used > max
            ? $"{used:N0} of {max:N0} objects used ({used - max:N0} will be deleted)"
            : $"{used:N0} of {max:N0} objects used ({max - used:N0} available)"));
        // The parcel's allowance is its maximum times the region's bonus, rounded; for example 234
        // × 1.5 gives 351. The bonus is mentioned only when it is not exactly 1.
        page.Children.Add(Line("This parcel supports",
            $"{(int)Math.Round(p.MaxPrims * p.PrimBonus):N0}"
            + (p.PrimBonus != 1 ? $" (the region's bonus is {p.PrimBonus:0.00})" : "")));
        page.Children.Add(Line("Objects on the parcel", $"{p.TotalPrims:N0}"));
        page.Children.Add(Line("Owned by the owner", $"{p.OwnerPrims:N0}"));
        page.Children.Add(Line("Set to the group", $"{p.GroupPrims:N0}"));
        page.Children.Add(Line("Owned by others", $"{p.OtherPrims:N0}"));

        // Auto-return is the one editable field on this page and needs at least one return right.
        TextBox auto = Box(p.OtherCleanTime.ToString(), r.AnyReturn);
        page.Children.Add(Row("Auto-return (minutes)", auto));
        page.Children.Add(Note("Others' objects go back to them after this many minutes; 0 for never."));
        page.Children.Add(Apply(r.AnyReturn, async () =>
        {
            // Only a whole number of minutes, 0 or more, gets through; anything else comes back as
            // a message and nothing is sent.
            if (!int.TryParse(auto.Text?.Trim(), out int minutes) || minutes < 0)
                return "Auto-return is a whole number of minutes (0 for never).";
            // This goes straight to the session rather than through Update; a null answer means no
            // parcel came back, any other answer is taken as success.
            return await _s.SetLandAutoReturnAsync(minutes) == null
                ? "Sent, but the region didn't tell the parcel back; F5 asks again." : null;
        }));

        page.Children.Add(Section("Return objects"));
        WrapPanel buttons = new();
        // Adds one return button per category. Each is enabled only when the user has that return
        // right and the parcel has objects in that category.
        void Ret(string label, bool ok, int count, uint type, string whose)
        {
            Button b = new() { Content = label, IsEnabled = ok && count > 0,
                               Margin = new Thickness(0, 0, 8, 4) };
            b.Click += async (_, _) =>
            {
                // Asks before returning, showing the prim count from the view the page was built
                // from.
                if (!await MessageDialog.Confirm(this, "Return objects",
                        $"Return {whose} objects on {p.Name} ({count:N0} prims) to their owners' inventories?"))
                    return;
                // The return is sent and not waited on, and the page is not redrawn; the counts
                // stay as they were until the next load.
                _s.ReturnLandObjects(p.LocalId, (LibreMetaverse.ObjectReturnType)type);
                Say($"Returned {whose} objects; F5 shows the counts after.");
            };
            buttons.Children.Add(b);
        }
        Ret("Return the owner's", r.ReturnOwner, p.OwnerPrims, ReturnTypeOwner, "the owner's");
        Ret("Return the group's", r.ReturnGroup, p.GroupPrims, ReturnTypeGroup, "the group's");
        Ret("Return others'", r.ReturnOther, p.OtherPrims, ReturnTypeOthers, "everyone else's");
        page.Children.Add(buttons);

        page.Children.Add(Section("Who has objects here"));
        ListBox list = new() { MinHeight = 120, MaxHeight = 260,
                               FontFamily = Nc.MonoFamily };
        // The owner list is fetched only when asked for, not with every load.
        Button listOwners = new() { Content = "List owners", Margin = new Thickness(0, 0, 8, 0) };
        // Returning one owner's objects starts disabled until a row the user may return is
        // selected.
        Button back = new() { Content = "Return this owner's objects", IsEnabled = false };
        listOwners.Click += async (_, _) =>
        {
            Say("Asking the region who has objects here…");
            // The result is kept in _owners so later rebuilds of the page show the same list
            // without asking again.
            _owners = await _s.LandObjectOwnersAsync();
            await FillOwnersAsync(list, _owners);
            Say(_owners == null ? "The region didn't list who has objects here."
                                : $"{_owners.Count} owner(s).");
        };
        list.SelectionChanged += (_, _) =>
        {
            // The needed right depends on the selected owner: the parcel owner needs ReturnOwner,
            // a group entry matching the parcel's group needs ReturnGroup, and anyone else needs
            // ReturnOther. The placeholder rows have no tagged owner and keep the button disabled.
            back.IsEnabled = list.SelectedItem is ListBoxItem { Tag: LandObjectOwner o }
                && (o.Id == p.OwnerId ? r.ReturnOwner : o.IsGroup && o.Id == p.GroupId ? r.ReturnGroup
                                                                                       : r.ReturnOther);
        };
        back.Click += async (_, _) =>
        {
            // The selected row's Tag carries the owner entry; a placeholder row does nothing.
            if (list.SelectedItem is not ListBoxItem { Tag: LandObjectOwner o }) return;
            string name = await NameOf(o.Id, o.IsGroup);
            if (!await MessageDialog.Confirm(this, "Return objects",
                    $"Return {name}'s objects on {p.Name} ({o.Count:N0} prims) to them?")) return;
            // The list-type return takes the ids to return; here it is the single selected owner.
            _s.ReturnLandObjects(p.LocalId, (LibreMetaverse.ObjectReturnType)ReturnTypeList, new[] { o.Id });
            Say($"Returned {name}'s objects; List owners again to see what's left.");
        };
        page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { listOwners, back } });
        page.Children.Add(list);
        // Fills the new list from the last fetched owners, so after Apply or F5 the list still
        // shows what was last listed.
        await FillOwnersAsync(list, _owners);
        return page;
    }

    /// <summary>
    /// Rebuilds the list from owners. Only real owner rows carry a Tag, which is what the selection
    /// and return handlers test for.
    /// </summary>
    private async Task FillOwnersAsync(ListBox list, List<LandObjectOwner>? owners)
    {
        list.Items.Clear();
        // Null means the owners have not been asked for yet, or the region gave no answer.
        if (owners == null)
        {
            list.Items.Add(new ListBoxItem { Content = "(List owners asks the region)" });
            return;
        }
        // An empty answer for a parcel that holds prims, when the user has no return right, is
        // explained as the region hiding the list; otherwise it reads "(nobody)". The placeholder
        // has no Tag.
        if (owners.Count == 0)
            list.Items.Add(new ListBoxItem
            {
                Content = _v is { } v && v.Parcel.TotalPrims > 0 && !v.Rights.AnyReturn
                    ? "(the region lists owners only to those who may return objects here)" : "(nobody)",
            });
        // Owners with the most prims come first. Names are looked up one after another, so a long
        // list fills only after every lookup.
        foreach (LandObjectOwner o in owners.OrderByDescending(o => o.Count))
        {
            // Tag holds the entry, so selecting it enables returning it.
            ListBoxItem item = new() { Tag = o };
            string name = await NameOf(o.Id, o.IsGroup);
            // The count is right-aligned in six characters, for example 1200 shows as " 1,200", so
            // the names line up.
            item.Content = string.Format("{0,6:N0}  {1}{2}  newest {3:yyyy-MM-dd}",
                o.Count, name, o.IsGroup ? " (group)" : "", o.Newest.ToLocalTime());
            list.Items.Add(item);
        }
    }

    // Build, entry and script rights, search, content rating and where
    // teleports arrive.
    private Control Options(LandView v)
    {
        // Many settings on this page come in everyone/group pairs, where the group box is forced
        // on and locked while the everyone box is on.
        LandParcel p = v.Parcel;
        LandRights r = v.Rights;
        StackPanel page = Page();
        page.Children.Add(Section("Allow"));
        // When everyone may build, the group box shows ticked and is disabled, since the group is
        // covered anyway.
        CheckBox build = Check("Everyone may build", p.Has(CreateObjects), r.Options);
        CheckBox groupBuild = Check("The group may build",
            p.Has(CreateGroupObjects) || p.Has(CreateObjects), r.Options && !p.Has(CreateObjects));
        CheckBox entry = Check("Everyone's objects may enter", p.Has(ObjectsEntry), r.Options);
        CheckBox groupEntry = Check("The group's objects may enter",
            p.Has(ObjectsGroupEntry) || p.Has(ObjectsEntry),
            r.Options && !p.Has(ObjectsEntry));
        CheckBox scripts = Check("Everyone's scripts run", p.Has(RunScripts), r.Options);
        CheckBox groupScripts = Check("The group's scripts run",
            p.Has(RunScriptsGroup) || p.Has(RunScripts), r.Options && !p.Has(RunScripts));

        // Each group box follows the everyone box above it.
        build.IsCheckedChanged += (_, _) => { if (build.IsChecked == true) groupBuild.IsChecked = true;
                                             // Unticking the everyone box leaves the group box
                                             // ticked but lets the user change it again.
                                             groupBuild.IsEnabled = r.Options && build.IsChecked != true; };
        entry.IsCheckedChanged += (_, _) => { if (entry.IsChecked == true) groupEntry.IsChecked = true;
                                              groupEntry.IsEnabled = r.Options && entry.IsChecked != true; };
        scripts.IsCheckedChanged += (_, _) => { if (scripts.IsChecked == true) groupScripts.IsChecked = true;
                                                groupScripts.IsEnabled = r.Options && scripts.IsChecked != true; };
        foreach (CheckBox c in new[] { build, groupBuild, entry, groupEntry, scripts, groupScripts })
            page.Children.Add(c);
        // The box is inverted against the flag: ticked means the AllowDamage bit is clear.
        CheckBox safe = Check("Safe (no damage)", !p.Has(AllowDamage), r.Options);
        CheckBox fly = Check("Flying allowed", p.Has(AllowFly), r.Options);
        // When the region forces the no-push rule, the box is shown ticked, relabelled and locked,
        // and Apply sends the parcel's own flag back unchanged.
        CheckBox push = Check(p.RegionPushOverride ? "No pushing (the region's rule)" : "No pushing",
                              p.Has(RestrictPushing) || p.RegionPushOverride,
                              r.Options && !p.RegionPushOverride);
        // This setting is editable only when the parcel carries HaveNewLimitData; otherwise it is
        // shown but never sent.
        CheckBox see = Check("Avatars elsewhere can see and chat with avatars here", p.SeeAvs,
                             r.Options && p.HaveNewLimitData);
        foreach (CheckBox c in new[] { safe, fly, push, see }) page.Children.Add(c);

        page.Children.Add(Section("Search"));
        // Turning this on asks for confirmation of the charge in Apply.
        CheckBox search = Check("Show the place in search (L$30 a week)", p.Has(ShowDirectory),
                                r.Search);
        // An out-of-range category from the region is clamped to the nearest valid entry.
        ComboBox category = new()
        {
            ItemsSource = LandCategories.Names,
            SelectedIndex = Math.Clamp(p.Category, 0, LandCategories.Names.Length - 1),
            IsEnabled = r.Search,
        };
        page.Children.Add(search);
        page.Children.Add(Row("Category", category));

        // Only a Moderate region lets the user choose the content flag. In an Adult region the box
        // shows ticked and locked; in a General region it is locked as read.
        bool moderate = v.Region.Rating == LibreMetaverse.SimAccess.Mature;
        CheckBox mature = Check(
            v.Region.Rating == LibreMetaverse.SimAccess.Adult
                ? "Adult content (the region is Adult)" : "Moderate content",
            v.Region.Rating == LibreMetaverse.SimAccess.Adult || p.Has(MaturePublish),
            r.Identity && moderate);
        page.Children.Add(mature);
        // A zero snapshot shows as an empty box; an empty box is sent back as zero.
        TextBox snapshot = Box(p.SnapshotId == LibreMetaverse.UUID.Zero ? "" : p.SnapshotId.ToString(),
                               r.Identity);
        page.Children.Add(Row("Snapshot (texture UUID)", snapshot));

        page.Children.Add(Section("Teleports"));
        // The landing type indexes the three names; a value outside 0..2 is shown as the nearest
        // one.
        ComboBox landing = new()
        {
            ItemsSource = new[] { "Blocked", "Landing point", "Anywhere" },
            SelectedIndex = Math.Clamp(p.LandingType, 0, 2),
            IsEnabled = r.Landing,
        };
        page.Children.Add(Row("Teleports arrive", landing));
        TextBlock where = new() { Text = p.UserLocation == LibreMetaverse.Vector3.Zero
            ? "(none)" : $"{p.UserLocation.X:0}, {p.UserLocation.Y:0}, {p.UserLocation.Z:0} (facing {p.LandingBearing}°)" };
        page.Children.Add(Row("Landing point", where));
        // Null means the landing point is left as the parcel has it. Either button gives both
        // vectors a value, and Apply sends them only then.
        LibreMetaverse.Vector3? newAt = null, newLook = null;
        Button set = new() { Content = "Set to where I stand", IsEnabled = r.Landing,
                             Margin = new Thickness(0, 0, 8, 0) };
        Button clear = new() { Content = "Clear", IsEnabled = r.Landing };
        set.Click += (_, _) =>
        {
            (LibreMetaverse.Vector3 pos, LibreMetaverse.Vector3 look) = _s.LandingHere();
            newAt = pos; newLook = look;
            // A throwaway parcel with only the look-at set is made to read its LandingBearing, so
            // the preview uses the same bearing calculation as the stored landing point.
            var fake = new LandParcel { UserLookAt = look };
            where.Text = $"{pos.X:0}, {pos.Y:0}, {pos.Z:0} (facing {fake.LandingBearing}°), on Apply";
        };
        clear.Click += (_, _) =>
        {
            // Clearing stores zero vectors, not null, so Apply sends a cleared landing point; the
            // display shows "(none)" until then.
            newAt = LibreMetaverse.Vector3.Zero; newLook = LibreMetaverse.Vector3.Zero;
            where.Text = "(none), on Apply";
        };
        page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                                           Margin = new Thickness(200, 2, 0, 0),
                                           Children = { set, clear } });

        // Checks run in order, and the first failure returns its message without sending: the
        // snapshot UUID, then the damage rule, then the search charge confirmation.
        page.Children.Add(Apply(r.Options || r.Search || r.Landing || r.Identity, async () =>
        {
            // The snapshot stays zero when the box is empty or the user lacks the Identity right.
            LibreMetaverse.UUID snap = LibreMetaverse.UUID.Zero;
            if (r.Identity)
            {
                string s2 = snapshot.Text?.Trim() ?? "";
                if (s2.Length > 0 && !LibreMetaverse.UUID.TryParse(s2, out snap))
                    return "The snapshot is a texture UUID (or empty).";
            }
            // In a region that allows damage, turning scripts off is refused. For example, a
            // parcel that had RunScripts with the everyone box now unticked is stopped; scripts
            // that were already off pass.
            if (r.Options && v.Region.AllowsDamage
                && (scripts.IsChecked != true && p.Has(RunScripts)
                    || groupScripts.IsChecked != true && p.Has(RunScriptsGroup)))
                return "Damage is allowed in this region, so scripts can't be turned off here.";
            // Confirmation is asked only when search is being turned on; a parcel already listed
            // is not asked again.
            if (r.Search && search.IsChecked == true && !p.Has(ShowDirectory)
                && !await MessageDialog.Confirm(this, "Show in search",
                    "Showing the place in search costs L$30 a week, charged by Linden Lab. Go ahead?"))
                return "Not changed.";
            return await Update(x =>
            {
                if (r.Options)
                {
                    // All options go in one call. push is replaced by the parcel's own flag when
                    // the region forces no pushing, so the locked box's forced tick is never
                    // written to the parcel.
                    x.SetOptions(build.IsChecked == true, groupBuild.IsChecked == true, entry.IsChecked == true,
                                 groupEntry.IsChecked == true, safe.IsChecked == true, fly.IsChecked == true,
                                 scripts.IsChecked == true, groupScripts.IsChecked == true,
                                 p.RegionPushOverride ? p.Has(RestrictPushing) : push.IsChecked == true);
                    if (p.HaveNewLimitData) x.SeeAvs = see.IsChecked == true;
                }
                if (r.Search)
                {
                    x.Set(ShowDirectory, search.IsChecked == true);
                    // SelectedIndex -1, nothing selected, is sent as category 0.
                    x.Category = Math.Max(0, category.SelectedIndex);
                }
                if (r.Identity)
                {
                    // The content flag is written only in a Moderate region, matching the only
                    // case where its box is enabled.
                    if (moderate) x.Set(MaturePublish, mature.IsChecked == true);
                    x.SnapshotId = snap;
                }
                if (r.Landing)
                {
                    // The landing type is always sent with this right, while the point itself
                    // changes only after Set or Clear.
                    x.LandingType = Math.Max(0, landing.SelectedIndex);
                    // Only when one of the buttons set a new landing point.
                    if (newAt is LibreMetaverse.Vector3 at && newLook is LibreMetaverse.Vector3 look)
                    {
                        x.UserLocation = at;
                        x.UserLookAt = look;
                    }
                }
            });
        }));
        return page;
    }

    // The parcel's media: MC doesn't play it, but shows and sets what's there.
    private Control Media(LandView v)
    {
        // One right gates every field; without it the fields are read-only and Apply stays
        // disabled.
        LandParcel p = v.Parcel;
        bool allowed = v.Rights.Media;
        StackPanel page = Page();
        TextBox url = Box(p.MediaUrl, allowed);
        TextBox mime = Box(p.MediaType, allowed);
        TextBox desc = Box(p.MediaDesc, allowed);
        // A zero texture id shows as an empty box, and an empty box is sent back as zero.
        TextBox texture = Box(p.MediaId == LibreMetaverse.UUID.Zero ? "" : p.MediaId.ToString(), allowed);
        TextBox width = Box(p.MediaWidth.ToString(), allowed);
        TextBox height = Box(p.MediaHeight.ToString(), allowed);
        CheckBox scale = Check("Auto scale", p.MediaAutoScale, allowed);
        CheckBox loop = Check("Loop", p.MediaLoop, allowed);
        page.Children.Add(Row("Address", url));
        page.Children.Add(Row("Type (MIME)", mime));
        page.Children.Add(Row("Description", desc));
        page.Children.Add(Row("Replaces texture (UUID)", texture));
        page.Children.Add(Row("Width (0: automatic)", width));
        page.Children.Add(Row("Height (0: automatic)", height));
        page.Children.Add(scale);
        page.Children.Add(loop);
        // The URL currently playing is shown only when it differs from the parcel's set address.
        if (p.MediaCurrentUrl.Length > 0 && p.MediaCurrentUrl != p.MediaUrl)
            page.Children.Add(Line("Showing now", p.MediaCurrentUrl));
        page.Children.Add(Note("MC can't play media itself; the address can be opened in your browser."));
        page.Children.Add(Apply(allowed, async () =>
        {
            // The texture must be empty or a UUID, and width and height whole numbers 0 or more;
            // nothing is sent until all of them pass.
            LibreMetaverse.UUID tex = LibreMetaverse.UUID.Zero;
            string t = (texture.Text ?? "").Trim();
            if (t.Length > 0 && !LibreMetaverse.UUID.TryParse(t, out tex))
                return "The texture is a UUID (or empty).";
            if (!int.TryParse(width.Text?.Trim(), out int w) || w < 0
                || !int.TryParse(height.Text?.Trim(), out int h) || h < 0)
                return "Width and height are whole numbers (0 for automatic).";
            return await Update(x =>
            {
                // Address and type are trimmed before sending, the description is sent as typed.
                x.MediaUrl = (url.Text ?? "").Trim();
                x.MediaType = (mime.Text ?? "").Trim();
                x.MediaDesc = desc.Text ?? "";
                x.MediaId = tex;
                x.MediaWidth = w;
                x.MediaHeight = h;
                x.MediaAutoScale = scale.IsChecked == true;
                x.MediaLoop = loop.IsChecked == true;
            });
        }));
        return page;
    }

    // Music, and who hears the parcel's sounds and voice.
    private Control Sound(LandView v)
    {
        // The sound, voice and media-on-objects settings need the Media right; the two
        // avatar-sound boxes need the Options right plus HaveNewLimitData.
        LandParcel p = v.Parcel;
        LandRights r = v.Rights;
        StackPanel page = Page();
        TextBox music = Box(p.MusicUrl, r.Media);
        page.Children.Add(Row("Music stream", music));
        CheckBox local = Check("Gesture and object sounds heard only in this parcel",
                               p.Has(AudibleLocal), r.Media);
        CheckBox voice = Check("Voice allowed", p.Has(AllowVoice), r.Media);
        // The box is the inverse of AllowVoiceExternal, and it is editable only while voice is
        // allowed.
        CheckBox voiceLocal = Check("Voice heard only in this parcel",
                                    !p.Has(AllowVoiceExternal), r.Media && p.Has(AllowVoice));
        // Unticking voice only disables the local-voice box; its tick is kept and still sent.
        voice.IsCheckedChanged += (_, _) => voiceLocal.IsEnabled = r.Media && voice.IsChecked == true;
        // avs gates the avatar-sound pair, the same test the See-avatars option uses.
        bool avs = r.Options && p.HaveNewLimitData;
        CheckBox anyAv = Check("Everyone's gesture and attachment sounds are heard", p.AnyAvSounds, avs);
        // As on the Options page, the group box is forced on and locked while everyone's sounds
        // are heard.
        CheckBox groupAv = Check("The group's gesture and attachment sounds are heard",
                                 p.GroupAvSounds || p.AnyAvSounds, avs && !p.AnyAvSounds);
        anyAv.IsCheckedChanged += (_, _) =>
        {
            if (anyAv.IsChecked == true) groupAv.IsChecked = true;
            groupAv.IsEnabled = avs && anyAv.IsChecked != true;
        };
        CheckBox moap = Check("Media on objects plays only for those in this parcel", p.ObscureMoap, r.Media);
        foreach (CheckBox c in new[] { local, voice, voiceLocal, anyAv, groupAv, moap }) page.Children.Add(c);
        // Apply is enabled if either right is held.
        page.Children.Add(Apply(r.Media || avs, () => Update(x =>
        {
            if (r.Media) x.MusicUrl = (music.Text ?? "").Trim();
            // One call sets every sound flag, so each flag the user has no right to change is sent
            // with the parcel's current value instead of the box.
            x.SetSound(r.Media ? local.IsChecked == true : p.Has(AudibleLocal),
                       r.Media ? voice.IsChecked == true : p.Has(AllowVoice),
                       r.Media ? voiceLocal.IsChecked == true : !p.Has(AllowVoiceExternal),
                       avs ? anyAv.IsChecked == true : p.AnyAvSounds,
                       avs ? groupAv.IsChecked == true : p.GroupAvSounds,
                       r.Media ? moap.IsChecked == true : p.ObscureMoap);
        })));
        return page;
    }

    // Who may enter, passes, and the allowed and banned lists. Adding
    // someone to one list takes them off the other.
    private async Task<Control> AccessAsync(LandView v)
    {
        // The lists at the bottom of the page are built by PeopleList and change through
        // ChangeList, separately from this page's Apply.
        LandParcel p = v.Parcel;
        LandRights r = v.Rights;
        StackPanel page = Page();
        // Without the region's access override, the estate decides who may enter.
        if (!p.RegionAllowAccessOverride)
            page.Children.Add(Note("The estate decides who may enter this region's land."));

        // The parcel counts as open to everyone when the region gives it no access control or when
        // its access list is off.
        bool everyoneNow = !p.RegionAllowAccessOverride || !p.Has(UseAccessList);
        CheckBox everyone = Check("Anyone may visit (unticked: ban lines for everyone not allowed)",
                                  everyoneNow, r.Allowed);
        // An estate-wide age rule shows the box ticked, relabelled and locked. Otherwise it is
        // editable only while the parcel is open to everyone.
        CheckBox age = Check(p.RegionDenyAgeUnverified ? "Must be 18+ (the estate's rule)" : "Must be 18+",
                             p.RegionDenyAgeUnverified || p.Has(UseAccessAge),
                             r.Allowed && everyoneNow && !p.RegionDenyAgeUnverified);
        // Same pattern as the age box, for the estate's rule on payment info.
        CheckBox pay = Check(p.RegionDenyAnonymous ? "Must have payment info on file (the estate's rule)"
                                                   : "Must have payment info on file",
                             p.RegionDenyAnonymous || p.Has(TransactingAccess),
                             r.Allowed && everyoneNow && !p.RegionDenyAnonymous);
        // An empty name is used when the parcel has no group, and the group box is then disabled.
        string gname = p.GroupId == LibreMetaverse.UUID.Zero ? "" : await NameOf(p.GroupId, true);
        // Group access shows as on only when the region lets the parcel control access.
        CheckBox group = Check(("The group " + gname + " may visit with no restrictions"),
            p.RegionAllowAccessOverride && p.Has(UseAccessGroup),
            r.Allowed && p.GroupId != LibreMetaverse.UUID.Zero);
        // Passes only matter when not everyone may visit.
        CheckBox passes = Check("Sell passes", p.Has(UsePassList), r.Allowed && !everyoneNow);
        TextBox price = Box((p.PassPrice).ToString(), r.Allowed);
        // Hours are shown with up to two decimals, for example 2.5 as "2.5" and 24 as "24".
        TextBox hours = Box(p.PassHours.ToString("0.##"), r.Allowed);
        // The age and payment boxes apply only while the parcel is open to everyone, and passes
        // only while it is not, so each tick or untick flips which of them are enabled.
        everyone.IsCheckedChanged += (_, _) =>
        {
            bool ok = everyone.IsChecked == true;
            age.IsEnabled = r.Allowed && ok && !p.RegionDenyAgeUnverified;
            pay.IsEnabled = r.Allowed && ok && !p.RegionDenyAnonymous;
            passes.IsEnabled = r.Allowed && !ok;
        };
        foreach (CheckBox c in new[] { everyone, age, pay, group, passes }) page.Children.Add(c);
        page.Children.Add(Row("Pass price (L$)", price));
        page.Children.Add(Row("Pass lasts (hours)", hours));
        page.Children.Add(Apply(r.Allowed, async () =>
        {
            // The price must be a whole number 0 or more, and the hours a number above 0 in the
            // user's culture, so "1,5" is accepted where the decimal separator is a comma.
            if (!int.TryParse(price.Text?.Trim(), out int pr) || pr < 0)
                return "The pass price is a whole number of L$.";
            if (!float.TryParse(hours.Text?.Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.CurrentCulture, out float hr) || hr <= 0)
                return "The pass lasts a number of hours.";
            return await Update(x =>
            {
                // Estate-forced age and payment rules are sent with the parcel's own flags, not
                // the locked boxes, as on the Options page.
                x.SetAccess(everyone.IsChecked == true, group.IsChecked == true,
                            p.RegionDenyAnonymous ? p.Has(TransactingAccess) : pay.IsChecked == true,
                            p.RegionDenyAgeUnverified ? p.Has(UseAccessAge) : age.IsChecked == true,
                            passes.IsChecked == true);
                x.PassPrice = pr;
                x.PassHours = hr;
            });
        }));

        // A list the region did not send counts as 0 in the heading.
        page.Children.Add(Section($"Always allowed ({v.Allowed?.Count ?? 0} of {ListLimit})"));
        page.Children.Add(await PeopleList(v.Allowed, LandList.Access, r.Allowed, "always allowed", false));
        page.Children.Add(Section($"Banned ({v.Banned?.Count ?? 0} of {ListLimit})"));
        page.Children.Add(await PeopleList(v.Banned, LandList.Ban, r.Banned, "banned", true));
        return page;
    }

    /// <summary>
    /// Turns an entry's end time, in Unix seconds, into time left. 0 means no end. Under 120
    /// seconds shows seconds, under 7,200 minutes, otherwise whole hours: for example 5,400 seconds
    /// gives "90 minutes left" and 30,000 gives "8 hours left"; a passed time shows "ending".
    /// </summary>
    private static string Left(int until)
    {
        if (until == 0) return "always";
        long s = until - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return s <= 0 ? "ending" : s < 7200 ? (s < 120 ? $"{s} seconds left" : $"{s / 60} minutes left")
                                            : $"{s / 3600} hours left";
    }

    /// <summary>
    /// Builds one people list with Add and Remove for the given list. ok is the user's right for
    /// that list, and ban marks the banned list.
    /// </summary>
    private async Task<Control> PeopleList(IReadOnlyList<LandEntry>? entries, uint which, bool ok,
                                           string label, bool ban)
    {
        StackPanel panel = new() { Spacing = 4 };
        ListBox list = new() { MinHeight = 80, MaxHeight = 220, SelectionMode = SelectionMode.Multiple,
                               FontFamily = Nc.MonoFamily };
        // A list the region did not send keeps Add disabled, so nothing is added to a list that
        // was never read.
        if (entries == null)
            list.Items.Add(new ListBoxItem { Content = "(the region didn't send this list)" });
        else if (entries.Count == 0)
            list.Items.Add(new ListBoxItem { Content = "(nobody)" });
        else
        {
            // All names are looked up first, then rows are sorted case-insensitively by name,
            // because the region's order is not by name.
            List<(LandEntry Entry, string Name)> named = [];
            foreach (LandEntry e in entries)
                named.Add((e, await NameOf(e.Id)));
            foreach ((LandEntry entry, string name) in named.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
                list.Items.Add(new ListBoxItem { Tag = entry, Content = name + "  (" + Left(entry.Until) + ")" });
        }
        Button add = new() { Content = "Add…", IsEnabled = ok && entries != null,
                             Margin = new Thickness(0, 0, 8, 0) };
        Button remove = new() { Content = "Remove", IsEnabled = false };
        // Remove is enabled while any selected row carries an entry, so the placeholder rows never
        // count.
        list.SelectionChanged += (_, _) => remove.IsEnabled = ok && list.SelectedItems is { } s
            && s.OfType<ListBoxItem>().Any(i => i.Tag is LandEntry);
        add.Click += async (_, _) =>
        {
            string? who = await InputDialog.Ask(this, $"Add to {label}", "Who? (their name, or UUID)");
            if (string.IsNullOrWhiteSpace(who)) return;
            // Input that parses as a UUID is used as it is; otherwise the session looks up an
            // avatar by name. Zero stands for not found.
            LibreMetaverse.UUID id = LibreMetaverse.UUID.TryParse(who.Trim(), out LibreMetaverse.UUID u) ? u
                                   : await _s.FindAvatarAsync(who) ?? LibreMetaverse.UUID.Zero;
            if (id == LibreMetaverse.UUID.Zero) { Say("No avatar called \"" + who.Trim() + "\" found."); return; }
            // The parcel owner is refused before anything is sent.
            if (_v != null && id == _v.Parcel.OwnerId) { Say("The land's owner can't be put on its lists."); return; }
            int until = 0;
            string? h = await InputDialog.Ask(this, $"Add to {label}", ban
                    ? "For how many hours? (leave empty: always)" : "For how many hours? (leave empty: always)");
            // Cancelling the hours prompt stops the add; an empty answer means no end time.
            if (h == null) return;
            if (h.Trim().Length > 0)
            {
                // Hours become an end time in Unix seconds, for example 2 hours is now + 7,200; 0,
                // negative or text is refused.
                if (!double.TryParse(h.Trim(), out double hr) || hr <= 0) { Say("Hours is a number (or empty for always)."); return; }
                until = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)(hr * 3600));
            }
            // ChangeList redraws through ShowAsync only when the region answered with a view,
            // which replaces _v. Comparing with before tells whether that happened.
            LandView? before = _v;
            await ChangeList(which, new[] { new LandEntry(id, until, 0) }, [],
                             $"Added {await NameOf(id)} to {label}.");
            uint other = which == LandList.Access ? LandList.Ban : LandList.Access;
            // Only after such a redraw, and only with the right for the other list, is the person
            // taken off the other list when its fresh copy still holds them.
            if (_v != null && _v != before && (other == LandList.Access ? _v.Rights.Allowed : _v.Rights.Banned)
                && (other == LandList.Access ? _v.Allowed : _v.Banned)?.Any(e => e.Id == id) == true)
                await ChangeList(other, [], new[] { id },
                    $"Added {await NameOf(id)} to {label}, and took them off the other list.");
        };
        remove.Click += async (_, _) =>
        {
            // Every selected row with an entry is removed in one request; rows without a Tag are
            // skipped.
            List<LibreMetaverse.UUID> ids = list.SelectedItems?.OfType<ListBoxItem>()
                .Select(i => i.Tag).OfType<LandEntry>().Select(e => e.Id).ToList()
                ?? new List<LibreMetaverse.UUID>();
            if (ids.Count == 0) return;
            await ChangeList(which, [], ids, $"Took {ids.Count} off {label}.");
        };
        panel.Children.Add(list);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                                            Children = { add, remove } });
        return panel;
    }

    /// <summary>
    /// Sends one add/remove change for one list. On success it redraws every tab from the view the
    /// region returns, so the lists and their counts reflect what the region kept.
    /// </summary>
    private async Task ChangeList(uint which, IReadOnlyList<LandEntry> add, IReadOnlyList<LibreMetaverse.UUID> remove,
                                  string done)
    {
        // Shares _busy with loading and Apply, so a list change started during either is dropped
        // without a message.
        if (_busy) return;
        _busy = true;
        Say("Sending…");
        try
        {
            (LandView? v, string? err) = await _s.ChangeLandListAsync(which, add, remove);
            // On an error the tabs are left as they were and the message is shown.
            if (err != null) { Say("Not changed: " + err + "."); return; }
            if (v != null) await ShowAsync(v);
            Say(done + " Shown as the region tells it now.");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Both lists are built by the local function below, which adds its controls straight onto
    /// page.
    /// </summary>
    private Control Experiences(LandView v)
    {
        StackPanel page = Page();
        page.Children.Add(Note("Experiences are shown by their UUIDs: MC doesn't look up experience names yet."));
        ExperienceList("Allowed experiences", v.AllowedExperiences, AllowedExperiencesList);
        ExperienceList("Blocked experiences", v.BlockedExperiences, BlockedExperiencesList);
        return page;

        void ExperienceList(string title, IReadOnlyList<LandEntry>? ids, uint which)
        {
            // A list the region did not send counts as 0 in the heading.
            page.Children.Add(Section($"{title} ({(ids is { } ? ids.Count : 0)} of {ExperienceLimit})"));
            ListBox list = new() { MinHeight = 60, MaxHeight = 180, FontFamily = Nc.MonoFamily };
            if (ids == null) list.Items.Add(new ListBoxItem { Content = "(the region didn't send this list)" });
            else if (ids.Count == 0) list.Items.Add(new ListBoxItem { Content = "(none)" });
            else foreach (LandEntry e in ids) list.Items.Add(new ListBoxItem { Content = e.Id.ToString(), Tag = e });
            // Both buttons need the Options right and a list the region actually sent.
            bool ok = v.Rights.Options && ids != null;
            Button add = new() { Content = "Add…", IsEnabled = ok,
                                 Margin = new Thickness(0, 0, 8, 0) };
            Button remove = new() { Content = "Remove", IsEnabled = false };
            // Unlike the people lists, one experience is selected and removed at a time.
            list.SelectionChanged += (_, _) => remove.IsEnabled = ok && list.SelectedItem is ListBoxItem { Tag: LandEntry };
            add.Click += async (_, _) =>
            {
                string? add64 = await InputDialog.Ask(this, title, "The experience's UUID:");
                if (string.IsNullOrWhiteSpace(add64)) return;
                // Only a non-zero UUID is accepted; names are not looked up here.
                if (!LibreMetaverse.UUID.TryParse(add64.Trim(), out LibreMetaverse.UUID id) || id == LibreMetaverse.UUID.Zero)
                { Say("An experience is given by its UUID."); return; }
                // Experiences are added with no end time.
                await ChangeList(which, new[] { new LandEntry(id, 0, 0) }, [],
                                 $"Added {id} to {title.ToLowerInvariant()}.");
            };
            remove.Click += async (_, _) =>
            {
                if (list.SelectedItem is not ListBoxItem { Tag: LandEntry e }) return;
                await ChangeList(which, [], new[] { e.Id }, $"Took {e.Id} off {title.ToLowerInvariant()}.");
            };
            page.Children.Add(list);
            page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                                               Children = { add, remove } });
        }
    }

    /// <summary>
    /// A read-only summary of the region; nothing on this page is sent.
    /// </summary>
    private static Control Region(LandView v)
    {
        LandRegion reg = v.Region;
        StackPanel page = Page();
        page.Children.Add(Line("Name", reg.Name));
        page.Children.Add(Line("Type", reg.Type.Length > 0 ? reg.Type : "?"));
        page.Children.Add(Line("Rating", Rating(reg.Rating)));
        page.Children.Add(Line("Estate", v.Covenant?.EstateName is { Length: > 0 } e ? e : "?"));
        // Shown only when the view marks the user as an estate manager.
        if (reg.EstateManager) page.Children.Add(Line("You", "manage this estate (or own the region)."));

        page.Children.Add(Section("The region's settings"));
        // Each flag below is tested by masking one bit of the region's flags.
        long f = (long)reg.Flags;
        void Flag(string label, bool on) => page.Children.Add(Line(label, on ? "yes" : "no"));
        Flag("Damage", (f & 1) != 0);
        Flag("Flying blocked", (f & 0x00080000) != 0);
        Flag("Terraforming blocked", (f & 0x00000040) != 0);
        Flag("Pushing restricted", (f & 0x00400000) != 0);
        Flag("Scripts off", (f & 0x00002000) != 0);
        Flag("Collisions off", (f & 0x00001000) != 0);
        Flag("Physics off", (f & 0x00004000) != 0);
        Flag("Land may be resold", !reg.BlocksResale);
        Flag("Parcels may be joined and divided", reg.AllowsParcelChanges);
        Flag("Parcels kept out of search", reg.BlocksSearch);
        // This line reads the opposite way: it says yes when its bit is clear.
        Flag("Teleports go to the telehub", (f & 0x00100000) == 0);
        Flag("Sun fixed", (f & 0x00000010) != 0);
        page.Children.Add(Note("Changing the region's own settings (estate tools) isn't in MC yet."));
        return page;
    }
}
