using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using LibreMetaverse;

namespace FenraLin.UI;

/// <summary>What a new pick is called, its description, and the picture on it.</summary>
sealed class PickDialog : NcDialog
{
    readonly TextBox _name, _description;
    readonly EditProfileDialog.PicturePicker _snapshot;

    public string PickName { get; private set; } = "";
    public string Description { get; private set; } = "";
    public UUID Snapshot => _snapshot.Asset;

    protected override void OnOk()
    {
        // Only the name is trimmed; the description is kept exactly as typed.
        PickName = (_name.Text ?? "").Trim();
        Description = _description.Text ?? "";
        base.OnOk();
    }

    void FocusName(object? sender, EventArgs e)
    {
        _name.Focus();
        _name.SelectAll();
    }
}
