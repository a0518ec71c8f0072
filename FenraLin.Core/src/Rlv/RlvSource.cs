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

    /// <summary>The restrictions it holds: its rules, as it worded them.</summary>
    public IEnumerable<string> Restrictions => Rules;

    /// <summary>What it made happen (<c>…=force</c>), oldest first.</summary>
    public List<string> Forces { get; } = new();

    /// <summary>The worn thing it's part of, when that has another name than its own; empty when not known.</summary>
    public string InName { get; set; } = "";

    /// <summary>Whom it acts for (a relay's requester); zero for the wearer's own things.</summary>
    public LibreMetaverse.UUID From { get; set; }

    /// <summary>The object's owner; zero when not known.</summary>
    public LibreMetaverse.UUID Owner { get; set; }

    /// <summary>When it first told this viewer anything.</summary>
    public DateTime Received { get; set; } = DateTime.Now;
}
