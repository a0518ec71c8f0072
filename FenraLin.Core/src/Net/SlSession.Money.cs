using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Net;

// ─── L$: payments, what the grid says about them, and its alerts ──
public sealed partial class SlSession : IDisposable
{
    /// <summary>A message from the grid for the user (a refused purchase, a region restart, …).</summary>
    public event Action<string>? GridAlert;

    /// <summary>The words of a grid alert worth showing; null for an empty one.</summary>
    static string? AlertText(string message, string notificationId, OSD? extra)
    {
        // Alerts the grid only names, with no text of their own, are shown by that name.
        var text = message.Trim();
        if (text.Length == 0) text = notificationId.Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>Why a purchase was refused, when a grid alert says so; null for any other alert.</summary>
    static string? NoTransactionReason(string alert)
    {
        var a = alert.Trim().TrimEnd('.');
        if (a.Contains("insufficient funds", StringComparison.OrdinalIgnoreCase)
            || a.Contains("enough L$", StringComparison.OrdinalIgnoreCase)
            || a.Contains("enough money", StringComparison.OrdinalIgnoreCase))
            return "you don't have enough L$";
        if (a.Contains("not for sale", StringComparison.OrdinalIgnoreCase)) return "it isn't for sale any more";
        if (a.StartsWith("Cannot buy", StringComparison.OrdinalIgnoreCase) || a.StartsWith("Unable to buy", StringComparison.OrdinalIgnoreCase)
            || a.Contains("can't buy", StringComparison.OrdinalIgnoreCase) || a.Contains("price", StringComparison.OrdinalIgnoreCase) && a.Contains("changed", StringComparison.OrdinalIgnoreCase))
            return a;
        return null;
    }

    /// <summary>A transaction the grid reports: told to <see cref="MoneyMoved"/>, and the answer to
    /// a payment being waited for, once the other party's name is known.</summary>
    private async void OnMoney(object? sender, MoneyBalanceReplyEventArgs e)
    {
        var info = e.TransactionInfo;
        // A plain balance answer carries no transaction.
        if (info is null || info.SourceID == UUID.Zero && info.DestID == UUID.Zero && info.Amount == 0)
        {
            if (!e.Success) _payment?.TrySetResult(new MoneyTransaction(DateTime.Now, 0, UUID.Zero, false, "", "transaction", "",
                e.Description ?? "", e.Balance, false));
            return;
        }
        bool outgoing = info.SourceID == AgentId;
        var other = outgoing ? info.DestID : info.SourceID;
        var otherGroup = outgoing ? info.IsDestGroup : info.IsSourceGroup;
        var t = new MoneyTransaction(DateTime.Now, outgoing ? -info.Amount : info.Amount, other, otherGroup,
            await NameAsync(other, otherGroup) ?? "", MoneyText.Kind(info.TransactionType),
            info.ItemDescription ?? "", e.Description ?? "", e.Balance, e.Success);
        // An object payment names the object's owner, so it is matched by its type and amount.
        if (outgoing && _payment is { } waiting
            && (_paymentTo != UUID.Zero && other == _paymentTo
                || _paymentToObject != UUID.Zero && info.TransactionType == (int)MoneyTransactionType.PayObject && info.Amount == _paymentToObjectAmount))
            waiting.TrySetResult(t);
        MoneyMoved?.Invoke(t);
    }

    /// <summary>Pay someone; the grid's answer, or null when none came within 20 seconds (the
    /// money may still have gone).</summary>
    public async Task<MoneyTransaction?> PayAsync(UUID who, int amount, string reason, CancellationToken ct = default)
    {
        var done = new TaskCompletionSource<MoneyTransaction>(TaskCreationOptions.RunContinuationsAsynchronously);
        // One payment is waited for at a time; a second one takes over the wait.
        _payment = done; _paymentTo = who; _paymentToObject = UUID.Zero;
        try
        {
            Client.Self.GiveAvatarMoney(who, amount, reason);
            return await Task.WhenAny(done.Task, Task.Delay(20000, ct)).ConfigureAwait(false) == done.Task ? done.Task.Result : null;
        }
        finally { Interlocked.CompareExchange(ref _payment, null, done); }
    }

    /// <summary>Pay an object what it takes. The grid's answer, or why not; both null when no
    /// answer came within 20 seconds.</summary>
    public async Task<(MoneyTransaction? Result, string? Why)> PayObjectAsync(NearObject o, int amount, CancellationToken ct = default)
    {
        if (WhyNoBuy() is { } why) return (null, why);
        if (!o.Payable) return (null, "it doesn't take payments");
        if (Rlv.CheckPay(o.OwnerId) is { } rlv) return (null, rlv + " (RLV)");
        if (BalanceKnown && amount > Balance) return (null, $"that's more than your balance of {MoneyText.Format(Balance)}");
        // -1 hides a price: an object hiding its field and every button takes nothing, and one
        // hiding only the field takes just its buttons' amounts.
        if (await PayPricesAsync(o.Id, ct).ConfigureAwait(false) is { def: -1, buttons: var buttons })
        {
            var offered = buttons.Where(b => b > 0).ToList();
            if (offered.Count == 0) return (null, "it takes no payments now");
            if (!offered.Contains(amount))
                return (null, "it only takes " + string.Join(", ", offered.Select(MoneyText.Format)));
        }
        var done = new TaskCompletionSource<MoneyTransaction>(TaskCreationOptions.RunContinuationsAsynchronously);
        _payment = done; _paymentTo = UUID.Zero; _paymentToObject = o.Id; _paymentToObjectAmount = amount;
        try
        {
            Client.Self.GiveObjectMoney(o.Id, amount, o.Name);
            return (await Task.WhenAny(done.Task, Task.Delay(20000, ct)).ConfigureAwait(false) == done.Task ? done.Task.Result : null, null);
        }
        finally { Interlocked.CompareExchange(ref _payment, null, done); }
    }
}
