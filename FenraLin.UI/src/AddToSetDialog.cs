using System.Collections.Generic;
using Avalonia.Controls;

namespace FenraLin.UI;

/// <summary>One or more contacts, into a set picked by the user or into a new one by its name.</summary>
internal sealed class AddToSetDialog : NcDialog
{
    readonly ListBox _sets = new() { Height = 200, MinWidth = 300 };
    readonly TextBox _new = new() { UseFloatingWatermark = false };

    public string SetName { get; private set; } = "";

    public AddToSetDialog(string who, IReadOnlyList<string> setNames) : base("Add " + who + " to a set", 480)
    {
        AddLabel("Add " + who + " to:");
        foreach (var name in setNames) _sets.Items.Add(new ListBoxItem { Content = name });
        // The first set is picked, so OK at once adds to it; with no sets only a new name will do.
        if (setNames.Count > 0) _sets.SelectedIndex = 0;
        else _sets.IsVisible = false;
        Add(_sets);
        AddLabel(setNames.Count > 0 ? "Or a new set, by its name:" : "A new set, by its name:");
        Add(_new);
        Ok.Content = "Add";
        AddButtons();
        // Enter on a set's line adds to it; the line itself would take Enter otherwise.
        _sets.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) { OnOk(); Close(true); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Opened += (_, _) => { if (setNames.Count > 0) _sets.ContainerFromIndex(0)?.Focus(); else _new.Focus(); };
    }

    protected override void OnOk()
    {
        var typed = (_new.Text ?? "").Trim();
        // Typed text wins over the list selection, so a new set can be named even when one is
        // selected.
        SetName = typed.Length > 0 ? typed : (_sets.SelectedItem as ListBoxItem)?.Content as string ?? "";
        base.OnOk();
    }
}
