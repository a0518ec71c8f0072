using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>A little window asking the user about a script in-world: an object that
/// spoke to us with menu buttons, or that wants some permissions. The answer comes back
/// through a callback; closing the window counts as ignoring it.</summary>
internal abstract class ScriptPromptWindow : Window
{
	/// <summary>
	/// Children appear in the order they are added, so each subclass's order of Line calls is the
	/// order shown on screen.
	/// </summary>
	protected readonly StackPanel Body;

	protected ScriptPromptWindow(string title)
	{
		Body = new StackPanel { Spacing = 6 };
		Title = title;
		Width = 480;
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		ShowInTaskbar = true;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = Nc.DialogBack;
		Foreground = Nc.DialogText;
		FontFamily = Nc.MonoFamily;
		FontSize = 13;
		Content = new Border { Padding = new Thickness(16), Child = Body };
	}

	/// <summary>
	/// A null colour falls back to the dialog text colour. The text is selectable so the user can
	/// copy it.
	/// </summary>
	protected void Line(string text, IBrush? color = null, bool bold = false)
		=> Body.Children.Add(new SelectableTextBlock
		{
			Text = text,
			TextWrapping = TextWrapping.Wrap,
			Foreground = color ?? Nc.DialogText,
			FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
		});
}

/// <summary>What it looks like when an object writes to us with a menu: the object name,
/// who owns it, the message and a button per option, or a text box if it asked for one.
/// Answering sends the button (or the text) back.</summary>
internal sealed class ScriptMenuWindow : ScriptPromptWindow
{
	public ScriptMenuWindow(ScriptMenu menu, string toWhom, Action<int, string> answer) : base(menu.ObjectName)
	{
		// toWhom is joined straight onto the name, with no separator added here.
		Line(menu.ObjectName + toWhom, Nc.DialogText, bold: true);
		// While the owner's name is still empty, the owner's id is shown instead.
		Line("owned by " + (menu.OwnerName.Length > 0 ? menu.OwnerName : menu.OwnerId.ToString()), Nc.DialogNote);
		if (menu.Message.Length > 0) Line(menu.Message);

		var ignore = new Button { Content = "Ignore", IsCancel = true, MinWidth = 90 };
		ignore.Click += (_, _) => Close();
		var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };

		if (menu.IsTextBox)
		{
			// No choices at all: just a window asking a question, the answer goes in the
			// box.
			var box = new TextBox { AcceptsReturn = false, Margin = new Thickness(0, 6, 0, 0) };
			var send = new Button { Content = "Send", IsDefault = true, MinWidth = 90 };
			// A text box reply is always sent as index 0. A null Text is sent as an empty string.
			send.Click += (_, _) => { answer(0, box.Text ?? ""); Close(); };
			Body.Children.Add(box);
			bar.Children.Add(send);
			Opened += (_, _) => { box.Focus(); };
		}
		else
		{
			// With five buttons the chunks are [0,1,2] and [3,4]. Reversed, the grid reads 3 4 _
			// on top and 0 1 2 below.
			var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
			// Laid out bottom row first and numbered left to right, the way a keypad does;
			// the last button gets the focus.
			foreach (var row in menu.Buttons.Select((label, i) => (label, i)).Chunk(3).Reverse())
			{
				foreach (var (label, i) in row)
				{
					var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2) };
					// The callback gets the button's original index in menu.Buttons, not its place
					// in the grid.
					b.Click += (_, _) => { answer(i, label); Close(); };
					grid.Children.Add(b);
				}
				// Blank panels fill a short chunk to three cells, so the next chunk starts on its
				// own row.
				for (var pad = row.Length; pad < 3; pad++) grid.Children.Add(new Panel());
			}
			Body.Children.Add(grid);
			// OfType skips the padding panels. The last button added is the last of the first
			// chunk. With no buttons at all, Ignore gets the focus.
			Opened += (_, _) => { (grid.Children.OfType<Button>().LastOrDefault() ?? ignore).Focus(); };
		}

		bar.Children.Add(ignore);
		Body.Children.Add(bar);

		// Escape closes the window like Ignore does, and nothing is sent back.
		KeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape) { Close(); e.Handled = true; }
		};
	}
}

/// <summary>An object asking for the right to animate us, take money and so on: its name
/// and owner, what it wants, and Allow or Deny.</summary>
internal sealed class ScriptPermissionWindow : ScriptPromptWindow
{
	/// <summary>
	/// Ensures answer runs only once. Allow or Deny call Close, and Closed then fires as well.
	/// </summary>
	private bool _answered;

	public ScriptPermissionWindow(ScriptPermissionAsk ask, string toWhom, Action<ScriptPermission> answer)
		: base("Permission request")
	{
		Line(ask.ObjectName + toWhom, Nc.DialogText, bold: true);
		Line("owned by " + (ask.OwnerName.Length > 0 ? ask.OwnerName : "someone") + ", would like to:", Nc.DialogNote);
		// Any line mentioning L$ is shown bold in the warning colour.
		foreach (var q in ScriptPermissionAsk.Describe(ask.Questions)) Line("  • " + q, q.Contains("L$") ? Nc.DialogWarning : null, bold: q.Contains("L$"));
		if ((ask.Questions & ScriptPermission.Debit) != 0) Line("Only allow taking L$ if you trust this object: it can then take money without asking again.", Nc.DialogWarning);

		void Answer(ScriptPermission granted)
		{
			if (_answered) return;
			_answered = true;
			answer(granted);
		}
		var allow = new Button { Content = "Allow", MinWidth = 90 };
		var deny = new Button { Content = "Deny", IsDefault = true, IsCancel = true, MinWidth = 90 };
		// A window closed another way is read as a deny.
		allow.Click += (_, _) => { Answer(ask.Questions); Close(); };
		deny.Click += (_, _) => { Answer(0); Close(); };
		// This runs after every close, including Allow and Deny. The _answered flag stops it from
		// turning an Allow into a second, deny answer.
		Closed += (_, _) => Answer(0);

		Body.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 10, 0, 0),
			Children = { allow, deny },
		});
		// Deny gets the focus and is the default, so pressing Enter denies.
		Opened += (_, _) => deny.Focus();
	}
}
