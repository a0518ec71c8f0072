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
        /// Commas, an "L$" mark and spaces are stripped before parsing; text that still isn't a
        /// whole number counts as 0, which leaves Pay disabled.
        /// </summary>
        public int Amount => int.TryParse((_amount.Text ?? "").Replace(",", "").Replace("L$", "").Trim(), out var v) ? v : 0;
        public string Reason => (_reason.Text ?? "").Trim();

        private void Update(bool balanceKnown)
        {
            var n = Amount;
            // With the balance unknown, any positive amount may be paid; only a known balance can
            // block it.
            var affordable = n > 0 && (!balanceKnown || n <= _balance);
            Ok.IsEnabled = affordable;
            Ok.Content = n > 0 ? "Pay " + MoneyText.Format(n) : "Pay";
            _after.Text = n <= 0 ? ""
                        : !balanceKnown ? ""
                        : n > _balance ? "That's more than your balance."
                        : "Balance afterwards: " + MoneyText.Format(_balance - n);
            // The warning colour shows only when the balance is known and the amount goes past it.
            _after.Foreground = n > _balance && balanceKnown ? Warning : Note;
        }
    }
}
