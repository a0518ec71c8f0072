using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>The profile dialog.  Name, born, partner and the provider's extra fields beside the
/// picture up top; then the groups, the about text, the first-life picture and text and the
/// interests down the left; and the pics on the right, each opening its details with its picture
/// and a way to teleport.  The caller supplies the words already looked up (the server's
/// dictionaries, if they had any) and each picture as it'll arrive — the UUID in, the bitmap out.</summary>
internal sealed class ProfileWindow : Window {
    private readonly StackPanel _pickPanel = new() { Spacing = 6 };
    private readonly ProfileInfo _p;
    private readonly Func<UUID, Task<Bitmap?>> _picture;
    private readonly Func<UUID, UUID, Task<PickInfo?>> _pick;
    private readonly Func<Slurl, string, Task> _teleport;
    private readonly Func<string, Task> _openLink;
    private readonly Func<PickInfo, Task<bool>>? _savePick, _deletePick;
    private readonly ListBox _picks = new() { MaxHeight = 220, FontFamily = Nc.MonoFamily };
    private int _pickRequest;   // so a late answer to an old pick can't overwrite the one you asked for last

    public ProfileWindow(ProfileInfo p, IReadOnlyList<(string Label, string Text)> extra,
            Func<UUID, Task<Bitmap?>> picture,
            Func<UUID, UUID, Task<PickInfo?>> pick,
            Func<Slurl, string, Task> teleport,
            Func<string, Task> openLink,
            // Anything else the selection holds (an exchange to allow or stop) — a row of buttons
            // under the picture, most of them closing this with the answer.
            IReadOnlyList<(string Label, Action Act)> actions,
            // Editing your own picks — new from where you're standing, change one's name, where
            // it is or that it's top — each putting up its dialog and answering shut-or-kept.
            Func<PickInfo, Task<bool>>? savePick = null,
            Func<PickInfo, Task<bool>>? deletePick = null) {
        _p = p;
        _picture = picture;
        _pick = pick;
        _teleport = teleport;
        _openLink = openLink;
        _savePick = savePick;
        _deletePick = deletePick;
        Title = "Profile: " + p.Name;
        Width = 1040;
        Height = 760;
        MinWidth = 700;
        MinHeight = 400;   // the pick details at the bottom scroll if the profile runs longer
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack;
        Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily;
        FontSize = 13;
        StackPanel body = new() { Spacing = 6, Margin = new Thickness(14, 10, 8, 14) };
        StackPanel basics = new() { Spacing = 3, Margin = new Thickness(12, 0, 0, 0) };
        Image image = new() { Width = 180, Height = 135, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        basics.Children.Add(new SelectableTextBlock { Text = p.Name, FontWeight = FontWeight.Bold, FontSize = 17 });
        Add(basics, "Born", p.BornOn);
        Add(basics, "Partner", p.Partner);
        foreach (var (label, text) in extra) Add(basics, label, text);
        DockPanel header = new();
        DockPanel.SetDock(image, Dock.Left);
        header.Children.Add(image);
        header.Children.Add(basics);
        body.Children.Add(header);

        // Whatever else the selection holds — an exchange to allow or stop — on a row of buttons,
        // most of them closing the dialog with the answer.
        if (actions.Count > 0) {
            WrapPanel actionRow = new() { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var (label, act) in actions) {
                Button button = new() { Content = label, Margin = new Thickness(0, 0, 8, 4) };
                button.Click += (_, _) => act();
                actionRow.Children.Add(button);
            }
            body.Children.Add(actionRow);
        }

        // The groups — a long run of names wraps rather than making the column wide.
        body.Children.Add(Section($"Groups ({p.Groups.Count})"));
        // Names go one per line; with no groups, the count reads 0 and a note stands in for the
        // list.
        body.Children.Add(new SelectableTextBlock { Text = p.Groups.Count > 0 ? string.Join("\n", p.Groups) : "(none shown in the profile)", TextWrapping = TextWrapping.Wrap });

        body.Children.Add(Section("About"));
        body.Children.Add(Links.Block(p.About.Length > 0 ? p.About : "(empty)", _openLink, Nc.DialogLink));

        // The first life's picture stays hidden until it arrives.
        Image firstImage = new() { Width = 180, Height = 135, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
        // The section shows if either the text or the picture exists. The picture stays hidden
        // until it loads, so with only an image ID and a failed load, the heading is left with
        // nothing under it.
        if (p.FirstLife.Length > 0 || p.FirstLifeImage != UUID.Zero) {
            body.Children.Add(Section("First life"));
            body.Children.Add(firstImage);
            if (p.FirstLife.Length > 0) body.Children.Add(Links.Block(p.FirstLife, _openLink, Nc.DialogLink));
        }

        // If every line comes out empty, the heading still shows over a blank block.
        if (!p.Interests.IsEmpty) {
            body.Children.Add(Section("Interests"));
            List<string> lines = new();
            void Line(string label, IEnumerable<string> ticked, string words) {
                // Ticked names come first and the free text goes last, trimmed. A line with
                // neither is dropped, so "Languages" appears only when its text is not blank.
                List<string> all = ticked.Concat(words.Trim().Length > 0 ? new[] { words.Trim() } : Array.Empty<string>()).ToList();
                if (all.Count > 0) lines.Add(label + ": " + string.Join(", ", all));
            }
            Line("I want to", ProfileInterests.Named(p.Interests.WantTo, ProfileInterests.WantToNames), p.Interests.WantToText);
            Line("Skills", ProfileInterests.Named(p.Interests.Skills, ProfileInterests.SkillNames), p.Interests.SkillsText);
            Line("Languages", Array.Empty<string>(), p.Interests.Languages);
            body.Children.Add(new SelectableTextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap });
        }

        // The pics, over on the right.
        StackPanel pickColumn = new() { Spacing = 6, Margin = new Thickness(8, 10, 14, 14) };
        pickColumn.Children.Add(Section($"Picks ({p.Picks.Count})"));
        foreach (var (id, name) in p.Picks)
            _picks.Items.Add(new ListBoxItem { Content = name, Tag = id });
        // New from where you're standing — over the list, so it's there with no pick to select.
        if (savePick != null) {
            Button add = new() { Content = "New pick here…", HorizontalAlignment = HorizontalAlignment.Left };
            add.Click += async (_, _) => {
                // A new pick is asked for with null, and savePick has to accept that as "from
                // where you're standing". A true answer closes the dialog, since the pick list
                // shown here is then out of date.
                if (await savePick(null!)) Close();   // a kept one of your own changes what's here
            };
            pickColumn.Children.Add(add);
        }

        // The list is only put on screen when there are picks, but _pickPanel always is, ready for
        // the details.
        if (p.Picks.Count == 0) pickColumn.Children.Add(new TextBlock { Text = "(no picks)", Foreground = Nc.DialogNote });
        else pickColumn.Children.Add(_picks);
        pickColumn.Children.Add(_pickPanel);
        _picks.SelectionChanged += (_, _) => {
            // SelectionChanged also fires when the selection is cleared; with no selected item
            // carrying a UUID tag there is nothing to load.
            if (_picks.SelectedItem is not ListBoxItem { Tag: UUID id }) return;
            // Push this down the dispatcher a beat, so whatever is already arriving lands first.
            Dispatcher.UIThread.Post(() => ShowPickAsync(id));
        };
        ScrollViewer left = new() { Content = body, AllowAutoHide = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ScrollViewer right = new() { Content = pickColumn, AllowAutoHide = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(right, 1);
        // Two equal star columns: each half scrolls on its own, so a long about text doesn't push
        // the picks out of view.
        Grid columns = new() { ColumnDefinitions = new ColumnDefinitions("*,*") };
        columns.Children.Add(left);
        columns.Children.Add(right);

        // Both cancel and default, so Escape and Enter each close the dialog.
        Button close = new() { Content = "Close", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 0, 14, 12) };
        close.Click += (_, _) => Close();
        DockPanel root = new();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(columns);
        Content = root;

        Opened += async (_, _) => {
            // A zero UUID or a failed load hides the picture, so the header text moves left
            // instead of leaving an empty gap.
            if (p.Image != UUID.Zero && await picture(p.Image) is { } bmp) image.Source = bmp;
            else image.IsVisible = false;
            // The first life's picture, where there is one, shows once it arrives.
            if (p.FirstLifeImage != UUID.Zero && await picture(p.FirstLifeImage) is { } fl) {
                firstImage.Source = fl;
                firstImage.IsVisible = true;
            }
            // Selecting the first pick only after both pictures have been awaited sends its
            // request after theirs. Setting SelectedIndex fires SelectionChanged, which loads the
            // details.
            if (p.Picks.Count > 0) _picks.SelectedIndex = 0;
        };
    }

    private static Control Section(string title) =>
        new Border {
            Background = Nc.CursorBack,
            Padding = new Thickness(6, 2),
            Margin = new Thickness(0, 10, 0, 2),
            Child = new TextBlock { Text = title, FontWeight = FontWeight.Bold, Foreground = Nc.CursorText }
        };

    private void Add(StackPanel target, string label, string value) {
        // Empty values are skipped, so a missing birth date or partner leaves no "Born:" or
        // "Partner:" line with nothing after it.
        if (value.Length == 0) return;
        target.Children.Add(new SelectableTextBlock { Text = label + ": " + value, TextWrapping = TextWrapping.Wrap });
    }

    private async Task ShowPickAsync(UUID id) {
        // Taken before the first await, so the counter orders requests by when they were asked,
        // not by when their answers come back.
        int request = ++_pickRequest;
        _pickPanel.Children.Clear();
        _pickPanel.Children.Add(new TextBlock { Text = "Asking for the pick…", Foreground = Nc.DialogNote });
        PickInfo? pick = await _pick(_p.Id, id);
        // Each selection bumps _pickRequest, so only the latest ShowPickAsync gets past here; an
        // older call returns without touching the panel the newer one owns.
        if (request != _pickRequest) return;   // picked another one by now
        _pickPanel.Children.Clear();
        if (pick == null) { _pickPanel.Children.Add(new TextBlock { Text = "The grid didn't send that pick." }); return; }

        _pickPanel.Children.Add(new SelectableTextBlock { Text = pick.Name, FontWeight = FontWeight.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
        Image snap = new() { MaxWidth = 440, MaxHeight = 300, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        _pickPanel.Children.Add(snap);
        if (pick.Description.Length > 0) _pickPanel.Children.Add(Links.Block(pick.Description, _openLink, Nc.DialogLink));
        if (pick.Place is { } place) {
            // Coordinates are rounded to whole metres: 128.6 shows as 129. The parcel name goes in
            // front only when there is one.
            string where = pick.Parcel.Length > 0 ? $"{pick.Parcel}, {place.Region} ({place.X:0}, {place.Y:0}, {place.Z:0})"
                                                  : $"{place.Region} ({place.X:0}, {place.Y:0}, {place.Z:0})";
            _pickPanel.Children.Add(new SelectableTextBlock { Text = where, TextWrapping = TextWrapping.Wrap, Foreground = Nc.DialogNote });
            // The slurl itself, copyable to any viewer, and a way to go.
            _pickPanel.Children.Add(new SelectableTextBlock { Text = place.ToString(), TextWrapping = TextWrapping.Wrap, Foreground = Nc.DialogLink });
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            Button go = new() { Content = "Teleport" };
            go.Click += async (_, _) => await _teleport(place, pick.Name);
            Button copy = new() { Content = "Copy SLURL" };
            copy.Click += async (_, _) => {
                // Clipboard can be null when the window has no top level to reach it through, and
                // then the copy does nothing.
                IClipboard? clip = Clipboard;
                if (clip != null) await clip.SetTextAsync(place.ToString());
            };
            buttons.Children.Add(go);
            buttons.Children.Add(copy);
            _pickPanel.Children.Add(buttons);
        }
        // Your own pics: change one's name, where it is or that it's top, or take it back out.
        if (_savePick != null && _deletePick != null) {
            StackPanel own = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            Button edit = new() { Content = "Edit…" };
            // Edit and delete both close on true for the same reason: the list and details were
            // built from the profile as it was when opened.
            edit.Click += async (_, _) => { if (await _savePick!(pick)) Close(); };
            Button remove = new() { Content = "Delete…" };
            remove.Click += async (_, _) => { if (await _deletePick!(pick)) Close(); };
            own.Children.Add(edit);
            own.Children.Add(remove);
            _pickPanel.Children.Add(own);
        }
        // The snapshot arrives on its own.
        bool has = pick.Snapshot != UUID.Zero;
        // Checked again after the await: if another pick was selected while this snapshot loaded,
        // the image is hidden rather than shown, so an old picture never lands under the new
        // pick's panel. A missing snapshot, a failed load or a stale answer all end the same way.
        if (has && await _picture(pick.Snapshot) is { } img && request == _pickRequest) snap.Source = img;
        else snap.IsVisible = false;
    }
}
