/*
 * Dialogs for group work and problem reports, each built on NcDialog: the constructor adds labels,
 * inputs and extra buttons, hides Cancel where only Close makes sense, and then calls AddButtons.
 * Dialogs that edit text keep their inputs in fields, and their OnOk copies the result into a
 * public property that the caller reads afterwards; NoticeDialog instead sets TakeAttachment
 * before it closes. GroupInfoDialog does no network work itself but calls the delegates it is
 * given, so the caller decides what each control changes. Send buttons that need valid input start
 * disabled and are re-enabled from TextChanged handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using LibreMetaverse;
using FenraLin.Net;

namespace FenraLin.UI
{
    // A read-only, two-column list inside a dialog, with the values selectable.
    internal class LinesDialog : NcDialog
    {
        /// <summary>
        /// Each pair becomes one auto-height row: the key goes in the 150-pixel first column in the
        /// Note colour, and the value goes in the second column, wrapped and selectable for
        /// copying. An empty list leaves an empty grid.
        /// </summary>
        public LinesDialog (string title, IReadOnlyList<(string Key, string Value)> lines) : base(title, 680)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };

            for (int i = 0; i < lines.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var label = new TextBlock { Text = lines[i].Key, Foreground = Note, Margin = new Avalonia.Thickness(0, 2) };
                var value = new SelectableTextBlock { Text = lines[i].Value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 2) };
                Grid.SetRow(label, i);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                grid.Children.Add(label);
                grid.Children.Add(value);
            }

            // The grid sits in a scroll viewer capped at 560, so a long list scrolls instead of
            // making the dialog taller.
            Add(new ScrollViewer { MaxHeight = 560, Content = grid });
            Cancel.IsVisible = false;

            AddButtons();
        }
    }

    // A notice from a group, and a dialog to write one.
    internal sealed class NoticeDialog : NcDialog
    {
        /// <summary>
        /// Stays false unless the Take attachment button closed the dialog; the caller reads it
        /// after the dialog returns.
        /// </summary>
        public bool TakeAttachment { get; private set; }

        private static Avalonia.Media.IBrush LinkBrush => Nc.DialogLink;

        private static Avalonia.Controls.Control WithMargin (Avalonia.Controls.Control c, Avalonia.Thickness t)
        {
            c.Margin = t;
            return c;
        }

        public NoticeDialog (GroupNoticeInfo n, string destination,
            Func<string, Task>? openLink = null) : base("Notice from " + n.GroupName, 720)
        {
            AddLabel(n.Subject, null).FontWeight = Avalonia.Media.FontWeight.Bold;
            AddLabel($"From {n.FromName}, {n.When:yyyy-MM-dd HH:mm}", Note);

            // The body scrolls once it passes 420 in height; its text and openLink are passed to
            // Links.Block.
            var body = new ScrollViewer { MaxHeight = 420, Content = WithMargin(Links.Block(n.Body, openLink, LinkBrush), new(0, 8)) };
            Add(body);

            if (n.HasAttachment)
            {
                AddLabel($"Attachment: {n.AttachmentName}. Taking it puts a copy in {destination}. "
                    + "(The grid keeps attachments for a limited time; old ones may no longer be available.)", Note);

                var take = new Avalonia.Controls.Button { Content = "Take attachment" };
                // The flag is set before Close, so it is already true when the caller checks the
                // outcome.
                take.Click += (_, _) => { TakeAttachment = true; Close(true); };
                Ok.Content = "Close";
                Cancel.IsVisible = false;
                AddButtons(take);
            }
            else
            {
                // Just Close.
                Ok.Content = "Close";
                Cancel.IsVisible = false;
                AddButtons();
            }
        }
    }

    internal sealed class ComposeNoticeDialog : NcDialog
    {
        /// <summary>
        /// Both texts come back trimmed, and a null Text reads as empty.
        /// </summary>
        public string Subject => (_subject.Text ?? "").Trim();
        public string Message => (_body.Text ?? "").Trim();

        private readonly TextBox _subject;
        private readonly TextBox _body;

        /// <summary>attachmentName is the item going with the notice, or null for none.</summary>
        public ComposeNoticeDialog (string groupName, string? attachmentName) : base("Notice to " + groupName, 700)
        {
            AddLabel("Subject:", null);
            // The subject is capped at 63 characters and the message at 511.
            _subject = Add(new TextBox { MaxLength = 63 });
            AddLabel("Message:", null);
            _body = Add(new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 240, MaxLength = 511 });
            AddLabel(attachmentName != null ? "Attached: " + attachmentName + "." : "No attachment (mark an item in the other panel to send one).", Note);
            AddLabel("Every member who takes notices gets it, and it stays in the group's notices.", Note);

            Ok.Content = "Send";
            // Enter in the message must add a line, not send.
            Ok.IsDefault = false;
            // A notice needs a subject, so Send starts disabled.
            Ok.IsEnabled = false;
            _subject.TextChanged += Changed;
            AddButtons();
            Opened += Shown;
        }

        /// <summary>
        /// Whitespace alone trims to empty, so a subject of only spaces leaves Send disabled.
        /// </summary>
        private void Changed (object? a, Avalonia.Controls.TextChangedEventArgs b) => Ok.IsEnabled = Subject.Length > 0;
        /// <summary>
        /// Focus goes to the subject on open, since that is the field that enables Send.
        /// </summary>
        private void Shown (object? a, EventArgs b) => _subject.Focus();
    }

    // Group profile.
    internal sealed class GroupInfoDialog : NcDialog
    {
        /// <summary>The chat modes as ChatHub names them, with what each means.</summary>
        private static readonly (string Mode, string Label)[] ChatModes =
        {
            ("quiet", "Quiet: a count in the tab, nothing raised"), ("loud", "Loud: every line raises the tab and a sound"),
            ("session", "Muted until you log out"), ("always", "Muted for good"),
        };

        /// <summary>
        /// What a member may do is offered as the actions given: a null manage, leave or join
        /// leaves its button out.
        /// </summary>
        public GroupInfoDialog (Group g, string founder, bool member, List<GroupTitle> titles, string chatMode,
            Func<string, Task> openLink, Action<UUID> wearTitle, Action<bool, bool> setNotices, Action<string> setChatMode,
            Action activate, Func<Task>? manage, Func<Task>? leave, Func<Task<bool>>? join) : base(g.Name, 720)
        {
            // Founder, joining terms and membership are rows of one grid built with AddRow.
            // Example: open enrollment with a fee of 10 shows "open, L$10", a fee of 0 shows
            // "open, free", and closed enrollment shows "by invitation".
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };
            AddRow("Founder", founder, grid);
            AddRow("Joining", g.OpenEnrollment ? (g.MembershipFee > 0 ? $"open, L${g.MembershipFee}" : "open, free") : "by invitation", grid);
            AddRow("You", member ? "a member" + (g.MemberTitle.Length > 0 ? ", titled " + g.MemberTitle : "") : "not a member", grid);
            Add(grid);
            AddLabel("Charter:", Note);
            Add(new ScrollViewer { MaxHeight = 220, Content = Links.Block(g.Charter ?? "", openLink, Nc.DialogLink) });

            // Buttons are collected here and passed to AddButtons at the end in the order Make
            // active, Manage, Leave, Join, each present only when its condition holds.
            var buttons = new List<Button>();
            if (member)
            {
                if (titles.Count > 0)
                {
                    AddLabel("Your title here:", null);
                    var title = Add(new ComboBox { ItemsSource = titles.Select(t => t.Title.Length > 0 ? t.Title : "(none)").ToList() });
                    // FindIndex gives -1 when no title is marked selected, and Math.Max turns that
                    // into 0, so the first title shows.
                    title.SelectedIndex = Math.Max(0, titles.FindIndex(t => t.Selected));
                    // The handler is attached after the initial selection, so opening the dialog
                    // does not call wearTitle.
                    title.SelectionChanged += (_, _) => { if (title.SelectedIndex >= 0) wearTitle(titles[title.SelectedIndex].RoleID); };
                }
                var notices = Add(new CheckBox { Content = "Receive its notices", IsChecked = g.AcceptNotices });
                var profile = Add(new CheckBox { Content = "Show it in my profile", IsChecked = g.ListInProfile });
                // Either box sends both current values together, so setNotices always gets the
                // full pair.
                notices.IsCheckedChanged += (_, _) => setNotices(notices.IsChecked == true, profile.IsChecked == true);
                profile.IsCheckedChanged += (_, _) => setNotices(notices.IsChecked == true, profile.IsChecked == true);
                AddLabel("Group chat:", null);
                var mode = Add(new ComboBox { ItemsSource = ChatModes.Select(m => m.Label).ToList() });
                // An unknown chatMode matches nothing and falls back to index 0, the quiet label.
                // Because the handler is attached afterwards, that fallback is only shown and is
                // not sent to setChatMode.
                mode.SelectedIndex = Math.Max(0, Array.FindIndex(ChatModes, m => m.Mode == chatMode));
                mode.SelectionChanged += (_, _) => { if (mode.SelectedIndex >= 0) setChatMode(ChatModes[mode.SelectedIndex].Mode); };

                var active = new Button { Content = "Make active" };
                active.Click += (_, _) => activate();
                buttons.Add(active);
            }
            if (manage != null)
            {
                var b = new Button { Content = "Manage…" };
                // Manage leaves this dialog open after its task ends.
                b.Click += async (_, _) => await manage();
                buttons.Add(b);
            }
            if (leave != null)
            {
                var b = new Button { Content = "Leave…" };
                // Leave closes the dialog with false once the leave task completes, whatever its
                // outcome.
                b.Click += async (_, _) => { await leave(); Close(false); };
                buttons.Add(b);
            }
            if (join != null)
            {
                var b = new Button { Content = g.OpenEnrollment && g.MembershipFee > 0 ? $"Join (L${g.MembershipFee})" : "Join" };
                // A failed join keeps the dialog open, still as a non-member.
                b.Click += async (_, _) => { if (await join()) Close(true); };
                buttons.Add(b);
            }
            Ok.Content = "Close";
            Cancel.IsVisible = false;
            AddButtons(buttons.ToArray());
        }

        private static void AddRow (string label, string value, Grid grid)
        {
            // The new row's index is the current row count, so rows appear in the order AddRow is
            // called.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var key = new TextBlock { Text = label, Foreground = Note, Margin = new Avalonia.Thickness(0, 2) };
            var val = new SelectableTextBlock { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 2) };
            Grid.SetRow(key, row);
            Grid.SetRow(val, row);
            Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
        }
    }

    internal sealed class GroupCharterDialog : NcDialog
    {
        /// <summary>
        /// Stays empty until OnOk runs, so a cancelled dialog leaves it empty.
        /// </summary>
        public string Charter { get; private set; } = "";
        private readonly TextBox _text;

        public GroupCharterDialog (string group, string charter) : base("Charter: " + group, 700)
        {
            AddLabel("The group's description, as everyone sees it in the group's profile:", null);
            // MaxLength 1023 matches the limit stated in the label below the box.
            _text = Add(new TextBox { Text = charter, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 280, MaxLength = 1023 });
            AddLabel("At most 1023 characters (the grid's limit).", Note);

            Ok.Content = "Save";
            // Ok is not the default button, so Enter adds a line to the charter instead of saving.
            Ok.IsDefault = false;

            AddButtons();

            Opened += (_, _) => _text.Focus();
        }

        // OnOk reads the final text when Save is pressed.
        protected override void OnOk () => Charter = _text.Text ?? "";
    }

    // Sends a bug report as IMs, with the running version and system; capped at eight IMs.
    internal sealed class BugReportImDialog : NcDialog
    {
        /// <summary>
        /// Holds the text as typed, not trimmed, and only OnOk sets it.
        /// </summary>
        public string Report { get; private set; } = "";
        private readonly TextBox _text;
        private readonly TextBlock _count;

        public BugReportImDialog (string from, string version, string system) : base("Report a problem in Second Life", 700)
        {
            AddLabel($"{from} sends this to Dana Roe as an IM, with your version and system: {version}, {system}. "
                + "She files it for Sam Doe and says thanks; she doesn't answer questions about it.", null);
            AddLabel("What you did, what happened, and what you expected:", null);
            _text = Add(new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 240 });
            _count = AddLabel("", Note);
            AddLabel("A crash log or screenshots don't fit in an IM: for those, use Help → Report a problem… (email).", Note);

            _text.TextChanged += (_, _) =>
            {
                string r = _text.Text ?? "";
                // Whitespace-only text counts as zero parts and BugReportIm.Parts is not called.
                // Example: if Parts returns 9, the label says 9 would be needed and Send stays
                // disabled; 1 shows "One IM." and 3 shows "3 IMs.".
                int parts = r.Trim().Length == 0 ? 0 : BugReportIm.Parts(r, version, system);
                _count.Text = parts == 0 ? "" : parts > 8
                    ? $"Too long for IMs ({parts} would be needed; at most 8)."
                    : parts == 1 ? "One IM." : $"{parts} IMs.";
                Ok.IsEnabled = parts > 0 && parts <= 8;
            };

            Ok.Content = "Send";
            Ok.IsDefault = false;
            // Send starts disabled because the text is empty, and stays so until TextChanged finds
            // 1 to 8 parts.
            Ok.IsEnabled = false;

            AddButtons();

            Opened += (_, _) => _text.Focus();
        }

        // OnOk reads the final text when Send is pressed.
        protected override void OnOk () => Report = _text.Text ?? "";
    }

    // A group role's name, title and description.
    internal sealed class GroupRoleDialog : NcDialog
    {
        /// <summary>
        /// Starts as the role passed in; OnOk writes the edited fields into it.
        /// </summary>
        public GroupRole Role { get; private set; }
        private readonly TextBox _name;
        private readonly TextBox _title;
        private readonly TextBox _desc;

        /// <summary>ownerless marks Everyone and the owners' role, whose names stay as they are.</summary>
        public GroupRoleDialog (GroupRole role, bool creating, bool ownerless)
            : base(creating ? "New role" : "Role " + (role.Name.Length > 0 ? role.Name : "Everyone"), 600)
        {
            Role = role;
            AddLabel("Name:", null);
            // For Everyone and the owners' role the name box is disabled, and the title box gets
            // focus on open instead.
            _name = Add(new TextBox { Text = role.Name, MaxLength = 20, IsEnabled = !ownerless });
            if (ownerless) AddLabel("Everyone and the owners' role keep their names.", Note);
            AddLabel("Title (shown over members' heads):", null);
            _title = Add(new TextBox { Text = role.Title, MaxLength = 20 });
            AddLabel("Description:", null);
            _desc = Add(new TextBox { Text = role.Description, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 120 });
            Ok.Content = creating ? "Create" : "Save";
            AddButtons();
            Opened += (_, _) => (ownerless ? _title : _name).Focus();
        }

        protected override void OnOk ()
        {
            // Name and title are trimmed and the description is kept as typed; the edited value is
            // then assigned back to Role, which is what the caller reads.
            GroupRole r = Role;
            r.Name = (_name.Text ?? "").Trim();
            r.Title = (_title.Text ?? "").Trim();
            r.Description = _desc.Text ?? "";
            Role = r;
        }
    }
}
