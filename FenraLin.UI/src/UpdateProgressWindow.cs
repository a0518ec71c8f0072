/*
 * Shows progress for a self-update. The Cancel button signals the CancellationTokenSource that the
 * caller passes in. The caller feeds UpdateStep values through Show and must call Finish to close
 * the window. Until then every close attempt is refused in Closing, including a close from the
 * title bar.
 */
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>Plain window shown while the viewer checks for and downloads one of its own updates.</summary>
internal sealed class UpdateProgressWindow : Window
{
    private readonly TextBlock _step;
    private readonly ProgressBar _bar;
    private readonly Button _cancel;
    /// <summary>
    /// Set only in Finish. While it is false, Closing cancels every close.
    /// </summary>
    private bool _done;

    public UpdateProgressWindow(string title, CancellationTokenSource cancel)
    {
        _step = new TextBlock { Text = "Stand by…", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // The bar starts indeterminate and runs from 0 to 1, so a Fraction of 0.25 fills a quarter
        // of it.
        _bar = new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 1, Height = 18 };
        _cancel = new Button { Content = "Cancel", MinWidth = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        _cancel.Click += (_, _) =>
        {
            // The token is signalled once. The button is then disabled so it can't be pressed
            // again, and the text stays until the next Show.
            cancel.Cancel();
            _cancel.IsEnabled = false;
            _step.Text = "Canceling…";
        };
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack;
        Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily;
        FontSize = 13;
        _bar.Foreground = Nc.CursorBack;
        Content = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.Bold },
                    _step, _bar, _cancel,
                },
            },
        };
        Closing += (_, e) =>
        {
            if (!_done) e.Cancel = true;
        };
    }

    /// <summary>Update the label and the bar.</summary>
    public void Show(UpdateStep step)
    {
        _step.Text = step.Text;
        // A null Fraction switches the bar back to indeterminate and leaves the last Value in
        // place.
        _bar.IsIndeterminate = step.Fraction == null;
        if (step.Fraction is { } f) _bar.Value = f;
        _cancel.IsEnabled = step.CanCancel && _step.Text != "Canceling…";
    }

    public void Finish()
    {
        // Set before Close; otherwise the Closing handler would cancel this close too.
        _done = true;
        Close();
    }
}
