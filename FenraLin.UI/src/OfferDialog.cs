/*
 * Shows one incoming offer as a fixed-width window and records the user's answer in Choice. The
 * constructor builds everything at once: the offer's kind picks the title, the body text and the
 * accept button's label, and the optional second folder decides whether a second accept button
 * appears. Each button stores its OfferChoice and closes the window, so the answer is read from
 * Choice, not from a dialog result. Closing by any other route leaves Choice at Ignore.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// An inventory offer that asks rather than filing itself: accept into the default
/// folder, take it somewhere else, or decline.
/// </summary>
internal sealed class OfferDialog : Window
{
    /// <summary>What the user chose, or Ignore (later) if they closed without choosing.</summary>
    public OfferChoice Choice { get; private set; } = OfferChoice.Ignore;

    /// <summary>
    /// here is the other panel's folder; when it is null, the inventory texts leave out the "(or to
    /// ...)" part and no AcceptHere button is offered.
    /// </summary>
    public OfferDialog(Offer o, string defaultFolder, string? here)
    {
        // Kinds not listed here, including all three inventory kinds, fall through to "Inventory
        // offer".
        Title = o.Kind switch
        {
            OfferKind.Teleport => "Teleport offer",
            OfferKind.TeleportRequest => "Teleport request",
            OfferKind.GroupInvite => "Group invitation",
            OfferKind.Friendship => "Friendship offer",
            _ => "Inventory offer",
        };

        Width = 600;
        // Width stays at 600 while the height follows the wrapped text, so a long message makes
        // the window taller, never wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Nc.DialogBack;
        Foreground = Nc.DialogText;
        FontFamily = Nc.MonoFamily;
        FontSize = 13;

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = o.Title, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });

        // A message is appended only when it is non-empty. For a group invite, Fee 0 gives
        // "Joining is free." and Fee 250 gives "Joining costs L$250.". Friendship has no arm of
        // its own and uses the last one.
        string text = o.Kind switch
        {
            OfferKind.Teleport => $"From {o.FromName}, {o.Received:HH:mm}." +
                                  (o.Message.Length > 0 ? "\n\n\"" + o.Message + "\"" : ""),
            OfferKind.TeleportRequest => $"{o.FromName} would like to come to you ({o.Received:HH:mm}). Accepting " +
                                         $"sends them a teleport offer." +
                                         (o.Message.Length > 0 ? "\n\n\"" + o.Message + "\"" : ""),
            OfferKind.Inventory => $"From {o.FromName}, {o.Received:HH:mm}. Accepted, it goes to {defaultFolder}" +
                                     (here is not null ? " (or to " + here + ")." : ".") +
                                     "\nDeclined, the grid moves it to your Trash.",
            OfferKind.ObjectInventory => $"From the object \"{o.FromName}\", {o.Received:HH:mm}. Accepted, it goes to {defaultFolder}" +
                                (here is not null ? " (or to " + here + ")." : "."),
            OfferKind.NoticeAttachment => $"Attached to a notice in {o.FromName}. Accepted, a copy goes to {defaultFolder}" +
                                       (here is not null ? " (or to " + here + ")." : "."),
            OfferKind.GroupInvite => (o.Message.Length > 0 ? o.Message + "\n\n" : "") +
                               (o.Fee > 0 ? $"Joining costs L${o.Fee}." : "Joining is free."),
            _ => $"From {o.FromName}." + (o.Message.Length > 0 ? "\n\n\"" + o.Message + "\"" : ""),
        };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    Margin = new Avalonia.Thickness(0, 10, 0, 0) };

        // Must agree with the fee text above: Fee 250 gives "Join (L$250)", while Fee 0 gives
        // plain "Join".
        string acceptLabel = o.Kind switch
        {
            OfferKind.Teleport => "Teleport",
            OfferKind.TeleportRequest => "Send teleport offer",
            OfferKind.GroupInvite => o.Fee > 0 ? $"Join (L${o.Fee})" : "Join",
            OfferKind.Friendship => "Accept",
            _ => "Accept",
        };

        // Each call captures its own c, so every button reports its own choice even though they
        // share one handler shape.
        void Add(string label, OfferChoice c, bool isDefault = false)
        {
            var b = new Button { Content = label, MinWidth = 90, IsDefault = isDefault };
            b.Click += (_, _) => { Choice = c; Close(); };
            row.Children.Add(b);
        }

        // Added first and marked IsDefault, so Enter accepts into the default folder.
        Add(acceptLabel, OfferChoice.AcceptDefault, true);

        // Needs both a second folder and one of the three inventory kinds; a teleport or group
        // offer never gets this button, even when here is set.
        if (here is not null && (o.Kind is OfferKind.Inventory or OfferKind.ObjectInventory or OfferKind.NoticeAttachment))
            Add("Accept into the other panel's folder", OfferChoice.AcceptHere);

        Add("Decline", OfferChoice.Decline);

        // Later is the cancel button, so Escape gives the same result as closing the window:
        // Choice stays Ignore, its initial value, and the offer is left for another time.
        var later = new Button { Content = "Later", MinWidth = 90, IsCancel = true };
        later.Click += (_, _) => { Choice = OfferChoice.Ignore; Close(); };
        row.Children.Add(later);

        panel.Children.Add(row);
        Content = new Border { Padding = new Avalonia.Thickness(16), Child = panel };
    }
}

/// <summary>The answer to an offer: accept into the default folder or into the other panel's folder,
/// decline, or leave it open for later.</summary>
internal enum OfferChoice { AcceptDefault, AcceptHere, Decline, Ignore }
