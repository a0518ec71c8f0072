using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>What someone is wearing, one attachment a line, with the ones that answer a touch marked.
/// Enter or a double click touches the selected one, F5 asks again, and Esc or F10 closes.</summary>
internal sealed class OutfitWindow : Window
{
    private readonly ListBox _list = new() { FontFamily = Nc.MonoFamily };
    private readonly TextBlock _status = new() { Foreground = Nc.DialogNote, Margin = new Thickness(14, 6, 14, 4), TextWrapping = TextWrapping.Wrap };

    /// <summary>The header up top: who, where, and how many attachments.</summary>
    private readonly TextBlock _heading = new() { Margin = new Thickness(14, 10, 14, 6), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Returns null when the touch went out, or a reason to show when it didn't.
    /// </summary>
    private readonly Func<WornThing, string?> _touch;
    /// <summary>
    /// Fetches the outfit again, together with a fresh creator lookup, for F5.
    /// </summary>
    private readonly Func<Task<(OutfitOf Outfit, Func<UUID, string> Creator)>> _again;

    public OutfitWindow(string who, string region, OutfitOf o, Func<UUID, string> creator, Func<WornThing, string?> touch, Func<Task<(OutfitOf Outfit, Func<UUID, string> Creator)>> again)
    {
        (_touch, _again) = (touch, again);
        Title = "Wearing: " + who;
        Width = 900; Height = 620;
        MinWidth = 500; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack; Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily; FontSize = 13;
        _list.Background = Nc.Back; _list.Foreground = Nc.Text;

        DockPanel.SetDock(_heading, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        var body = new DockPanel();
        body.Children.Add(_heading);
        body.Children.Add(_status);
        body.Children.Add(_list);   // the answer fills what's left
        Content = body;
        Fill(who, region, o, creator);
        _list.DoubleTapped += (_, _) => TouchSelected();
        // Tunnelled, so Enter reaches it before the focused line takes it.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape or Key.F10: e.Handled = true; Close(); break;
                case Key.Enter: e.Handled = true; TouchSelected(); break;
                case Key.F5:
                    e.Handled = true;
                    _status.Text = "Asking again…";
                    // Awaited, so the window stays responsive and shows the status text while the
                    // grid answers.
                    var (outfit, names) = await _again();
                    Fill(who, region, outfit, names);
                    // The new lines have no containers to focus until a layout makes them.
                    _list.UpdateLayout();
                    _list.ContainerFromIndex(_list.SelectedIndex)?.Focus();
                    _status.Text = "";
                    break;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Focus the selected line on open so arrow keys move the selection right away.
        Opened += (_, _) => _list.ContainerFromIndex(_list.SelectedIndex)?.Focus();
    }

    private void Fill(string who, string region, OutfitOf o, Func<UUID, string> creator)
    {
        var touchable = o.Things.Count(t => t.Touchable);
        _heading.Text = $"What {who} is wearing in {region}: {o.Things.Count} {(o.Things.Count == 1 ? "attachment" : "attachments")}"
            + (touchable > 0 ? $", {touchable} answer touches (Enter touches one)" : "") + ". HUDs and clothing layers show to nobody else. F5 asks again, Esc closes.";
        // Remember the selection before clearing, so a refresh keeps the same attachment selected.
        // It is matched by Id, not by reference, because a refresh brings new WornThing objects.
        var selected = (_list.SelectedItem as ListBoxItem)?.Tag as WornThing;
        _list.Items.Clear();
        // Width of the longest attach point name, so the rest of each line starts in the same
        // column. An empty outfit gives 0, since Max throws on an empty sequence.
        var point = o.Things.Count == 0 ? 0 : o.Things.Max(t => t.PointName.Length);
        foreach (var t in o.Things)
        {
            var line = new List<string> { t.Name };
            // UUID.Zero means there is no creator to name, so the lookup is skipped.
            if (t.CreatorId != UUID.Zero) line.Add("by " + creator(t.CreatorId));
            if (t.Description.Length > 0) line.Add("\"" + t.Description + "\"");
            if (t.Touchable) line.Add("touch");
            var item = new ListBoxItem { Content = t.PointName.PadRight(point) + "  " + string.Join(" · ", line), Tag = t };
            if (!t.Touchable) item.Foreground = Nc.Dim;
            _list.Items.Add(item);
            if (selected != null && selected.Id == t.Id) _list.SelectedItem = item;
        }
        // With nothing kept from before, prefer the first attachment that answers touches, so
        // Enter does something useful; otherwise take the first line.
        if (_list.SelectedItem == null && _list.Items.Count > 0)
            _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => (i.Tag as WornThing)?.Touchable == true) ?? _list.Items[0];
        if (!o.AllNamed) _status.Text = "The grid didn't answer for some of them yet: F5 asks again.";
    }

    /// <summary>Touch the selected attachment, and say whether it was touched or why not.</summary>
    private void TouchSelected()
    {
        if ((_list.SelectedItem as ListBoxItem)?.Tag is not WornThing t) return;
        // A null result means touched; anything else is shown as the reason.
        var why = _touch(t);
        _status.Text = why == null ? $"Touched {t.Name}." : $"Not touched: {why}.";
    }
}
