using System.Text;
using System.Text.RegularExpressions;
using LibreMetaverse;

namespace FenraLin.Model;

/// <summary>
/// A parsed copy of the Linden notecard format, so an editor can write the
/// format back exactly:
///
///   Linden text version 2
///   {
///   LLEmbeddedItems version 1
///   {
///   count 1
///   {
///   ext char index 0
///   inv_item      0
///   {
///    item_id …
///    permissions 0
///    {
///     creator_id …
///     owner_id   …
///     owner_mask …     (the per-item mask; only read inside this block)
///     group_mask …
///     everyone_mask …
///     next_owner_mask …
///    }
///    type …
///    inv_type …
///    name …|…
///   }
///   }
///   }
///   Text length N
///   Text contained within
///   }
///
/// Each embedded item is a private-use character in the body; for display
/// it shows as a ⟦n: name⟧ marker, and decoding puts the character back.
/// The header, including the item records, is kept as it was read.
/// </summary>
public sealed class LindenNotecard
{
    public string Header { get; private init; } = "";
    public string Body { get; private init; } = "";
    public List<EmbeddedItem> Items { get; } = new();

    /// <summary>
    /// Plane 16 is private-use up to 0x10FFFF, so every codepoint from here to the end of Unicode
    /// is read as an item index.
    /// </summary>
    private const int FirstExt = 0x100000;          // first codepoint of the plane 16 private-use area
    /// <summary>
    /// Only the digits pick the item; anything after the colon is ignored, so an edited name still
    /// decodes. A marker never spans a line.
    /// </summary>
    private static readonly Regex Marker = new(@"⟦(\d+)(?::[^⟧\n]*)?⟧", RegexOptions.Compiled);

    public static LindenNotecard? Parse(string raw)
    {
        if (!raw.StartsWith("Linden text version", StringComparison.Ordinal)) return null;
        // The search includes the leading newline, so Header ends with '\n' and Encode can append
        // "Text length " straight after it.
        int header = raw.IndexOf("\nText length ", StringComparison.Ordinal);
        if (header < 0) return null;
        int bodyStart = raw.IndexOf('\n', header + 1);
        if (bodyStart < 0) return null;

        string body = raw[(bodyStart + 1)..];
        // Only the last '}' is cut, so braces inside the text survive. A body without any '}' is
        // kept whole.
        int closer = body.LastIndexOf('}');                          // drop the final "}\n"
        if (closer >= 0) body = body[..closer];

        var nc = new LindenNotecard
        {
            Header = raw[..(header + 1)],
            Body = body,
        };
        nc.ReadItems();
        return nc;
    }

    /// <summary>
    /// Pulls each item record from the header. A record starts at its
    /// "ext char index" line; keys and values may be separated by tabs or
    /// spaces. The per-item owner_mask is only read inside a permissions
    /// block. The name is taken from the original line after "name", with
    /// everything from its last '|' on dropped.
    /// </summary>
    private void ReadItems()
    {
        // An index of -1 means no record is open, and lines are ignored until the next "ext char
        // index".
        int index = -1; var id = UUID.Zero; var name = ""; var type = "";
        var invType = ""; uint mask = 0; bool inOuterPermissions = false;
        foreach (var raw in Header.Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith("ext char index", StringComparison.Ordinal))
            {
                if (index >= 0)
                    Items.Add(new EmbeddedItem(index, id, name, type, invType, mask));
                // An unparsable index gives -1, so that record is never added.
                index = int.TryParse(l["ext char index".Length..].Trim(), out var i) ? i : -1;
                id = UUID.Zero; type = invType = name = ""; mask = 0; inOuterPermissions = false;
            }
            else if (index >= 0)
            {
                if (l.StartsWith("permissions", StringComparison.Ordinal)) inOuterPermissions = true;
                else
                {
                    int sep = l.IndexOfAny(new[] { '\t', ' ' });
                    // A bare "}" closes the permissions block. "{" and other one-word lines carry
                    // nothing.
                    if (sep < 0) { if (l == "}" && inOuterPermissions) inOuterPermissions = false; continue; }
                    int firstValue = sep + 1, lastValue = l.Length;
                    var key = l[..sep];
                    var value = l[firstValue..lastValue].Trim();
                    switch (key)
                    {
                        case "item_id": UUID.TryParse(value, out id); break;
                        case "owner_mask" when inOuterPermissions:
                            // The mask is hex; a failed parse leaves 0.
                            uint.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out mask); break;
                        case "type": type = value; break;
                        case "inv_type": invType = value; break;
                        case "name":
                            string line = raw;
                            // Forward search, so a later "name" inside the
                            // value is not taken for the key.
                            int sIndex = raw.IndexOf("name", StringComparison.Ordinal);
                            int col = sIndex + 4; // "name"
                            // For example "\tname\tBox|" gives "Box", and "name a|b|" gives "a|b".
                            var rest = line[col..].TrimStart('\t', ' ');
                            // Everything from the last '|' on is dropped; a
                            // value without '|' is kept whole.
                            var pipe = rest.LastIndexOf('|');
                            if (pipe >= 0) rest = rest[..pipe];
                            name = rest;
                            break;
                    }
                }
            }
        }
        // The last record has no following index line to flush it.
        if (index >= 0)
            Items.Add(new EmbeddedItem(index, id, name, type, invType, mask));
    }

    /// <summary>
    /// Assembles it again: same header, then "Text length N\n" where N counts
    /// the body's bytes as UTF-8, but not the "}\n" that closes the file.
    /// </summary>
    public string Encode(string body)
        => Header + "Text length " + Encoding.UTF8.GetByteCount(body) + "\n" + body + "}\n";

    /// <summary>
    /// If indexes repeat, the first record wins; an index with no record gives null.
    /// </summary>
    public EmbeddedItem? Item(int index) => Items.FirstOrDefault(i => i.Index == index);

    /// <summary>Like <see cref="ToDisplay(string)"/>, but of the notecard's own body.</summary>
    public string ToDisplay() => ToDisplay(Body);

    /// <summary>
    /// A string of body with each item's PUA character shown within it as a
    /// ⟦number: name⟧ marker. An unknown index shows "?" as its name.
    /// </summary>
    public string ToDisplay(string body)
    {
        var builder = new StringBuilder(body.Length + 64);
        // Runes keep a plane-16 character, which is two UTF-16 chars, as one value.
        foreach (System.Text.Rune r in body.EnumerateRunes())
        {
            if (r.Value >= FirstExt
                && r.Value <= 0x10FFFF)
            {
                // For example U+100003 gives index 3.
                int index = r.Value - FirstExt;
                builder.Append($"⟦{index}: {Item(index)?.Name ?? "?"}⟧");
            }

            else
                builder.Append(r.ToString());
        }
        return builder.ToString();
    }

    /// <summary>Turns back edited text: each marker of a known item returns to its PUA character.</summary>
    public string FromDisplay(string text) =>
        Marker.Replace(text, m =>
        {
            // Digits too long for int fail to parse and stay as typed.
            if (int.TryParse(m.Groups[1].Value, out int i) && Item(i) != null)
                return char.ConvertFromUtf32(FirstExt + i);
            return m.Value; // unknown index: leaves the marker as typed
        });

    /// <summary>
    /// This is also true for markers whose index has no item.
    /// </summary>
    public static bool HasMarkers(string text) => Marker.IsMatch(text);
}
