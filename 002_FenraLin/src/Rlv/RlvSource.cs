namespace FenraLin.Rlv;

/// <summary>Everything one object has told this viewer, in the words it used.</summary>
public sealed class RlvSource
{
    /// <summary>
    /// Identifies the object. It can be set only when the source is created, so one RlvSource
    /// always describes the same object.
    /// </summary>
    public LibreMetaverse.UUID Id { get; init; }

    /// <summary>The object's own name.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// The rules themselves, case kept — <c>sendchannel_20:open</c> and
    /// <c>sendchannel_20</c> are different rules.
    /// </summary>
    public SortedSet<string> Rules { get; } = new(StringComparer.Ordinal);

    /// <summary>The notifications this object asked for, as channel and filter.</summary>
    public List<(int Channel, string Filter)> Notify { get; } = new();
}
