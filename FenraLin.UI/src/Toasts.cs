using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace FenraLin.UI
{
    //	This file:
    //		Pop-up notes in a corner of the window, for when a long operation is done while you're
    //		looking elsewhere: a title, some text, buttons (a × always, plus one that goes with the
    //		note — Undo, Stop — acted on the spot, no extra click). They fade away on their own
    //		(a setting picks how long, or makes them stay), and at most five show at a time.

    /// <summary>A stack of notes floating over the bottom of the window.</summary>
    internal sealed class Toasts
    {
        readonly StackPanel _stack = new() { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, MaxWidth = 480, Margin = new Thickness(8) };
        public Control Overlay => _stack; //	the window puts this over everything, anchored at the bottom-right
        /// <summary>
        /// Below 0 the timer is never set, so notes stay until closed or pushed out.
        /// </summary>
        public Func<int> Seconds { get; set; } = () => 0; //	the note's own time (0), how many seconds they stay, or below 0 to keep them

        public void Show(string title, string text, string? action = null, Action? onAction = null, int seconds = 25)
        {
            var body = new StackPanel { Spacing = 4 };
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, Foreground = Nc.Header, TextWrapping = TextWrapping.Wrap });
            if (text.Length > 0) body.Children.Add(new TextBlock { Text = text, Foreground = Nc.Folder, TextWrapping = TextWrapping.Wrap, MaxHeight = 80 });

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            Border? card = null;
            // The action button only appears when both a label and a handler are given.
            if (action != null && onAction != null)
            {
                var b = new Button { Content = action, Focusable = false };
                // The note is removed before the action runs, so an action that shows a new note
                // can't be pushed out by this one.
                b.Click += (_, _) => { Remove(card); onAction(); };
                row.Children.Add(b);
            }
            var x = new Button { Content = "×", Focusable = false };
            x.Click += (_, _) => Remove(card);
            row.Children.Add(x);
            body.Children.Add(row);

            var note = new Border { Background = Nc.Back, BorderBrush = Nc.Border, BorderThickness = new Thickness(1), Padding = new Thickness(10, 8), BoxShadow = BoxShadows.Parse("0 3 10 0 #A0000000"), Child = body };
            // card is assigned after the handlers are built, and the lambdas capture the variable,
            // so they see the note by the time they're clicked.
            card = note;
            TextElement.SetFontFamily(card, Nc.MonoFamily);
            TextElement.SetFontSize(card, 13);
            _stack.Children.Add(card);
            while (_stack.Children.Count > 5) _stack.Children.RemoveAt(0);

            int s = Seconds();
            // A setting of 0 means using the note's own seconds, so with the default of 25,
            // Seconds() = 0 gives 25 seconds and 10 gives 10.
            if (s >= 0) DispatcherTimer.RunOnce(() => Remove(card), TimeSpan.FromSeconds(s > 0 ? s : seconds));
        }

        /// <summary>
        /// Removing a note that's already gone, through a timer after ×, does nothing.
        /// </summary>
        void Remove(Control? c) { _stack.Children.Remove(c!); }
    }
}
