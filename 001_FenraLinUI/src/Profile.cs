using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using LibreMetaverse;
using FenraLin.Core;
using FenraLin.Net;

namespace FenraLin.UI
{
    // A read-only, two-column list inside a dialog, with the values selectable.
    internal sealed class LinesDialog : NcDialog
    {
        public LinesDialog (string title, IReadOnlyList<(string Key, string Value)> lines) : base(title, 680)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };

            for (int i = 0; i < lines.Count; i++)
            {
                // Every pair gets its own Auto row; the label's row and column stay at their
                // defaults of row 0 and column 0 unless set, so both cells need a row and only the
                // value needs column 1.
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var label = new TextBlock { Text = lines[i].Key, Foreground = Note, Margin = new Avalonia.Thickness(0, 2) };
                var value = new SelectableTextBlock { Text = lines[i].Value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 2) };
                Grid.SetRow(label, i);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                grid.Children.Add(label);
                grid.Children.Add(value);
            }

            Add(new ScrollViewer { MaxHeight = 560, Content = grid });
            // A read-only list has nothing to cancel, so only the OK button is left.
            Cancel.IsVisible = false;

            AddButtons();
        }
    }

    // A notice from a group, and a dialog to write one.
    internal sealed class NoticeDialog : NcDialog
    {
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

            var body = new ScrollViewer { MaxHeight = 420, Content = WithMargin(Links.Block(n.Body, openLink, LinkBrush), new(0, 8)) };
            Add(body);

            if (n.HasAttachment)
            {
                AddLabel($"Attachment: {n.AttachmentName}. Taking it puts a copy in {destination}. "
                    + "(The grid keeps attachments for a limited time; old ones may no longer be available.)", Note);

                var take = new Avalonia.Controls.Button { Content = "Take attachment" };
                // Closing with true records the choice; the caller checks TakeAttachment to tell
                // this apart from a plain Close, which leaves it false.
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
        public string Subject => (_subject.Text ?? "").Trim();
        public string Message => (_body.Text ?? "").Trim();

        private readonly TextBox _subject;
        private readonly TextBox _body;

        private void Changed (object? a, Avalonia.Controls.TextChangedEventArgs b) => Ok.IsEnabled = Subject.Length > 0;
        private void Shown (object? a, EventArgs b) => _subject.Focus();
    }

    // Group profile.
    internal sealed class GroupInfoDialog : NcDialog
    {
        private static void AddRow (string label, string value, Grid grid)
        {
            // The new row's index is the row count before adding, so each call appends one line
            // below the earlier ones.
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
        public string Charter { get; private set; } = "";
        private readonly TextBox _text;

        public GroupCharterDialog (string group, string charter) : base("Charter: " + group, 700)
        {
            AddLabel("The group's description, as everyone sees it in the group's profile:", null);
            // MaxLength stops typing at 1023 characters, the same limit the note below states.
            _text = Add(new TextBox { Text = charter, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 280, MaxLength = 1023 });
            AddLabel("At most 1023 characters (the grid's limit).", Note);

            Ok.Content = "Save";
            // Not the default button, because Enter inside the multi-line box must add a line, not
            // save.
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
                // Text that is all whitespace counts as zero IMs, so Send stays disabled.
                int parts = r.Trim().Length == 0 ? 0 : BugReportIm.Parts(r, version, system);
                _count.Text = parts == 0 ? "" : parts > 8
                    ? $"Too long for IMs ({parts} would be needed; at most 8)."
                    : parts == 1 ? "One IM." : $"{parts} IMs.";
                // Send is allowed only for one to eight IMs; the count includes the version and
                // system text, so a report near the limit can need one more IM than its own length
                // suggests.
                Ok.IsEnabled = parts > 0 && parts <= 8;
            };

            Ok.Content = "Send";
            Ok.IsDefault = false;
            // Disabled at the start because the box opens empty; the TextChanged handler turns it
            // on.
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
        public GroupRole Role { get; private set; }
        private readonly TextBox _name;
        private readonly TextBox _title;
        private readonly TextBox _desc;

        protected override void OnOk ()
        {
            // The role is copied, changed and assigned back; this keeps the update correct whether
            // GroupRole is a struct or a class.
            GroupRole r = Role;
            r.Name = (_name.Text ?? "").Trim();
            r.Title = (_title.Text ?? "").Trim();
            // Name and title are trimmed, but the description is stored as typed so its line
            // breaks and spacing stay.
            r.Description = _desc.Text ?? "";
            Role = r;
        }
    }
}
