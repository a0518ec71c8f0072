/*
 * Turns the grid's money events into readable text and appends each one as a line to a per-avatar
 * file. MoneyTransaction carries one event. MoneyText turns the grid's numeric type into a word
 * and formats signed L$ amounts. MoneyLog.Write builds a line with those helpers and appends it
 * under a lock. I/O and permission errors are dropped, so a failed write loses the line without
 * stopping the caller.
 */
using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>One L$ event as the grid reported it. Amount is signed from this
///     avatar's point of view: minus means money left you.</summary>
public sealed record MoneyTransaction(DateTime When, int Amount, UUID OtherId, bool OtherIsGroup, string OtherName, string Kind, string What, string GridText, int BalanceAfter, bool Success);

/// <summary>Words for the MoneyTransactionType numbers the grid sends, and the
///     L$ formatting the log uses.</summary>
public static class MoneyText
{
    /// <summary>
    /// Numbers with no listed case fall to the last arm, which prints the enum member's name, or
    /// the bare number when the enum defines no member for it.
    /// </summary>
    public static string Kind(int type) => (MoneyTransactionType)type switch
    {
        MoneyTransactionType.Gift => "payment",
        MoneyTransactionType.ObjectSale => "object sale",
        MoneyTransactionType.InventorySale => "item sale",
        MoneyTransactionType.PayObject => "paid an object",
        MoneyTransactionType.ObjectPays => "an object paid",
        MoneyTransactionType.LandSale => "land sale",
        MoneyTransactionType.LandPassSale => "land pass",
        MoneyTransactionType.RefundPurchase => "refund",
        MoneyTransactionType.UploadCharge => "upload fee",
        MoneyTransactionType.GroupCreate => "group creation fee",
        MoneyTransactionType.GroupJoin => "group joining fee",
        MoneyTransactionType.GroupDividend => "group dividend",
        MoneyTransactionType.GroupLiability => "group liability",
        MoneyTransactionType.GroupMembershipDues => "group dues",
        MoneyTransactionType.ClassifiedCharge or MoneyTransactionType.ClassifiedRenew => "classified ad",
        MoneyTransactionType.ParcelDirFee => "parcel listing fee",
        MoneyTransactionType.StipendBasic or MoneyTransactionType.StipendDeveloper or MoneyTransactionType.StipendAlways or
        MoneyTransactionType.StipendDaily or MoneyTransactionType.StipendRating or MoneyTransactionType.StipendDelta => "stipend",
        MoneyTransactionType.LindenAdjustment or MoneyTransactionType.LindenGrant => "Linden Lab adjustment",
        MoneyTransactionType.LindenPenalty => "Linden Lab penalty",
        MoneyTransactionType.None => "transaction",
        var t => t.ToString(),
    };

    /// <summary>
    /// Negatives use the Unicode minus sign and thousands separators from the current culture, so
    /// -1500 gives "−L$1,500" in English.
    /// </summary>
    public static string Format(int amount) => amount < 0 ? $"−L${-amount:N0}" : $"L${amount:N0}";
}

/// <summary>"L$ transactions.txt" one folder above the chat log, one line per
///     transaction. Best effort, like the chat log - a full disk does not
///     stop the avatar.</summary>
public static class MoneyLog
{
    /// <summary>
    /// Serializes appends from concurrent Write calls in this process so lines do not interleave.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The file sits in the parent of the avatar's chat log folder.
    /// </summary>
    public static string PathFor(string avatarName) =>
        Path.Combine(Path.GetDirectoryName(FenraLin.Data.ChatLog.DirFor(avatarName))!, "L$ transactions.txt");

    public static void Write(string avatarName, MoneyTransaction t)
    {
        if (avatarName.Length == 0) return;
        // Zero counts as "from", matching the plus sign given to zero below.
        var toward = t.Amount < 0 ? "to" : "from";
        var who = t.OtherName.Length > 0 ? $" {toward} {t.OtherName}" : "";
        var what = t.What.Length > 0 ? $" ({t.What})" : "";
        var failed = t.Success ? "" : " FAILED";
        // Only non-negative amounts get a "+", since negatives already carry Format's minus. For
        // example, 250 received gives "+L$250 from X: payment, balance L$1,000".
        var line = $"[{t.When:yyyy-MM-dd HH:mm:ss}] {(t.Amount >= 0 ? "+" : "")}{MoneyText.Format(t.Amount)}{who}: {t.Kind}{what}{failed}, balance {MoneyText.Format(t.BalanceAfter)}";
        // The folder is created on every call so the first write succeeds. Exceptions other than
        // these two still propagate.
        try { lock (Gate) { Directory.CreateDirectory(Path.GetDirectoryName(PathFor(avatarName))!); File.AppendAllText(PathFor(avatarName), line + Environment.NewLine); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
