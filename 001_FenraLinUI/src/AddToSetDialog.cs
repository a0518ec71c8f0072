using Avalonia.Controls;

namespace FenraLin.UI;

/// <summary>One or more contacts, into a set picked by the user or into a new one by its name.</summary>
internal sealed class AddToSetDialog : NcDialog
{
    readonly ListBox _sets = new() { Height = 200, MinWidth = 300 };
    readonly TextBox _new = new() { UseFloatingWatermark = false };

    public string SetName { get; private set; } = "";

    protected override void OnOk()
    {
        var typed = (_new.Text ?? "").Trim();
        // Typed text wins over the list selection, so a new set can be named even when one is
        // selected.
        SetName = typed.Length > 0 ? typed : (_sets.SelectedItem as ListBoxItem)?.Content as string ?? "";
        // With no name the dialog stays open; base.OnOk is skipped.
        if (SetName.Length == 0) return;
        base.OnOk();
    }
}
