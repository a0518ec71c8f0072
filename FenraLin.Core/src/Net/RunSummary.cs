using System.Collections.Generic;
using System.Linq;

namespace FenraLin.Net;

/// <summary>Pre-run tally: how many items are ready, already done, in conflict or gone.</summary>
public sealed record CheckSummary(int Ready, int AlreadyDone, int Conflicts, int Gone);

/// <summary>Outcome of a run, with a short human-readable status line.</summary>
public sealed record RunSummary(int Done, int AlreadyDone, int Conflicts, int Failed, int Skipped, List<string> Notes)
{
    public override string ToString()
    {
        // The applied count always appears, even at zero; other counts appear only when positive.
        var parts = new List<string> { $"{Done} applied" };
        if (AlreadyDone > 0)
        {
            parts.Add($"{AlreadyDone} already done");
        }
        if (Conflicts > 0)
        {
            parts.Add($"{Conflicts} conflict(s) need review");
        }
        if (Skipped > 0)
        {
            parts.Add($"{Skipped} skipped (gone)");
        }
        if (Failed > 0)
        {
            parts.Add($"{Failed} failed");
        }
        // Only the first three notes are shown, joined by "; " in parentheses; with no notes
        // nothing is added. Done 2, Failed 1 and four notes give "2 applied, 1 failed (n1; n2;
        // n3)".
        return string.Join(", ", parts)
            + (Notes.Count > 0 ? " (" + string.Join("; ", Notes.Take(3)) + ")" : "");
    }
}
