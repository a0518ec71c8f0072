using System.Collections.Generic;
using FenraLin.Model;

namespace FenraLin.Rlv;

/// <summary>A committed change to what the avatar wears.</summary>
public sealed record WearChange(InvItem Item, bool On, int Point, bool Replace);

/// <summary>What a batch of wear commands will do, decided before any of it is carried out.</summary>
public sealed class WearPlan
{
    /// <summary>
    /// Changes are kept in the order they are to be applied.
    /// </summary>
    public List<WearChange> Changes { get; } = new();
    public List<string> Refused { get; } = new();
    /// <summary>
    /// A plan holding only refusals still counts as empty.
    /// </summary>
    public bool IsEmpty => Changes.Count == 0;
}
