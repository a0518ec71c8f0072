using Avalonia.Controls;
using Avalonia.Input;

namespace FenraLin.UI;

/// <summary>A one-line text prompt.</summary>
internal sealed class InputDialog : NcDialog
{
    private readonly TextBox _box;
    /// <summary>
    /// Never null, so callers get an empty string for an empty box.
    /// </summary>
    public string Value => _box.Text ?? "";

    private InputDialog(string title, string prompt, string initial, bool secret) : base(title, 440)
    {
        AddLabel(prompt);
        _box = Add(new TextBox { Text = initial, PasswordChar = secret ? '•' : '\0' });
        AddButtons();
        // Take the focus as soon as the window is shown, and again once layout has run, so the
        // caret is in the box with its text selected and typing works straight away.
        Opened += (_, _) => { _box.Focus(); _box.SelectAll(); Avalonia.Threading.Dispatcher.UIThread.Post(() => { _box.Focus(); _box.SelectAll(); }, Avalonia.Threading.DispatcherPriority.Background); };
    }

    public static async Task<string> Ask(Window owner, string title, string prompt, string initial = "", bool secret = false)
    {
        var d = new InputDialog(title, prompt, initial, secret);
        // Null means the dialog was cancelled, while an empty string means OK with nothing typed.
        return await d.ShowAsync(owner) ? d.Value : null;
    }
}
