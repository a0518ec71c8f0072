/*
 * Shows a snapshot of parcel music that the caller builds through the view function, and sends the
 * user's actions back through the toggle and volume callbacks. The constructor lays out the text
 * lines, the volume row and the buttons, then calls Refresh once. Refresh pulls a new MusicView
 * and copies it into the controls, and the caller can run it again whenever its own state changes.
 * The _loading flag is shared between Refresh and the slider's change handler. Because of it, a
 * volume set by Refresh updates the percentage label but is not sent back through the volume
 * callback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace FenraLin.UI;

// The parcel music panel: what is playing, a play/stop toggle and the volume.
internal sealed class MusicWindow : ScriptPromptWindow
{
    /// <summary>
    /// Station and Song hide their lines when empty, CanToggle enables the toggle button,
    /// ToggleLabel is its text, and Volume goes onto the slider, which runs from 0 to 100.
    /// </summary>
    public sealed record MusicView(string Who, string Station, string Song, string State,
                                   bool CanToggle, string ToggleLabel, int Volume);

    private readonly SelectableTextBlock _who = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold };
    private readonly SelectableTextBlock _station = new() { TextWrapping = TextWrapping.Wrap };
    private readonly SelectableTextBlock _song = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _toggle = new() { MinWidth = 120 };
    /// <summary>
    /// The slider value is a double cast to int, so it is truncated: 37.6 shows "37%" and sends 37
    /// to the volume callback.
    /// </summary>
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 100, SmallChange = 5, LargeChange = 10, Width = 220 };
    private readonly TextBlock _volumeText = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 40 };
    private readonly Func<MusicView> _view;
    private bool _loading;  // setting the slider must not send an update back

    public MusicWindow(Func<MusicView> view, Action toggle, Action<int> volume) : base("Parcel music")
    {
        _view = view;
        _station.Foreground = _song.Foreground = Nc.DialogText;
        _who.Foreground = Nc.DialogText;
        _state.Foreground = Nc.DialogNote;
        Body.Children.Add(_who);
        Body.Children.Add(_station);
        Body.Children.Add(_song);
        Body.Children.Add(_state);

        _toggle.Click += (_, _) => toggle();
        // PropertyChanged fires for every slider property, so only changes to Value get past the
        // first check.
        _volume.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            _volumeText.Text = $"{(int)_volume.Value}%";
            if (!_loading) volume((int)_volume.Value);
        };

        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 90 };
        close.Click += (_, _) => Close();
        // Marking the key as handled keeps Escape or Ctrl+P from also reaching other handlers.
        // Ctrl+Shift+P is left alone.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.P && e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
                     !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { toggle(); e.Handled = true; }
        };

        Body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new TextBlock { Text = "Volume", Foreground = Nc.DialogText, VerticalAlignment = VerticalAlignment.Center },
                _volume,
                _volumeText,
            },
        });
        Body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { _toggle, close },
        });

        // The address itself is on About land, beside everything else the parcel has. This window
        // is only for playing it.
        Line("Ctrl+P plays or stops it from anywhere in MC. The stream's address is in About Land " +
             "(Ctrl+Shift+L), on the Sound tab.", Nc.DialogNote, false);

        // Filling the controls here means the window opens with current data. The _loading guard
        // inside Refresh keeps this first slider value from calling volume.
        Refresh();
        Opened += (_, _) => _toggle.Focus();
    }

    public void Refresh()
    {
        var v = _view();
        _who.Text = v.Who;
        _station.Text = v.Station;
        _station.IsVisible = v.Station.Length > 0;
        _song.Text = v.Song;
        _song.IsVisible = v.Song.Length > 0;
        _state.Text = v.State;
        _toggle.Content = v.ToggleLabel;
        _toggle.IsEnabled = v.CanToggle;
        // Assigning Value raises the change handler at once, and _loading makes it skip the
        // callback. If the new volume equals the slider's current value, no change event fires at
        // all, so the next lines set the label text directly.
        _loading = true;
        _volume.Value = v.Volume;
        _volumeText.Text = $"{v.Volume}%";
        _loading = false;
    }
}
