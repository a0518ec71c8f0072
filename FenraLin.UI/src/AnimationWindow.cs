using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using FenraLin.Model;
using System;
using System.Threading.Tasks;

namespace FenraLin.UI;

/// <summary>
/// Play an animation from the inventory on your avatar in the world.
///
/// "Play in world" asks for the animation to start and "Stop" asks for it to stop; the state line
/// shows whether it is playing. An animation started from this window is stopped again when the
/// window closes, as long as you are still logged in.
/// <para/>
/// An animation you can't modify is shown read-only: its name and description can't be changed.
/// </summary>
internal sealed class AnimationWindow : ScriptPromptWindow
{
    const int MaxName = 63;
    const int MaxDesc = 127;

    readonly InvItem _item;
    readonly TextBox _name, _desc;
    readonly Button _play, _stop, _save;
    readonly TextBlock _state;
    readonly Func<bool> _online, _playing;

    /// <summary>
    /// Whether Play was pressed last in this session, so that closing the window stops the animation.
    /// </summary>
    bool _started;
    string _savedName, _savedDesc;

    public AnimationWindow(InvItem item, string pendingName, string pendingDesc,
        string toWhom, Func<bool> online, Func<bool> playing,
        Action<bool> play, Func<string, string, Task> save)
        : base("Animation")
    {
        _item = item;
        _online = online;
        _playing = playing;

        _play = new Button { Content = "Play in world", MinWidth = 120 };
        _stop = new Button { Content = "Stop", MinWidth = 90 };
        _save = new Button { Content = "Save", MinWidth = 90, IsEnabled = false };
        _state = new TextBlock { Foreground = Nc.DialogNote };

        Title = "Animation: " + pendingName;
        Line(pendingName + toWhom, null, bold: true);

        var editable = item.CanModify;
        Body.Children.Add(new TextBlock { Text = "Name", Foreground = Nc.DialogNote, Margin = new Thickness(0, 4, 0, 0) });
        _name = new TextBox { Text = pendingName, MaxLength = MaxName, IsReadOnly = !editable };
        Body.Children.Add(_name);

        Body.Children.Add(new TextBlock { Text = "Description", Foreground = Nc.DialogNote });
        // The "(No Description)" placeholder is shown as an empty box, so saving without touching
        // it sends an empty description instead of the placeholder text.
        _desc = new TextBox { Text = pendingDesc == "(No Description)" ? "" : pendingDesc,
            MaxLength = MaxDesc, IsReadOnly = !editable };
        // The baseline is taken after the placeholder swap, so an untouched window starts with
        // Save off.
        _savedName = _name.Text ?? "";
        _savedDesc = _desc.Text ?? "";
        Body.Children.Add(_desc);

        if (!editable)
            Line("You can't modify this animation, so its name and description stay as they are.",
                Nc.DialogNote);

        Body.Children.Add(_state);

        _name.TextChanged += (_, _) => Changed();
        _desc.TextChanged += (_, _) => Changed();

        // Starting and stopping are separate requests, not a toggle.
        _play.Click += (_, _) => { play(true); _started = true; UpdateState(); };
        _stop.Click += (_, _) => { play(false); _started = false; UpdateState(); };

        // Save stays disabled while the request runs, so a second click can't send it twice.
        // Afterwards Changed() compares against the new saved values and keeps it off until the
        // text differs again.
        _save.Click += async (_, _) =>
        {
            _save.IsEnabled = false;
            await save((_name.Text ?? "").Trim(), _desc.Text ?? "");
            Title = "Animation: " + (_name.Text ?? "").Trim();
            // The baseline is the trimmed name that was sent, so a name saved from "Dance "
            // compares equal to "Dance" and doesn't re-enable Save.
            _savedName = (_name.Text ?? "").Trim();
            _savedDesc = _desc.Text ?? "";
            Changed();
        };

        var eg = new Button { Content = "Close", IsCancel = true, MinWidth = 90 };
        eg.Click += (_, _) => Close();
        Closed += (_, _) =>
        {
            // The stop request goes out only if Play was the last button pressed and the session
            // is still online, so closing after Stop, or after logging out, sends nothing.
            if (_started && _online())
                play(false);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };

        Body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { _play, _stop, new Panel { Width = 12 }, _save, eg },
        });

        // Sets the buttons and state line once before the window shows, since nothing else does
        // until Play, Stop or Refresh.
        UpdateState();
        Opened += (_, _) => _play.Focus();
    }

    void Changed()
    {
        // Save needs modify rights, a name that isn't blank after trimming, and a change from the
        // last save. Trailing spaces alone don't count as a name change, but any change to the
        // description does.
        _save.IsEnabled = _item.CanModify
            && (_name.Text ?? "").Trim().Length > 0
            && ((_name.Text ?? "").Trim() != _savedName.Trim()
                || (_desc.Text ?? "") != _savedDesc);
    }

    /// <summary>
    /// Re-judge the buttons. No play without a world to play in, and none without the animation's
    /// asset UUID (a zero AssetId means the grid gave only the item). The status line says whether
    /// the animation is playing now.
    /// </summary>
    public void UpdateState()
    {
        var on = _online();
        var noId = _item.AssetId == LibreMetaverse.UUID.Zero;
        _play.IsEnabled = on && !noId;
        _stop.IsEnabled = on && !noId;
        _state.Text = !on ? "Log in to play it."
            : noId ? "The grid doesn't say which animation this is, so it can't be played from here."
            : _playing()
                ? "Playing on your avatar: everyone nearby sees it."
                : "Not playing.";
    }

    /// <summary>
    /// Posts to the UI thread, so callers on other threads can ask for the state to be re-judged.
    /// </summary>
    public void Refresh()
    {
        Dispatcher.UIThread.Post(UpdateState);
    }

    public void Open(Window owner) => Show(owner);
}
