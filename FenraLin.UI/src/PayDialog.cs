/*
 * Builds a payment form whose OK button stays disabled unless the parsed amount is positive and,
 * when the balance is known, no more than that balance. Every edit to the amount re-runs Update,
 * which also relabels OK and shows either the balance left afterwards or a warning. The optional
 * quick-pay buttons only write their value into the amount box, which sets off the same update.
 * Amount and Reason are read live from the boxes rather than stored.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using FenraLin.Net;

namespace FenraLin.UI
{
    /// <summary>Amount, reason, and — once it's known — what's left afterwards.</summary>
    internal sealed class PayDialog : NcDialog
    {
        private readonly Avalonia.Controls.TextBox _amount;
        private readonly Avalonia.Controls.TextBox _reason;
        private readonly Avalonia.Controls.TextBlock _after;
        private readonly int _balance;

        /// <summary>
        /// Commas and "L$" are stripped before parsing, so "L$1,250" gives 1250. Anything
        /// unparsable, including a value too large for int, gives 0, which Update treats as no
        /// payment.
        /// </summary>
        public int Amount => int.TryParse((_amount.Text ?? "").Replace(",", "").Replace("L$", "").Trim(), out var v) ? v : 0;
        public string Reason => (_reason.Text ?? "").Trim();

        /// <summary>avatar pays name; buttons are an object's quick-pay amounts.</summary>
        public PayDialog(string avatar, string name, int balance, bool balanceKnown, int amount, string reason, int[]? buttons = null)
            : base("Pay " + name, 520)
        {
            _balance = balance;
            AddLabel(avatar + " pays " + name + "." + (balanceKnown ? " Balance: " + MoneyText.Format(balance) + "." : ""));
            AddLabel("Amount (L$):");
            _amount = Add(new Avalonia.Controls.TextBox { Text = amount > 0 ? amount.ToString() : "" });
            if (buttons is { Length: > 0 })
            {
                var quick = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                foreach (var b in buttons)
                {
                    var button = new Avalonia.Controls.Button { Content = MoneyText.Format(b) };
                    // Setting Text raises TextChanged, so a quick-pay click re-validates exactly
                    // like typing.
                    button.Click += (_, _) => _amount.Text = b.ToString();
                    quick.Children.Add(button);
                }
                Add(quick);
            }
            AddLabel("Reason (optional):");
            _reason = Add(new Avalonia.Controls.TextBox { Text = reason });
            _after = AddLabel("", Note);
            _amount.TextChanged += (_, _) => Update(balanceKnown);
            AddButtons();
            // The initial amount was set before the TextChanged handler was attached, so this
            // first call is needed to set the button and note.
            Update(balanceKnown);
            Opened += (_, _) => { _amount.Focus(); _amount.SelectAll(); };
        }

        private void Update(bool balanceKnown)
        {
            var n = Amount;
            var affordable = n > 0 && (!balanceKnown || n <= _balance);
            Ok.IsEnabled = affordable;
            Ok.Content = n > 0 ? "Pay " + MoneyText.Format(n) : "Pay";
            _after.Text = n <= 0 ? ""
                        : !balanceKnown ? ""
                        : n > _balance ? "That's more than your balance."
                        : "Balance afterwards: " + MoneyText.Format(_balance - n);
            // For example, with a balance of 100 and an amount of 150, the warning colour shows
            // and OK is disabled. With an amount of 60 the note reads L$40 left.
            _after.Foreground = n > _balance && balanceKnown ? Warning : Note;
        }
    }
}
