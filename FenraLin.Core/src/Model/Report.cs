/*
 * Bundles a report's title, text, titled InvEntry list and an optional DupGroup list, which is
 * null when omitted.
 */
using LibreMetaverse;

namespace FenraLin.Model;

public sealed record Report(
    string Title,
    string Text,
    IReadOnlyList<InvEntry> Entries,
    string EntriesTitle,
    List<DupGroup>? Groups = null);
