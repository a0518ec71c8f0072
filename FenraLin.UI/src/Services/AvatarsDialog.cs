/*
 * Lists the rows for the logged-in avatars and records which row was chosen and what to do with
 * it, for the caller to read after the dialog closes. Ok, Enter and double-tap give "show", and
 * the Chat and Log out buttons give "chat" and "logout". Each of these also stores the selected
 * index.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;

namespace FenraLin.UI;

/// Avatars logged in here: one list to switch by, and how to get rid of one or chat with
/// one.
internal sealed class AvatarsDialog : NcDialog
{
    private readonly ListBox _list;

    /// "show", "chat", "logout", or "" when closed any other way.
    public string Choice { get; private set; } = "";
    /// <summary>
    /// Stays -1 unless OnOk or Pick ran.
    /// </summary>
    public int Index { get; private set; } = -1;

    public AvatarsDialog(IReadOnlyList<string> rows, int current)
        : base("Avatars logged in", 780)
    {
        AddLabel(rows.Count == 1 ? "One avatar is logged in here:"
            : $"{rows.Count} avatars are logged in here:");
        // A current of -1 or less selects the first row.
        _list = Add(new ListBox
        {
            ItemsSource = rows,
            SelectedIndex = Math.Max(0, current),
            MaxHeight = 360,
        });
        _list.DoubleTapped += (_, _) => Pick("show");
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Pick("show"); e.Handled = true; }
        };
        AddLabel("Enter shows the avatar in this panel. Unread counts IMs, conferences "
            + "and groups set to speak up.", Note);
        Ok.Content = "Show here";
        var chat = new Button { Content = "Chat", MinWidth = 90 };
        chat.Click += (_, _) => Pick("chat");
        var logout = new Button { Content = "Log out", MinWidth = 90 };
        logout.Click += (_, _) => Pick("logout");
        Cancel.Content = "Close";
        AddButtons(chat, logout);
        Opened += (_, _) => _list.Focus();
    }

    protected override void OnOk()
    {
        Choice = "show";
        Index = _list.SelectedIndex;
    }

    private void Pick(string what)
    {
        Choice = what;
        Index = _list.SelectedIndex;
        // Sets Choice and Index before closing, so the caller sees them once the dialog returns
        // true.
        Close(true);
    }
}
