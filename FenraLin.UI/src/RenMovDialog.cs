/*
 * One dialog serves both rename and move. The name box appears only when a current name is given.
 * The move box is usable only when moving is allowed and a destination exists. The caller reads
 * NewName and Move afterwards.
 */
using Avalonia.Controls;

namespace FenraLin.UI;

/// <summary>Rename one entry, or move one or more to the folder in the other panel.</summary>
internal sealed class RenMovDialog : NcDialog
{
    private readonly TextBox? _name;
    private readonly CheckBox _move;
    /// <summary>
    /// Null when no name box was built; otherwise the trimmed text.
    /// </summary>
    public string? NewName => _name?.Text?.Trim();
    public bool Move => _move.IsChecked == true;

    public RenMovDialog(int count, string? currentName, bool canRename, string? destPath,
        bool canMove, string? note) : base(count == 1 ? "Rename or move" : $"Move {count} entries", 560)
    {
        if (currentName != null)
        {
            AddLabel(canRename ? "Name:" : "Name (this one can't be renamed):");
            // MaxLength stops typing at 63 characters.
            _name = Add(new TextBox { Text = currentName, MaxLength = 63,
                IsEnabled = canRename });
        }
        // Checked and enabled share one test, so with no destination the box is off and locked,
        // and Move is false.
        _move = Add(new CheckBox
        {
            Content = destPath != null ? "Move to " + destPath
                : "Move (open a folder in the other panel first)",
            IsChecked = canMove && destPath != null,
            IsEnabled = canMove && destPath != null,
        });
        if (note != null)
            AddLabel(note, Note);
        Ok.Content = "OK";
        AddButtons();
        Opened += (_, _) =>
        {
            // An editable name gets focus with its text selected, so typing replaces it; otherwise
            // OK takes the focus.
            if (_name is { IsEnabled: true } t)
            {
                _name.Focus();
                _name.SelectAll();
            }
            else Ok.Focus();
        };
    }

}
