/*
 * Asks for a pick's name, description and picture, starting from the given values. The picture
 * comes from the profile dialog's PicturePicker. The name and description are copied out in OnOk.
 */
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
    /// <summary>
    /// This is read from the picker each time it is asked for, not saved by OK.
    /// </summary>
    public UUID Snapshot => _snapshot.Asset;

    /// <summary>where says which place the pick is of; textures are the pictures to choose from.</summary>
    public PickDialog(string title, string where, string name, string description, UUID snapshot,
        IReadOnlyList<(string Name, string Folder, UUID Asset)> textures) : base(title, 640)
    {
        AddLabel(where, Note);
        AddLabel("Name:");
        _name = Add(new TextBox { Text = name });
        AddLabel("Description:");
        _description = Add(new TextBox { Text = description, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 120 });
        AddLabel("Picture:");
        _snapshot = Add(new EditProfileDialog.PicturePicker(snapshot, textures));
        Ok.Content = "Save";
        AddButtons();
        Opened += FocusName;
    }

    protected override void OnOk()
    {
        PickName = (_name.Text ?? "").Trim();
        // The description is kept as typed, line breaks included, while the name is trimmed.
        Description = _description.Text ?? "";
        base.OnOk();
    }

    /// <summary>
    /// Selecting all the text means typing replaces the suggested name.
    /// </summary>
    void FocusName(object? sender, EventArgs e)
    {
        _name.Focus();
        _name.SelectAll();
    }
}
