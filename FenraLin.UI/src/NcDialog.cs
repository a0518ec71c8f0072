using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenraLin.UI;

/// <summary>
/// The shared shape for this application's dialogs: Esc closes and Return presses OK, which runs
/// <see cref="OnOk"/>. Buttons go in a row at the bottom right.
/// </summary>
internal class NcDialog : Window
{
    protected readonly StackPanel Body = new() { Spacing = 4 };
    protected readonly Button Ok = new() { Content = "OK", IsDefault = true, MinWidth = 90 };
    protected readonly Button Cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 90 };

    readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) };

    /// <summary>A scroller around the body, so a dialog too tall for the screen scrolls rather than hanging below it.</summary>
    protected readonly ScrollViewer Scroller = new() { MaxHeight = 760, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    public NcDialog(string title, double width = 560)
    {
        Title = title;
        Width = width;
        // Only height follows the content; width stays fixed.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack;
        Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily;
        FontSize = 13;

        // OnOk runs before Close, but Close happens regardless; subclasses that return early from
        // OnOk still close with true.
        Ok.Click += (_, _) => { OnOk(); Close(true); };
        Cancel.Click += (_, _) => Close(false);
        // Esc closes with false even without focus on Cancel.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(false); e.Handled = true; } };

        var root = new DockPanel();
        // The buttons are added before the scroller so the dock keeps them at the bottom and the
        // scroller fills the rest.
        DockPanel.SetDock(_buttons, Dock.Bottom);
        root.Children.Add(_buttons);
        Scroller.Content = Body;
        root.Children.Add(Scroller);
        Content = new Avalonia.Controls.Border { Padding = new(16), Child = root };
    }

    /// <summary>True when OK was pressed.</summary>
    public Task<bool> ShowAsync(Window? owner) => ShowDialog<bool>(owner);

    /// <summary>Run once, on OK, before closing. Validate here and set your results.</summary>
    protected virtual void OnOk() { }

    /// <summary>A line of text in the body.</summary>
    protected TextBlock AddLabel(string text, IBrush? color = null)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
        if (color is not null) t.Foreground = color;
        Body.Children.Add(t);
        return t;
    }

    /// <summary>Any control, added to the body.</summary>
    protected T Add<T>(T c) where T : Control { Body.Children.Add(c); return c; }

    /// <summary>Extra buttons go at the left of OK and Cancel.</summary>
    protected void AddButtons(params Button[] extra)
    {
        // Extra buttons come first so OK and Cancel stay rightmost.
        foreach (var b in extra) _buttons.Children.Add(b);
        _buttons.Children.Add(Ok);
        _buttons.Children.Add(Cancel);
    }

    /// <summary>The colours for warnings and notes in a dialog.</summary>
    protected static IBrush Warning => Nc.DialogWarning;
    protected static IBrush Note => Nc.DialogNote;
}

/// <summary>A short message with its buttons.</summary>
internal sealed class MessageDialog : Window
{
    public MessageDialog(string title, string text, string[] buttons)
    {
        Title = title;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack;
        Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily;
        FontSize = 13;

        var buttonsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0),
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            var label = buttons[i];
            // The first button answers Return and the last answers Esc; with one button it does
            // both.
            var b = new Button { Content = label, MinWidth = 90, IsDefault = i == 0, IsCancel = i == buttons.Length - 1 };
            // The window's result is the label of the button pressed.
            b.Click += (_, _) => Close(label);
            buttonsRow.Children.Add(b);
        }

        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(buttonsRow);
        Content = new Avalonia.Controls.Border { Padding = new(16), Child = root };
    }

    /// <summary>The label of the button pressed.</summary>
    public static async Task<string> Show(Window? owner, string title, string text, params string[] buttons)
    {
        // No buttons given means a single OK.
        if (buttons.Length == 0) buttons = new[] { "OK" };
        // Closing the window without a button returns the last label, the same as Esc.
        return await new MessageDialog(title, text, buttons).ShowDialog<string>(owner) ?? buttons[^1];
    }

    public static async Task<bool> Confirm(Window? owner, string title, string text) =>
        await Show(owner, title, text, "Yes", "No") == "Yes";
}
