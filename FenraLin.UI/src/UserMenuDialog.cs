using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace FenraLin.UI;

/// <summary>A menu as a list: pick a line with Enter, a double-click or OK. <see cref="Choice"/>
/// is the key of the line picked.</summary>
internal sealed class UserMenuDialog : NcDialog
{
    private readonly ListBox _list;
    private readonly List<(string key, string label)> _actions;

    /// <summary>The picked line's key, or "" when none was.</summary>
    public string Choice { get; private set; } = "";

    public UserMenuDialog(List<(string key, string label)> actions, string title) : base(title, 560)
    {
        _actions = actions;
        _list = Add(new ListBox { ItemsSource = actions.Select(a => a.label).ToList(), SelectedIndex = 0, MaxHeight = 460 });
        _list.DoubleTapped += (_, _) => { OnOk(); Close(true); };
        _list.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter) { OnOk(); Close(true); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddButtons();
        Opened += (_, _) => _list.ContainerFromIndex(0)?.Focus();
    }

    protected override void OnOk() =>
        Choice = _list.SelectedIndex >= 0 ? _actions[_list.SelectedIndex].key : "";
}
